/*
 * Keeps a machine's field maintenance in place: the maintenance PowerShell scripts are brought up
 * to date, the maintenance scheduled task is made to exist, and the ActionMan executable is
 * obtained, or the ActionRunner component when ActionMan is not in the configuration.
 * SetupFieldMaintenanceAsync runs these three steps in order. It calls
 * UpdateMaintenanceScriptAsync, which reads the installed script's version through
 * GetMaintenanceScriptVersionAsync, and then DownloadActionManAsync. Both download paths read the
 * cached field configuration and pick a component entry from it. They reuse a file already on disk
 * before downloading through the one shared file downloader.
 */
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("FieldMaintenanceManager")]
public class FieldMaintenanceManager : IFieldMaintenanceManager
{
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly IFieldConfigurationCache _fieldConfigurationCache;
    private readonly IFileAssistant _fileAssistant;
    private readonly IFileDownloader _fileDownloader;
    private readonly IInstallationCleanupManager _installationCleanupManager;
    private readonly ILogger<FieldMaintenanceManager> _logger;
    private readonly IScheduledTaskManager _scheduledTaskManager;
    /// <summary>
    /// Prefix that marks the script's version assignment; a line must start with it to be found,
    /// and the prefix is then removed to leave the version text.
    /// </summary>
    private readonly string _maintScriptVersionString = "$maintScriptVersion =";

    public FieldMaintenanceManager(IDirectoryRetriever directoryRetriever,
        IFieldConfigurationCache fieldConfigurationCache,
        IFileAssistant fileAssistant,
        Func<IFileDownloader> fileDownloaderFactory,
        IInstallationCleanupManager installationCleanupManager,
        IScheduledTaskManager scheduledTaskManager,
        ILogger<FieldMaintenanceManager> logger)
    {
        _directoryRetriever = directoryRetriever.MustNotBeNull(nameof(directoryRetriever));
        _fieldConfigurationCache = fieldConfigurationCache.MustNotBeNull(nameof(fieldConfigurationCache));
        _fileAssistant = fileAssistant.MustNotBeNull(nameof(fileAssistant));
        fileDownloaderFactory.MustNotBeNull(nameof(fileDownloaderFactory));
        // The factory is invoked only here, so every download made by this instance goes through
        // this one downloader.
        _fileDownloader = fileDownloaderFactory();
        _installationCleanupManager = installationCleanupManager.MustNotBeNull(nameof(installationCleanupManager));
        _scheduledTaskManager = scheduledTaskManager.MustNotBeNull(nameof(scheduledTaskManager));
        _logger = logger.MustNotBeNull(nameof(logger));
    }

