using System;
namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Provides constants related to installation processes.
/// </summary>
public static class Installation
{
    #region Fields

    /// <summary>
    /// The name of the software publisher.
    /// </summary>
    public static readonly string BestPracticeSoftware = "Contoso Software";

    /// <summary>
    /// The company name of the publisher.
    /// </summary>
    public static readonly string BestPracticeSoftwarePtyLtd = "Contoso Software Pty Ltd";

    /// <summary>
    /// The display name of the Cloud Connector bundle.
    /// </summary>
    public static readonly string BundleName = "Contoso Cloud Connector";

    /// <summary>
    /// Represents the file name of the .NET Desktop Runtime executable.
    /// </summary>
    public static readonly string NetDesktopCodeSuffix = "Desktop";

    /// <summary>
    /// Represents the display name of the .NET framework desktop runtime installed on the system.
    /// </summary>
    public static readonly string NetDesktopRuntimeName = "Microsoft.WindowsDesktop.App";

    /// <summary>
    /// Represents the file name prefix of the .NET Runtime executable.
    /// </summary>
    public static readonly string NetRuntimeCodePrefix = "DotNet";

    /// <summary>
    /// Represents the display name of the .NET framework installed on the system.
    /// </summary>
    public static readonly string NetRuntimeName = "Microsoft.AspNetCore.App";

    /// <summary>
    /// Provides the format for the uninstallation log file name.
    /// </summary>
    public static readonly string UninstallLogFileTemplate = "{0}_Uninstall_{1:B}_{2:yyyyMMdd}.log";

    /// <summary>
    /// Represents the timeout duration for the uninstallation process.
    /// </summary>
    public static readonly TimeSpan UninstallTimeout = TimeSpan.FromMinutes(2);

    #endregion
}
