using System.Runtime.Versioning;
using System.Security.AccessControl;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Microsoft.Win32;

namespace Ellera.FieldComponentLibrary.Abstractions.Services;

/// <summary>
/// <see cref="IRegistry" /> over the Windows registry (<see cref="Microsoft.Win32.Registry" />).
/// </summary>
[SupportedOSPlatform("windows")]
public class RegistryService : IRegistryService
{
    public IRegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => new Key(RegistryKey.OpenBaseKey(hive, view));

    private sealed class Key(RegistryKey key) : IRegistryKey
    {
        public string Name => key.Name;

        public IRegistryKey? OpenSubKey(string name, bool writable = false) =>
            key.OpenSubKey(name, writable) is { } subKey ? new Key(subKey) : null;

        public IRegistryKey? OpenSubKey(string name, RegistryKeyPermissionCheck permissionCheck) =>
            key.OpenSubKey(name, permissionCheck) is { } subKey ? new Key(subKey) : null;

        public IRegistryKey CreateSubKey(string subkey) => new Key(key.CreateSubKey(subkey));

        public IRegistryKey CreateSubKey(string subkey, RegistryKeyPermissionCheck permissionCheck, RegistrySecurity? registrySecurity) =>
            new Key(key.CreateSubKey(subkey, permissionCheck, registrySecurity));

        public string[] GetSubKeyNames() => key.GetSubKeyNames();

        public string[] GetValueNames() => key.GetValueNames();

        public object? GetValue(string? name, object? defaultValue = null) => key.GetValue(name, defaultValue);

        public void SetValue(string? name, object value, RegistryValueKind valueKind) => key.SetValue(name, value, valueKind);

        public void DeleteValue(string name, bool throwOnMissingValue = true) => key.DeleteValue(name, throwOnMissingValue);

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey = true) => key.DeleteSubKeyTree(subkey, throwOnMissingSubKey);

        public void SetAccessControl(RegistrySecurity registrySecurity) => key.SetAccessControl(registrySecurity);

        public void Dispose() => key.Dispose();
    }
}
