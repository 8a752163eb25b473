namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// A .NET runtime as `dotnet --list-runtimes` lists it: name, version and folder.
/// </summary>
public class DotNetRuntime
{
    public string Name { get; set; } = string.Empty;

    public Version? Version { get; set; }

    public string? Directory { get; set; }

    public override string ToString() => $"{Name} {Version} [{Directory}]";
}
