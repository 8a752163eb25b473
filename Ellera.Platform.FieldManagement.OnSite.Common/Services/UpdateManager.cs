/*
 * Runs one update cycle for the service doing the check. The cycle stops early if an install is in
 * progress, the lock file is taken, or no field configuration is cached. Otherwise it runs
 * one-time actions, downloads future components ahead of time, then downloads and installs the
 * current components while holding the lock file. At the end it asks for the watched service to be
 * started. A single file downloader, built once from the factory, is reused by both download
 * steps.
 */
using Ellera.FieldComponentLibrary.Extensions.FieldManagement;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("UpdateManager")]
public class UpdateManager : IUpdateManager
{
    private readonly ILogger<UpdateManager> _logger;
    private readonly IFieldConfigurationCache _fieldConfigurationCache;
    private readonly IInstallationCleanupManager _installationCleanupManager;
    private readonly IInstallationManager _installationManager;
    private readonly ILockFileManager _lockFileManager;
    private readonly IOneTimeActionRunner _oneTimeActionRunner;
    private readonly ServiceCheckConfiguration _serviceCheckConfiguration;
    private readonly IWindowsServiceManager _windowsServiceManager;
    private readonly IFileDownloader _fileDownloader;

    /// <summary>
    /// Every dependency is guarded against null. The factory is called only once, so every later
    /// cycle shares the same downloader instance.
    /// </summary>
    public UpdateManager(
        IFieldConfigurationCache fieldConfigurationCache,
        Func<IFileDownloader> fileDownloaderFactory,
        IInstallationCleanupManager installationCleanupManager,
        IInstallationManager installationManager,
        ILockFileManager lockFileManager,
        IOneTimeActionRunner oneTimeActionRunner,
        ServiceCheckConfiguration serviceCheckConfiguration,
        IWindowsServiceManager windowsServiceManager,
        ILogger<UpdateManager> logger
    )
    {
        _logger = logger.MustNotBeNull();
        _fieldConfigurationCache = fieldConfigurationCache.MustNotBeNull();
        _installationCleanupManager = installationCleanupManager.MustNotBeNull();
        _installationManager = installationManager.MustNotBeNull();
        _lockFileManager = lockFileManager.MustNotBeNull();
        _oneTimeActionRunner = oneTimeActionRunner.MustNotBeNull();
        _serviceCheckConfiguration = serviceCheckConfiguration.MustNotBeNull();
        _windowsServiceManager = windowsServiceManager.MustNotBeNull();
        fileDownloaderFactory.MustNotBeNull();
        _fileDownloader = fileDownloaderFactory();
    }

    /// <summary>
    /// This method only checks whether the lock file could be taken. It does not obtain the lock;
    /// only the install step does.
    /// </summary>
    public async Task UpdateAsync(CancellationToken stoppingToken)
    {
        // Only let one installation happen at a time.
        if (_installationManager.IsInstallInProgress)
        {
            _logger.LogDebug("Update skipped, installation already in progress.");
            return;
        }

        // Try to acquire the lock file to see if there is an upgrade already in progress, abort if we can't lock it.
        if (
            !await _lockFileManager
                .CanBeLockedAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck, null, true)
                .ConfigureAwait(false)
        )
        {
            _logger.LogDebug(
                "Update skipped as lock held by \"{service}\" service.",
                _serviceCheckConfiguration.WindowsServiceToCheck.ToServiceName()
            );
            return;
        }

        // A null result ends the cycle before any one-time action or download runs.
        var cachedFieldConfiguration = await _fieldConfigurationCache
            .GetCachedFieldConfigurationAsync(stoppingToken)
            .ConfigureAwait(false);
        if (cachedFieldConfiguration == null)
        {
            _logger.LogDebug("Update skipped, Field Configuration is not available.");
            return;
        }

