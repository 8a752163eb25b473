using Ellera.FieldComponentLibrary.Extensions.FieldManagement;
using Ellera.Platform.FieldManagement.Models.Constants;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using SmartAssembly.Attributes;
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using PollyPolicies = Ellera.Platform.FieldManagement.OnSite.Common.Constants.Policies;
using WindowsService = Ellera.FieldComponentLibrary.Abstractions.Enumerations.WindowsService;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services
{
    [ObfuscateTo("FieldManagementRemediation")]
    public class FieldManagementRemediation : IFieldManagementRemediation
    {
        private readonly IFieldConfigurationCache _fieldConfigurationCache;
        private readonly IFieldMaintenanceManager _fieldMaintenanceManager;
        private readonly IFileAssistant _fileAssistant;
        private readonly IFileDownloader _fileDownloader;
        private readonly IInstallationCleanupManager _installationCleanupManager;
        private readonly IInstallationManager _installationManager;
        private readonly ILockFileManager _lockFileManager;
        private readonly ILogger<FieldManagementRemediation> _logger;
        private readonly IScheduledTaskManager _scheduledTaskManager;
        private readonly IUninstallManager _uninstallManager;
        private readonly IWindowsServiceManager _windowsServiceManager;

        /// <summary>
        /// Installed bundles older than this version always need replacement or removal, whatever
        /// version the configuration lists.
        /// </summary>
        private readonly Version _minimumRequiredBundleVersion = new(1, 2, 0);

        /// <summary>
        /// This is set by RemediateAsync for each run and read by the helpers. It is null until the
        /// first configuration load.
        /// </summary>
        private FieldConfiguration? _cachedFieldConfiguration;

        /// <summary>
        /// Performs remediation on Field Management and Field Maintenance.
        /// </summary>
        /// <param name="fieldConfigurationCache">An implementation of the <see cref="IFieldConfigurationCache"/> used to retrieve a cached locally stored <see cref="FieldConfiguration"/>."/>.</param>
        /// <param name="fieldMaintenanceManager">An implementation of the <see cref="IFieldMaintenanceManager"/> used to prepare and cleanup maintenance tasks and their associated files."/>.</param>
        /// <param name="fileAssistant">An implementation of the <see cref="IFileAssistant"/> used to construct files from a given path."/>.</param>
        /// <param name="fileDownloaderFactory">A factory method to be used when an <see cref="IFileDownloader"/> instance needs to be created."/>.</param>
        /// <param name="installationCleanupManager">An implementation of the <see cref="IInstallationCleanupManager"/> that is used to queue files and/or folders to be deleted."/>.</param>
        /// <param name="installationManager">An implementation of the <see cref="IInstallationManager"/> that is used to manage the installation of downloaded packages/> files."</param>
        /// <param name="lockFileManager">An implementation of the <see cref="ILockFileManager"/> that is used to manage obtaining and releasing locks for other Field Management processes to utilize."</param>
        /// <param name="scheduledTaskManager">An implementation of the <see cref="IScheduledTaskManager"/> that is used to manage Field Management scheduled task."</param>
        /// <param name="uninstallManager">An implementation of the <see cref="IUninstallManager"/> that is used to manage uninstall of Field Management nomponents."</param>
        /// <param name="windowsServiceManager">An implementation of the <see cref="IWindowsServiceManager"/> that is used to manage Field Management services."</param>
        /// <param name="logger">An implementation of the <see cref="ILogger"/>, where log entries are written to."/>.</param>
        public FieldManagementRemediation(IFieldConfigurationCache fieldConfigurationCache, IFieldMaintenanceManager fieldMaintenanceManager, IFileAssistant fileAssistant, Func<IFileDownloader> fileDownloaderFactory, IInstallationCleanupManager installationCleanupManager, IInstallationManager installationManager, ILockFileManager lockFileManager, IScheduledTaskManager scheduledTaskManager, IUninstallManager uninstallManager, IWindowsServiceManager windowsServiceManager, ILogger<FieldManagementRemediation> logger)
        {
            _fieldConfigurationCache = fieldConfigurationCache.MustNotBeNull(nameof(fieldConfigurationCache)); 
            _fieldMaintenanceManager = fieldMaintenanceManager.MustNotBeNull(nameof(fieldMaintenanceManager));
            _fileAssistant = fileAssistant.MustNotBeNull(nameof(fileAssistant));
            _ = fileDownloaderFactory.MustNotBeNull(nameof(fileDownloaderFactory));
            // The factory is invoked once here, and that single downloader instance is used for
            // the lifetime of this object.
            _fileDownloader = fileDownloaderFactory(); // use the factory method for resolution context
            _installationCleanupManager = installationCleanupManager.MustNotBeNull(nameof(installationCleanupManager));
            _installationManager = installationManager.MustNotBeNull(nameof(installationManager));
            _lockFileManager = lockFileManager.MustNotBeNull(nameof(lockFileManager));
            _scheduledTaskManager = scheduledTaskManager.MustNotBeNull(nameof(scheduledTaskManager));
            _uninstallManager = uninstallManager.MustNotBeNull(nameof(uninstallManager));
            _windowsServiceManager = windowsServiceManager.MustNotBeNull(nameof(windowsServiceManager));
            _logger = logger.MustNotBeNull(nameof(logger));
        }

        /// <summary>
        /// Checks if the <see cref="Component"/> are up to date for the provided <see cref="WindowsService"/>.
        /// </summary>
        /// <param name="windowsService">The <see cref="string"/>:name of the <see cref="WindowsService"/> to remediate.</param>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if Field Management components were up to date or able to be remediated; otherwise false.</returns>
        private async Task<bool> DownloadAndInstallUpdatesAsync(WindowsService windowsService, CancellationToken stoppingToken)
        {
            try
            {
                if (_cachedFieldConfiguration is null)
                {
                    _logger.LogDebug("Download and install skipped, Field Configuration is not available.");
                    return false;
                }

                // If another install is already running, this call reports false instead of
                // waiting for it.
                if (_installationManager.IsInstallInProgress)
                {
                    _logger.LogDebug("Update skipped, installation already in progress.");
                    return false;
                }

                _logger.LogDebug("Checking for updates for \"{service}\" service.", windowsService);

                // An empty list means every component for this service already matches the
                // configuration, which counts as success.
                var localComponents = await _installationManager.GetComponentsToBeInstalledAsync(windowsService.ToServiceName(), _cachedFieldConfiguration, stoppingToken).ConfigureAwait(false);

                if (localComponents.Count == 0)
                {
                    _logger.LogDebug("There are no components that need to be updated.");
                    return true;
                }

                // Downloads populate File on each local component. A null File means that
                // component's download failed.
                await _fileDownloader.DownloadComponentsAsync(localComponents, false, stoppingToken).ConfigureAwait(false);

                var downloadedCount = localComponents.Count(localComponent => localComponent.File is not null);

                // All components must be downloaded, or none are installed. For example, 2 of 3
                // downloaded aborts the whole update for this service.
                if (downloadedCount != localComponents.Count)
                {
                    _logger.LogDebug("Aborting updates as downloaded count of {downloadedCount} is different from expected count of {expectedCount}.", downloadedCount, localComponents.Count);
                    return false;
                }

                if (!await PollyPolicies.RemediationLockRetryPolicy.ExecuteAsync(async () =>
                {
                    _logger.LogDebug("Attempting to obtain an exclusive lock to remediate \"{service}\" service.", windowsService);
                    return await _lockFileManager.ObtainLockAsync(windowsService, stoppingToken).ConfigureAwait(false);
                }))
                {
                    _logger.LogDebug("Could not obtain exclusive lock to remediate \"{service}\" service; forcing lock release.", windowsService);
                    await _lockFileManager.ReleaseLockAsync(windowsService, stoppingToken).ConfigureAwait(false);
                }

                // The lock is held while installing and released afterwards, even when the
                // installation throws.
                try
                {
                    await _installationManager.InstallUpdatesAsync(localComponents, stoppingToken).ConfigureAwait(false);
                }
                finally
                {
                    await _lockFileManager.ReleaseLockAsync(windowsService, stoppingToken).ConfigureAwait(false);
                }

                return true;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "An error occurred while performing an update check.");
                return false;
            }
        }

        /// <summary>
        /// Downloads and installs a new bundle as defined by the <see cref="Component"/>, removing any components already present on the system when applicable.
        /// </summary>
        /// <param name="bundleToInstall">The <see cref="Component"/>:bundle to remediate.</param>
        /// <param name="uninstall">Indicates if installed components should be uninstalled before the installation is performed.</param>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if the Field Management components were successfully installed; otherwise false.</returns>
        private async Task<bool> DownloadAndInstallBundleAsync(Component bundleToInstall, bool uninstall, CancellationToken stoppingToken)
        {
            // The download file is queued for cleanup before the download starts, so a failed or
            // partial download is still removed by Cleanup in RemediateAsync.
            var localBundle = new LocalComponent<Component>(bundleToInstall, _fileAssistant.GetDownloadFile(bundleToInstall));
            _installationCleanupManager.Add(localBundle.File);

            _logger.LogDebug("Downloading {bundle} from {url} to \"{file}\".", localBundle, localBundle.Component.DownloadUrl, localBundle.File.FullName);
            _logger.LogDebug("Downloading {bundle} is ~ 270 megabytes and may take some time depending on internet speed.", localBundle);

            if (!await _fileDownloader.DownloadFileAsync(localBundle.Component!.DownloadUrl!, localBundle.File, stoppingToken).ConfigureAwait(false))
            {
                _logger.LogError("{bundle} installation failed due to download failure.", localBundle);
                return false;
            }

            // Existing components are uninstalled only after the download has succeeded, so a
            // failed download leaves the current bundle in place.
            if (uninstall)
            {
                await _uninstallManager.UninstallBundleAsync(stoppingToken).ConfigureAwait(false);
            }

            if (!await _installationManager.InstallBundleAsync(localBundle, stoppingToken).ConfigureAwait(false))
            {
                _logger.LogError("{bundle} installation failed.", localBundle);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Enables or disables the Field Management scheduled task depending on the value of the passed in <see cref="bool"/>:enable parameter.
        /// </summary>
        /// <param name="enable">Indicates if the scheduled task should be enabled or disabled.</param>
        /// <returns>True if the scheduled task is enabled/disabled; otherwise false.</returns>
        private bool EnableOrDisableScheduledTask(bool enable = true)
        {
            using var task = _scheduledTaskManager.GetFieldMaintenanceTask();

            if (task is null)
            {
                _logger.LogDebug("Field Maintenance scheduled task does not exist.");
                // A missing task satisfies a disable request but fails an enable request.
                return !enable;
            }

            _logger.LogDebug("Field Maintenance scheduled task state = {state}.", task.State);

            // A task that is currently running is left untouched and counts as success for both
            // enable and disable.
            if (task.State == TaskState.Running)
            {
                return true;
            }

            // Only a Disabled task is enabled, and only a non-Disabled task is disabled. Any other
            // combination is already in the requested state and returns true.
            if (enable && task.State == TaskState.Disabled)
            {
                try
                {
                    task.Enabled = true;
                    _logger.LogDebug("Field Maintenance scheduled task was enabled.");
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Failed to enable the Field Maintenance scheduled task.");
                    return false;
                }
            }
            else if (!enable && task.State != TaskState.Disabled)
            {
                try
                {
                    task.Enabled = false;
                    _logger.LogDebug("Field Maintenance scheduled task was disabled.");
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Failed to disable the Field Maintenance scheduled task.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the bundle to install from the full <see cref="FieldConfiguration"/>.
        /// </summary>
        /// <returns>Returns the bundle to install as a <see cref="Component"/>; otherwise null.</returns>
        private Component? GetBundleToInstall()
        {
            var cachedFieldConfiguration = _cachedFieldConfiguration;

            if (cachedFieldConfiguration is null)
            {
                return null;
            }

            // Only components of the bundle type are considered. When several are present, the one
            // with the highest Version is chosen. When there are none, MaxBy returns null.
            return cachedFieldConfiguration.CurrentComponents.Where(component => component.Type == SoftwarePackageTypeCodes.Bundle).MaxBy(bundle => bundle.Version);
        }

        /// <summary>
        /// Gets the cached field configuration; otherwise downloads the field configuration and updates the local cached version.
        /// </summary>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>The <see cref="FieldConfiguration"/> object.</returns>
        private async Task<FieldConfiguration> GetFieldConfigurationAsync(CancellationToken stoppingToken)
        {
            _logger.LogDebug("Attempting to retrieve the field configuration from the cache.");

            var fieldConfiguration = await _fieldConfigurationCache.GetCachedFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);

            // The cache is preferred. A downloaded configuration is written back to the cache so
            // the next run can read it locally.
            if (fieldConfiguration is not null)
            {
                return fieldConfiguration;
            }

            _logger.LogDebug("Failed to retrieve field configuration from the cache, now attempting to download the default field configuration.");

            fieldConfiguration = await _fileDownloader.DownloadFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);

            if (fieldConfiguration is not null)
            {
                await _fieldConfigurationCache.StoreCachedFieldConfigurationAsync(fieldConfiguration, stoppingToken).ConfigureAwait(false);
                return fieldConfiguration;
            }

            // When neither the cache nor the download yields a configuration, this throws instead
            // of returning null, and RemediateAsync catches it as a failed run.
            throw new FileNotFoundException("Field configuration file could not be downloaded or read from local cache.");
        }

        /// <summary>
        /// Performs the remediation steps for Field Management and Field Maintenance.
        /// </summary>
        /// <param name="remediateFieldManagement">A <see cref="bool"/> indicating if Field Management should be remediated. Optional: Defaults to true.</param>
        /// <param name="remediateFieldMaintenance">A <see cref="bool"/> indicating if Field Maintenance should be remediated. Optional: Defaults to true.</param>
        /// <param name="remediateBundle">A <see cref="bool"/> indicating if the bundle should be remediated. Optional: Defaults to false.</param>  
        /// <param name="stoppingToken">The optional <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if the remediation steps complete successfully; otherwise false.</returns>
        public async Task<bool> RemediateAsync(bool remediateFieldManagement = true, bool remediateFieldMaintenance = true, bool remediateBundle = false, CancellationToken stoppingToken = default)
        {
            var success = true;

            try
            {
                // Calling with both flags false throws here. The catch then turns this into a
                // false return, and finally still starts the task.
                if (!remediateFieldManagement && !remediateFieldMaintenance)
                {
                    throw new ArgumentException("At least one of Remediate Field Management or Remediate Field Maintenance must be true.");
                }

                _logger.LogDebug("Starting remediation check: Field Management = {remediateFieldManagement}, Field Maintenance = {remediateFieldMaintenance}, Remediate Bundle = {remediateBundle}", remediateFieldManagement, remediateFieldMaintenance, remediateBundle);

                // The configuration is stored in a field because the private helpers read
                // _cachedFieldConfiguration rather than taking it as a parameter. It must be set
                // before any of them run.
                _cachedFieldConfiguration = await GetFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);

                // A failed stop does not end the run; remediation continues and the outcome is
                // only logged. When remediateFieldManagement is false, only the scheduled task is
                // disabled and the services are left running.
                if (!await StopServicesAndTaskAsync(remediateFieldManagement, stoppingToken).ConfigureAwait(false))
                {
                    _logger.LogWarning("Continuing with remediation, but not all components could be stopped. Running components may cause interference with remediation process.");
                }

                // Maintenance is remediated only when validation fails first, and it is then
                // validated again. success keeps a false from either step.
                if (remediateFieldMaintenance && !ValidateFieldMaintenance())
                {
                    success &= await RemediateFieldMaintenanceAsync(stoppingToken).ConfigureAwait(false);
                    success &= ValidateFieldMaintenance();
                }

                if (remediateFieldManagement)
                {
                    var bundle = GetBundleToInstall();

                    // Management is remediated only when validation fails. A second validation
                    // afterwards decides the reported result, so a remediation that returns true
                    // but leaves versions short still yields false.
                    if (!ValidateFieldManagement(remediateBundle, bundle))
                    {
                        success &= await RemediateFieldManagementAsync(remediateBundle, bundle, stoppingToken).ConfigureAwait(false);
                        success &= ValidateFieldManagement(remediateBundle, bundle);
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not remediate Field Management or Field Maintenance components.");
                return false;
            }
            finally
            {
                // This runs in finally, so services and the task are restarted and downloads are
                // cleaned up even after an exception. The catch has already returned false, so
                // this result only matters on the normal path. The same flag that chose whether
                // services were stopped decides whether they are started, keeping the stop and
                // start sets symmetric.
                success &= await StartServicesAndTaskAsync(remediateFieldManagement, stoppingToken).ConfigureAwait(false);
                _installationCleanupManager.Cleanup();
            }

            return success;
        }

        /// <summary>
        /// Performs the remediation steps for Field Management.
        /// </summary>
        /// <param name="remediateBundle">A <see cref="bool"/> indicating if a bundle should be remediated.</param>  
        /// <param name="bundleToInstall">The <see cref="Component"/>:bundle that needs to be downloaded and installed for the remediation.</param>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if Field Management remediation steps are completed successfully; otherwise false.</returns>
        private async Task<bool> RemediateFieldManagementAsync(bool remediateBundle, Component bundleToInstall, CancellationToken stoppingToken)
        {
            if (_cachedFieldConfiguration is null)
            {
                _logger.LogDebug("Field Management remediation skipped, Field Configuration is not available.");
                return false;
            }

            var result = true;

            _logger.LogDebug("Remediating Field Management.");

            if (bundleToInstall is null)
            {
                _logger.LogError("Bundle is not defined in the Field Configuration.");
                // A missing bundle definition counts as a failure only when bundle remediation was
                // requested. Otherwise the per-service updates below still run.
                result = !remediateBundle;
            }
            else
            {
                try
                {
                    var installedSoftware = _installationManager.GetInstalledVersion(bundleToInstall);

                    if (installedSoftware is null)
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" is not installed.", bundleToInstall.Name);

                        if (remediateBundle)
                        {
                            result &= await DownloadAndInstallBundleAsync(bundleToInstall, false, stoppingToken).ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogDebug("Bundle \"{bundle}\" remediation is disabled.", bundleToInstall.Name);
                        }
                    }
                    else if (installedSoftware.Version < _minimumRequiredBundleVersion || installedSoftware.Version < bundleToInstall.Version)
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" installed version v{version} is out of date.", bundleToInstall.Name, installedSoftware.Version);

                        if (remediateBundle)
                        {
                            result &= await DownloadAndInstallBundleAsync(bundleToInstall, true, stoppingToken).ConfigureAwait(false);
                        }
                        else if (installedSoftware.Version < _minimumRequiredBundleVersion)
                        {
                            await _uninstallManager.UninstallBundleAsync(stoppingToken).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" installed version v{version} is ok.", bundleToInstall.Name, installedSoftware.Version);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Failed to remediate bundle \"{bundle}\".", bundleToInstall.Name);
                    result = false;
                }
            }

            // The per-service updates run whenever bundle remediation is off or has failed, so a
            // failed bundle install still falls back to updating the Field Controller and Field
            // Recovery Agent one by one. The configuration's Actions are cleared before that, so
            // only component updates are applied here.
            if (!remediateBundle || !result)
            {
                _cachedFieldConfiguration.Actions.Clear();
                result &= await DownloadAndInstallUpdatesAsync(WindowsService.FieldController, stoppingToken).ConfigureAwait(false);
                result &= await DownloadAndInstallUpdatesAsync(WindowsService.FieldRecoveryAgent, stoppingToken).ConfigureAwait(false);
            }

            if (result)
            {
                _logger.LogDebug("Field Management remediation completed successfully.");
            }
            else
            {
                _logger.LogDebug("Field Management remediation could not be completed successfully.");
            }

            return result;
        }

        /// <summary>
        /// Performs the remediation steps for Field Maintenance.
        /// </summary>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if Field Maintenance remediation steps are completed successfully; otherwise false.</returns>
        private async Task<bool> RemediateFieldMaintenanceAsync(CancellationToken stoppingToken)
        {
            var result = true;

            _logger.LogDebug("Remediating Field Maintenance.");

            try
            {
                if (_cachedFieldConfiguration is null)
                {
                    _logger.LogDebug("Field Maintenance remediation skipped, Field Configuration is not available.");
                    return false;
                }

                result = await _fieldMaintenanceManager.SetupFieldMaintenanceAsync(stoppingToken).ConfigureAwait(false); 
                // The scheduled task is disabled again after setup, presumably because setup may
                // create or enable it. StartServicesAndTaskAsync re-enables it at the end of the
                // run. The return value of this call is ignored.
                EnableOrDisableScheduledTask(false);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Failed to remediate Field Maintenance."); 
                result = false;
            }

            if (result)
            {
                _logger.LogDebug("Field Maintenance remediation completed successfully.");
            }
            else
            {
                _logger.LogDebug("Field Maintenance remediation could not be completed successfully.");
            }

            return result;
        }

        /// <summary>
        /// Starts the Field Recovery Agent, Field Controller and Field Maintenance services.
        /// </summary>
        /// <param name="startServices">Start the services provided all pass the validation checks; otherwise true.</param>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if the Field Recovery Agent and Field Controller services were started successfully; otherwise false.</returns>
        private async Task<bool> StartServicesAndTaskAsync(bool startServices = true, CancellationToken stoppingToken = default)
        {
            // Do not throw here, need to ensure that all services are started
            var result = true;

            if (startServices)
            {
                try
                {
                    // Each service is started in its own try block, so a failure starting the
                    // first service does not prevent an attempt on the second.
                    result = await _windowsServiceManager.StartServiceAsync(WindowsService.FieldRecoveryAgent, WindowsService.FieldController, false).ConfigureAwait(false); 
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Could not start the \"{service}\" service.", ApplicationContext.FieldController.Name);
                    result = false;
                }

                // When cancellation is requested, the method returns early and skips the remaining
                // services and the scheduled task.
                if (stoppingToken.IsCancellationRequested)
                {
                    return result;
                }

                try
                { 
                    result &= await _windowsServiceManager.StartServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent, false).ConfigureAwait(false); 
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Could not start the \"{service}\" service.", ApplicationContext.FieldRecoveryAgent.Name);
                    result = false;
                }

                if (result)
                {
                    _logger.LogDebug("Field Management services are started.");
                }
                else
                {
                    _logger.LogDebug("Field Management services could not be started successfully.");
                }

                if (stoppingToken.IsCancellationRequested)
                {
                    return result;
                }
            }

            // The task is enabled even when startServices is false, because RemediateAsync always
            // disables it on the way in.
            result &= EnableOrDisableScheduledTask();

            if (result)
            {
                _logger.LogDebug("Field Maintenance scheduled task is started.");
            }
            else
            {
                _logger.LogDebug("Field Maintenance scheduled task could not be started successfully.");
            }

            return result;
        }

        /// <summary>
        /// Stops the Field Recovery Agent, Field Controller and Field Maintenance services.
        /// </summary>
        /// <param name="stopServices">Stop the services provided all pass the validation checks; otherwise true.</param>
        /// <param name="stoppingToken">The <see cref="CancellationToken"/> associated with this execution.</param>
        /// <returns>True if the Field Recovery Agent and Field Controller services were stopped successfully; otherwise false.</returns>
        private async Task<bool> StopServicesAndTaskAsync(bool stopServices = true, CancellationToken stoppingToken = default)
        {
            // Do not throw here, need to ensure that all services are stopped
            var result = true;

            if (stopServices) 
            {
                try
                {
                    // Each service is stopped in its own try block, so one failure does not
                    // prevent the next stop attempt.
                    result = await _windowsServiceManager.StopServiceAsync(WindowsService.FieldRecoveryAgent, WindowsService.FieldController, false).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Could not stop the \"{service}\" service.", ApplicationContext.FieldController.Name);
                    result = false;
                }

                if (stoppingToken.IsCancellationRequested)
                {
                    return result;
                }

                try
                {
                    result &= await _windowsServiceManager.StopServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent, false).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Could not stop the \"{service}\" service.", ApplicationContext.FieldRecoveryAgent.Name);
                    result = false;
                }

                if (result)
                {
                    _logger.LogDebug("Field Management services are stopped or not installed.");
                }
                else
                {
                    _logger.LogDebug("Field Management services could not be stopped successfully.");
                }

                if (stoppingToken.IsCancellationRequested)
                {
                    return result;
                }
            }

            // The task is disabled regardless of stopServices, so it cannot start during
            // remediation.
            result &= EnableOrDisableScheduledTask(false);

            if (result)
            {
                _logger.LogDebug("Field Maintenance scheduled task is stopped or not installed.");
            }
            else
            {
                _logger.LogDebug("Field Maintenance scheduled task could not be stopped successfully.");
            }

            return result;
        }

        /// <summary>
        /// Performs validation checks on Field Maintenance.
        /// </summary>
        /// <returns>True if Field Maintenance passed the validation check; otherwise false.</returns>
        private bool ValidateFieldMaintenance()
        {
            _logger.LogDebug("Validating Field Maintenance.");

            bool success;

            try
            {
                var script = _fileAssistant.GetMaintenanceScript(_scheduledTaskManager.MaintenancePowerShellScript);
                _logger.LogDebug("Field Maintenance PowerShell script file \"{file}\" exists = {exists}.", script.FullName, script.Exists);
                // Both checks run even if the first one fails, so each problem is logged. A
                // missing script or a missing task alone is enough to require remediation.
                success = script.Exists;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Failed to validate the Field Maintenance PowerShell script file \"{file}\".", _scheduledTaskManager.MaintenancePowerShellScript);
                success = false;
            }

            try
            {
                using var task = _scheduledTaskManager.GetFieldMaintenanceTask();

                if (task is null)
                {
                    _logger.LogDebug("Field Maintenance scheduled task does not exist.");
                    success = false;
                }
                else
                {
                    _logger.LogDebug("Field Maintenance scheduled task state = {state}.", task.State);
                }
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Failed to validate the Field Maintenance scheduled task.");
                success = false;
            }

            if (success)
            {
                _logger.LogDebug("Field Maintenance was validated successfully.");
            }
            else
            {
                _logger.LogDebug("Field Maintenance requires remediation.");
            }

            return success;
        }

        /// <summary>
        /// Performs validation checks on Field Management.
        /// </summary>
        /// <param name="remediateBundle">A <see cref="bool"/> indicating if a bundle should be validated; otherwise false if the bundle is not a requirement.</param>
        /// <param name="bundleToInstall">The <see cref="Component"/>:bundle that needs to be downloaded and installed.</param>
        /// <returns>True if Field Management passed the validation check; otherwise false.</returns>
        private bool ValidateFieldManagement(bool remediateBundle, Component bundleToInstall)
        {
            if (_cachedFieldConfiguration is null)
            {
                _logger.LogDebug("Validation skipped, Field Configuration is not available.");
                return false;
            }

            var success = true;

            _logger.LogDebug("Validating Field Management.");

            if (bundleToInstall is null)
            {
                _logger.LogError("Bundle is not defined in the Field Configuration.");
                // With no bundle in the configuration, validation fails only when bundle
                // remediation was requested, mirroring RemediateFieldManagementAsync.
                success = !remediateBundle;
            }
            else
            {
                try
                {
                    _logger.LogDebug("Bundle \"{bundle}\" latest available version is v{version}.", bundleToInstall.Name, bundleToInstall.Version);

                    var installedSoftware = _installationManager.GetInstalledVersion(bundleToInstall);

                    if (installedSoftware is null)
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" is not installed.", bundleToInstall.Name);
                        success = !remediateBundle;
                    }
                    else if (installedSoftware.Version < _minimumRequiredBundleVersion)
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" installed version v{version} is less than the minimum required version v{requiredVersion}.", bundleToInstall.Name, installedSoftware.Version, _minimumRequiredBundleVersion);
                        // A bundle below the minimum version fails validation even when bundle
                        // remediation is off. This matches RemediateFieldManagementAsync, which
                        // uninstalls such a bundle in that case. An absent or merely outdated
                        // bundle fails only when remediateBundle is true.
                        success = false;
                    }
                    else if (installedSoftware.Version < bundleToInstall.Version)
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" installed version v{version} is out of date.", bundleToInstall.Name, installedSoftware.Version);
                        success = !remediateBundle;
                    }
                    else
                    {
                        _logger.LogDebug("Bundle \"{bundle}\" installed version v{version} is ok.", bundleToInstall.Name, installedSoftware.Version);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Failed to validate bundle \"{bundle}\" is installed.", bundleToInstall.Name);
                    success = !remediateBundle;
                }
            }

            // Every Field Management service must have a component in the configuration and be
            // installed at that version or newer. A missing definition also fails validation.
            foreach (var windowsService in ApplicationContext.FieldManagementServices)
            {
                try
                {
                    var serviceComponent = _cachedFieldConfiguration.CurrentComponents.FirstOrDefault(component => component.Code == windowsService.Code);

                    if (serviceComponent is null)
                    {
                        _logger.LogError("Service \"{service}\" component is not defined in the field configuration.", windowsService.Code);
                        success = false;
                        continue;
                    }

                    _logger.LogDebug("Service \"{service}\" latest available version is v{version}.", windowsService.Code, serviceComponent.Version);

                    var installedSoftware = _installationManager.GetInstalledVersion(serviceComponent);

                    if (installedSoftware is null)
                    {
                        _logger.LogDebug("Service \"{service}\" is not installed.", serviceComponent.Name);
                        success = false;
                    }
                    else if (installedSoftware.Version < serviceComponent.Version)
                    {
                        _logger.LogDebug("Service \"{service}\" installed version v{version} is out of date.", serviceComponent.Name, installedSoftware.Version);
                        success = false;
                    }
                    else
                    {
                        _logger.LogDebug("Service \"{service}\" installed version v{version} is ok.", serviceComponent.Name, installedSoftware.Version);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception, "Failed to validate service \"{service}\" is installed.", windowsService.Code);
                    success = false;
                }
            }

            if (success)
            {
                _logger.LogDebug("Field Management was validated successfully.");
            }
            else
            {
                _logger.LogDebug("Field Management requires remediation.");
            }

            return success;
        }
    }
}
