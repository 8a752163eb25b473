/*
 * Periodically asks IWindowsServiceManager to start a configured Windows service and tracks
 * consecutive failed attempts. After a configured number of failures it switches the base Interval
 * from ServicePollingInterval to ServicePollingLongInterval, and back after a success. The counter
 * and mode live in volatile fields shared between cycles. SetModeAndInterval runs after every
 * cycle, whatever its outcome, so both settings and the threshold are re-read each time.
 */
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Microsoft.Extensions.Hosting;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;

/// <summary>
/// Background service for checking the health of a Windows service.
/// </summary>
[ObfuscateTo("WindowsServiceMonitorBackgroundService")]
public class WindowsServiceMonitorBackgroundService : TimedBackgroundService<WindowsServiceMonitorBackgroundService>
{
    private readonly ILazyConfigurator _lazyConfigurator;
    private readonly ServiceCheckConfiguration _serviceCheckConfiguration;
    private readonly IWindowsServiceManager _windowsServiceManager;
    /// <summary>
    /// True while the failure count is at or above the configured threshold. It is read when
    /// choosing the log level and when choosing the interval.
    /// </summary>
    private volatile bool _longIntervalMode;
    /// <summary>
    /// Counts cycles since the last success that confirmed the service was running. Cancelled and
    /// errored cycles also count.
    /// </summary>
    private volatile int _startAttemptsMade;

    public WindowsServiceMonitorBackgroundService(
        ApplicationContext applicationContext,
        ServiceCheckConfiguration serviceCheckConfiguration,
        IWindowsServiceManager windowsServiceManager,
        TimeProvider timeProvider,
        IHostApplicationLifetime hostApplicationLifetime,
        ILogger<WindowsServiceMonitorBackgroundService> logger,
        ILazyConfigurator lazyConfigurator)
        : base(
            lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys
                .ServicePollingInterval),
            Debugger.IsAttached ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(30 + Random.Shared.Next(40)),
            logger,
            timeProvider)
    {
        _lazyConfigurator = Check.MustNotBeNull(lazyConfigurator);
        _serviceCheckConfiguration = Check.MustNotBeNull(serviceCheckConfiguration);
        _windowsServiceManager = Check.MustNotBeNull(windowsServiceManager);

        // There's risk that the service may be stopped by a Control Refresh Restart.
        // Ensure the service monitor is stopped cleanly itself first.
        if (applicationContext.Code == ApplicationContext.FieldController.Code)
        {
            // The returned StopAsync task is not awaited. Registration happens only when the
            // application context code matches FieldController.
            hostApplicationLifetime.ApplicationStopping.Register(() => StopAsync(CancellationToken.None));
        }
    }

    protected override async Task ExecuteAsync(Guid correlationId, CancellationToken stoppingToken)
    {
        try
        {
            // The increment comes before the call, so the first check is logged as attempt 1.
            _startAttemptsMade++;

            Logger.LogTrace("Checking {service} health, attempt {attempt}",
                _serviceCheckConfiguration.WindowsServiceToCheck,
                _startAttemptsMade);

            var serviceIsRunning = await _windowsServiceManager
                .StartServiceAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck,
                    _serviceCheckConfiguration.WindowsServiceToCheck)
                .ConfigureAwait(false);

            if (serviceIsRunning)
            {
                // A successful start or already-running service resets the count, which lets
                // SetModeAndInterval leave long mode on this cycle.
                _startAttemptsMade = 0;

                Logger.LogTrace("Service {service} is running", _serviceCheckConfiguration.WindowsServiceToCheck);
            }
            else
            {
                // The mode used here is still last cycle's, because SetModeAndInterval runs
                // afterwards. With a threshold of 3, the third failure logs at Debug and switches
                // to long mode, so Warning first appears on the fourth.
                Logger.Log(_longIntervalMode ? LogLevel.Warning : LogLevel.Debug,
                    "Service {service} could not be started after {attempt} start attempts",
                    _serviceCheckConfiguration.WindowsServiceToCheck, _startAttemptsMade);
            }
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is only traced. The attempt count stays incremented.
            Logger.LogTrace(ex,
                "Service {service} could not be started on attempt {attempt} because the operation was cancelled",
                _serviceCheckConfiguration.WindowsServiceToCheck, _startAttemptsMade);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Service {service} could not be started on attempt {attempt} because of an error",
                _serviceCheckConfiguration.WindowsServiceToCheck, _startAttemptsMade);
        }
        finally
        {
            // This runs in finally, so the interval is updated after success, failure,
            // cancellation or error alike.
            SetModeAndInterval();
        }
    }

    private void SetModeAndInterval()
    {
        // Example with a threshold of 3: counts 1 and 2 stay normal, 3 switches to long, and a
        // later success resetting the count to 0 switches back.
        var usingLongInterval = _startAttemptsMade >=
                                _lazyConfigurator.GetFieldConfigurationSetting<int>(CommonConfigurationKeys
                                    .ServiceRestartAttemptsBeforeLongIntervalMode);

        if (_longIntervalMode != usingLongInterval)
        {
            Logger.LogTrace("Changing interval mode to {intervalMode} as {attempts} start attempts have been " +
                            "made since last successful health check",
                usingLongInterval ? "long" : "normal", _startAttemptsMade);
            _longIntervalMode = usingLongInterval;
        }

        var pollingIntervalLong = _lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys
            .ServicePollingLongInterval);
        var pollingInterval =
            _lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys.ServicePollingInterval);

        // Interval is reassigned on every cycle, so a changed polling setting takes effect after
        // the next check even when the mode is unchanged.
        Interval = _longIntervalMode ? pollingIntervalLong : pollingInterval;
    }
}
