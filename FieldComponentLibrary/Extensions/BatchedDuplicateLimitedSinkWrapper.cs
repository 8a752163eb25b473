using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Parsing;

namespace Ellera.FieldComponentLibrary.Extensions.Serilog;

public static class BatchedDuplicateLimitedSinkWrapperExtensions
{
    /// <summary>
    /// Wraps the sinks that <paramref name="configureWrappedSinks" /> adds so that the same message
    /// template is written at most <paramref name="logRateMaxLimit" /> times in each
    /// <paramref name="logRateSampleWindow" />; how many were held back is written at most once per
    /// <paramref name="rateLimitedLoggingInterval" />. With <paramref name="passThrough" /> every
    /// event is written.
    /// </summary>
    public static LoggerConfiguration BatchedDuplicateLimitedSinkWrapper(this LoggerSinkConfiguration sinkConfiguration,
        int logRateMaxLimit, TimeSpan logRateSampleWindow, TimeSpan rateLimitedLoggingInterval, bool passThrough,
        TimeProvider timeProvider, Action<LoggerSinkConfiguration> configureWrappedSinks) =>
        LoggerSinkConfiguration.Wrap(sinkConfiguration,
            sink => passThrough ? sink : new DuplicateLimitedSink(sink, logRateMaxLimit, logRateSampleWindow, rateLimitedLoggingInterval, timeProvider),
            configureWrappedSinks);
}

public sealed class DuplicateLimitedSink(ILogEventSink inner, int maxLimit, TimeSpan sampleWindow, TimeSpan reportInterval, TimeProvider timeProvider)
    : ILogEventSink, IDisposable
{
    private static readonly MessageTemplate HeldBackTemplate =
        new MessageTemplateParser().Parse("{HeldBackCount} events of {MessageTemplate} were held back by the log rate limit.");

    private readonly Dictionary<string, (DateTimeOffset WindowStart, int Count, int HeldBack)> _counts = new();
    private DateTimeOffset _lastReport = timeProvider.GetUtcNow();

    public void Emit(LogEvent logEvent)
    {
        var now = timeProvider.GetUtcNow();
        bool write;
        List<LogEvent>? reports = null;
        lock (_counts)
        {
            var key = logEvent.MessageTemplate.Text;
            var (windowStart, count, heldBack) = _counts.GetValueOrDefault(key, (now, 0, 0));
            if (now - windowStart >= sampleWindow)
            {
                (windowStart, count) = (now, 0);
            }

            write = ++count <= maxLimit;
            _counts[key] = (windowStart, count, write ? heldBack : heldBack + 1);

            if (now - _lastReport >= reportInterval)
            {
                _lastReport = now;
                foreach (var (template, state) in _counts.Where(pair => pair.Value.HeldBack > 0).ToList())
                {
                    (reports ??= []).Add(new LogEvent(now, LogEventLevel.Warning, null, HeldBackTemplate,
                        [new LogEventProperty("HeldBackCount", new ScalarValue(state.HeldBack)), new LogEventProperty("MessageTemplate", new ScalarValue(template))]));
                    _counts[template] = state with { HeldBack = 0 };
                }
            }
        }

        if (write)
        {
            inner.Emit(logEvent);
        }

        reports?.ForEach(inner.Emit);
    }

    public void Dispose() => (inner as IDisposable)?.Dispose();
}
