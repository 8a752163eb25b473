using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;

/// <summary>
/// A hosted service that runs <see cref="ExecuteAsync(Guid, CancellationToken)" /> after an initial
/// delay and then every <see cref="Interval" />, which is read again before each wait. A tick that
/// throws is logged and the loop goes on.
/// </summary>
public abstract class TimedBackgroundService<T> : BackgroundService where T : class
{
    private readonly TimeSpan _initialDelay;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Delays must be zero or positive. Task.Delay throws for other negatives except -1 ms, which
    /// waits forever, and that exception ends the service.
    /// </summary>
    protected TimedBackgroundService(TimeSpan interval, TimeSpan initialDelay, ILogger<T> logger, TimeProvider timeProvider)
    {
        Interval = interval;
        _initialDelay = initialDelay;
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// A change takes effect at the next wait, not one already in progress.
    /// </summary>
    public TimeSpan Interval { get; set; }

    protected ILogger<T> Logger { get; }

    protected abstract Task ExecuteAsync(Guid correlationId, CancellationToken cancellationToken);

    /// <summary>
    /// Sealed so that derived classes write only the per-tick overload.
    /// </summary>
    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Logger.LogInformation("{service} starts in {initialDelay}, then runs every {interval}.", typeof(T).Name, _initialDelay, Interval);
        try
        {
            // Cancellation during this delay ends the service quietly through the catch below.
            await Task.Delay(_initialDelay, _timeProvider, stoppingToken).ConfigureAwait(false);
            for (var tick = 1; !stoppingToken.IsCancellationRequested; tick++)
            {
                var correlationId = Guid.NewGuid();
                // Everything logged during the tick carries its CorrelationId.
                using (Logger.BeginScope(new Dictionary<string, object> { ["CorrelationId"] = correlationId }))
                {
                    // Only the first tick logs at Information, to keep later ticks quiet.
                    Logger.Log(tick == 1 ? LogLevel.Information : LogLevel.Debug, "{service} tick {tick} ({correlationId}) started.", typeof(T).Name, tick, correlationId);
                    try
                    {
                        await ExecuteAsync(correlationId, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                    {
                        Logger.LogError(exception, "{service} tick {tick} ({correlationId}) failed.", typeof(T).Name, tick, correlationId);
                    }
                }

                // The wait starts after the tick ends, so ticks are Interval plus run time apart,
                // not a fixed period.
                await Task.Delay(Interval, _timeProvider, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
