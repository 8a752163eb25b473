using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Constants;
using Light.GuardClauses;
using SmartAssembly.Attributes;

namespace Ellera.FieldComponentLibrary.Premier.Handlers;

/// <summary>
/// Names the client and this device in the headers of each Database Connector request.
/// </summary>
[ObfuscateTo("DatabaseConnectorHeadersHandler")]
internal sealed class DatabaseConnectorHeadersHandler : DelegatingHandler
{
    private readonly IEnvironmentInformationRetriever _environmentInformationRetriever;

    public DatabaseConnectorHeadersHandler(IEnvironmentInformationRetriever environmentInformationRetriever)
    {
        _environmentInformationRetriever = environmentInformationRetriever.MustNotBeNull();
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Both headers are removed first so that each ends up with exactly one value, even when
        // the request already carried one.
        request.Headers.Remove(DatabaseConnectorConstants.BpClientIdHeader);
        request.Headers.Remove(DatabaseConnectorConstants.BpDeviceNameHeader);

        request.Headers.TryAddWithoutValidation(DatabaseConnectorConstants.BpClientIdHeader, DatabaseConnectorConstants.ClientId);
        // MachineName is read on every request, and added without validation, so a name that fails
        // header format parsing does not throw here.
        request.Headers.TryAddWithoutValidation(DatabaseConnectorConstants.BpDeviceNameHeader, _environmentInformationRetriever.MachineName);

        return base.SendAsync(request, cancellationToken);
    }
}
