using Microsoft.Win32;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// Registry values to read under one key, reported under the nested <see cref="GroupNames" />.
/// </summary>
public class RegistryQuery(
    string path,
    string[] keyNames,
    RegistryView registryView = RegistryView.Default,
    RegistryHive registryHive = RegistryHive.LocalMachine,
    string[]? groupNames = null)
{
    /// <summary>
    /// Wraps the single key name in a one-element array for the main constructor.
    /// </summary>
    public RegistryQuery(string path, string keyName, RegistryView registryView = RegistryView.Default,
        RegistryHive registryHive = RegistryHive.LocalMachine, string[]? groupNames = null)
        : this(path, [keyName], registryView, registryHive, groupNames)
    {
    }

    public string Path { get; } = path;

    /// <summary>
    /// The array is kept as given, not copied, so changing it afterwards changes this query.
    /// </summary>
    public string[] KeyNames { get; } = keyNames;

    public RegistryView RegistryView { get; } = registryView;

    public RegistryHive RegistryHive { get; } = registryHive;

    /// <summary>
    /// A null groupNames becomes an empty array, so readers never see null.
    /// </summary>
    public string[] GroupNames { get; } = groupNames ?? [];
}
