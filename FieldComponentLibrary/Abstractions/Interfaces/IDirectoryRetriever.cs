using System.IO.Abstractions;

namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
/// The folders that the field components work in; each is created when missing.
/// </summary>
public interface IDirectoryRetriever
{
    IDirectoryInfo GetApplicationBinaryScriptsDirectory();

    IDirectoryInfo GetConfigsDirectory();

    IDirectoryInfo GetDownloadsDirectory();

    /// <summary>
    /// A subfolder per code and version: code "abc" with version 1.2 gives Downloads\abc\1.2.
    /// </summary>
    IDirectoryInfo GetDownloadsDirectory(string code, Version version);

    IDirectoryInfo GetFieldControllerBinaryDirectory();

    IDirectoryInfo GetFieldRecoveryAgentBinaryDirectory();

    IDirectoryInfo GetLogsDirectory();

    IDirectoryInfo GetMaintenanceCliDirectory();

    IDirectoryInfo GetMaintenanceScriptsDirectory();

    IDirectoryInfo GetModulesDirectory();

    /// <summary>
    /// The folder is created if missing, like every other getter here.
    /// </summary>
    IDirectoryInfo GetSpecialDirectory(Environment.SpecialFolder specialFolder);

    IDirectoryInfo GetUploadsDirectory();
}