    /// <summary>
    /// Retrieves the IFileInfo for the ActionMan executable defined in the field configuration (falling back
    /// to ActionRunner), downloading and unzipping it when necessary.
    /// </summary>
    /// <returns>IFileInfo of the ActionMan executable previously downloaded</returns>
    public async Task<IFileInfo> DownloadActionManAsync(CancellationToken stoppingToken)
    {
        // A missing cached configuration is an error here, not a reason to download a fresh one.
        FieldConfiguration? fieldConfiguration = await _fieldConfigurationCache.GetCachedFieldConfigurationAsync(stoppingToken).ConfigureAwait(false)
                                                 ?? throw new ApplicationException("Unable to retrieve cached field configuration");

        // try ActionMan
        Component? actionManConfiguration = fieldConfiguration.CurrentComponents
            .FirstOrDefault(component => component.Code == ApplicationContext.ActionMan.Code)
            ?? fieldConfiguration.CurrentComponents
            .FirstOrDefault(component => component.Code == ApplicationContext.ActionRunner.Code);
        // Throws when neither component code is in CurrentComponents, so every later step can use
        // the entry without null checks.
        actionManConfiguration.MustNotBeNull(nameof(actionManConfiguration));
        actionManConfiguration.DownloadUrl.MustNotBeDefault(nameof(actionManConfiguration.DownloadUrl));
        bool isActionManZipped = actionManConfiguration.IsZipped();
        // A zipped component must name its executable; otherwise the name is the last path segment
        // of the download URL, so a URL whose path ends in tool.exe gives tool.exe.
        string fileName = isActionManZipped ? actionManConfiguration.ExecutableName! : Path.GetFileName(actionManConfiguration.DownloadUrl.ToString());
        fileName.MustNotBeNullOrEmpty(nameof(fileName),
            "The Field Maintenance application executable file name could not be derived from the download URL, or the download file is zipped and the executable name was not supplied.");
        // Two separate locations: the maintenance command path where ActionMan is expected to run
        // from, and the download path where the raw download or archive is stored.
        IFileInfo executable = _fileAssistant.GetMaintenanceCommand(fileName);
        IFileInfo downloadedFile = _fileAssistant.GetDownloadFile(actionManConfiguration);
        bool success = false;
        // Only ActionMan gets a version check and a copy to the executable path; for ActionRunner,
        // an existing download file is accepted as it is.
        if (actionManConfiguration.Code == ApplicationContext.ActionMan.Code)
        {
            if (executable.Exists)
            {
                // If the executable exists but its file version is unreadable or differs from the
                // configured version, success stays false and a fresh download follows, even when
                // a download file is already on disk, because the else branch is not reached.
                if (Version.TryParse(_fileAssistant.GetFileVersionInfo(executable.FullName).FileVersion, out Version? parsedVersion)
                    && parsedVersion == actionManConfiguration.Version)
                {
                    success = true;
                    // Pointing downloadedFile at the executable makes the extraction condition
                    // further down false, so a current executable is returned as it is.
                    downloadedFile = executable;
                }
            }
            else if (downloadedFile.Exists)
            {
                // An archive stays where it is and is extracted below; only a plain executable is
                // copied to the executable path.
                IFileInfo copiedFile = isActionManZipped ? downloadedFile : _fileAssistant.CopyFile(downloadedFile, executable, true, true);
                if (copiedFile.Exists)
                {
                    success = true;
                    downloadedFile = copiedFile;
                }
            }
        }
        else
        {
            // The ActionRunner file is reused on existence alone; no version is compared.
            success = downloadedFile.Exists;
        }

        if (success)
        {
            _logger.LogTrace("Using existing {name} v{version} at {path}.",
                             actionManConfiguration.Name,
                             actionManConfiguration.Version,
                             executable.FullName);
        }
        else
        {
            _logger.LogDebug("Downloading {name} v{version} from {uri}.",
                             actionManConfiguration.Name,
                             actionManConfiguration.Version,
                             actionManConfiguration.DownloadUrl);
            // A failed download is reported through the return value and leads to the exception
            // thrown just below.
            success = await _fileDownloader.DownloadFileAsync(actionManConfiguration.DownloadUrl, downloadedFile, stoppingToken).ConfigureAwait(false);
            if (actionManConfiguration.Code == ApplicationContext.ActionMan.Code && success && !isActionManZipped)
            {
                // A freshly downloaded plain ActionMan executable is copied to the executable
                // path, and the copy is what gets returned.
                downloadedFile = _fileAssistant.CopyFile(downloadedFile, executable, true, true);
            }
        }

        if (!success)
        {
            throw new ApplicationException($"Failed to download {actionManConfiguration.Name} v{actionManConfiguration.Version} from \"{actionManConfiguration.DownloadUrl}\".");
        }

        // An executable already at the configured version is used as it is; only an archive is
        // extracted, and ActionMan's extracted executable is copied to the executable path.
        if (isActionManZipped && downloadedFile != executable)
        {
            // Both the archive and, after extraction, its extraction directory are registered with
            // the cleanup manager.
            _installationCleanupManager.Add(downloadedFile);
            _logger.LogTrace("Unzipping {name} v{version}.",
                             actionManConfiguration.Name,
                             actionManConfiguration.Version);
            actionManConfiguration.ExecutableName.MustNotBeNullOrEmpty(nameof(actionManConfiguration.ExecutableName));
            // The archive is extracted into its own directory, and the executable is then looked
            // up by ExecutableName inside the returned extraction directory.
            IDirectoryInfo extractionDestination = _fileAssistant.ExtractFile(downloadedFile, downloadedFile.Directory!, true);
            _installationCleanupManager.Add(extractionDestination);
            IFileInfo extractedFile = _fileAssistant.GetFile(extractionDestination, actionManConfiguration.ExecutableName);
            // ActionMan's extracted executable is copied to the maintenance command path;
            // ActionRunner is returned where it was extracted.
            return actionManConfiguration.Code == ApplicationContext.ActionMan.Code
                ? _fileAssistant.CopyFile(extractedFile, executable, true, true)
                : extractedFile;
        }

        return downloadedFile;
    }

