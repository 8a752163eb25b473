namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

public interface IFieldManagementApiUrlProvider
{
    /// <summary>
    /// Relative paths are resolved against this, so a trailing slash decides whether its last
    /// segment is kept.
    /// </summary>
    string FieldManagementApiBaseUrl { get; }

    string FieldGatewayApiBaseUrl { get; }

    string FieldGatewayEndpoint { get; }
}
