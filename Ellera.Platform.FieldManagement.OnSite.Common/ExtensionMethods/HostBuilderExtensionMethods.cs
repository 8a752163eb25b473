using System.Runtime.Versioning;
using System.Threading;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;

/// <summary>
/// Contains extension methods for <see cref="IHostBuilder"/>.
/// Provides methods for adding standard logging configuration to the builder.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HostBuilderExtensionMethods
{
    #region Methods

    /// <summary>
    /// Configures the specified <see cref="IHostBuilder"/> with standard logging capabilities.
    /// Adds telemetry initialization, hot-swappable logging, and service configurations.
    /// </summary>
    /// <param name="builder">The <see cref="IHostBuilder"/> instance to add logging to.</param>
    /// <param name="applicationContext">The <see cref="ApplicationContext"/> containing logging parameters.</param>
    /// <param name="stoppingToken">The <see cref="CancellationToken"/> to signal when the application is stopping.</param>
    public static void AddStandardLogging(this IHostBuilder builder, ApplicationContext applicationContext,
        CancellationToken stoppingToken)
    {
        // Forwards the context's Code as the log file base name and its Name as the event source
        // name, so both overloads configure logging the same way.
        builder.AddStandardLogging(applicationContext.CloudRoleName, applicationContext.Code, applicationContext.Name,
            stoppingToken);
    }

    /// <summary>
    /// Configures the specified <see cref="IHostBuilder"/> with standard logging capabilities.
    /// Adds telemetry initialization, hot-swappable logging, and service configurations.
    /// </summary>
    /// <param name="builder">The <see cref="IHostBuilder"/> instance to add logging to.</param>
    /// <param name="cloudRoleName">The name of the cloud role for telemetry initialization.</param>
    /// <param name="logFileName">The base name of the log file.</param>
    /// <param name="eventSourceName">The name of the event source for logging.</param>
    /// <param name="stoppingToken">The <see cref="CancellationToken"/> to signal when the application is stopping.</param>
    public static void AddStandardLogging(this IHostBuilder builder, string cloudRoleName, string logFileName, string eventSourceName, CancellationToken stoppingToken)
    {
        builder.ConfigureServices(
            services =>
            {
                // The initialiser is added each time the options are built and stamps every
                // telemetry item with this cloud role name.
                services.Configure<TelemetryConfiguration>(config =>
                {
                    config.TelemetryInitializers.Add(new TelemetryInitialiser(cloudRoleName));
                });
                services.AddSingleton<ILoggerConfigurator, LoggerConfigurator>();
                services.AddSingleton<ISettingsEnricher, SettingsEnricher>();
                // A single shared switch, so changing its level (for example with
                // SetVerboseLogging) affects every logger built from it.
                services.AddSingleton(new Serilog.Core.LoggingLevelSwitch());
            });

        // The UseSerilog callback is synchronous, so the async configuration is blocked on here.
        // If the token is cancelled, Wait throws OperationCanceledException and host building
        // fails.
        builder.UseSerilog((_, provider, configuration) =>
            provider.GetRequiredService<ILoggerConfigurator>()
                .ConfigureLoggingAsync(logFileName, eventSourceName, configuration, stoppingToken)
                .Wait(stoppingToken));
    }
    #endregion
}