    // ReSharper disable CommentTypo

    /// <summary>
    /// Retrieves the version of the maintenance script saved within C:\ELLERAField\Scripts\Maintenance\Fieldmaintenance.ps1
    /// </summary>
    public async Task<Version?> GetMaintenanceScriptVersionAsync(CancellationToken stoppingToken)
    {
        Version? fieldMaintenanceScriptVersion = null;
        // The script path comes from the scheduled task manager's script name; if that file is
        // absent, null is returned and callers treat the script as not installed.
        IFileInfo scriptFile = _fileAssistant.GetMaintenanceScript(_scheduledTaskManager.MaintenancePowerShellScript);
        if (!scriptFile.Exists)
        {
            return fieldMaintenanceScriptVersion;
        }

        using (StreamReader reader = scriptFile.OpenText())
        {
            string? line;
            // Reads line by line until a line starts with the version prefix; at end of file the
            // loop breaks with line null, and the method returns null.
            do
            {
                line = await reader.ReadLineAsync(stoppingToken);
                if (line == null)
                {
                    break;
                }
                stoppingToken.ThrowIfCancellationRequested();
            } while (!line.StartsWith(_maintScriptVersionString));

            if (line != null)
            {
                // Quotes are removed first, then the prefix: a line $maintScriptVersion ="2.1.0"
                // becomes $maintScriptVersion =2.1.0 and then 2.1.0.
                string strVersion = line.Replace("\"", "").Replace(_maintScriptVersionString, "");
                // Version.Parse throws on text that is not a version, and the exception leaves
                // this method uncaught.
                fieldMaintenanceScriptVersion = Version.Parse(strVersion);
            }
        }

        return fieldMaintenanceScriptVersion;
    }

