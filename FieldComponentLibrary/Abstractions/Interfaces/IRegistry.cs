using System.Security.AccessControl;
using Microsoft.Win32;

namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
/// The Windows registry, behind an interface so that it can be replaced.
/// </summary>
public interface IRegistry
{
    IRegistryKey OpenBaseKey(RegistryHive hive, RegistryView view);
}

/// <summary>
/// One open registry key, as <see cref="RegistryKey" /> offers it.
/// </summary>
public interface IRegistryKey : IDisposable
{
    string Name { get; }

    IRegistryKey? OpenSubKey(string name, bool writable = false);

    IRegistryKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck);

    IRegistryKey CreateSubKey(string subkey);

    IRegistryKey CreateSubKey(string subkey, RegistryKeyPermissionCheck permissionCheck, RegistrySecurity? registrySecurity);

    string[] GetSubKeyNames();

    string[] GetValueNames();

    object? GetValue(string? name, object? defaultValue = null);

    void SetValue(string? name, object value, RegistryValueKind valueKind);

    void DeleteValue(string name, bool throwOnMissingValue = true);

    void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey = true);

    void SetAccessControl(RegistrySecurity registrySecurity);
}
