namespace Ellera.Platform.FieldManagement.OnSite.Common.Options;

/// <summary>
/// Rate-limit settings for repeated log events. With no defaults, zero values apply unless
/// configuration supplies them.
/// </summary>
[Serializable]
public class AggregatedLoggerOptions
{
    // The maximum number of times a log event will be logged whilst the below window is active before the logger temporairly stops logging.
    public int LogRateMaxLimit { get; set; }

    // The window of time to count the log event logging.
    public TimeSpan LogRateSampleWindow { get; set; }

    // How often to report the number of log events that were temporairly forced to not be logged.
    public TimeSpan RateLimitedLoggingInterval { get; set; }
}
