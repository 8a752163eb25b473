// Stand-in for the Windows registry off Windows: IRegistry over a JSON file. The file maps each
// key's full path ("HKEY_LOCAL_MACHINE\SOFTWARE\...", any case) to its values; a string value is a
// JSON string, a DWord or QWord a number, a multi-string an array and binary data {"binary": base64}.
// Registry views are not told apart. The file is read on each OpenBaseKey and written on each change.
using System.Security.AccessControl;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.FileRegistry;

public class FileRegistry(string path) : IRegistryService
{
    private readonly Lock _lock = new();
    private Dictionary<string, Dictionary<string, JToken>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public IRegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        lock (_lock)
        {
            _keys = File.Exists(path)
                ? new(JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, JToken>>>(File.ReadAllText(path), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!
                    .ToDictionary(pair => pair.Key, pair => new Dictionary<string, JToken>(pair.Value, StringComparer.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }

        return new Key(this, hive switch
        {
            RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
            RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
            RegistryHive.Users => "HKEY_USERS",
            RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
            _ => hive.ToString()
        });
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonConvert.SerializeObject(_keys, Formatting.Indented));
    }

    private sealed class Key(FileRegistry registry, string name) : IRegistryKey
    {
        public string Name => name;

        private Dictionary<string, JToken>? Values => registry._keys.GetValueOrDefault(name);

        /// <summary>
        /// The writable flag is ignored in this stub, so any key it finds can be changed, where a
        /// Windows RegistryKey opened without it throws UnauthorizedAccessException on SetValue or
        /// DeleteValue.
        /// </summary>
        public IRegistryKey? OpenSubKey(string subKey, bool writable = false)
        {
            var fullName = Combine(subKey);
            lock (registry._lock)
            {
                return registry._keys.Keys.Any(key => key.Equals(fullName, StringComparison.OrdinalIgnoreCase) ||
                                                      key.StartsWith(fullName + "\\", StringComparison.OrdinalIgnoreCase))
                    ? new Key(registry, fullName)
                    : null;
            }
        }

        public IRegistryKey? OpenSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck) => OpenSubKey(subKey);

        public IRegistryKey CreateSubKey(string subKey)
        {
            var fullName = Combine(subKey);
            lock (registry._lock)
            {
                if (!registry._keys.ContainsKey(fullName))
                {
                    registry._keys[fullName] = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
                    registry.Save();
                }
            }

            return new Key(registry, fullName);
        }

        public IRegistryKey CreateSubKey(string subKey, RegistryKeyPermissionCheck permissionCheck, RegistrySecurity? registrySecurity) => CreateSubKey(subKey);

        public string[] GetSubKeyNames()
        {
            lock (registry._lock)
            {
                return registry._keys.Keys
                    .Where(key => key.StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase))
                    .Select(key => key[(name.Length + 1)..].Split('\\')[0])
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }

        public string[] GetValueNames()
        {
            lock (registry._lock)
            {
                return Values?.Keys.ToArray() ?? [];
            }
        }

        public object? GetValue(string? valueName, object? defaultValue = null)
        {
            lock (registry._lock)
            {
                // A stored number that fits in an int comes back as an int even when it was
                // written as a QWord, where the Windows registry returns a long for every QWord.
                // An ExpandString comes back exactly as stored, without the environment-variable
                // expansion that RegistryKey.GetValue does.
                return Values?.GetValueOrDefault(valueName ?? string.Empty) switch
                {
                    null => defaultValue,
                    JValue { Type: JTokenType.Integer } number => number.Value<long>() is >= int.MinValue and <= int.MaxValue ? (object)number.Value<int>() : number.Value<long>(),
                    JValue text => text.ToString(),
                    JArray lines => lines.Select(line => line.ToString()).ToArray(),
                    JObject binary => Convert.FromBase64String(binary.Value<string>("binary")!),
                    _ => defaultValue
                };
            }
        }

        public void SetValue(string? valueName, object value, RegistryValueKind valueKind)
        {
            lock (registry._lock)
            {
                if (!registry._keys.TryGetValue(name, out var values))
                {
                    registry._keys[name] = values = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
                }

                values[valueName ?? string.Empty] = valueKind switch
                {
                    RegistryValueKind.DWord => new JValue(Convert.ToInt32(value)),
                    RegistryValueKind.QWord => new JValue(Convert.ToInt64(value)),
                    RegistryValueKind.MultiString => new JArray((string[])value),
                    RegistryValueKind.Binary => new JObject { ["binary"] = Convert.ToBase64String((byte[])value) },
                    _ => new JValue(value.ToString())
                };
                registry.Save();
            }
        }

        public void DeleteValue(string valueName, bool throwOnMissingValue = true)
        {
            lock (registry._lock)
            {
                if (Values?.Remove(valueName) == true)
                {
                    registry.Save();
                }
                else if (throwOnMissingValue)
                {
                    throw new ArgumentException($"No value named {valueName} exists under {name}.", nameof(valueName));
                }
            }
        }

        public void DeleteSubKeyTree(string subKey, bool throwOnMissingSubKey = true)
        {
            var fullName = Combine(subKey);
            lock (registry._lock)
            {
                var removed = registry._keys.Keys.Where(key => key.Equals(fullName, StringComparison.OrdinalIgnoreCase) ||
                                                               key.StartsWith(fullName + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
                if (removed.Count == 0 && throwOnMissingSubKey)
                {
                    throw new ArgumentException($"No key named {subKey} exists under {name}.", nameof(subKey));
                }

                removed.ForEach(key => registry._keys.Remove(key));
                registry.Save();
            }
        }

        /// <summary>
        /// This stub keeps and checks no access rules, unlike RegistryKey.SetAccessControl, which
        /// applies them to the key.
        /// </summary>
        public void SetAccessControl(RegistrySecurity registrySecurity)
        {
        }

        public void Dispose()
        {
        }

        private string Combine(string subKey) => $"{name}\\{subKey.Trim('\\')}";
    }
}
