using System.IdentityModel.Tokens.Jwt;
using Ellera.Platform.FieldManagement.OnSite.Common.Caches;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Common;

public class AuthenticationRuleTests
{
    private static readonly AuthTokenHandlerOptions Options = new()
    {
        AuthFailureRecoveryInterval = TimeSpan.FromMinutes(10), GracePeriodMinimumInterval = TimeSpan.FromSeconds(60), GracePeriodRandomIntervalSeconds = 30
    };

    [Fact]
    public void A_failure_holds_tokens_back_for_the_recovery_interval_and_a_success_ends_the_failure_mode()
    {
        var time = new FakeTimeProvider(DateTimeOffset.Parse("2026-12-01T00:00:00Z"));
        var status = new AuthenticationStatus(time, Microsoft.Extensions.Options.Options.Create(Options));
        var obtained = 0;
        status.AuthTokenObtained += () => obtained++;

        status.SetAuthFailure();
        Assert.True(status.IsInSustainedFailureMode);
        time.Advance(TimeSpan.FromMinutes(9));
        Assert.False(status.IsAuthTokenAvailable());
        status.SetAuthFailure();
        time.Advance(TimeSpan.FromMinutes(9));
        Assert.False(status.IsAuthTokenAvailable());
        time.Advance(TimeSpan.FromMinutes(1));
        Assert.True(status.IsAuthTokenAvailable());
        Assert.True(status.IsInSustainedFailureMode);

        status.SetAuthSuccess();
        Assert.False(status.IsInSustainedFailureMode);
        Assert.Equal(1, obtained);
    }

    [Fact]
    public void A_cached_token_expires_a_grace_period_before_its_exp_claim()
    {
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var cache = new AccessTokenCache(Microsoft.Extensions.Options.Options.Create(Options), time);
        Assert.True(cache.IsAccessTokenExpired());

        var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(notBefore: time.GetUtcNow().UtcDateTime.AddMinutes(-1), expires: time.GetUtcNow().UtcDateTime.AddMinutes(10)));
        cache.CacheAccessToken(token);
        cache.CacheAccessToken(null);
        Assert.Equal(token, cache.GetCachedAccessToken());

        time.Advance(TimeSpan.FromMinutes(10) - TimeSpan.FromSeconds(91));
        Assert.False(cache.IsAccessTokenExpired());
        time.Advance(TimeSpan.FromSeconds(32));
        Assert.True(cache.IsAccessTokenExpired());

        cache.ClearAccessToken();
        Assert.Null(cache.GetCachedAccessToken());
    }
}
