using System.IO.Abstractions;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Abstractions.Services;
using Ellera.FieldComponentLibrary.Premier.Extensions;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Interfaces;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Services;
using Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Caches;
using Ellera.Platform.FieldManagement.OnSite.Common.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.ExecutionContext;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Serilog.Extensions.Logging;

namespace Ellera.Platform.FieldManagement.OnSite.FieldController;

/// <summary>
/// The Field Controller's services, joined as the program runs them.
/// </summary>
public static class FieldControllerServices
{
    public static IServiceCollection AddFieldController(this IServiceCollection services, IConfiguration configuration,
        ServiceCommandLineArgumentOptions commandLineOptions)
    {
        services.Configure<ConfigurationOptions>(configuration.GetSection(nameof(ConfigurationOptions)))
            .Configure<AuthTokenHandlerOptions>(configuration.GetSection(nameof(AuthTokenHandlerOptions)))
            .Configure<PerformanceMetricsOptions>(configuration.GetSection(nameof(PerformanceMetricsOptions)))
            .Configure<AggregatedLoggerOptions>(configuration.GetSection(nameof(AggregatedLoggerOptions)));

        services.AddSingleton(ApplicationContext.FieldController)
            .AddSingleton(new ServiceCheckConfiguration
            {
                WindowsServicePerformingTheCheck = WindowsService.FieldController, WindowsServiceToCheck = WindowsService.FieldRecoveryAgent
            })
            .AddSingleton(TimeProvider.System)
            .AddSingleton<IFileSystem, FileSystem>()
            .AddMemoryCache()
            .AddSingleton<ISyncPolicy>(Policies.FileAccessRetryPolicy)
            .AddSingleton(typeof(ILazyConfigurationProvider<>), typeof(LazyConfigurationProvider<>));

        services.AddTransient<AuthenticationHandler>();
        services.AddHttpClient(HttpClientNames.Authenticated).AddHttpMessageHandler<AuthenticationHandler>();
        services.AddHttpClient(HttpClientNames.Unauthenticated);
        services.AddHttpClient<IFileDownloader, FileDownloader>();
        services.AddSingleton<Func<IFileDownloader>>(provider => provider.GetRequiredService<IFileDownloader>);

        // The maker's library.
        services.AddSingleton<IEnvironmentInformationRetriever, EnvironmentInformationRetriever>()
            .AddSingleton<IDirectoryRetriever>(provider => new DirectoryRetriever(provider.GetRequiredService<IFileSystem>(),
                OperatingSystem.IsWindows() ? null : configuration["StandIns:SpecialFoldersRoot"]))
            .AddSingleton<ICryptor>(provider => new Cryptor(cancellationToken =>
                provider.GetRequiredService<IEncryptionKeyManager>().RetrieveResilientFileEncryptionKeyAsync(cancellationToken)!))
            .AddSingleton<ISignatureVerifier, SignatureVerifier>();

        // Common.
        services.AddSingleton<IAccessTokenCache, AccessTokenCache>()
            .AddSingleton<IAuthenticationManager, AuthenticationManager>()
            .AddSingleton<IAuthenticationStatus, AuthenticationStatus>()
            .AddSingleton<ICompressionManager, CompressionManager>()
            .AddSingleton<IConfigurationSettingsStoreUpdate, NullConfigurationStoreSettingsUpdate>()
            .AddSingleton<IDeviceIdentifiersManager, DeviceIdentifiersManager>()
            .AddSingleton<IDeviceSecretManager, DeviceSecretManager>()
            .AddSingleton<IDeviceStateRetriever, DeviceStateRetriever>()
            .AddSingleton<IDotNetInstallationManager, DotNetInstallationManager>()
            .AddSingleton<IDotNetRuntimeManager, DotNetRuntimeManager>()
            // The logger is configured from the encrypted configuration cache, which needs this key
            // keeper; its own logger therefore writes through Serilog's static logger rather than the
            // logger factory that is being built.
            .AddSingleton<IEncryptionKeyManager>(provider => new EncryptionKeyManager(provider.GetRequiredService<ICryptor>(),
                provider.GetRequiredService<ISettingsManager>(), new SerilogLoggerFactory().CreateLogger<EncryptionKeyManager>()))
            .AddSingleton<IEventLogEntryExtractor, EventLogEntryExtractor>()
            .AddSingleton<FieldControllerExecutionContext>()
            .AddSingleton<IExecutionContextUpdateService, ExecutionContextUpdateService>()
            .AddSingleton<IFieldConfigurationCache, FieldConfigurationCache>()
            .AddSingleton<IFieldConfigurationManager, FieldConfigurationManager>()
            .AddSingleton<IFieldMaintenanceManager, FieldMaintenanceManager>()
            .AddSingleton<IFieldManagementApiManager, FieldManagementApiManager>()
            .AddSingleton<IFieldManagementApiUrlProvider, FieldConfigOptionsFieldManagementApiUrlProvider>()
            .AddSingleton<IFieldManagementRemediation, FieldManagementRemediation>()
            .AddSingleton<IFieldManagementUninstall, FieldManagementUninstall>()
            .AddSingleton<IFileAssistant, FileAssistant>()
            .AddSingleton<IHaloUninstaller, HaloUninstaller>()
            .AddSingleton<IInstallationCleanupManager, InstallationCleanupManager>()
            .AddSingleton<IInstallationManager, InstallationManager>()
            .AddSingleton<ILazyConfigurator, LazyConfigurator>()
            .AddSingleton<ILockFileManager, LockFileManager>()
            .AddSingleton<IOneTimeActionRunner, OneTimeActionRunner>()
            .AddSingleton<IPerformanceMetrics, PerformanceMetrics>()
            .AddSingleton<IPremierManager, PremierManager>()
            .AddSingleton<IProcessFactory, ProcessFactory>()
            .AddSingleton<IRebootPendingManager, RebootPendingManager>()
            .AddSingleton<IRegistryPorter, RegistryPorter>()
            .AddSingleton<IScheduledTaskManager, ScheduledTaskManager>()
            .AddSingleton<IServiceProviderWrapper, ServiceProviderWrapper>()
            .AddSingleton<ISettingsManager, SettingsManager>()
            .AddSingleton<IUninstallManager, UninstallManager>()
            .AddSingleton<IUpdateManager, UpdateManager>()
            .AddSingleton<IVersionRetriever, VersionRetriever>()
            .AddSingleton<IWindowsServiceManager, WindowsServiceManager>();

        // Premier and the device state reports.
        services.AddPremierDatabaseConnectorApiServices()
            .AddSingleton<ISqlConnectionClient, SqlConnectionClient>()
            .AddSingleton<IDeviceStateManager, DeviceStateManager>()
            .AddSingleton<IDiagnosticReportManager, DiagnosticReportManager>();

        // The registry: Windows' own, or off Windows the file that stands in for it.
        services.AddSingleton<IRegistry>(provider => provider.GetRequiredService<IRegistryService>());
        if (!OperatingSystem.IsWindows())
        {
            services.AddSingleton<IRegistryService>(new Stubs.FileRegistry.FileRegistry(configuration["StandIns:RegistryFile"] ?? "registry.json"));
        }

        services.AddHostedService<FieldConfigurationDownloadBackgroundService>()
            .AddHostedService<DeviceStatusBackgroundService>()
            .AddHostedService<FieldMaintenanceRemediationBackgroundService>();
        if (!commandLineOptions.DoNotUpdate)
        {
            services.AddHostedService<UpdateBackgroundService>();
        }

        if (!commandLineOptions.DoNotMonitorServices)
        {
            services.AddHostedService<WindowsServiceMonitorBackgroundService>();
        }

        return services;
    }
}
