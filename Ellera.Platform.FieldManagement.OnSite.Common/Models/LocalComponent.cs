using System.IO.Abstractions;
using Ellera.Platform.FieldManagement.Models.Constants;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// A component of the field configuration and its file on this device, once downloaded. Its
/// download and install windows are given in local time; a missing bound leaves that side open.
/// </summary>
public class LocalComponent<T>(T component, IFileInfo? file = null) where T : Component
{
    public T Component { get; } = component;

    public IFileInfo? File { get; set; } = file;

    public DateTime? DownloadStartLocal => Component.DownloadStartUtc?.ToLocalTime();

    public DateTime? DownloadEndLocal => Component.DownloadEndUtc?.ToLocalTime();

    public DateTime? InstallStartLocal => Component.InstallStartUtc?.ToLocalTime();

    public DateTime? InstallEndLocal => Component.InstallEndUtc?.ToLocalTime();

    /// <summary>
    /// A component may be downloaded within its download window, or within its install window.
    /// </summary>
    public bool IsDownloadable(DateTime nowLocal) => IsWithin(nowLocal, DownloadStartLocal, DownloadEndLocal) || IsInstallable(nowLocal);

    public bool IsInstallable(DateTime nowLocal) => IsWithin(nowLocal, InstallStartLocal, InstallEndLocal);

    public bool IsCompatibleWithOperatingSystem(Version operatingSystemVersion) =>
        (Component.MinimumWindowsVersion is null || Component.MinimumWindowsVersion <= operatingSystemVersion) &&
        (Component.MaximumWindowsVersion is null || Component.MaximumWindowsVersion >= operatingSystemVersion);

    public bool IsNetRuntime() =>
        Component.Type == SoftwarePackageTypeCodes.Dependency && Component.Code.StartsWith(Constants.Installation.NetRuntimeCodePrefix);

    /// <summary>
    /// The launch arguments with "{log}" replaced by the full name of the given log file.
    /// </summary>
    public string? GetLaunchArguments(IFileInfo logFile) => Component.LaunchArguments?.Replace("{log}", logFile.FullName);

    public override string ToString() => Component.ToString();

    /// <summary>
    /// Two local components are the same when they stand for the same component, so that an install
    /// list holds each component once.
    /// </summary>
    public override bool Equals(object? obj) => obj is LocalComponent<T> other && ReferenceEquals(Component, other.Component);

    public override int GetHashCode() => Component.GetHashCode();

    private static bool IsWithin(DateTime now, DateTime? start, DateTime? end) => (start is null || start <= now) && (end is null || now <= end);
}
