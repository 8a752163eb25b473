/*
 * Deletes files and directories queued during an installation, then prunes old installation logs
 * and aged content under the downloads and uploads directories. Callers queue items through the
 * Add overloads, which ignore null and already-queued entries, then call Cleanup. Cleanup runs
 * four steps in a fixed order: queued items, then log files matching the installer pattern, then
 * downloads, then uploads. The three directories are resolved once at construction. Errors in the
 * log, downloads and uploads steps are logged at debug level instead of being thrown.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo(nameof(InstallationCleanupManager))]
public class InstallationCleanupManager : IInstallationCleanupManager
{
    /// <summary>
    /// Files under downloads older than 30 days are deleted.
    /// </summary>
    private readonly TimeSpan _cleanupDownloadsMaximumAge = TimeSpan.FromDays(30);
    private readonly string _cleanupInstallationLogFilesSearchPattern = "Installs_*.log";
    private readonly TimeSpan _cleanupLogsMaximumAge = TimeSpan.FromDays(30);
    private readonly TimeSpan _cleanupUploadsMaximumAge = TimeSpan.FromDays(30);
    private readonly IDirectoryInfo _downloadsDirectory;
    private readonly IFileAssistant _fileAssistant;
    private readonly ILogger<InstallationCleanupManager> _logger;
    private readonly IDirectoryInfo _logsDirectory;
    private readonly IDirectoryInfo _uploadsDirectory;
    /// <summary>
    /// Nothing in this class removes entries, so items stay queued after Cleanup has run.
    /// </summary>
    public ConcurrentBag<IDirectoryInfo> Directories { get; } = new();
    public ConcurrentBag<IFileInfo> Files { get; } = new();

    public InstallationCleanupManager(IDirectoryRetriever directoryRetriever, IFileAssistant fileAssistant,
        ILogger<InstallationCleanupManager> logger)
    {
        // The retriever is only checked and used here to fetch the three directories; it is not
        // stored.
        directoryRetriever.MustNotBeNull();
        _downloadsDirectory = directoryRetriever.GetDownloadsDirectory();
        _fileAssistant = fileAssistant.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _logsDirectory = directoryRetriever.GetLogsDirectory();
        _uploadsDirectory = directoryRetriever.GetUploadsDirectory();
    }

    public void Add(IDirectoryInfo directory)
    {
        // Contains relies on the element type's equality, so that equality decides what counts as
        // a duplicate.
        if (directory is null || Directories.Contains(directory))
        {
            return;
        }

        Directories.Add(directory);
        _logger.LogTrace(@"Added directory ""{directory}"" to cleanup.", directory.FullName);
    }

    public void Add(IFileInfo file)
    {
        if (file is null || Files.Contains(file))
        {
            return;
        }

        Files.Add(file);
        _logger.LogTrace(@"Added file ""{file}"" to cleanup.", file.FullName);
    }

    public void Cleanup()
    {
        // Queued items go first, so the age-based passes below run after those deletions.
        CleanupFilesAndDirectories();
        CleanupOldLogFiles();
        CleanupOldFilesAndEmptyDirectories(_downloadsDirectory, _cleanupDownloadsMaximumAge);
        CleanupOldFilesAndEmptyDirectories(_uploadsDirectory, _cleanupUploadsMaximumAge);
    }

    private void CleanupFilesAndDirectories()
    {
        // Returns early when nothing is queued, which skips both the debug log and the delete
        // calls.
        if (Files.IsEmpty && Directories.IsEmpty)
        {
            return;
        }

        _logger.LogDebug("Cleaning up {files} files and {directories} directories.", Files.Count, Directories.Count);
        // Files are deleted before directories.
        _fileAssistant.DeleteFiles(Files);
        _fileAssistant.DeleteDirectories(Directories);
    }

    private void CleanupOldFilesAndEmptyDirectories(IDirectoryInfo directory, TimeSpan maximumAge)
    {
        var name = directory.Name;

        try
        {
            // Refresh updates Exists, since the directory object was taken at construction and the
            // folder may appear or vanish afterwards.
            directory.Refresh();
            if (!directory.Exists)
            {
                return;
            }

            _logger.LogTrace(@"Cleaning up any empty ""{name}"" directories and files older than {age}.", name, maximumAge);
            // The root gets no recursive or deleteDirectoryIfEmpty flag, while each subdirectory
            // below gets both, so emptied subfolders can be removed.
            _fileAssistant.DeleteFiles(directory, maximumAge: maximumAge);
            foreach (var subDirectory in directory.EnumerateDirectories())
            {
                _fileAssistant.DeleteFiles(subDirectory, maximumAge: maximumAge, recursive: true, deleteDirectoryIfEmpty: true);
            }
        }
        catch (Exception exception)
        {
            // Any exception ends this directory's pass, so the subdirectories not yet visited are
            // skipped.
            _logger.LogDebug(exception, @"Error occurred while cleaning up empty ""{name}"" directories and files older than {age}.", name,
                maximumAge);
        }
    }

    private void CleanupOldLogFiles()
    {
        var searchPattern = _cleanupInstallationLogFilesSearchPattern;
        try
        {
            _logger.LogTrace(@"Cleaning up ""{name}"" log files older than {age}.", searchPattern, _cleanupLogsMaximumAge);
            // Only logs-directory files that match Installs_*.log and are older than 30 days are
            // targeted.
            _fileAssistant.DeleteFiles(_logsDirectory, searchPattern, _cleanupLogsMaximumAge);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, @"Error occurred while cleaning up ""{name}"" log files older than {age}.", searchPattern,
                _cleanupLogsMaximumAge);
        }
    }
}
