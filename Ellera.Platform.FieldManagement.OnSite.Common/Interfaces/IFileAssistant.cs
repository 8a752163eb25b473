/*
 * Declares file-system helpers built on System.IO.Abstractions types such as IFileInfo and
 * IDirectoryInfo, so callers work through an abstract file system instead of static File and
 * Directory calls. It covers copying, moving, deleting and extracting files, locating files and
 * directories, opening streams, asynchronous byte reads and writes, and version lookups.
 */
using System.Collections.Concurrent;
using System.IO.Abstractions;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IFileAssistant
{
    /// <summary>
    /// Both flags default to true, so a call that passes only the two files requests overwriting an
    /// existing destination and creating its directory.
    /// </summary>
    IFileInfo CopyFile(IFileInfo sourceFile, IFileInfo destinationFile, bool overwrite = true,
        bool createDirectory = true);

    Task CopyFileContentsAsync(IFileInfo source, IFileInfo destination, CancellationToken cancellationToken);

    /// <summary>
    /// With the default "*.*" pattern and TopDirectoryOnly, only files directly inside
    /// sourceDirectory match, not those in subfolders.
    /// </summary>
    IList<IFileInfo> CopyFiles(IDirectoryInfo sourceDirectory, IDirectoryInfo destinationDirectory,
        string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly, bool overwrite = true,
        bool createDirectory = true);

    void DeleteDirectories(IDirectoryInfo directory, string? searchPattern = null, TimeSpan? maximumAge = null);

    /// <summary>
    /// Several threads can add to a ConcurrentBag at once, so the set of directories can be
    /// gathered in parallel before this call.
    /// </summary>
    void DeleteDirectories(ConcurrentBag<IDirectoryInfo> directories);

    public void DeleteDirectory(IDirectoryInfo directory);

    void DeleteFile(IFileInfo file);

    void DeleteFile(IDirectoryInfo directory, string fileName);

    void DeleteFiles(ConcurrentBag<IFileInfo> files);

    /// <summary>
    /// The pattern and age filters are nullable and default to null, and recursion and removing
    /// emptied directories default to off.
    /// </summary>
    void DeleteFiles(IDirectoryInfo directory, string? searchPattern = null, TimeSpan? maximumAge = null,
        bool recursive = false, bool deleteDirectoryIfEmpty = false);

    /// <summary>
    /// The target directory defaults to null, so callers may omit it.
    /// </summary>
    IDirectoryInfo ExtractFile(IFileInfo file, IDirectoryInfo? directory = null, bool overwriteFiles = true);

    IDirectoryInfo GetDirectory(string fullDirectoryPath);

    IFileInfo GetDownloadFile(string fileName);

    IFileVersionInfo GetFileVersionInfo(string fileName);

    IFileInfo GetDownloadFile(FieldManagement.Models.FieldConfiguration.v3.Component component);

    IFileInfo GetDownloadFile(FieldManagement.Models.FieldConfiguration.v3.Component component, string fileName);

    IFileInfo GetFile(IDirectoryInfo directory, string fileName);

    IFileInfo GetFile(string fullFilePath);

    FileSystemStream GetFileStream(string fileName, FileMode fileMode, FileAccess fileAccess);

    IFileInfo GetLogFile(string format = "", params object[] args);

    IFileInfo GetMaintenanceCommand(string fileName);

    IFileInfo GetMaintenanceScript(string fileName);

    IList<IFileInfo> MoveFiles(IDirectoryInfo sourceDirectory, IDirectoryInfo destinationDirectory,
        string searchPattern = "*.*", SearchOption searchOption = SearchOption.TopDirectoryOnly, bool overwrite = true,
        bool createDirectory = true);

    Task<byte[]> ReadFileAsync(string pathAndFilename, CancellationToken cancellationToken);

    /// <summary>
    /// One overload takes a path string and the other an IFileInfo, for callers holding either
    /// form.
    /// </summary>
    Task WriteFileAsync(byte[] contents, string pathAndFilename, CancellationToken cancellationToken);

    Task WriteFileAsync(byte[] contents, IFileInfo file, CancellationToken cancellationToken);

    Version GetAssemblyVersion();
}
