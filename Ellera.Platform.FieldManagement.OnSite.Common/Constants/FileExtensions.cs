namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Defines constants for commonly used file extensions.
/// </summary>
public static class FileExtensions
{
    #region Fields
    /// <summary>
    /// Dynamic Link Library (.dll).
    /// </summary>
    public static readonly string DynamicLinkLibraryFile = ".dll";

    /// <summary>
    /// Executable (.exe).
    /// </summary>
    public static readonly string ExecutableFile = ".exe";

    /// <summary>
    /// Log (.log).
    /// </summary>
    public static readonly string LogFile = ".log";

    /// <summary>
    /// Microsoft Installer (.msi).
    /// </summary>
    public static readonly string MicrosoftInstallerFile = ".msi";

    /// <summary>
    /// Microsoft Installer Patch (.msp).
    /// </summary>
    public static readonly string MicrosoftInstallerPatchFile = ".msp";

    /// <summary>
    /// ZIP archive (.zip).
    /// </summary>
    public static readonly string ZipFile = ".zip";
    #endregion
}
