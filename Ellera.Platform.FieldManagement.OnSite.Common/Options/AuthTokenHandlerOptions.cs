namespace Ellera.Platform.FieldManagement.OnSite.Common.Options;

/// <summary>
/// Auth token timing defaults, all in effect when configuration omits them.
/// </summary>
[Serializable]
public class AuthTokenHandlerOptions
{
    public TimeSpan GracePeriodMinimumInterval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Whole seconds. With the 60-second minimum, this suggests a grace period of 60 to 240
    /// seconds.
    /// </summary>
    public int GracePeriodRandomIntervalSeconds { get; set; } = 180;

    public TimeSpan SemaphoreLockTimeout { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    ///     Specifies the interval to wait in case previous attempts to obtain a valid auth token failed due to
    ///     an <see cref="System.Net.Http.HttpRequestException" /> e.g. due to TCP timeout. After this time elapsed, the next
    ///     request will result in a new authentication attempt and we hope to mitigate the underlying reason for
    ///     the transport failure e.g. TCP failure. If not, the same strategy (this wait) is in place until the time
    ///     comes for the next attempt.
    /// </summary>
    public TimeSpan AuthFailureRecoveryInterval { get; set; } = TimeSpan.FromHours(1);
}
