using System.Collections.Concurrent;
using System.Dynamic;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Microsoft.Extensions.Options;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Counts each run of a named method as an event in a sliding time window, and warns when the
/// count reaches the window's threshold. Nothing is counted while metrics collection is disabled.
/// </summary>
public class PerformanceMetrics(IOptions<PerformanceMetricsOptions> options, TimeProvider timeProvider, ILogger<PerformanceMetrics> logger)
    : IPerformanceMetrics
{
    private readonly ConcurrentDictionary<string, EventCountMetric> _metrics = new();

    public T? TryGetMetric<T>(string metricName) where T : IMetric, new() =>
        _metrics.TryGetValue(metricName, out var metric) && metric is T typed ? typed : default;

    public async Task<TResult> WithPerformanceMetricAsync<TResult>(string metricName, Func<Task<TResult>> method)
    {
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

    public object GetReportDetail() => _metrics.Values.Select(metric => metric.ToReport()).ToList();

    private void Count(string metricName)
    {
        if (!options.Value.MetricsCollectionEnabled)
        {
            return;
        }

        var metric = _metrics.GetOrAdd(metricName, name => new EventCountMetric(name,
            options.Value.AuthFailureEventCountMetricsOptions ?? new EventCountThresholdWithSlidingTimeWindowOptions(), timeProvider));
        metric.StartMeasurement();
        metric.StopMeasurement();
        if (metric.Count >= metric.Options.CountThreshold)
        {
            logger.LogWarning("{metricName} reached {count} events within {window}.", metricName, metric.Count, metric.Options.TimeWindow);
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
            lock (_events)
            {
                var windowStart = timeProvider.GetUtcNow() - Options.TimeWindow;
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
