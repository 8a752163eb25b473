/*
 * Holds fixed strings and a port number for the Database Connector; the two client names are the
 * keys under which the service registration builds separate named HttpClient pipelines.
 */
namespace Ellera.FieldComponentLibrary.Premier.Constants;

internal static class DatabaseConnectorConstants
{
    internal static readonly string AuthenticatedHttpClientName = "databaseconnector_authenticated";

    internal static readonly string BpApiKeyHeader = "X-Bp-Api-Key";

    internal static readonly string BpClientIdHeader = "X-Bp-Client-Id";

    internal static readonly string BpDeviceNameHeader = "X-Bp-Device-Name";

    internal static readonly string ClientId = "YOUR_CLIENT_ID";

    internal static readonly int DefaultPort = 49189;

    /// <summary>
    /// This client's pipeline lacks the authentication handler that the authenticated client has.
    /// </summary>
    internal static readonly string UnauthenticatedHttpClientName =
        "databaseconnector_unauthenticated";
}
