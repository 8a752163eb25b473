using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Caches;

/// <summary>
/// In-memory authentication token cache for a single access token.
/// </summary>
public class AccessTokenCache : IAccessTokenCache
{
    /// <summary>
    /// The options value is read once at construction, so later changes to the grace settings do
    /// not reach this cache.
    /// </summary>
    private readonly AuthTokenHandlerOptions _options;
    /// <summary>
    /// Random is not thread safe, so concurrent CacheAccessToken calls can disturb the random grace
    /// sequence.
    /// </summary>
    private readonly Random _random = new();
    private readonly TimeProvider _timeProvider;
    private DateTime? _tokenExpiryDateUtc;
    private string? _accessToken;

    /// <summary>
    /// Creates an instance of <see cref="AccessTokenCache" />.
    /// </summary>
    public AccessTokenCache(IOptions<AuthTokenHandlerOptions> options, TimeProvider timeProvider)
    {
        _timeProvider = Check.MustNotBeNull(timeProvider);
        _options = Check.MustNotBeNull(options).Value;
    }

    /// <summary>
    /// Determines if the currently stored authentication token has expired.
    /// </summary>
    /// <returns><c>Yes</c> if the token has expired, otherwise <c>no</c>.</returns>
    /// <remarks>
    /// The token is deemed to be expired if the current time is past the expiry time.
    /// For safety a grace period is subtracted from the expiry time so that we can factor in lag between the Connector and
    /// API and any clock drifts.
    /// The grace period is a near random number between gracePeriodMinimumInterval value and the (gracePeriodMinimumInterval +
    /// gracePeriodRandomIntervalSeconds value).
    /// </remarks>
    public bool IsAccessTokenExpired()
    {
        // With no expiry recorded, either before any token or after ClearAccessToken, the token is
        // always treated as expired.
        if (_tokenExpiryDateUtc is not null)
        {
            var currentTimeUtc = _timeProvider.GetUtcNow();

            // The expiry already has the grace period taken off, so this trips before the token's
            // real exp claim.
            return currentTimeUtc > _tokenExpiryDateUtc;
        }

        return true;
    }

    /// <summary>
    /// Caches the provided authentication token and computes its expiry time.
    /// </summary>
    public void CacheAccessToken(string? accessToken)
    {
        // A null token is ignored and the previous token and its expiry stay cached.
        if (accessToken is null)
        {
            return;
        }

        // Next(n) yields 0 to n - 1 whole seconds; a setting of 0 gives no random part, and a
        // negative one throws.
        var gracePeriodRandomSeconds = TimeSpan.FromSeconds(_random.Next(_options.GracePeriodRandomIntervalSeconds));
        // Example: a 60 s minimum and 30 random seconds give a grace of 60 to 89 s before the exp
        // claim.
        var gracePeriod = _options.GracePeriodMinimumInterval + gracePeriodRandomSeconds;

        var jwtSecurityTokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        // The token is only parsed, not validated, and a malformed string throws here before
        // anything is stored.
        var securityToken = jwtSecurityTokenHandler.ReadJwtToken(accessToken);
        // ValidTo is already UTC; a token without an exp claim yields DateTime.MinValue, which
        // then counts as expired.
        _tokenExpiryDateUtc = securityToken.ValidTo.ToUniversalTime() - gracePeriod;
        // Set after the expiry so a parse failure leaves the old token and expiry together.
        _accessToken = accessToken;
    }

    /// <summary>
    /// Gets the currently cached authentication token.
    /// </summary>
    /// <returns>An authentication token if present, otherwise <c>null</c>.</returns>
    public string? GetCachedAccessToken() => _accessToken;

    /// <summary>
    /// Removes the cached authentication token and resets any prior stored metadata such as expiry dates.
    /// </summary>
    public void ClearAccessToken()
    {
        (_tokenExpiryDateUtc, _accessToken) = (null, null);
    }
}
