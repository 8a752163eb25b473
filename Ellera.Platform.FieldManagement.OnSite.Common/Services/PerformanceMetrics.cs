using System.Collections.Concurrent;
using System.Dynamic;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Microsoft.Extensions.Options;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Counts each run of a named method as an event in a sliding time window, and warns when the
/// count reaches the window's threshold. Nothing is counted while metrics collection is disabled.
/// </summary>
[ObfuscateTo("PerformanceMetrics")]
public class PerformanceMetrics(IOptions<PerformanceMetricsOptions> options, TimeProvider timeProvider, ILogger<PerformanceMetrics> logger)
    : IPerformanceMetrics
{
    private readonly IOptions<PerformanceMetricsOptions> _options = options.MustNotBeNull();
    private readonly TimeProvider _timeProvider = timeProvider.MustNotBeNull();
    private readonly ILogger<PerformanceMetrics> _logger = logger.MustNotBeNull();
    /// <summary>
    /// One metric per name, shared by every caller that uses that name. Entries are never removed,
    /// so each distinct name keeps its queue for the life of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, EventCountMetric> _metrics = new();

    /// <summary>
    /// Returns default when the name has never been counted or its metric is not a T.
    /// </summary>
    public T? TryGetMetric<T>(string metricName) where T : IMetric, new() =>
        _metrics.TryGetValue(metricName, out var metric) && metric is T typed ? typed : default;

    public async Task<TResult> WithPerformanceMetricAsync<TResult>(string metricName, Func<Task<TResult>> method)
    {
        // The event is counted before the method starts, so a call that throws or never completes
        // still counts.
        Count(metricName);
        return await method().ConfigureAwait(false);
    }

    public async Task WithPerformanceMetricAsync(string metricName, Func<Task> method)
    {
        Count(metricName);
        await method().ConfigureAwait(false);
    }

    public void WithMetric(string metricName, Action method)
    {
        Count(metricName);
        method();
    }

    /// <summary>
    /// Each report reads Count, which first drops expired events, so the figures match the window
    /// at report time.
    /// </summary>
    public object GetReportDetail() => _metrics.Values.Select(metric => metric.ToReport()).ToList();

    private void Count(string metricName)
    {
        // When collection is disabled no metric is created, but the wrapped method still runs.
        if (!_options.Value.MetricsCollectionEnabled)
        {
            return;
        }

        // Every name gets the same threshold options, and defaults when that section is null. The
        // options are captured when the metric is created. Under contention GetOrAdd may run the
        // factory more than once, but only one metric is stored.
        var metric = _metrics.GetOrAdd(metricName, name => new EventCountMetric(name,
            _options.Value.AuthFailureEventCountMetricsOptions ?? new EventCountThresholdWithSlidingTimeWindowOptions(), _timeProvider));
        metric.StartMeasurement();
        metric.StopMeasurement();
        // The warning repeats on every counted event while the count is at or above the threshold.
        // With a threshold of 5, the 5th, 6th and later events in the window each log.
        if (metric.Count >= metric.Options.CountThreshold)
        {
            _logger.LogWarning("{metricName} reached {count} events within {window}.", metricName, metric.Count, metric.Options.TimeWindow);
        }
    }
}

/// <summary>
/// The number of events in the last <see cref="EventCountThresholdWithSlidingTimeWindowOptions.TimeWindow" />.
/// </summary>
public class EventCountMetric(string metricName, EventCountThresholdWithSlidingTimeWindowOptions options, TimeProvider timeProvider) : IMetric
{
    private readonly Queue<DateTimeOffset> _events = new();

    public string MetricName { get; } = metricName;

    public EventCountThresholdWithSlidingTimeWindowOptions Options { get; } = options;

    public int Count
    {
        get
        {
            // Reading Count changes the queue, so it takes the same lock as StartMeasurement.
            lock (_events)
            {
                var windowStart = timeProvider.GetUtcNow() - Options.TimeWindow;
                // Events are enqueued oldest first, so pruning stops at the first event still
                // inside the window. An event exactly one window old is dropped: with a 60 s
                // window, an event from 60 s ago goes and one from 59 s ago stays.
                while (_events.Count > 0 && _events.Peek() <= windowStart)
                {
                    _events.Dequeue();
                }

                return _events.Count;
            }
        }
    }

    public void StartMeasurement()
    {
        lock (_events)
        {
            _events.Enqueue(timeProvider.GetUtcNow());
        }
    }

    public void StopMeasurement()
    {
    }

    public ExpandoObject ToReport()
    {
        dynamic report = new ExpandoObject();
        report.MetricName = MetricName;
        report.Count = Count;
        report.CountThreshold = Options.CountThreshold;
        report.TimeWindow = Options.TimeWindow;
        return report;
    }
}