        // None of these steps catches exceptions. If the one-time actions throw, both download
        // steps are skipped and the exception reaches the caller.
        await _oneTimeActionRunner.RunOneTimeActionsAsync(cachedFieldConfiguration, stoppingToken).ConfigureAwait(false);
        await DownloadFutureServices(cachedFieldConfiguration, stoppingToken).ConfigureAwait(false);
        await DownloadAndInstallCurrentServices(cachedFieldConfiguration, stoppingToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fetches the components the installation manager reports as needing download ahead of
    /// installation. This step only downloads: it takes no lock and installs nothing.
    /// </summary>
    private async Task DownloadFutureServices(
        Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3.FieldConfiguration fieldConfiguration,
        CancellationToken cancellationToken
    )
    {
        var componentsToDownload = await _installationManager
            .GetComponentsToBeDownloadedAsync(
                _serviceCheckConfiguration.WindowsServicePerformingTheCheck.ToServiceName(),
                fieldConfiguration,
                cancellationToken
            )
            .ConfigureAwait(false);
        if (componentsToDownload.Count == 0)
        {
            _logger.LogTrace("There are no components that need to be downloaded.");
            return;
        }

        await _fileDownloader.DownloadComponentsAsync(componentsToDownload, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// wasLockAcquired is true only while the lock file is held, so the finally block releases the
    /// lock only when the normal release was not reached.
    /// </summary>
    private async Task DownloadAndInstallCurrentServices(
        Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3.FieldConfiguration fieldConfiguration,
        CancellationToken cancellationToken
    )
    {
        var wasLockAcquired = false;

        try
        {
            var componentsToInstall = await _installationManager
                .GetComponentsToBeInstalledAsync(
                    _serviceCheckConfiguration.WindowsServicePerformingTheCheck.ToServiceName(),
                    fieldConfiguration,
                    cancellationToken
                )
                .ConfigureAwait(false);
            if (componentsToInstall.Count == 0)
            {
                _logger.LogTrace("There are no components that need to be installed.");
                return;
            }

            await _fileDownloader.DownloadComponentsAsync(componentsToInstall, false, cancellationToken).ConfigureAwait(false);

            // A component counts as downloaded only when its File is set. For example, if 3
            // components are requested and only 2 have a File, then 2 != 3 and the install is
            // abandoned; cleanup still runs in finally.
            var downloadedComponentCount = componentsToInstall.Count(localComponent => localComponent.File != null);
            if (downloadedComponentCount != componentsToInstall.Count)
            {
                _logger.LogDebug(
                    "Aborting install as count of components {componentCount} is different from expected count of {expectedCount}.",
                    downloadedComponentCount,
                    componentsToInstall.Count
                );
                return;
            }

            // Final check the lock file is still free.
            if (
                !await _lockFileManager
                    .CanBeLockedAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck, null, true)
                    .ConfigureAwait(false)
            )
            {
                _logger.LogDebug("Update skipped as upgrades are locked by another service.");
                return;
            }

            // If the lock cannot be obtained, the install is skipped, but the service start below
            // is still attempted.
            wasLockAcquired = await _lockFileManager
                .ObtainLockAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck, cancellationToken).ConfigureAwait(false);
            if (wasLockAcquired)
            {
                await _installationManager.InstallUpdatesAsync(componentsToInstall, cancellationToken).ConfigureAwait(false);
                // The lock is released straight after a successful install, and the flag is
                // cleared so finally does not release it a second time. If InstallUpdatesAsync
                // throws, the flag stays true and finally releases the lock.
                await _lockFileManager.ReleaseLockAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck, cancellationToken)
                    .ConfigureAwait(false);
                wasLockAcquired = false;
            }

            // Ensure the service is restarted
            if (!await _windowsServiceManager.StartServiceAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck,
                    _serviceCheckConfiguration.WindowsServiceToCheck, true).ConfigureAwait(false))
            {
                // A failed start is only logged; the method still completes without an error.
                _logger.LogDebug("Service \"{service}\" could not be started after the update.",
                    _serviceCheckConfiguration.WindowsServiceToCheck.ToServiceName());
            }
        }
        finally
        {
            // Runs on every exit from the try block, including the early returns when nothing
            // needs installing or the downloads are incomplete.
            _installationCleanupManager.Cleanup();

            if (wasLockAcquired)
            {
                await _lockFileManager.ReleaseLockAsync(_serviceCheckConfiguration.WindowsServicePerformingTheCheck, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
