namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// A program that Windows lists as installed (an Uninstall key), or a service known only by its
/// name and file version. A version that doesn't parse is left null.
/// </summary>
public class InstalledSoftware
{
    public InstalledSoftware(string? key, string? installDate, string name, string? publisher, string? version)
        : this(name, Version.TryParse(version, out var parsed) ? parsed : null)
    {
        Key = key;
        InstallDate = installDate;
        Publisher = publisher;
    }

    public InstalledSoftware(string name, Version? version)
    {
        Name = name;
        Version = version;
    }

    public string? Key { get; }

    public string? InstallDate { get; }

    public string Name { get; }

    public string? Publisher { get; }

    public Version? Version { get; }

    public override string ToString() => $"{Name} {Version}";
}
