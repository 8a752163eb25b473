/*
 * Tears down an installation in a fixed order: the bundle, the two services named through
 * ApplicationContext, the maintenance scheduled task, and then data files and folders. The data
 * files and folders are collected into IInstallationCleanupManager and deleted by one Cleanup
 * call. Each step catches and logs its own failure so later steps still run, and a failed step
 * turns the returned flag false. NukeServicesAsync is a separate path that passes each service
 * code in ApplicationContext.FieldManagementServices to the uninstall manager.
 */
using System;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("FieldManagementUninstall")]
public class FieldManagementUninstall : IFieldManagementUninstall
{
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly IFileSystem _fileSystemAccessor;
    private readonly IInstallationCleanupManager _installationCleanupManager;
    private readonly ILogger<FieldManagementUninstall> _logger;
    private readonly IScheduledTaskManager _scheduledTaskManager;
    private readonly TimeProvider _timeProvider;
    private readonly IUninstallManager _uninstallManager;

    public FieldManagementUninstall(IDirectoryRetriever directoryRetriever, IFileSystem fileSystemAccessor,
        IInstallationCleanupManager installationCleanupManager, IScheduledTaskManager scheduledTaskManager,
        TimeProvider timeProvider, IUninstallManager uninstallManager, ILogger<FieldManagementUninstall> logger)
    {
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
        _installationCleanupManager = installationCleanupManager.MustNotBeNull();
        _scheduledTaskManager = scheduledTaskManager.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
        _uninstallManager = uninstallManager.MustNotBeNull();
        _logger = logger.MustNotBeNull();
    }

    /// <summary>
    /// Queues the contents of six directories for removal, one after another, and returns as soon
    /// as cancellation is requested, so nothing after that point is queued. Only the logs directory
    /// gets an age limit, of five days; the others pass null, so every existing file in them is
    /// queued.
    /// </summary>
    private void GetDataFilesAndSubdirectories(CancellationToken stoppingToken = default)
    {
        GetDataFilesAndSubdirectories(_directoryRetriever.GetDownloadsDirectory(), null,
            stoppingToken);
        if (stoppingToken.IsCancellationRequested)
            return;
        GetDataFilesAndSubdirectories(_directoryRetriever.GetLogsDirectory(), TimeSpan.FromDays(5),
            stoppingToken);
        if (stoppingToken.IsCancellationRequested)
            return;
        GetDataFilesAndSubdirectories(_directoryRetriever.GetMaintenanceCliDirectory(), null,
            stoppingToken);
        if (stoppingToken.IsCancellationRequested)
            return;
        GetDataFilesAndSubdirectories(_directoryRetriever.GetMaintenanceScriptsDirectory(), null,
            stoppingToken);
        if (stoppingToken.IsCancellationRequested)
            return;
        GetDataFilesAndSubdirectories(_directoryRetriever.GetModulesDirectory(), null, stoppingToken);
        if (stoppingToken.IsCancellationRequested)
            return;
        GetDataFilesAndSubdirectories(_directoryRetriever.GetUploadsDirectory(), null, stoppingToken);
    }

    /// <summary>
    /// Adds each existing file directly inside the directory, then each immediate subdirectory as a
    /// whole without looking inside it. An error on one file is logged and the loop moves on. A
    /// null directory or an error listing the directory is logged at debug level and ends the
    /// method, so callers never see an exception from here.
    /// </summary>
    private void GetDataFilesAndSubdirectories(IDirectoryInfo directory, TimeSpan? maximumAge = null,
        CancellationToken stoppingToken = default)
    {
        try
        {
            directory.MustNotBeNull();
            var files = _fileSystemAccessor.Directory.GetFiles(directory.FullName);
            foreach (var file in files)
            {
                // Returning here also skips the subdirectory loop, so a cancelled call queues none
                // of this directory's subdirectories.
                if (stoppingToken.IsCancellationRequested)
                    return;
                try
                {
                    var fileInfo = _fileSystemAccessor.FileInfo.New(file);
                    // A file newer than the age limit is kept. With five days, the cutoff is the
                    // current local time minus five days: a file last written two days ago is
                    // later than the cutoff and skipped, while one written six days ago is queued.
                    if (!fileInfo.Exists ||
                        (maximumAge.HasValue && fileInfo.LastWriteTime >
                            _timeProvider.GetUtcNow().LocalDateTime.Subtract(maximumAge.Value)))
                        continue;
                    _installationCleanupManager.Add(fileInfo);
                }
                catch (Exception exception)
                {
                    _logger.LogDebug(exception,
                        "An error occurred while getting the file \"{file}\".", file);
                }
            }

            var directories = _fileSystemAccessor.Directory.GetDirectories(directory.FullName);
            foreach (var subDirectory in directories)
            {
                if (stoppingToken.IsCancellationRequested)
                    return;
                var subDirectoryInfo = _fileSystemAccessor.DirectoryInfo.New(subDirectory);
                _installationCleanupManager.Add(subDirectoryInfo);
            }
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception,
                "An error occurred while getting files and sub-directories in the \"{directory}\" directory.",
                directory?.FullName);
        }
    }

    /// <summary>
    /// Tries every service even after one fails. &amp;= keeps the flag false once any call returns
    /// false, and an exception, cancellation included, is logged and marks failure before the next
    /// service is tried.
    /// </summary>
    public async Task<bool> NukeServicesAsync(CancellationToken stoppingToken = default)
    {
        var success = true;
        foreach (var windowsService in ApplicationContext.FieldManagementServices)
            try
            {
                success &= await _uninstallManager.NukeServiceAsync(windowsService.Code, stoppingToken)
                        .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not nuke {service}.", windowsService);
                success = false;
            }

        return success;
    }

    public async Task<bool> UninstallAsync(CancellationToken stoppingToken = default)
    {
        // Starts true and can only become false, so a single failed step makes the whole uninstall
        // report failure.
        var result = true;

        try
        {
            _logger.LogDebug("Starting uninstalling all Field Management and Field Maintenance components.");
            try
            {
                await _uninstallManager.UninstallBundleAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not uninstall bundle.");
                result = false;
            }

            // Throws OperationCanceledException, which the outer catch logs and turns into a false
            // result, skipping all remaining steps.
            stoppingToken.ThrowIfCancellationRequested();

            // Each service gets its own try, so a failure on the first still lets the second run.
            var windowsServices = new[] { ApplicationContext.FieldController.Name, ApplicationContext.FieldRecoveryAgent.Name };
            foreach (var windowsService in windowsServices)
            {
                try
                {
                    await _uninstallManager.UninstallAsync(windowsService, stoppingToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not uninstall {component} component.", windowsService);
                    result = false;
                }

                stoppingToken.ThrowIfCancellationRequested();
            }

            try
            {
                _scheduledTaskManager.DeleteFieldMaintenanceTask();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not remove scheduled task.");
                result = false;
            }

            stoppingToken.ThrowIfCancellationRequested();

            // Collection and deletion share one handler, so if collecting is cancelled partway,
            // Cleanup still runs on whatever was queued. A failure here is logged but leaves the
            // result unchanged.
            try
            {
                GetDataFilesAndSubdirectories(stoppingToken);
                _installationCleanupManager.Cleanup();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Could not remove data files and sub-directories.");
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error occured during uninstall.");
            result = false;
        }

        return result;
    }
}
