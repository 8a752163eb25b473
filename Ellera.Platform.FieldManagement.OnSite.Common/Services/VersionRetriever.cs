/*
 * Reports a version string for the current application. For the field controller and the recovery
 * agent it reads the product version of their installed executable from the service directory. In
 * every other case, and whenever that lookup fails, it falls back to the version of the executing
 * assembly.
 */
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Serilog;
using ILogger = Serilog.ILogger;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("VersionRetriever")]
public class VersionRetriever : IVersionRetriever
{
    /// <summary>
    /// This can be null, in which case only the executing assembly's version is used.
    /// </summary>
    private readonly ApplicationContext? _applicationContext;
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly System.IO.Abstractions.IFileSystem _fileSystemAccessor;
    private readonly ILogger _logger = Log.ForContext("SourceContext", nameof(VersionRetriever));
    /// <summary>
    /// Each name is combined with the directory returned by the matching IDirectoryRetriever method
    /// to form the full file path.
    /// </summary>
    internal static readonly string FieldControllerExecutableName = "Ellera.Platform.FieldManagement.OnSite.FieldController.exe";
    internal static readonly string FieldRecoveryAgentExecutableName = "Ellera.Platform.FieldManagement.OnSite.FieldRecoveryAgent.exe";

    public VersionRetriever(IDirectoryRetriever directoryRetriever, System.IO.Abstractions.IFileSystem fileSystemAccessor,
        ApplicationContext? applicationContext = null)
    {
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
        _applicationContext = applicationContext;
    }

    public string GetApplicationVersion()
    {
        try
        {
            System.IO.Abstractions.IDirectoryInfo? directory;
            string executableName;

            // Contexts are matched by Code, so any context carrying the controller's code takes
            // the controller path.
            if (_applicationContext?.Code == ApplicationContext.FieldController.Code)
            {
                directory = _directoryRetriever.GetFieldControllerBinaryDirectory();
                executableName = FieldControllerExecutableName;
            }
            else
            {
                if (_applicationContext?.Code == ApplicationContext.FieldRecoveryAgent.Code)
                {
                    directory = _directoryRetriever.GetFieldRecoveryAgentBinaryDirectory();
                    executableName = FieldRecoveryAgentExecutableName;
                }
                else
                {
                    // We don't support the version of other apps whose configuration we carry.
                    return GetExecutableVersion();
                }
            }

            // Get the correct file from the actual service location.
            if (_fileSystemAccessor.Directory.Exists(directory.FullName))
            {
                var filePath = _fileSystemAccessor.Path.Combine(directory.FullName, executableName);
                if (_fileSystemAccessor.File.Exists(filePath))
                {
                    // A null ProductVersion gives an empty string here rather than falling back to
                    // the assembly version.
                    return _fileSystemAccessor.FileVersionInfo.GetVersionInfo(filePath).ProductVersion ?? string.Empty;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the directory lookup or the file system is logged at verbose
            // level only, and the method falls back to the assembly version below.
            _logger.Verbose(ex, "Error retrieving the application version");
        }

        // Also reached when the directory or the executable does not exist.
        return GetExecutableVersion();
    }

    /// <summary>
    /// Version.ToString() gives the four-part assembly version. An empty string is returned when
    /// there is no version or the lookup throws.
    /// </summary>
    private string GetExecutableVersion()
    {
        try
        {
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            return executingAssembly.GetName().Version?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.Verbose(ex, "Error retrieving the executable version");
        }

        return string.Empty;
    }
}
