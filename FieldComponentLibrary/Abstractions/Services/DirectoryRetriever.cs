using System.IO.Abstractions;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Extensions.FieldManagement;

namespace Ellera.FieldComponentLibrary.Abstractions.Services;

/// <summary>
/// The field components' folders: their data under the common application data folder, their
/// programs under Program Files. Each folder is created when missing. Where the machine has no such
/// special folders (off Windows), <paramref name="specialFoldersRoot" /> stands in for them: each
/// special folder is then the subfolder of that name.
/// </summary>
public class DirectoryRetriever(IFileSystem fileSystem, string? specialFoldersRoot = null) : IDirectoryRetriever
{
    private const string ProductFolder = "Best Practice Cloud";

    public IDirectoryInfo GetApplicationBinaryScriptsDirectory() => Get(AppContext.BaseDirectory, "Scripts");

    public IDirectoryInfo GetConfigsDirectory() => GetDataDirectory("Configs");

    public IDirectoryInfo GetDownloadsDirectory() => GetDataDirectory("Downloads");

    public IDirectoryInfo GetDownloadsDirectory(string code, Version version) => GetDataDirectory("Downloads", code, version.ToString());

    public IDirectoryInfo GetFieldControllerBinaryDirectory() => GetBinaryDirectory(WindowsService.FieldController);

    public IDirectoryInfo GetFieldRecoveryAgentBinaryDirectory() => GetBinaryDirectory(WindowsService.FieldRecoveryAgent);

    public IDirectoryInfo GetLogsDirectory() => GetDataDirectory("Logs");

    public IDirectoryInfo GetMaintenanceCliDirectory() => GetDataDirectory("Maintenance", "Cli");

    public IDirectoryInfo GetMaintenanceScriptsDirectory() => GetDataDirectory("Maintenance", "Scripts");

    public IDirectoryInfo GetModulesDirectory() => GetDataDirectory("Modules");

    public IDirectoryInfo GetSpecialDirectory(Environment.SpecialFolder specialFolder) =>
        Get(specialFoldersRoot is null
            ? Environment.GetFolderPath(specialFolder, Environment.SpecialFolderOption.DoNotVerify)
            : fileSystem.Path.Combine(specialFoldersRoot, specialFolder.ToString()));

    public IDirectoryInfo GetUploadsDirectory() => GetDataDirectory("Uploads");

    private IDirectoryInfo GetBinaryDirectory(WindowsService service) =>
        Get(GetSpecialDirectory(Environment.SpecialFolder.ProgramFiles).FullName, ProductFolder, service.ToServiceName());

    private IDirectoryInfo GetDataDirectory(params string[] folders) =>
        Get([GetSpecialDirectory(Environment.SpecialFolder.CommonApplicationData).FullName, ProductFolder, .. folders]);

    private IDirectoryInfo Get(params string[] path) => fileSystem.Directory.CreateDirectory(fileSystem.Path.Combine(path));
}
