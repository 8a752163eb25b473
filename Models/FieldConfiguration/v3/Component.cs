namespace Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

/// <summary>
/// A software package of the field configuration: where to download it, when it may be downloaded
/// and installed (UTC; a null bound leaves that side open), the Windows versions that it is for, and
/// the settings that the component reads.
/// </summary>
public class Component
{
    public Guid Id { get; set; }

    public string Code { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public Version Version { get; set; } = new();

    public Uri? DownloadUrl { get; set; }

    public string? LaunchArguments { get; set; }

    public string? ExpectedThumbprint { get; set; }

    public string? ExecutableName { get; set; }

    public DateTime? DownloadStartUtc { get; set; }

    public DateTime? DownloadEndUtc { get; set; }

    public DateTime? InstallStartUtc { get; set; }

    public DateTime? InstallEndUtc { get; set; }

    public Version? MinimumWindowsVersion { get; set; }

    public Version? MaximumWindowsVersion { get; set; }

    public List<string> DependencyCodes { get; set; } = [];

    public List<ConfigurationSetting> ConfigurationSettings { get; set; } = [];

    /// <summary>
    /// A component is zipped when its download is a .zip file.
    /// </summary>
    public bool IsZipped() =>
        DownloadUrl is not null && DownloadUrl.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    public override string ToString() => $"{Type} {Code} {Version}";
}

public class ConfigurationSetting
{
    public string Key { get; set; } = string.Empty;

    public string? Value { get; set; }
}