    /// <summary>
    /// Ensures that the FieldMaintenance scheduled Task and all necessary scripts in
    /// C:\ELLERAField\Scripts\Maintenance are available. If any of those elements does not exist they will
    /// be created or copied. Afterwards the ActionMan application is downloaded if necessary.
    /// <br /><br />
    /// Returns if the FieldMaintenance setup has been set up successfully.
    /// </summary>
    public async Task<bool> SetupFieldMaintenanceAsync(CancellationToken stoppingToken)
    {
        bool success = true;
        _logger.LogDebug("Setting up Field Maintenance.");

        try
        {
            // Any failure in the update, whether a missing configuration entry, an unreadable
            // script version or a failed download, falls back to copying the scripts shipped in
            // the application's binary scripts directory.
            try
            {
                await UpdateMaintenanceScriptAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Unable to download the maintenance script. Now using embedded script.");
                IDirectoryInfo? sourceLocation = _directoryRetriever.GetApplicationBinaryScriptsDirectory();
                IDirectoryInfo destinationLocation = _directoryRetriever.GetMaintenanceScriptsDirectory();
                if (sourceLocation == null || !sourceLocation.Exists)
                {
                    // This should not happen as the update has applied new files at some point, but is kept as a fallback
                    throw new DirectoryNotFoundException("Source directory for maintenance script could not be found.");
                }

                // Every .ps1 file in the source directory is copied, not only the maintenance
                // script.
                IList<IFileInfo> filesCopied = _fileAssistant.CopyFiles(sourceLocation, destinationLocation, "*.ps1");
                // Copying nothing is not an error; it is only logged at warning level.
                _logger.Log(filesCopied.Any() ? LogLevel.Debug : LogLevel.Warning,
                            "Moved {count} Field Maintenance PowerShell script(s) to the \"{directory}\" directory.",
                            filesCopied.Count,
                            destinationLocation.FullName);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to set up Field Maintenance PowerShell script(s).");
            success = false;
        }

        // The three steps are wrapped separately, so a failure in one does not stop the later
        // ones; each failure sets success to false, and success is combined with &= so a false
        // stays false.
        try
        {
            // Only the presence of the returned task is checked; the using block disposes the task
            // object right after that.
            using (Task? fieldMaintenanceTask = _scheduledTaskManager.EnsureFieldMaintenanceTaskExists())
            {
                success &= fieldMaintenanceTask != null;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to set up Field Maintenance scheduled task.");
            success = false;
        }

        try
        {
            IFileInfo actionManExe = await DownloadActionManAsync(stoppingToken).ConfigureAwait(false);
            // An exception thrown while downloading is caught below; a returned file that does not
            // exist also counts as failure.
            success &= actionManExe.Exists;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to download the Field Maintenance application.");
            success = false;
        }

        if (success)
        {
            _logger.LogInformation("Field Maintenance setup completed successfully.");
        }

        return success;
    }

    public async System.Threading.Tasks.Task UpdateMaintenanceScriptAsync(CancellationToken stoppingToken)
    {
        Version? currentScriptVersion = await GetMaintenanceScriptVersionAsync(stoppingToken).ConfigureAwait(false);
        FieldConfiguration? fieldConfiguration = await _fieldConfigurationCache.GetCachedFieldConfigurationAsync(stoppingToken).ConfigureAwait(false)
                                                 ?? throw new ApplicationException("Unable to retrieve cached field configuration");
        Component? maintenanceScriptFile = fieldConfiguration.CurrentComponents
            .FirstOrDefault(file => file.Code == ApplicationContext.MaintenanceScript.Code)
            ?? throw new ApplicationException("No maintenance script version was found in field configuration");

        // An installed script at 1.5 with the configuration at 1.5 or 1.4 skips the update;
        // configured 1.6 proceeds, as does any configured version when no installed version was
        // found.
        if (currentScriptVersion != null
            && maintenanceScriptFile.Version <= currentScriptVersion)
        {
            _logger.LogDebug("The current maintenance script version is already up to date with v{version} and will not update to version v{updatedVersion}",
                             currentScriptVersion,
                             maintenanceScriptFile?.Version);
            return;
        }

        // With no script installed, the download is saved under the maintenance script's own name;
        // otherwise it goes under the latest-script name.
        IFileInfo downloadedFile = _fileAssistant.GetDownloadFile(maintenanceScriptFile!,
                                                                  currentScriptVersion == null
                                                                      ? _scheduledTaskManager.MaintenancePowerShellScript
                                                                      : _scheduledTaskManager.LatestMaintenancePowerShellScriptName);
        downloadedFile.Directory.MustNotBeNull("downloadedFile.Directory");
        // An existing download file is reused without checking its version.
        if (downloadedFile.Exists)
        {
            _logger.LogTrace("Using existing {name} v{version} at {path}.",
                             maintenanceScriptFile.Name,
                             maintenanceScriptFile.Version,
                             downloadedFile.FullName);
        }
        else if (!await _fileDownloader.DownloadFileAsync(maintenanceScriptFile.DownloadUrl, downloadedFile, stoppingToken).ConfigureAwait(false))
        {
            throw new ApplicationException($"Cannot download maintenance script with download url \"{maintenanceScriptFile.DownloadUrl}\".");
        }

        IDirectoryInfo destinationLocation = _directoryRetriever.GetMaintenanceScriptsDirectory();
        IDirectoryInfo? sourceLocation = downloadedFile.Directory;
        // All .ps1 files in the download file's directory are copied to the maintenance scripts
        // directory, including any other files stored there.
        IList<IFileInfo> copiedFiles = _fileAssistant.CopyFiles(sourceLocation!, destinationLocation, "*.ps1");
        _logger.Log(copiedFiles.Any() ? LogLevel.Debug : LogLevel.Warning,
                    "Moved {count} Field Maintenance PowerShell script(s) to the \"{directory}\" directory.",
                    copiedFiles.Count,
                    destinationLocation.FullName);
    }
}
