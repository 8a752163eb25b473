using System;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using System.Threading.Tasks;

namespace Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;

/// <summary>
/// Contains extension methods for <see cref="TimedBackgroundService{T}"/>.
/// Provides methods for configuring timed background services.
/// </summary>
public static class TimedBackgroundServiceExtensionMethods
{
    #region Methods

    /// <summary>
    /// Sets up automatic interval updates for a background service based on configuration settings.
    /// </summary>
    /// <typeparam name="T">The type of configuration object that determines if the service should execute.</typeparam>
    /// <param name="backgroundService">The timed background service to configure.</param>
    /// <param name="logger">The logger to record interval changes.</param>
    /// <param name="lazyConfigurator">The configurator for accessing lazy configuration settings.</param>
    /// <param name="intervalSettingName">The name of the setting containing the execution interval.</param>
    public static void WithInterval<T>(this TimedBackgroundService<T> backgroundService, ILogger logger, ILazyConfigurator lazyConfigurator, string intervalSettingName)
        where T : class
    {
        // The callback runs on the initial load and after every configuration change, so the
        // interval follows the setting without a restart.
        lazyConfigurator.LazyConfigSettingProvider.OnLoadOrConfigurationChangedAsync((_, currentConfigSettings) =>
        {
            var interval = lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(intervalSettingName, currentConfigSettings);
            // The interval is only assigned and logged on an actual change, so reloads that leave
            // the value the same produce no log noise.
            if (backgroundService.Interval != interval)
            {
                backgroundService.Interval = interval;
                logger.LogDebug("Interval setting named {intervalSettingName} was changed to {intervalSettingValue}", intervalSettingName, interval);
            }
            return Task.CompletedTask;
        });
    }

    #endregion
}
