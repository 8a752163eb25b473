/*
 * Builds the Serilog pipeline for the running application. It writes to the console, to the
 * Windows Event Log for fatal events only, and through a batched, duplicate-limited wrapper to a
 * rolling file and, when the cached field configuration holds a connection string, to Application
 * Insights. ConfigureLoggingAsync reads the logs directory, the verbose setting and the cached
 * field configuration, sets the shared level switch and then fills the caller's
 * LoggerConfiguration. CreateLoggerAsync supplies a fresh configuration, using the application
 * code as the file prefix and the name as the event source, and builds it. Because the level
 * switch is injected and attached with ControlledBy, later changes to it alter the built logger's
 * minimum level.
 */
using System.IO.Abstractions;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Extensions.Serilog;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Light.GuardClauses;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Configuration;
using ILogger = Serilog.ILogger;
using ApplicationContext = Ellera.Platform.FieldManagement.OnSite.Common.Models.ApplicationContext;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[SmartAssembly.Attributes.ObfuscateTo("LoggerConfigurator")]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class LoggerConfigurator : ILoggerConfigurator
{
    private readonly ApplicationContext _applicationContext;
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly IOptionsMonitor<AggregatedLoggerOptions> _options;
    private readonly IFieldConfigurationCache _fieldConfigurationCache;
    private readonly Serilog.Core.LoggingLevelSwitch _loggingLevelSwitch;
    private readonly IFileSystem _fileSystemAccessor;
    private readonly ISettingsManager _settingsManager;
    private readonly IHostEnvironment _hostEnvironment;
    private readonly ISettingsEnricher _settingsEnricher;
    private readonly TelemetryConfiguration _telemetryConfiguration;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Renders the timestamp to milliseconds with its UTC offset, the level as three upper-case
    /// letters, and the source context; ":lj" prints strings unquoted and structured values as
    /// JSON.
    /// </summary>
    private readonly string _outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{SourceContext}] {Message:lj}{NewLine}{Exception}";
    /// <summary>
    /// Taken from the static Log when this object is constructed, so it writes to the global logger
    /// rather than the one this class builds.
    /// </summary>
    private readonly ILogger _logger = Log.ForContext("SourceContext", nameof(LoggerConfigurator), destructureObjects: false);

    public LoggerConfigurator(
        ApplicationContext applicationContext,
        IDirectoryRetriever directoryRetriever,
        IFieldConfigurationCache fieldConfigurationCache,
        IFileSystem fileSystemAccessor,
        ISettingsManager settingsManager,
        IHostEnvironment hostEnvironment,
        ISettingsEnricher settingsEnricher,
        IOptions<TelemetryConfiguration> telemetryConfigurationOptions,
        IOptionsMonitor<AggregatedLoggerOptions> options,
        TimeProvider timeProvider,
        Serilog.Core.LoggingLevelSwitch loggingLevelSwitch
        )
    {
        _applicationContext = applicationContext.MustNotBeNull();
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fieldConfigurationCache = fieldConfigurationCache.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
        _settingsManager = settingsManager.MustNotBeNull();
        _hostEnvironment = hostEnvironment.MustNotBeNull();
        _settingsEnricher = settingsEnricher.MustNotBeNull();
        // Only the resolved instance is kept; ConfigureLoggingAsync later overwrites its
        // ConnectionString, so every holder of this options value sees the change.
        _telemetryConfiguration = telemetryConfigurationOptions.MustNotBeNull().Value;
        _timeProvider = timeProvider.MustNotBeNull();
        _options = options.MustNotBeNull();
        _loggingLevelSwitch = loggingLevelSwitch.MustNotBeNull();
    }

    public async Task ConfigureLoggingAsync(string logFileName, string eventSourceName, LoggerConfiguration loggerConfiguration, CancellationToken stoppingToken)
    {
        var logsDirectory = _directoryRetriever.GetLogsDirectory();
        // A logFileName of "App" gives "App_.log"; with daily rolling, Serilog inserts the date
        // before the extension, so the files become App_<date>.log.
        var logFile = _fileSystemAccessor.Path.Combine(logsDirectory.FullName, logFileName + "_.log");
        var isVerboseLoggingEnabled = _settingsManager.GetVerboseLogging();

        //Get cached Field Configuration to configure Application Insights logging
        var cachedConfiguration = await _fieldConfigurationCache.GetCachedFieldConfigurationAsync(stoppingToken);

        _logger.Debug("Verbose logging is {verboseLoggingEnabledState}.", isVerboseLoggingEnabled ? "enabled" : "disabled");
        // The switch is set before it is attached below, so the chosen level is in place as soon
        // as the logger is built.
        _loggingLevelSwitch.SetVerboseLogging(isVerboseLoggingEnabled);

        // Events from Grpc, Microsoft and System below Warning are dropped whatever the switch
        // says. Destructured objects are cut at depth 4, 500 characters and 10 items. The
        // wrapper's rate limits come from the options' CurrentValue, read once here. Its flag is
        // true when no field configuration is cached or its environment is not Production.
        loggerConfiguration
            .MinimumLevel.ControlledBy(_loggingLevelSwitch)
            .MinimumLevel.Override("Grpc", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.With(_settingsEnricher)
            .Destructure.ToMaximumDepth(4)
            .Destructure.ToMaximumStringLength(500)
            .Destructure.ToMaximumCollectionCount(10)
            .WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, _outputTemplate)
            .WriteTo.EventLog(eventSourceName, manageEventSource: false, restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Fatal)
            .WriteTo.BatchedDuplicateLimitedSinkWrapper(
                _options.CurrentValue.LogRateMaxLimit,
                _options.CurrentValue.LogRateSampleWindow,
                _options.CurrentValue.RateLimitedLoggingInterval,
                cachedConfiguration == null || cachedConfiguration.Options.FieldEnvironment != Ellera.Platform.FieldManagement.Models.FieldConfiguration.EnvironmentType.Production,
                _timeProvider,
                writeTo =>
                {
                    // Each file holds at most 25 MiB (26,214,400 bytes) and rolls daily or when
                    // full, keeping 31 files. Shared mode allows several processes to write to the
                    // same file.
                    writeTo.File(logFile, Serilog.Events.LogEventLevel.Verbose, _outputTemplate, fileSizeLimitBytes: 1024 * 1024 * 25, shared: true, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 31);

                    // A failure here is logged and swallowed, so the file sink added above is kept
                    // and configuration goes on without Application Insights.
                    try
                    {
                        if (cachedConfiguration != null && !string.IsNullOrWhiteSpace(cachedConfiguration.Options.ApplicationInsightsConnectionString))
                        {
                            _telemetryConfiguration.ConnectionString = cachedConfiguration.Options.ApplicationInsightsConnectionString;
                            // Only Information and higher reach Application Insights, sent as
                            // trace telemetry.
                            writeTo.ApplicationInsights(_telemetryConfiguration, TelemetryConverter.Traces, Serilog.Events.LogEventLevel.Information);
                        }
                    }
                    catch (Exception error)
                    {
                        _logger.Error(error, "Failed to configure AppInsights sink.");
                    }
                })
            ;
    }

    /// <summary>
    /// Each call builds a new logger, but all of them share the injected level switch and telemetry
    /// configuration.
    /// </summary>
    public async Task<ILogger> CreateLoggerAsync(CancellationToken stoppingToken)
    {
        var loggerConfiguration = new LoggerConfiguration();
        await ConfigureLoggingAsync(_applicationContext.Code, _applicationContext.Name, loggerConfiguration, stoppingToken).ConfigureAwait(false);

        return loggerConfiguration.CreateLogger();
    }
}
