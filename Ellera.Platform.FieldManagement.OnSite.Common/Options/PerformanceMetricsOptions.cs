/*
 * Sets whether metrics are collected. Auth failures are counted against a threshold inside a
 * sliding window, which defaults to 8 events in 4 hours.
 */
namespace Ellera.Platform.FieldManagement.OnSite.Common.Options;

public class PerformanceMetricsOptions
{
    public bool MetricsCollectionEnabled { get; set; }

    public EventCountThresholdWithSlidingTimeWindowOptions AuthFailureEventCountMetricsOptions { get; set; } = null!;
}

public class EventCountThresholdWithSlidingTimeWindowOptions
{
    public int CountThreshold { get; set; } = 8;
    public TimeSpan TimeWindow { get; set; } = TimeSpan.FromHours(4);
}
