/*
 * Gets an access token for a device, serving it from the token cache when it has not expired and
 * otherwise posting one token request to the auth endpoint under baseUrl. The request carries the
 * stored device secret, the cloud connector ID, the identifiers gathered by the device identifiers
 * manager, and the current user and working directory. On success the token is cached, a rotated
 * device secret is stored and the execution context is updated. A single-slot semaphore keeps
 * concurrent callers from requesting tokens in parallel. A 503 response sets a not-before time
 * that blocks later non-forced calls, and each result is reported to the shared authentication
 * status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Obfuscation.Attributes;
using Ellera.FieldComponentLibrary.Serialisation;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Dtos;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[Obfuscate(Exclude = Constants.AssemblyConstants.ObfuscationExclusionAttributeName)]
public class AuthenticationManager : IAuthenticationManager, IDisposable
{
    private static readonly string AUTH_TOKEN_ENDPOINT = "auth/tokenRequest";

    /// <summary>
    /// Initial count 1, so only one caller at a time can run the request path below; the others
    /// wait up to the configured timeout.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1);
    private bool _disposed;

    private readonly IAccessTokenCache _accessTokenCache;
    private readonly IAuthenticationStatus _authenticationStatus;
    private readonly IDeviceIdentifiersManager _deviceIdentifiersManager;
    private readonly IDeviceSecretManager _deviceSecretManager;
    private readonly IExecutionContextUpdateService _executionContextUpdateService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<AuthenticationManager> _logger;
    private readonly AuthTokenHandlerOptions _options;
    private readonly IPerformanceMetrics _performanceMetrics;
    private readonly ISettingsManager _settingsManager;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Set only after a 503 response; while null, the gate in GetAccessTokenAsync never blocks.
    /// </summary>
    private DateTimeOffset? _tokenRequestNotBeforeDate;

    public AuthenticationManager(
        IOptions<AuthTokenHandlerOptions> options,
        ISettingsManager settingsManager,
        IHttpClientFactory httpClientFactory,
        ILogger<AuthenticationManager> logger,
        IDeviceSecretManager deviceSecretManager,
        IAccessTokenCache accessTokenCache,
        IDeviceIdentifiersManager deviceIdentifiersManager,
        IPerformanceMetrics performanceMetrics,
        TimeProvider timeProvider,
        IExecutionContextUpdateService executionContextUpdateService,
        IAuthenticationStatus authenticationStatus)
    {
        _logger = logger.MustNotBeNull();
        _settingsManager = settingsManager.MustNotBeNull();
        _httpClientFactory = httpClientFactory.MustNotBeNull();
        _deviceSecretManager = deviceSecretManager.MustNotBeNull();
        _accessTokenCache = accessTokenCache.MustNotBeNull();
        _options = options.MustNotBeNull().Value;
        _deviceIdentifiersManager = deviceIdentifiersManager.MustNotBeNull();
        _performanceMetrics = performanceMetrics.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
        _executionContextUpdateService = executionContextUpdateService.MustNotBeNull();
        _authenticationStatus = authenticationStatus.MustNotBeNull();
    }

    /// <summary>
    /// Only the semaphore is released here, and the flag makes repeated calls harmless.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _semaphore?.Dispose();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    public async Task<string?> GetAccessTokenAsync(string baseUrl, CancellationToken cancellationToken, bool forceRefresh = false)
    {
        if (forceRefresh)
        {
            //clear access token so that "IsAccessTokenExpired" will return true
            _accessTokenCache.ClearAccessToken();
        }

        if (!_accessTokenCache.IsAccessTokenExpired())
        {
            return _accessTokenCache.GetCachedAccessToken();
        }

        string? token = null;

        // When _tokenRequestNotBeforeDate is null, the lifted comparison is false and the call
        // goes ahead. A forced refresh skips this gate entirely.
        if (!forceRefresh
            && _tokenRequestNotBeforeDate >= _timeProvider.GetUtcNow())
        {
            // This throw comes before the try block, so it is a plain Exception and does not mark
            // an auth failure in the status.
            throw new Exception($"Unable to send request for access token. Waiting for retry after time to elapse, will be available to retry the token request after {_tokenRequestNotBeforeDate}");
        }

        bool lockAcquired = false;

        try
        {
            // The wait ignores the caller's token and relies only on the timeout. If the timeout
            // elapses, the method returns null instead of throwing.
            lockAcquired = _semaphore.Wait(_options.SemaphoreLockTimeout, CancellationToken.None);
            if (lockAcquired)
            {
                // The token is checked again because another caller may have refreshed it while
                // this one waited on the semaphore.
                if (!_accessTokenCache.IsAccessTokenExpired())
                {
                    return _accessTokenCache.GetCachedAccessToken();
                }

                // The secret is kept so that it can be compared with the one in the response and
                // stored only when it has changed.
                string? deviceSecret = await _deviceSecretManager.RetrieveDeviceSecretAsync(CancellationToken.None);

                Dictionary<string, List<string>> identifiers = _deviceIdentifiersManager.GetIdentifiers();

                TokenRequest tokenRequest = new()
                {
                    Connector = new TokenRequest.ConnectorTokenRequest
                    {
                        CloudConnectorId = _settingsManager.GetCloudConnectorId(),
                        DeviceSecret = deviceSecret
                    },
                    Identifiers = identifiers,
                    Environment = new TokenRequest.EnvironmentTokenRequest
                    {
                        CurrentUser = Environment.UserName,
                        WorkingDirectory = Environment.CurrentDirectory
                    }
                };

                HttpClient httpClient = _httpClientFactory.CreateClient(HttpClientNames.Unauthenticated);

                using StringContent jsonRequestContent = new StringContent(
                    JsonConvert.SerializeObject(tokenRequest, Defaults.JsonSerializerSettings),
                    Encoding.UTF8,
                    "application/json");

                TokenResponse? response;

                try
                {
                    using HttpResponseMessage httpResponse = await Policies.TooManyRequestsRetryPolicy.ExecuteAsync(() =>
                    {
                        // A new message is built for each retry attempt because an
                        // HttpRequestMessage cannot be sent twice; only the JSON content is shared
                        // between attempts.
                        HttpRequestMessage req = new()
                        {
                            RequestUri = new Uri(new Uri(baseUrl), AUTH_TOKEN_ENDPOINT),
                            Content = jsonRequestContent,
                            Method = HttpMethod.Post
                        };
                        return httpClient.SendAsync(req, CancellationToken.None);
                    });

                    string content = await httpResponse.Content.ReadAsStringAsync(cancellationToken);

                    // For example, a 503 with a Retry-After delta of 30 seconds received at
                    // 10:00:00 makes non-forced calls throw until 10:00:30.
                    if (httpResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        //Extract retry-after-header
                        _tokenRequestNotBeforeDate = _timeProvider.GetUtcNow().Add(httpResponse.Headers.RetryAfter!.Delta!.Value);
                        throw new Exception(content);
                    }

                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        _logger.LogDebug("Unsuccessful request to retrieve the access token. Found status code: {statusCode}", httpResponse.StatusCode);

                        // 409 clears the stored cloud connector ID, so the next token request is
                        // built with whatever ID the settings manager then supplies.
                        if (httpResponse.StatusCode == HttpStatusCode.Conflict)
                        {
                            //clear cached cloudConnectorId
                            _logger.LogDebug("The device will recycle its cloudConnectorId and re-register itself with the cloud on next authentication attempt.");
                            _settingsManager.ClearCloudConnectorId();
                        }

                        // So that 401 and 403 are not retried by the policy adding authorization header
                        if (httpResponse.StatusCode is (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
                        {
                            throw new AuthenticationException(content);
                        }

                        throw new Exception(content);
                    }

                    string responseContent = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
                    response = JsonConvert.DeserializeObject<TokenResponse>(responseContent, Defaults.JsonSerializerSettings);
                }
                catch (Exception e)
                {
                    // Every failed request is counted here, once.
                    _logger.LogError(e, "Error deserializing authentication response");
                    // The metric is recorded through an empty action, so only the count is
                    // affected.
                    _performanceMetrics.WithMetric(MetricsConstants.AuthFailuresCount, () =>
                    {
                    });
                    throw new AuthenticationException(e.Message, e);
                }

                // If the body deserializes to null, nothing is cached and the method returns null,
                // yet success is still reported below.
                if (response != null)
                {
                    // The server may return a different secret, and only a changed secret is
                    // written back to the store.
                    if (response.DeviceSecret != deviceSecret)
                    {
                        await _deviceSecretManager.StoreDeviceSecretAsync(response.DeviceSecret, CancellationToken.None);
                    }

                    // The new token is cached before the execution context update, so a failure in
                    // that update still leaves the token cached.
                    _accessTokenCache.CacheAccessToken(response.Token);
                    await _executionContextUpdateService.UpdateExecutionContext(response.Token, CancellationToken.None);
                }

                token = response?.Token;

                // Clears any failure back-off in the shared status and raises its token-obtained
                // event.
                _authenticationStatus.SetAuthSuccess();
            }
            else
            {
                // Falls through to return the null token, so callers must treat null as "no token
                // yet".
                _logger.LogTrace(
                    "Couldn't enter semaphore to obtain authentication token after waiting for {seconds} seconds.",
                    _options.SemaphoreLockTimeout.TotalSeconds);
            }
        }
        catch (Exception e)
        {
            // Inner failures arrive here already wrapped in AuthenticationException and are
            // wrapped once more, keeping the same message. Each failure starts the status recovery
            // interval.
            _authenticationStatus.SetAuthFailure();

            _logger.LogDebug(e, "Unable to obtain authentication token.");

            throw new AuthenticationException(e.Message, e);
        }
        finally
        {
            if (lockAcquired)
            {
                // Release runs only when Wait succeeded. This SemaphoreSlim has no maximum count,
                // so an unmatched Release would let two callers in at once.
                _semaphore.Release();
            }
        }

        return token;
    }
}
