using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Constants;
using Ellera.FieldComponentLibrary.Premier.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using SmartAssembly.Attributes;
using ClientDefaults = Ellera.FieldComponentLibrary.Serialisation.Defaults;

namespace Ellera.FieldComponentLibrary.Premier.Services;

/// <summary>
/// Reads and writes the PREM and Database Connector settings in the registry.
/// </summary>
/// <remarks>
/// Under HKEY_LOCAL_MACHINE, each key tried at its x86 (WOW6432Node) path first and then at its x64
/// path:
/// <list type="bullet">
/// <item>Database: <c>ServerList</c> (pipe-separated), <c>LastConnection</c>, <c>LastServerIP</c>,
/// <c>Server</c> and the other database properties.</item>
/// <item>General: <c>InstallType</c>.</item>
/// <item>Halo Link: <c>Path</c>.</item>
/// <item>Database\Config: <c>BpCredsApiPort</c>; a subkey per data source host holding
/// <c>BpCredsApiHostName</c>; <c>SecureConfig</c> protected for the machine (the common location).</item>
/// </list>
/// Under HKEY_CURRENT_USER, Database\Config holds <c>SecureConfig</c> and <c>SecureConfigApiKey</c>,
/// protected for the current user. Protected values are DPAPI blobs of UTF-8 text (credentials as JSON).
/// </remarks>
[ObfuscateTo("PremierRegistrySettings")]
[SupportedOSPlatform("windows")]
public sealed class PremierRegistrySettings : IPremierRegistrySettings
{
    private static readonly string[] ConfigPaths = [PremierRegistryKeys.PremDatabaseConfigX86Path];
    private static readonly string[] DatabasePaths = [PremierRegistryKeys.PremDatabaseX86Path, PremierRegistryKeys.PremDatabaseX64Path];
    private static readonly string[] HaloPaths = [PremierRegistryKeys.HaloX86Path, PremierRegistryKeys.HaloX86Path.Replace(@"WOW6432Node\", string.Empty)];
    private static readonly string[] SitePaths = [PremierRegistryKeys.SiteX86Path, PremierRegistryKeys.SiteX64Path];

    private readonly ILogger<PremierRegistrySettings> _logger;
    private readonly IRegistry _registry;

    public PremierRegistrySettings(IRegistryService registry, ILogger<PremierRegistrySettings> logger)
    {
        _registry = registry.MustNotBeNull();
        _logger = logger.MustNotBeNull();
    }

    /// <inheritdoc />
    [return: MaybeNull]
    public string GetBpCredsApiHostName(string? dataSourceOrHost = null)
    {
        dataSourceOrHost ??= GetPremierDataSources().FirstOrDefault() ?? PremierRegistryValues.DefaultDataSource;

        // "host\INSTANCE" and "host,port" are looked up under "host".
        var host = dataSourceOrHost.Split('\\', ',')[0].Trim();
        if (host.Length == 0)
        {
            return null;
        }

        return GetString(RegistryHive.LocalMachine, PremierRegistryKeys.BpCredsApiHostName, $@"{PremierRegistryKeys.PremDatabaseConfigX86Path}\{host}");
    }

    /// <inheritdoc />
    public int GetBpCredsApiPort()
    {
        var value = GetString(RegistryHive.LocalMachine, PremierRegistryKeys.BpCredsApiPort, ConfigPaths);

        return int.TryParse(value, out var port) && port is > 0 and <= 65535 ? port : DatabaseConnectorConstants.DefaultPort;
    }

    /// <inheritdoc />
    [return: MaybeNull]
    public string GetDatabaseProperty(string key)
    {
        key.MustNotBeNullOrWhiteSpace();

        return GetString(RegistryHive.LocalMachine, key, DatabasePaths);
    }

    /// <inheritdoc />
    [return: MaybeNull]
    public string GetHaloPath() => GetString(RegistryHive.LocalMachine, PremierRegistryKeys.Path, HaloPaths);

    /// <inheritdoc />
    public int? GetInstallType()
    {
        var value = GetString(RegistryHive.LocalMachine, PremierRegistryKeys.InstallType, SitePaths)
            ?? GetString(RegistryHive.CurrentUser, PremierRegistryKeys.InstallType, SitePaths);

        return int.TryParse(value, out var installType) ? installType : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetPremierDataSources()
    {
        var dataSources = new List<string>();

        // The same order the device state reads them in: ServerList, LastConnection, LastServerIP,
        // then Server.
        foreach (var path in DatabasePaths)
        {
            var values = (GetString(RegistryHive.LocalMachine, PremierRegistryKeys.ServerList, path) ?? string.Empty).Split('|')
                .Append(GetString(RegistryHive.LocalMachine, PremierRegistryKeys.LastConnection, path))
                .Append(GetString(RegistryHive.LocalMachine, PremierRegistryKeys.LastServerIP, path))
                .Append(GetString(RegistryHive.LocalMachine, PremierRegistryKeys.Server, path));

            foreach (var value in values)
            {
                var dataSource = value?.Trim();
                if (!string.IsNullOrEmpty(dataSource) && !dataSources.Contains(dataSource, StringComparer.OrdinalIgnoreCase))
                {
                    dataSources.Add(dataSource);
                }
            }
        }

        return dataSources;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The default is a single credential with no user name, i.e. Windows (integrated) authentication.
    /// </remarks>
    public IReadOnlyList<DatabaseConnectorDbCredential> GetSecureConfig()
    {
        foreach (var (hive, scope) in SecureConfigLocations)
        {
            var json = GetProtected(hive, PremierRegistryKeys.SecureConfig, scope);
            if (string.IsNullOrWhiteSpace(json))
            {
                continue;
            }

            try
            {
                var credentials = JsonConvert.DeserializeObject<List<DatabaseConnectorDbCredential>>(json, ClientDefaults.ApiJsonSerializerSettings);
                if (credentials is { Count: > 0 })
                {
                    return credentials;
                }
            }
            catch (JsonException ex)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("The stored Database Connector credentials under {hive} could not be read: {error}", hive, ex.Message);
                }
            }
        }

        return [new DatabaseConnectorDbCredential()];
    }

    /// <inheritdoc />
    [return: MaybeNull]
    public string GetSecureConfigApiKey() =>
        GetProtected(RegistryHive.CurrentUser, PremierRegistryKeys.SecureConfigApiKey, DataProtectionScope.CurrentUser);

    /// <inheritdoc />
    public bool IsClientInstall() => GetInstallType() == PremierRegistryValues.ClientInstallType;

    /// <inheritdoc />
    public bool IsServerInstall() => GetInstallType() == PremierRegistryValues.ServerInstallType;

    /// <inheritdoc />
    public void SetSecureConfig(IEnumerable<DatabaseConnectorDbCredential>? databaseCredentials = null)
    {
        var json = databaseCredentials is null
            ? null
            : JsonConvert.SerializeObject(databaseCredentials, ClientDefaults.ApiJsonSerializerSettings);

        foreach (var (hive, scope) in SecureConfigLocations)
        {
            SetProtected(hive, PremierRegistryKeys.SecureConfig, json, scope);
        }
    }

    /// <inheritdoc />
    public void SetSecureConfigApiKey(string? deviceKey = null) =>
        SetProtected(RegistryHive.CurrentUser, PremierRegistryKeys.SecureConfigApiKey, deviceKey, DataProtectionScope.CurrentUser);

    /// <summary>
    /// The user's own copy first, then the common machine-level copy.
    /// </summary>
    private static IEnumerable<(RegistryHive Hive, DataProtectionScope Scope)> SecureConfigLocations =>
    [
        (RegistryHive.CurrentUser, DataProtectionScope.CurrentUser),
        (RegistryHive.LocalMachine, DataProtectionScope.LocalMachine),
    ];

    /// <summary>
    /// Returns the first non-blank value found under the given paths, or null.
    /// </summary>
    private string? GetString(RegistryHive hive, string name, params string[] paths)
    {
        using var baseKey = _registry.OpenBaseKey(hive, RegistryView.Default);

        foreach (var path in paths)
        {
            using var key = baseKey.OpenSubKey(path);
            var value = key?.GetValue(name)?.ToString()?.Trim();

            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads and DPAPI-unprotects a value from the Database\Config key; null when it is missing or
    /// cannot be unprotected.
    /// </summary>
    private string? GetProtected(RegistryHive hive, string name, DataProtectionScope scope)
    {
        using var baseKey = _registry.OpenBaseKey(hive, RegistryView.Default);
        using var key = baseKey.OpenSubKey(PremierRegistryKeys.PremDatabaseConfigX86Path);

        if (key?.GetValue(name) is not byte[] { Length: > 0 } protectedBytes)
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, null, scope));
        }
        catch (CryptographicException ex)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("The stored {name} under {hive} could not be unprotected: {error}", name, hive, ex.Message);
            }

            return null;
        }
    }

    /// <summary>
    /// DPAPI-protects and writes a value to the Database\Config key, or deletes it when null.
    /// </summary>
    private void SetProtected(RegistryHive hive, string name, string? value, DataProtectionScope scope)
    {
        using var baseKey = _registry.OpenBaseKey(hive, RegistryView.Default);

        if (value is null)
        {
            using var existingKey = baseKey.OpenSubKey(PremierRegistryKeys.PremDatabaseConfigX86Path, writable: true);
            existingKey?.DeleteValue(name, throwOnMissingValue: false);
            return;
        }

        using var key = baseKey.CreateSubKey(PremierRegistryKeys.PremDatabaseConfigX86Path);
        key.SetValue(name, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, scope), RegistryValueKind.Binary);
    }
}
