using System.Runtime.Versioning;
using System.Threading;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;

/// <summary>
/// Contains extension methods for <see cref="WebApplicationBuilder"/>.
/// Provides methods for adding standard logging configuration to the web application builder.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WebApplicationBuilderExtensionMethods
{
    #region Methods

    /// <summary>
    /// Configures the specified <see cref="WebApplicationBuilder"/> with standard logging capabilities.
    /// Adds telemetry initialization, hot-swappable logging, and service configurations.
    /// </summary>
    /// <param name="builder">The <see cref="WebApplicationBuilder"/> instance to add logging to.</param>
    /// <param name="applicationContext">The <see cref="ApplicationContext"/> containing logging parameters.</param>
    /// <param name="stoppingToken">The <see cref="CancellationToken"/> to signal when the application is stopping.</param>
    public static void AddStandardLogging(this WebApplicationBuilder builder,
        ApplicationContext applicationContext, CancellationToken stoppingToken)
    {
        // This mirrors the IHostBuilder overload. The context's Code becomes the log file name and
        // its Name the event source.
        builder.Services.Configure<TelemetryConfiguration>(config =>
        {
            config.TelemetryInitializers.Add(new TelemetryInitialiser(applicationContext.CloudRoleName));
        });
        builder.Services.AddSingleton<ILoggerConfigurator, LoggerConfigurator>();
        builder.Services.AddSingleton<ISettingsEnricher, SettingsEnricher>();
        // A single switch instance shared across the app, so one level change applies everywhere.
        builder.Services.AddSingleton(new Serilog.Core.LoggingLevelSwitch());
        // The callback is synchronous, so the async setup is blocked on here. Cancellation makes
        // Wait throw and stops the host from building.
        builder.Host.UseSerilog((_, provider, configuration) =>
            provider.GetRequiredService<ILoggerConfigurator>()
                .ConfigureLoggingAsync(applicationContext.Code, applicationContext.Name, configuration, stoppingToken)
                .Wait(stoppingToken));
    }

    #endregion
}
