/*
 * Wraps file and directory work behind the injected System.IO.Abstractions file system, so paths,
 * reads, writes, copies, moves and deletes can be swapped out in tests. Download, log and
 * maintenance locations come from the directory retriever and are turned into path objects by
 * GetFile and GetDirectory, which never touch the disk. Delete methods check existence, run
 * through the shared retry policy and log failures instead of rethrowing. Copy, move, extract and
 * write methods let exceptions reach the caller. Age-based cleanup compares last-write times with
 * a cutoff computed from the injected time provider.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Humanizer;
using JetBrains.Annotations;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("FileAssistant")]
public class FileAssistant : IFileAssistant
{
    private readonly ICompressionManager _compressionManager;
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly IFileSystem _fileSystemAccessor;
    private readonly ILogger<FileAssistant> _logger;
    /// <summary>
    /// Supplies "now" for the age cutoffs in DeleteDirectories and DeleteFiles, so the cutoff can
    /// be controlled instead of read from the system clock.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public FileAssistant(
        ICompressionManager compressionManager,
        IDirectoryRetriever directoryRetriever,
        IFileSystem fileSystemAccessor,
        ILogger<FileAssistant> logger,
        TimeProvider timeProvider)
    {
        // Each dependency is checked once here, so the methods below use the fields without
        // further null checks.
        _compressionManager = compressionManager.MustNotBeNull();
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
    }

    public IFileInfo CopyFile(IFileInfo sourceFile, IFileInfo destinationFile, bool overwrite = true,
        bool createDirectory = true)
    {
        sourceFile.MustNotBeNull();
        destinationFile.MustNotBeNull();

        // Directory can be null for a path with no parent, which skips creation; with
        // createDirectory false a missing folder is left missing and the copy throws.
        if (createDirectory && destinationFile.Directory != null && !destinationFile.Directory.Exists)
        {
            _logger.LogDebug(
                "Creating destination directory \"{directory}\".",
                destinationFile.Directory.FullName);

            destinationFile.Directory.Create();
        }

        _logger.LogDebug(
            "Copying file \"{sourceFile}\" to \"{destinationFile}\".",
            sourceFile.FullName,
            destinationFile.FullName);

        _fileSystemAccessor.File.Copy(
            sourceFile.FullName,
            destinationFile.FullName,
            overwrite);

        // Returns a new IFileInfo built from the destination path rather than the object passed
        // in, so the caller gets a fresh view of the copied file.
        return GetFile(destinationFile.FullName);
    }

    /// <summary>
    /// Copies text line by line: the source is read into lines, which are appended to an existing
    /// destination or written as a new file, both in UTF-8. Each line is rewritten followed by the
    /// platform newline, so line endings may change and a final newline is added if the source
    /// lacked one.
    /// </summary>
    public async Task CopyFileContentsAsync(IFileInfo source, IFileInfo destination, CancellationToken cancellationToken)
    {
        source.MustNotBeNull();
        destination.MustNotBeNull();

        _logger.LogDebug("Copying contents of {source} into {destination}.", source.Name, destination.Name);

        var content = await _fileSystemAccessor.File.ReadAllLinesAsync(source.FullName, cancellationToken);

        if (destination.Exists)
        {
            await _fileSystemAccessor.File.AppendAllLinesAsync(destination.FullName, content, Encoding.UTF8, cancellationToken);
        }
        else {
            await _fileSystemAccessor.File.WriteAllLinesAsync(destination.FullName, content, Encoding.UTF8, cancellationToken);
        }
    }

    /// <summary>
    /// Copies every file matched by searchPattern and searchOption into the top level of
    /// destinationDirectory under its own Name, returning info for the copies in enumeration order.
    /// With SearchOption.AllDirectories, same-named files from different subfolders map to one
    /// destination path: with overwrite the later replaces the earlier, without it File.Copy
    /// throws.
    /// </summary>
    public IList<IFileInfo> CopyFiles(
        IDirectoryInfo sourceDirectory,
        IDirectoryInfo destinationDirectory,
        string searchPattern = "",
        SearchOption searchOption = SearchOption.TopDirectoryOnly,
        bool overwrite = true,
        bool createDirectory = true)
    {
        sourceDirectory.MustNotBeNull();
        destinationDirectory.MustNotBeNull();

        var destinationFiles = new List<IFileInfo>();
        IFileInfo[] sourceFiles = sourceDirectory.GetFiles(searchPattern, searchOption);

        // No match returns an empty list before the destination directory is created, so an empty
        // source never leaves a new empty folder behind.
        if (sourceFiles.Length == 0)
        {
            _logger.LogDebug(
                "There are no files in the source directory \"{directory}\" matching the search pattern \"{searchPattern}\".",
                destinationDirectory.FullName,
                searchPattern);

            return destinationFiles;
        }

        if (createDirectory && !destinationDirectory.Exists)
        {
            _logger.LogDebug(
                "Creating destination directory \"{directory}\".",
                destinationDirectory.FullName);

            destinationDirectory.Create();
        }

        // There is no per-file error handling: a failing copy throws out of the loop, leaving
        // files already copied in place and the partial list unreturned.
        foreach (IFileInfo sourceFile in sourceFiles)
        {
            string destinationFile = _fileSystemAccessor.Path.Combine(destinationDirectory.FullName, sourceFile.Name);

            _logger.LogDebug(
                "Moving file \"{sourceFile}\" to \"{destinationFile}\".",
                sourceFile.FullName,
                destinationFile);

            _fileSystemAccessor.File.Copy(sourceFile.FullName, destinationFile, overwrite);

            destinationFiles.Add(GetFile(destinationFile));
        }

        return destinationFiles;
    }

    /// <summary>
    /// Deletes immediate subdirectories of directory, each with all its contents, optionally
    /// filtered by name pattern and age; a null or empty searchPattern matches every subdirectory.
    /// </summary>
    public void DeleteDirectories(IDirectoryInfo directory, string? searchPattern = null, TimeSpan? maximumAge = default)
    {
        directory.MustNotBeNull();

        if (!directory.Exists)
        {
            _logger.LogTrace(
                "Cannot delete sub-directories of directory \"{directory}\" as it does not exist.",
                directory.FullName);

            return;
        }

        IEnumerable<IDirectoryInfo> subDirectories = string.IsNullOrEmpty(searchPattern)
            ? directory.EnumerateDirectories()
            : directory.EnumerateDirectories(searchPattern);

        // The cutoff is taken in local time because LastWriteTime is local. Example: with
        // maximumAge of 7 days, a subdirectory last written 3 days ago is newer than the cutoff
        // and kept, while one written 8 days ago is deleted; a null maximumAge deletes every
        // match.
        DateTime? cutoffDate = maximumAge == null
            ? null
            : _timeProvider.GetUtcNow().LocalDateTime.Subtract(maximumAge.Value);

        foreach (IDirectoryInfo subDirectory in subDirectories)
        {
            try {
                if (cutoffDate.HasValue && subDirectory.LastWriteTime > cutoffDate.Value)
                {
                    continue;
                }

                DeleteDirectory(subDirectory);
            }
            catch (Exception exception) {
                _logger.LogDebug(
                    exception,
                    "An error occurred while deleting the directory \"{directory}\"",
                    subDirectory);
            }
        }
    }

    /// <summary>
    /// Drains the bag, deleting each directory taken. TryTake can return false if another thread
    /// took the last item in between, so the loop re-checks IsEmpty instead of failing. Entries
    /// leave the bag whether or not their delete succeeds.
    /// </summary>
    public void DeleteDirectories(ConcurrentBag<IDirectoryInfo> directories)
    {
        directories.MustNotBeNull();

        while (!directories.IsEmpty)
        {
            if (directories.TryTake(out IDirectoryInfo? directory))
            {
                DeleteDirectory(directory);
            }
        }
    }

    /// <summary>
    /// Deletes the directory and everything under it. A missing directory is only traced, and any
    /// error escaping the retry policy is logged at debug and swallowed, so callers must check
    /// Exists afterwards if they need the outcome.
    /// </summary>
    public void DeleteDirectory(IDirectoryInfo directory)
    {
        // This guard sits outside the try, so a null argument still throws to the caller.
        directory.MustNotBeNull();

        try {
            if (!directory.Exists)
            {
                _logger.LogTrace(
                    "Cannot delete directory \"{directory}\" as it does not exist.",
                    directory.FullName);

                return;
            }

            // The true flag removes contents as well; the call is wrapped in
            // Policies.FileSystemDeleteRetryPolicy, and whatever that policy lets escape is caught
            // below.
            Policies.FileSystemDeleteRetryPolicy.Execute(() => directory.Delete(true));

            _logger.LogTrace(
                "Deleted directory \"{directory}\"",
                directory.FullName);
        }
        catch (Exception exception) {
            _logger.LogDebug(
                exception,
                "An error occurred while deleting the directory \"{directory}\"",
                directory.FullName);
        }
    }

    /// <summary>
    /// Builds the path from directory and fileName and hands it to the overload below, so a missing
    /// file is only traced, not an error.
    /// </summary>
    public void DeleteFile(IDirectoryInfo directory, string fileName)
    {
        directory.MustNotBeNull();
        fileName.MustNotBeNullOrEmpty();

        IFileInfo? file = GetFile(directory, fileName);

        DeleteFile(file);
    }

    /// <summary>
    /// Same pattern as DeleteDirectory: the null guard throws outside the try, a missing file is
    /// only traced, and delete errors that escape the retry policy are logged and swallowed.
    /// </summary>
    public void DeleteFile(IFileInfo? file)
    {
        file.MustNotBeNull();

        try {
            if (!file.Exists)
            {
                _logger.LogTrace(
                    "Cannot delete file \"{file}\" as it does not exist.",
                    file.FullName);

                return;
            }

            Policies.FileSystemDeleteRetryPolicy.Execute(file.Delete);

            _logger.LogTrace(
                "Deleted file \"{file}\"",
                file.FullName);
        }
        catch (Exception exception) {
            _logger.LogDebug(
                exception,
                "An error occurred while deleting the file \"{file}\"",
                file.FullName);
        }
    }

    /// <summary>
    /// Drains the bag like the directory overload: a failed TryTake just loops again, and each
    /// taken file is gone from the bag even if its delete fails.
    /// </summary>
    public void DeleteFiles(ConcurrentBag<IFileInfo> files)
    {
        files.MustNotBeNull();

        while (!files.IsEmpty)
        {
            if (files.TryTake(out IFileInfo? file))
            {
                DeleteFile(file);
            }
        }
    }

    /// <summary>
    /// Deletes files in directory that match searchPattern and are older than maximumAge,
    /// optionally recursing with the same filters and removing directories left empty. Example:
    /// root holds a.log and sub/b.log; called with "*.log", recursive and deleteDirectoryIfEmpty,
    /// it deletes a.log, recurses to delete b.log and then sub, finds root empty and deletes root
    /// itself.
    /// </summary>
    public void DeleteFiles(
        IDirectoryInfo directory,
        string? searchPattern = null,
        TimeSpan? maximumAge = default,
        bool recursive = false,
        bool deleteDirectoryIfEmpty = false)
    {
        directory.MustNotBeNull();

        if (!directory.Exists)
        {
            _logger.LogTrace(
                "Cannot delete files in directory \"{directory}\" as it does not exist.",
                directory.FullName);

            return;
        }

        IEnumerable<IFileInfo> files = string.IsNullOrEmpty(searchPattern)
            ? directory.EnumerateFiles()
            : directory.EnumerateFiles(searchPattern);

        // Same cutoff rule as DeleteDirectories: a file whose local LastWriteTime is later than
        // now minus maximumAge is kept, and a null maximumAge keeps none.
        DateTime? cutoffDate = maximumAge == null
            ? null
            : _timeProvider.GetUtcNow().LocalDateTime.Subtract(maximumAge.Value);

        foreach (IFileInfo? file in files)
        {
            try {
                if (cutoffDate.HasValue && file.LastWriteTime > cutoffDate.Value)
                {
                    continue;
                }

                DeleteFile(file);
            }
            catch (Exception exception) {
                _logger.LogDebug(
                    exception,
                    "An error occurred while deleting the file \"{file}\"",
                    file);
            }
        }

        // Recursion runs before the emptiness check, so subdirectories emptied and removed by the
        // nested calls no longer keep this directory alive.
        if (recursive)
        {
            foreach (IDirectoryInfo subDirectory in directory.EnumerateDirectories())
            {
                DeleteFiles(subDirectory, searchPattern, maximumAge, recursive, deleteDirectoryIfEmpty);
            }
        }

        if (!deleteDirectoryIfEmpty)
        {
            return;
        }

        // Emptiness ignores searchPattern and age: any remaining file, including one skipped as
        // too new or not matching, or any subdirectory left in place (always the case without
        // recursion), keeps the directory.
        bool containsFiles = directory.EnumerateFiles().Any();
        IEnumerable<IDirectoryInfo> subDirectories = directory.EnumerateDirectories();
        bool containsDirectories = subDirectories.Any();

        if (containsFiles || containsDirectories)
        {
            return;
        }

        DeleteDirectory(directory);
    }

    /// <summary>
    /// Extracts the zip into directory, or into a new uniquely named folder under downloads when
    /// none is given, and returns the folder used so the caller can find the output. Extraction
    /// errors are not caught; with the default folder, the created folder then remains.
    /// </summary>
    public IDirectoryInfo ExtractFile(IFileInfo file, IDirectoryInfo? directory = null, bool overwriteFiles = true)
    {
        file.MustNotBeNull();

        directory ??= GetDownloadDirectory();

        _logger.LogDebug(
            "Extracting from file \"{file}\" to directory \"{directory}\". Overwrite files is {overwrite}",
            file.FullName,
            directory.FullName,
            overwriteFiles);

        _compressionManager.ExtractZipToDirectory(file, directory, overwriteFiles);

        _logger.LogDebug(
            "Successfully extracted file \"{file}\" to directory \"{directory}\"",
            file.FullName,
            directory.FullName);

        return directory;
    }

    /// <summary>
    /// Only builds a path object; the directory is neither checked nor created.
    /// </summary>
    public IDirectoryInfo GetDirectory(string fullDirectoryPath)
    {
        fullDirectoryPath.MustNotBeNullOrEmpty();

        return _fileSystemAccessor.DirectoryInfo.New(fullDirectoryPath);
    }

    /// <summary>
    /// A new GUID in N format (32 hex digits, no hyphens) gives a distinct folder per call, created
    /// immediately so extraction has a target.
    /// </summary>
    private IDirectoryInfo GetDownloadDirectory()
    {
        IDirectoryInfo directory = GetDirectory(
            _fileSystemAccessor.Path.Combine(
                _directoryRetriever.GetDownloadsDirectory().FullName,
                Guid.NewGuid().ToString("N")));

        directory.Create();

        return directory;
    }

    /// <summary>
    /// Returns the path of fileName in the shared downloads directory without checking whether the
    /// file exists.
    /// </summary>
    public IFileInfo GetDownloadFile(string fileName)
    {
        fileName.MustNotBeNullOrWhiteSpace();

        return GetFile(_directoryRetriever.GetDownloadsDirectory(), fileName);
    }

    /// <summary>
    /// Passes fileName straight to the file system's version lookup with no guard, so invalid input
    /// is handled only by that lookup.
    /// </summary>
    public IFileVersionInfo GetFileVersionInfo(string fileName) => _fileSystemAccessor.FileVersionInfo.GetVersionInfo(fileName);

    /// <summary>
    /// Names the download after the component's Id formatted with N plus the extension at the end
    /// of DownloadUrl, inside a folder chosen by component code and version. Example: a URL ending
    /// in tool.zip gives .zip, so the file is the formatted Id followed by .zip; a URL with no
    /// extension fails the guard below.
    /// </summary>
    public IFileInfo GetDownloadFile(Component component)
    {
        component.MustNotBeNull();
        component.DownloadUrl.MustNotBeNull(nameof(component.DownloadUrl));

        string extension = _fileSystemAccessor.Path.GetExtension(component.DownloadUrl.ToString());
        extension.MustNotBeNullOrWhiteSpace(nameof(component.DownloadUrl));

        IDirectoryInfo directory = _directoryRetriever.GetDownloadsDirectory(component.Code, component.Version);

        return GetFile(directory, $"{component.Id:N}{extension}");
    }

    /// <summary>
    /// Uses the caller's fileName in the same per-code-and-version folder; the URL extension is
    /// still required although unused in the name, so both overloads reject the same components.
    /// </summary>
    public IFileInfo GetDownloadFile(Component component, string fileName)
    {
        component.MustNotBeNull();
        fileName.MustNotBeNullOrWhiteSpace();
        component.DownloadUrl.MustNotBeNull(nameof(component.DownloadUrl));
        _fileSystemAccessor.Path.GetExtension(component.DownloadUrl.ToString()).MustNotBeNullOrWhiteSpace(nameof(component.DownloadUrl));

        IDirectoryInfo directory = _directoryRetriever.GetDownloadsDirectory(component.Code, component.Version);

        return GetFile(directory, fileName);
    }

    /// <summary>
    /// Path.Combine returns fileName alone when it is rooted, so an absolute fileName makes
    /// directory irrelevant.
    /// </summary>
    public IFileInfo GetFile(IDirectoryInfo directory, string fileName)
    {
        directory.MustNotBeNull();
        fileName.MustNotBeNullOrEmpty();

        string path = _fileSystemAccessor.Path.Combine(directory.FullName, fileName);

        return GetFile(path);
    }

    public IFileInfo GetFile(string fullFilePath)
    {
        fullFilePath.MustNotBeNullOrEmpty();

        return _fileSystemAccessor.FileInfo.New(fullFilePath);
    }

    /// <summary>
    /// Opens the stream immediately with the given mode and access; the caller owns the returned
    /// stream and must dispose it.
    /// </summary>
    public FileSystemStream GetFileStream(string fileName, FileMode fileMode, FileAccess fileAccess)
    {
        fileName.MustNotBeNullOrEmpty();

        return _fileSystemAccessor.FileStream.New(fileName, fileMode, fileAccess);
    }

    /// <summary>
    /// Without a format the name is a new GUID in default hyphenated form plus .log, unique per
    /// call; otherwise string.Format fills format with args, so "update-{0}.log" with "x" gives
    /// update-x.log. A format yielding an empty string fails the guard in GetFile.
    /// </summary>
    [PublicAPI]
    public IFileInfo GetLogFile(string format = "", params object[] args)
    {
        IDirectoryInfo directory = _directoryRetriever.GetLogsDirectory();

        string fileName = string.IsNullOrEmpty(format) ? $"{Guid.NewGuid()}.log" : string.Format(format, args);

        return GetFile(directory, fileName);
    }

    /// <summary>
    /// Resolves the path of a file in the maintenance CLI directory without checking that it
    /// exists.
    /// </summary>
    [PublicAPI]
    public IFileInfo GetMaintenanceCommand(string fileName)
    {
        fileName.MustNotBeNullOrWhiteSpace();

        IDirectoryInfo cliDirectory = _directoryRetriever.GetMaintenanceCliDirectory();

        return GetFile(cliDirectory, fileName);
    }

    /// <summary>
    /// Resolves the path of a file in the maintenance scripts directory without checking that it
    /// exists.
    /// </summary>
    [PublicAPI]
    public IFileInfo GetMaintenanceScript(string fileName)
    {
        fileName.MustNotBeNullOrWhiteSpace();

        IDirectoryInfo scriptsDirectory = _directoryRetriever.GetMaintenanceScriptsDirectory();

        return GetFile(scriptsDirectory, fileName);
    }

    /// <summary>
    /// Works like CopyFiles but moves, so matched files leave the source; the same flattening into
    /// the destination's top level applies, and without overwrite an existing destination name
    /// makes File.Move throw. A failure mid-loop leaves earlier files moved and the rest still in
    /// the source.
    /// </summary>
    public IList<IFileInfo> MoveFiles(
        IDirectoryInfo sourceDirectory,
        IDirectoryInfo destinationDirectory,
        string searchPattern = "",
        SearchOption searchOption = SearchOption.TopDirectoryOnly,
        bool overwrite = true,
        bool createDirectory = true)
    {
        sourceDirectory.MustNotBeNull();
        destinationDirectory.MustNotBeNull();

        var destinationFiles = new List<IFileInfo>();
        IFileInfo[] sourceFiles = sourceDirectory.GetFiles(searchPattern, searchOption);

        if (sourceFiles.Length == 0)
        {
            _logger.LogDebug(
                "There are no files in the source directory \"{directory}\" matching the search pattern \"{searchPattern}\".",
                destinationDirectory.FullName,
                searchPattern);

            return destinationFiles;
        }

        if (createDirectory && !destinationDirectory.Exists)
        {
            _logger.LogDebug(
                "Creating destination directory \"{directory}\".",
                destinationDirectory.FullName);

            destinationDirectory.Create();
        }

        foreach (IFileInfo sourceFile in sourceFiles)
        {
            string destinationFile = _fileSystemAccessor.Path.Combine(destinationDirectory.FullName, sourceFile.Name);

            _logger.LogDebug(
                "Moving file \"{sourceFile}\" to \"{destinationFile}\".",
                sourceFile.FullName,
                destinationFile);

            _fileSystemAccessor.File.Move(sourceFile.FullName, destinationFile, overwrite);

            destinationFiles.Add(GetFile(destinationFile));
        }

        return destinationFiles;
    }

    /// <summary>
    /// A missing file yields an empty array rather than an exception, so by the result alone
    /// callers cannot tell it from an existing empty file.
    /// </summary>
    [PublicAPI]
    public async Task<byte[]> ReadFileAsync(string pathAndFilename, CancellationToken cancellationToken)
    {
        pathAndFilename.MustNotBeNullOrWhiteSpace();

        _logger.LogTrace("Reading file {Filename}", pathAndFilename);

        if (!GetFile(pathAndFilename).Exists)
        {
            _logger.LogTrace("File {Filename} does not exist", pathAndFilename);
            return [];
        }

        return await _fileSystemAccessor.File.ReadAllBytesAsync(pathAndFilename, cancellationToken).ConfigureAwait(false);
    }

    [PublicAPI]
    public async Task WriteFileAsync(byte[] contents, string pathAndFilename, CancellationToken cancellationToken)
    {
        contents.MustNotBeNullOrEmpty();
        pathAndFilename.MustNotBeNullOrWhiteSpace();

        _logger.LogTrace("Writing file {Filename}", pathAndFilename);

        await _fileSystemAccessor.File.WriteAllBytesAsync(pathAndFilename, contents, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Delegates to the path overload using file.FullName, so the same guards and overwrite
    /// behaviour apply.
    /// </summary>
    [PublicAPI]
    public async Task WriteFileAsync(byte[] contents, IFileInfo file, CancellationToken cancellationToken)
    {
        contents.MustNotBeNullOrEmpty();
        file.MustNotBeNull();

        await WriteFileAsync(contents, file.FullName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the product version from the executing assembly's file version info, falling back to
    /// the assembly name's version when the lookup throws or the text does not parse.
    /// Version.TryParse accepts only two to four dotted numeric parts, so a product version with
    /// extra text after the numbers takes the fallback. If the assembly name has no version either,
    /// it throws ArgumentNullException.
    /// </summary>
    public Version GetAssemblyVersion()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();

        try
        {
            var fileVersionInfo = _fileSystemAccessor.FileVersionInfo.GetVersionInfo(assembly.Location);
            if (Version.TryParse(fileVersionInfo.ProductVersion, out var version))
            {
                return version;
            }
        }
        catch (Exception)
        {
            return assembly.GetName().Version ?? throw new ArgumentNullException(nameof(assembly), "Application version was not supplied and could not be determined.");
        }

        return assembly.GetName().Version ?? throw new ArgumentNullException(nameof(assembly), "Application version was not supplied and could not be determined.");
    }
}
