/*
 * Wraps a connector HTTP API that issues device keys and database credentials, and turns each
 * public call into a JSON request through one private generic sender. Two named HttpClient
 * instances are created lazily from the factory, one for authenticated and one for unauthenticated
 * calls, and are disposed along with this object. Before any authenticated request, the sender
 * makes sure a device key is stored in the registry settings, fetching one with an unauthenticated
 * call when none is stored. Host and port are read from the settings on every request, and most
 * API methods log failures at debug level before rethrowing them.
 */
using System.Net;
using System.Net.Http;
using System.Text;

using Ellera.FieldComponentLibrary.Premier.Constants;
using Ellera.FieldComponentLibrary.Premier.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Models;

using Light.GuardClauses;

using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using SmartAssembly.Attributes;

using ClientDefaults = Ellera.FieldComponentLibrary.Serialisation.Defaults;


namespace Ellera.FieldComponentLibrary.Premier.Services;


/// <summary>
/// Defines the <c>DatabaseConnectorApiManager</c> service.
/// </summary>
[ObfuscateTo("DatabaseConnectorApiManager")]
public sealed class DatabaseConnectorApiManager
    : IDatabaseConnectorApiManager, IDisposable
{
    #region Private Data Members

    /// <summary>
    /// Client for calls that need the device key; it is created from the factory only on first use,
    /// so an instance that never makes an authenticated call never creates it.
    /// </summary>
    private readonly Lazy<HttpClient> _authenticatedHttpClient;
    /// <summary>
    /// Set once Dispose has run, so that a second Dispose call does nothing.
    /// </summary>
    private bool _disposed;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DatabaseConnectorApiManager> _logger;
    /// <summary>
    /// Source of the connector host name and port, and the store that holds the cached device key
    /// between calls.
    /// </summary>
    private readonly IPremierRegistrySettings _premierRegistrySettings;
    /// <summary>
    /// Client for calls that must work before a device key exists, such as the health check and the
    /// first device key request.
    /// </summary>
    private readonly Lazy<HttpClient> _unauthenticatedHttpClient;

    #endregion


    /// <summary>
    /// Initialises this instance.
    /// </summary>
    /// <param name="httpClientFactory">The <see cref="IHttpClientFactory"/> implementation to use when creating instances of the <see cref="HttpClient"/> class.</param>
    /// <param name="premierRegistrySettings">The <see cref="IPremierRegistrySettings"/> implementation that will provide the hostname and port of the Database Connector.</param>
    /// <param name="logger">The <see cref="ILogger{DatabaseConnectorApiManager}"/> implementation to use when logging debug information.</param>
    /// <exception cref="ArgumentNullException">If any of the required arguments are <see langword="null"/></exception>
    public DatabaseConnectorApiManager(IHttpClientFactory httpClientFactory, IPremierRegistrySettings premierRegistrySettings, ILogger<DatabaseConnectorApiManager> logger)
    {
        // Each guard throws ArgumentNullException on null, so later members can use these fields
        // without null checks.
        _httpClientFactory = httpClientFactory.MustNotBeNull();
        _premierRegistrySettings = premierRegistrySettings.MustNotBeNull();
        _logger = logger.MustNotBeNull();

        // Lazy uses its default thread-safe mode here, so concurrent first calls still create only
        // one client per name for this instance.
        _authenticatedHttpClient = new Lazy<HttpClient>(() => _httpClientFactory.CreateClient(DatabaseConnectorConstants.AuthenticatedHttpClientName));
        _unauthenticatedHttpClient = new Lazy<HttpClient>(() => _httpClientFactory.CreateClient(DatabaseConnectorConstants.UnauthenticatedHttpClientName));
    }


    #region Private Methods

    /// <summary>
    /// Shared disposal logic; only the clients that were actually created are disposed.
    /// </summary>
    private void Dispose(bool disposing)
    {
        // Makes disposal idempotent: repeated calls return at once.
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            // Checking IsValueCreated first avoids creating a client only to dispose it, because
            // reading Value would run the factory delegate.
            if (_authenticatedHttpClient.IsValueCreated)
            {
                _authenticatedHttpClient.Value?.Dispose();
            }

            if (_unauthenticatedHttpClient.IsValueCreated)
            {
                _unauthenticatedHttpClient.Value?.Dispose();
            }
        }

        // Marked disposed even when disposing is false, so a later call with true will not release
        // the clients.
        _disposed = true;
    }

    #endregion


    #region IDisposable Members

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        // Tells the runtime that no finalisation is needed for this object once it has been
        // disposed.
        GC.SuppressFinalize(this);
    }

    #endregion

    #region IDatabaseConnectorApiManager Members

    /// <summary>
    /// Ensures the Database Connector device key is cached in the Premier registry, acquiring it from the Database Connector if needed.
    /// </summary>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
    private async Task CacheDeviceKeyAsync(CancellationToken cancellationToken = default)
    {
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[Login 5.0] Getting Database Connector device key");
        }

        // A null, empty or whitespace value counts as no cached key, and that triggers a fresh
        // request below.
        var deviceKey = _premierRegistrySettings.GetSecureConfigApiKey();
        if (string.IsNullOrWhiteSpace(deviceKey))
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("[Login 5.1] Database Connector device key is not cached in the Premier registry");
            }

            try
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("[Login 7.0] Acquiring the device key from the Database Connector");
                }

                // The request must be unauthenticated: an authenticated send calls this method
                // first, so asking for the key through the authenticated path while no key is
                // stored would recurse without end.
                var response = await IssueOrRefreshDeviceKeyAsync(authenticated: false, cancellationToken).ConfigureAwait(false);
                deviceKey = response?.DeviceKey;
                
                // A blank key is not treated as an error: nothing is stored, no exception is
                // thrown, and the caller's authenticated request is still sent afterwards.
                if (!string.IsNullOrWhiteSpace(deviceKey))
                {
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug("[Login 7.1] Database Connector device key was received and has a status of {status}, caching in the Premier registry", response?.Status ?? default(DatabaseConnectorDeviceKeyStatus));
                    }

                    _premierRegistrySettings.SetSecureConfigApiKey(deviceKey);
                }

                else
                {
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug("[Login 7.2] Database Connector device key was not received, status is {status}", response?.Status ?? default(DatabaseConnectorDeviceKeyStatus));
                    }
                }
            }

            catch (HttpRequestException httpRequestException)
            {
                // The step label and message default to the generic case and are narrowed below by
                // HTTP status; statuses that are not listed keep these defaults.
                var loginStep = 7.0m;
                var message = "Database Connector error occurred: refer to the inner exception";

                // A status code is present when the connector answered with an unsuccessful status
                // (set by EnsureSuccessStatusCode in SendAsync). It is null when no HTTP response
                // was received, such as a refused connection.
                if (httpRequestException.StatusCode != null)
                {
                    switch (httpRequestException.StatusCode.Value)
                    {
                        case HttpStatusCode.BadRequest:
                            loginStep = 7.5m;
                            message = "Database Connector rejected the device key: the Client Id is invalid, or an error occurred";
                            break;

                        case HttpStatusCode.Forbidden:
                            loginStep = 7.3m;
                            message = "Database Connector rejected the device key: the device is likely pending approval or approval was withdrawn, contact the Practice administrator";
                            break;

                        // Not found keeps the default step label and only changes the message.
                        case HttpStatusCode.NotFound:
                            message = "One or more of the Database Connector credentials have not been generated, or an error occurred";
                            break;

                        case HttpStatusCode.Unauthorized:
                            loginStep = 7.4m;
                            message = "Database Connector rejected the device key: the device likely needs re-approval, contact the Practice administrator";
                            break;
                    }
                }
                else
                {
                    message = "Database Connector could not be found: it is not installed or listening on the configured host and port, the port is not open, a Premier version earlier than Oxford SP1 is in use, or an error occurred";
                }
                
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("[Login {loginStep}] {error}", loginStep, message);
                }

                // The wrapped exception carries the original as its inner exception and keeps its
                // status code, so callers can still branch on StatusCode. Only
                // HttpRequestException is translated: deserialisation errors or cancellation pass
                // through unchanged.
                throw new HttpRequestException($"[Login {loginStep}] {message}.", httpRequestException, httpRequestException.StatusCode);
            }
        }

        else
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("[Login 5.2] Database Connector device key is cached in the Premier registry");
            }
        }

        // After a failed fetch that did not throw, this logs the outcome once more; it is skipped
        // when the key was cached or received.
        if (string.IsNullOrWhiteSpace(deviceKey) && _logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("[Login 7.0] Database Connector device key could not be retrieved");
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseConnectorStatusMessage?> GenerateDatabaseCredentialsAsync(IEnumerable<string>? userNames = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null list becomes an empty array, so the request still carries a JSON body rather
            // than no content.
            userNames ??= Array.Empty<string>();

            return await SendAsync<IEnumerable<string>, DatabaseConnectorStatusMessage>(HttpMethod.Post, "api/v1/credentials/db/generate", authenticated: true, userNames, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Error calling generate database credentials on the Database Connector: {error}", ex.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseConnectorDbCredential?> GetDatabaseCredentialAsync(string userName, CancellationToken cancellationToken = default)
    {
        // Throws when the name is null or empty, before any request is made.
        userName.MustNotBeNullOrEmpty();

        // Reuses the batch endpoint with a one-element list.
        var dbCredentials = await GetDatabaseCredentialsAsync([userName], cancellationToken).ConfigureAwait(false);
        // Picks the first credential whose DbUser matches without regard to case, so asking for
        // "admin" matches a credential for "ADMIN". The result is null when the response is null
        // or has no match.
        return dbCredentials?.FirstOrDefault(credential => !string.IsNullOrWhiteSpace(credential.DbUser) && credential.DbUser.Equals(userName, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public async Task<IEnumerable<DatabaseConnectorDbCredential>?> GetDatabaseCredentialsAsync(IEnumerable<string> userNames, CancellationToken cancellationToken = default)
    {
        try
        {
            // The guard sits inside the try, so a null or empty list is logged below before the
            // guard's exception is rethrown.
            userNames.MustNotBeNullOrEmpty();

            return await SendAsync<IEnumerable<string>, IEnumerable<DatabaseConnectorDbCredential>>(HttpMethod.Post, "api/v1/credentials/db", authenticated: true, userNames, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Error calling get database credentials on the Database Connector: {error}", ex.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseConnectorHealthStatus> GetHealthAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Unauthenticated, so a health check needs no device key. The string type argument
            // only fills the generic slot, because no content is passed.
            return await SendAsync<string, DatabaseConnectorHealthStatus>(HttpMethod.Get, "api/v1/health", authenticated: false, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Error calling get health on the Database Connector: {error}", ex.Message);
            }

            throw;
        }
    }

    /// <inheritdoc />
    public Uri GetRequestUri(string? relativeUri = null)
    {
        // Both values are read on each call, so a change in the settings applies to the next
        // request without recreating this service.
        var hostname = _premierRegistrySettings.GetBpCredsApiHostName();
        var port = _premierRegistrySettings.GetBpCredsApiPort();
        // The scheme is always HTTPS, and a blank host name falls back to "localhost". For
        // example, a blank host, port 5001 and "api/v1/health" yield an HTTPS URI on localhost,
        // port 5001, with that path.
        var uriBuilder = new UriBuilder
        {
            Host   = string.IsNullOrWhiteSpace(hostname) ? "localhost" : hostname,
            Path   = relativeUri ?? string.Empty,
            Port   = port,
            Scheme = Uri.UriSchemeHttps
        };
        
        if (_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.LogDebug("Database Connector uri is \"{uri}\"", uriBuilder.Uri);
        }

        return uriBuilder.Uri;
    }

    /// <inheritdoc />
    public async Task<DatabaseConnectorDeviceKeyResponse?> IssueOrRefreshDeviceKeyAsync(bool authenticated = true, CancellationToken cancellationToken = default)
    {
        try
        {
            // POST with no body. With the default authenticated value of true, a stored device key
            // is ensured first; CacheDeviceKeyAsync passes false to avoid looping back into
            // itself.
            return await SendAsync<IEnumerable<string>, DatabaseConnectorDeviceKeyResponse>(HttpMethod.Post, "api/v1/credentials/device-key", authenticated: authenticated, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Error calling issue or refresh device key on the Database Connector: {error}", ex.Message);
            }

            throw;
        }
    }

    /// <summary>
    /// Internal method to send the specified request and deserialise the Database Connector response
    /// </summary>
    /// <typeparam name="TContent">The type to use as the content for the request, if any.</typeparam>
    /// <typeparam name="TResponse">The type that the response received from the Database Connector can be deserialised into.</typeparam>
    /// <param name="httpMethod">The <see cref="HttpMethod"/> to use for the request.</param>
    /// <param name="relativeUri">The Database Connector relative endpoint.</param>
    /// <param name="authenticated">An <see cref="bool"/> to indicate whether an authenticated <see cref="HttpClient"/> should be used.</param>
    /// <param name="content">The content for the request, if any.</param>
    /// <param name="cancellationToken">A <see cref="CancellationToken"/> that can be used to cancel the operation.</param>
    /// <returns>A <see cref="Task{DatabaseConnectorResponse}"/> that represents the asynchronous operation.</returns>
    private async Task<TResponse?> SendAsync<TContent, TResponse>(HttpMethod httpMethod, string relativeUri, bool authenticated = true, TContent? content = null, CancellationToken cancellationToken = default)
        where TContent : class
        where TResponse : class
    {
        // Declared outside the try so the finally block can dispose whatever was created, even
        // when a later step throws.
        StringContent? jsonContent = null;
        HttpResponseMessage? response = null;
        // The URI is built before the try so the catch blocks can include it in their log
        // messages.
        Uri uri = GetRequestUri(relativeUri);

        try
        {
            using var request = new HttpRequestMessage(httpMethod, uri);

            // A null content sends the request with no body.
            if (content != null)
            {
                jsonContent = new StringContent(JsonConvert.SerializeObject(content, ClientDefaults.ApiJsonSerializerSettings), Encoding.Default, "application/json");
                request.Content = jsonContent;

                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("Sending {authentication} Database Connector request to \"{httpMethod} {uri}\" with content: {content}", authenticated ? "authenticated" : "unauthenticated", httpMethod, uri, content);
                }
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("Sending {authentication} Database Connector request to \"{httpMethod} {uri}\" with no content", authenticated ? "authenticated" : "unauthenticated", httpMethod, uri);
                }
            }

            if (authenticated)
            {
                // Runs before the send so that a device key is stored when the authenticated
                // client sends the request. A failure here surfaces as the HttpRequestException
                // built in CacheDeviceKeyAsync.
                await CacheDeviceKeyAsync(cancellationToken).ConfigureAwait(false);
                response = await _authenticatedHttpClient.Value.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }

            else
            {
                response = await _unauthenticatedHttpClient.Value.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            
            TResponse? dbConnectorResponse;

            try
            {
                // The body is deserialised before the status check, so error responses are logged
                // with their content. A body that cannot be read as TResponse throws here, before
                // any status-based HttpRequestException is raised.
                dbConnectorResponse = JsonConvert.DeserializeObject<TResponse>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), ClientDefaults.ApiJsonSerializerSettings);
                
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("Database Connector response from \"{httpMethod} {uri}\" is [{httpStatus}] {status} and content is {content}", httpMethod, uri, (int) response.StatusCode, response.StatusCode, dbConnectorResponse?.ToString() ?? "empty");
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("An error occurred while deserialising the content of Database Connector response from \"{httpMethod} {uri}\": {error}", httpMethod, uri, ex.Message);
                }

                throw;
            }

            // Throws HttpRequestException carrying the status code for non-success responses,
            // after logging. CacheDeviceKeyAsync relies on that code to choose its step label and
            // message.
            response.EnsureSuccessStatusCode();
            return dbConnectorResponse;
        }
        catch (HttpRequestException httpRequestException)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                // The message prefix only selects which debug text is logged; the exception is
                // rethrown unchanged either way.
                if (httpRequestException.Message.StartsWith("No connection could be made because the target machine actively refused it", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogDebug("Database Connector is not installed or is not listening at host \"{host}\" and port {port}: {error}", uri.Host, uri.Port, httpRequestException.Message);
                }
                else
                {
                    _logger.LogDebug("Error calling the Database Connector at \"{httpMethod} {uri}\": {error}", httpMethod, uri, httpRequestException.Message);
                }
            }

            throw;
        }
        catch (Exception ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Error calling the Database Connector at \"{httpMethod} {uri}\": {error}", httpMethod, uri, ex.Message);
            }

            throw;
        }
        finally
        {
            // Runs on success and on failure. The response is disposed after its body has already
            // been read into dbConnectorResponse, so the returned object does not depend on it.
            jsonContent?.Dispose();
            response?.Dispose();
        }
    }

    #endregion
}
