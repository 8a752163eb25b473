using Ellera.FieldComponentLibrary.Premier.Models;

namespace Ellera.FieldComponentLibrary.Premier.Interfaces;

/// <summary>
/// Implementations are registered as a singleton, so the container owns disposal and callers that
/// resolve the manager should not dispose it. Fetching a credential also re-issues it, so the
/// Get*Credential* calls are not read-only. Generation may return a waiting status instead of
/// failing, and callers are expected to poll until the Device Key is approved.
/// </summary>
public interface IDatabaseConnectorApiManager : IDisposable
{
    /// <summary>
    /// Starts or generates new Database Connector credentials from the Database Connector service.
    /// </summary>
    /// <param name="userNames">
    /// The PREM DB user names to generate credentials for. If omitted (or empty), the Database
    /// Connector defaults to <c>{ "sa", "BatchUser" }</c>.
    /// </param>
    /// <param name="cancellationToken">A token for cancelling the request</param>
    /// <returns>
    /// A <see cref="DatabaseConnectorStatusMessage"/>. A status of
    /// <c>WAITING_FOR_DEVICE_KEY_APPROVAL</c> indicates that the Database Connector is waiting for the
    /// Device Key to be approved in PREM before credentials can be generated; callers should poll
    /// again once the key has been approved.
    /// </returns>
    Task<DatabaseConnectorStatusMessage> GenerateDatabaseCredentialsAsync(
        IEnumerable<string>? userNames = null,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Fetches (and re-issues) the credential for a single database user from the Database Connector
    /// service.
    /// </summary>
    /// <param name="userName">The PREM DB user name to fetch a credential for</param>
    /// <param name="cancellationToken">A token for cancelling the request</param>
    Task<DatabaseConnectorDbCredential> GetDatabaseCredentialAsync(
        string userName,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Fetches (and re-issues) credentials for a number of database users from the Database Connector
    /// service.
    /// </summary>
    /// <param name="userNames">The PREM DB user names to fetch credentials for</param>
    /// <param name="cancellationToken">A token for cancelling the request</param>
    Task<IEnumerable<DatabaseConnectorDbCredential>> GetDatabaseCredentialsAsync(
        IEnumerable<string> userNames,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Checks the health/status of the Database Connector service.
    /// </summary>
    /// <param name="cancellationToken">A token for cancelling the request</param>
    Task<DatabaseConnectorHealthStatus> GetHealthAsync(
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Returns the base URI used for Database Connector requests, localhost on the configured port.
    /// </summary>
    /// <param name="path">An optional path appended to the base URI</param>
    Uri GetRequestUri(string? path = null);

    /// <summary>
    /// Issues a new Device Key with the Database Connector, or refreshes one that is already tied
    /// to the current user.
    /// </summary>
    /// <param name="authenticated">
    /// Whether to authenticate against the Database Connector before querying the Device Key status.
    /// </param>
    /// <param name="cancellationToken">A token for cancelling the request</param>
    Task<DatabaseConnectorDeviceKeyResponse> IssueOrRefreshDeviceKeyAsync(
        bool authenticated = true,
        CancellationToken cancellationToken = default
    );
}
