/*
 * Builds a JSON snapshot of the device's state and caches it per detail level. GetDeviceStateAsync
 * always collects a minimum set of registry, CIM, Premier database, database connector and service
 * data, and adds more groups as the requested type rises through Quick to Advanced. Each Populate
 * helper writes into the one shared JObject and records its own failures under the Errors group or
 * a named group through PopulateError, so one failing probe does not stop the rest. Some helpers
 * read groups that earlier steps wrote, so the order of calls in GetDeviceStateAsync matters. When
 * no type is given, the age of the last saved Advanced run decides between Quick and Advanced.
 */
using Ellera.FieldComponentLibrary.Abstractions.Constants;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using SmartAssembly.Attributes;
using Microsoft.Extensions.Logging;
using Ellera.FieldComponentLibrary.Premier.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common;
using Ellera.Platform.FieldManagement.OnSite.Common.Dtos;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Diagnostics;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Models;
using CommandQuery = Ellera.Platform.FieldManagement.OnSite.DeviceState.Models.CommandQuery;
using Ellera.FieldComponentLibrary.Premier.Models;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Constants;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Interfaces;
using Dapper;

using System;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Services;

/// <summary>
/// Extends BaseReportManager, which supplies the registry, CIM, command and error helpers used
/// here; the class adds the device-specific probes and the caching and timing around them.
/// </summary>
[ObfuscateTo(nameof(DeviceStateManager))]
[SupportedOSPlatform("windows")]
public class DeviceStateManager : BaseReportManager, IDeviceStateManager
{
    private readonly IDatabaseConnectorApiManager _databaseConnectorApiManager;
    private readonly IDeviceIdentifiersManager _deviceIdentifiersManager;
    private readonly IDotNetRuntimeManager _dotNetRuntimeManager;
    private readonly IFieldMaintenanceManager _fieldMaintenanceManager;
    private readonly IFileAssistant _fileAssistant;
    private readonly IInstallationManager _installationManager;
    private readonly IRebootPendingManager _rebootPendingManager;
    private readonly ISqlConnectionClient _sqlConnectionClient;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Format string for the memory cache key, filled with the enum name, so each device state type
    /// has its own entry, for example "DeviceState_Advanced".
    /// </summary>
    private static string _cacheKey => "DeviceState_{0}";
    /// <summary>
    /// Loopback address that always heads the list of SQL servers to probe, before any server names
    /// read from the registry.
    /// </summary>
    private static string _localHostSqlServer => "127.0.0.1";
    /// <summary>
    /// Written to the output as DeviceStateVersion, for example "1.4".
    /// </summary>
    private static Version _version => new Version(1, 4);

    /// <summary>
    /// Local TCP ports reported as "used" or "unused" by PopulatePortsUsage.
    /// </summary>
    private static readonly List<int> _ports = [5108, 7292, 6063];

    /// <summary>
    /// Once the last saved Advanced run is older than this, an unspecified request is upgraded to
    /// Advanced.
    /// </summary>
    private readonly TimeSpan _advancedExpiry = TimeSpan.FromDays(14);
    /// <summary>
    /// Short SQL timeouts in seconds, so an unreachable or slow server does not hold up the whole
    /// snapshot for long.
    /// </summary>
    private readonly int _databaseCommandTimeoutSeconds = 5;
    private readonly int _databaseConnectionTimeoutSeconds = 3;

    public DeviceStateManager(ApplicationContext applicationContext,
        IDatabaseConnectorApiManager databaseConnectorApiManager, IDeviceIdentifiersManager deviceIdentifiersManager,
        IDotNetRuntimeManager dotNetRuntimeManager, IEnvironmentInformationRetriever environmentInformationRetriever,
        IFieldMaintenanceManager fieldMaintenanceManager, IFileAssistant fileAssistant,
        IInstallationManager installationManager, ILazyConfigurator lazyConfigurator, IMemoryCache memoryCache, IProcessFactory processFactory,
        IRebootPendingManager rebootPendingManager, IRegistry registry, ISettingsManager settingsManager,
        ISqlConnectionClient sqlConnectionClient, TimeProvider timeProvider,
        ILogger<DeviceStateManager> logger) : base(applicationContext, environmentInformationRetriever,
        lazyConfigurator, memoryCache, processFactory, registry, settingsManager, logger)
    {
        // Each dependency is checked with MustNotBeNull, which throws on a null argument, so
        // construction fails early rather than inside a later probe.
        _databaseConnectorApiManager = databaseConnectorApiManager.MustNotBeNull();
        _deviceIdentifiersManager = deviceIdentifiersManager.MustNotBeNull();
        _dotNetRuntimeManager = dotNetRuntimeManager.MustNotBeNull();
        _fieldMaintenanceManager = fieldMaintenanceManager.MustNotBeNull();
        _fileAssistant = fileAssistant.MustNotBeNull();
        _installationManager = installationManager.MustNotBeNull();
        _rebootPendingManager = rebootPendingManager.MustNotBeNull();
        _sqlConnectionClient = sqlConnectionClient.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
    }

    /// <summary>
    /// Returns the snapshot for the requested type, or for the automatically chosen one when none
    /// is given. With cache set, a stored snapshot is returned if present; otherwise the snapshot
    /// is built and stored again for the configured duration. With cache false the cache is neither
    /// read nor written.
    /// </summary>
    public async Task<JObject> GetDeviceStateAsync(DeviceStateType? deviceStateType = null, bool cache = true,
        CancellationToken stoppingToken = default(CancellationToken))
    {
        var timestamp = Stopwatch.GetTimestamp();
        var stopwatch = Stopwatch.StartNew();

        // Resolving the type first matters, because the resolved value picks both the cache key
        // and the groups to collect.
        deviceStateType ??= GetAutoDeviceStateType();

        // The null check guards against a stored null entry being returned as a result.
        if (cache && MemoryCache.TryGetValue(string.Format(_cacheKey, deviceStateType),
                out JObject? memoryCacheDeviceState) && memoryCacheDeviceState != null)
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Returning cached {deviceStateType} device state", deviceStateType);
            }

            stopwatch.Stop();
            // The cached JObject instance itself is returned, so a caller that changes it also
            // changes what later cached calls return.
            return memoryCacheDeviceState;
        }

        if (Logger.IsEnabled(LogLevel.Trace))
        {
            if (cache)
            {
                Logger.LogTrace("Cached {deviceStateType} device state has expired or does not exist",
                    deviceStateType);
            }

            Logger.LogTrace("Generating a {deviceStateType} device state", deviceStateType);
        }

        // Errors starts as an empty object because the database helpers cast it to JObject and add
        // entries keyed by data source.
        var deviceState = new JObject();
        deviceState.Add(DeviceStateGroupNames.DeviceStateType, deviceStateType.ToString());
        deviceState.Add(DeviceStateGroupNames.Errors, new JObject());

        // The minimum registry queries must run before PopulatePremierDatabaseAsync, because
        // AddPremierServersToList finds server names in the PremRegistryDb group these queries
        // write.
        PopulateRegistryQueries(deviceState, DeviceStateQueries.RegistryQueriesMinimum, true, true, true);
        await PopulatePremierDatabaseAsync(deviceState).ConfigureAwait(false);
        await PopulateDatabaseConnectorHealthAsync(deviceState, stoppingToken).ConfigureAwait(false);

        // PopulateServices runs after the CIM queries because it throws if no Services array is
        // already in the snapshot.
        PopulateCimQueries(deviceState, DeviceStateQueries.CimQueriesMinimum);
        PopulateServices(deviceState);

        // Everything in this block is added only for types ordered at or above Quick; for a lower
        // type the snapshot keeps just the minimum groups plus the processing time.
        if (deviceStateType >= DeviceStateType.Quick)
        {
            deviceState.Add(Common.Constants.DeviceIdentifierGroupNames.DeviceIdentifiersVersion,
                _deviceIdentifiersManager.Version.ToString());
            // Placeholder so the key already exists in this position; the real elapsed time is
            // written at the end.
            deviceState.Add(DeviceStateGroupNames.DeviceStateProcessingTime, string.Empty);
            deviceState.Add(DeviceStateGroupNames.DeviceStateVersion, _version.ToString());
            deviceState.Add(DeviceStateGroupNames.StateSourceType, ApplicationContext.Code);
            
            PopulateMaintenanceRunId(deviceState);
            PopulateEnvironment(deviceState);
            await PopulateMaintenanceScriptVersionAsync(deviceState, stoppingToken).ConfigureAwait(false);

            // Runs after PopulateEnvironment and the other Add calls above; JObject.Add throws on
            // a key that already exists, so two steps writing the same top-level name would fail.
            PopulateRegistryQueries(deviceState, DeviceStateQueries.RegistryQueries, true, true, true);
            PopulateCimQueries(deviceState, _deviceIdentifiersManager.CimQueries);
            PopulateCimQueries(deviceState, DeviceStateQueries.CimQueries);
            PopulateInstalledSoftware(deviceState);
            PopulatePremierUsers(deviceState);
            PopulatePortsUsage(deviceState);
            PopulateTextScalingMetrics(deviceState);
            PopulateRebootPending(deviceState);

            // Recomputed from the same registry groups used by PopulatePremierDatabaseAsync, so
            // the ping and TCP tests cover the same servers that were queried.
            var premierSqlServers = GetPremierServers(deviceState);
            await PopulateTestServerConnectionAsync(deviceState, premierSqlServers, stoppingToken).ConfigureAwait(false);
            await PopulateTestTcpServerConnectionAsync(deviceState, premierSqlServers, stoppingToken)
                .ConfigureAwait(false);

            // Advanced adds commands, extra registry and CIM queries, cultures, runtimes,
            // certificate, network signatures and one-time action logs on top of Quick.
            if (deviceStateType == DeviceStateType.Advanced)
            {
                await PopulateCommandsAsync(DeviceStateQueries.CommandQueriesAdvanced, deviceState, stoppingToken)
                    .ConfigureAwait(false);
                PopulateRegistryQueries(deviceState, DeviceStateQueries.RegistryQueriesAdvanced, true, true, true);
                PopulateCimQueries(deviceState, DeviceStateQueries.CimQueriesAdvanced);

                PopulateCulture(deviceState, CultureInfo.CurrentCulture, DeviceStateGroupNames.Culture);
                PopulateCulture(deviceState, CultureInfo.CurrentUICulture, DeviceStateGroupNames.UICulture);

                await PopulateDotNetRuntimesAsync(deviceState, stoppingToken).ConfigureAwait(false);
                PopulateNashCertificate(deviceState);
                PopulateNetworkSignatures(deviceState);
                PopulateOneTimeActionRegistryLogs(deviceState);

                // Only save advanced device state if all previous code to get advanced device state doesn't error out
                SaveLastAdvancedDeviceState();
            }
        }

        stopwatch.Stop();
        // The indexer adds the key when it is missing and replaces the placeholder when it exists,
        // so this works for every type. The value is a TimeSpan string such as "00:00:04.1234567".
        deviceState[DeviceStateGroupNames.DeviceStateProcessingTime] =
            Stopwatch.GetElapsedTime(timestamp).ToString();

        if (cache)
        {
            // The duration is read from field configuration each time the snapshot is stored, so a
            // changed setting applies from the next build.
            var memoryCacheDuration =
                LazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(Common.Constants.Configuration
                    .ControllerConfigurationKeys.DeviceStateCacheDuration);
            MemoryCache.Set(string.Format(_cacheKey, deviceStateType), deviceState, memoryCacheDuration);
        }

        return deviceState;
    }

    /// <summary>
    /// Reads the maintenance run id and logs it at Information level; a read failure is recorded
    /// under the CloudConnectorPublic group.
    /// </summary>
    private void PopulateMaintenanceRunId(JObject deviceState)
    {
        int maintenanceRunId;
        try
        {
            maintenanceRunId = SettingsManager.GetMaintenanceRunId(true);
            if (Logger.IsEnabled(LogLevel.Information))
            {
                Logger.LogInformation("The {key} is {value}", Common.Constants.RegistryKeys.MaintenanceRunId, maintenanceRunId);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.CloudConnectorPublic);
        }
    }

    /// <summary>
    /// Starts from Quick and switches to Advanced only when the last Advanced date is missing or
    /// older than the expiry. If the date cannot be read, the result stays Quick.
    /// </summary>
    private DeviceStateType GetAutoDeviceStateType()
    {
        var deviceStateAuto = DeviceStateType.Quick;

        try
        {
            var lastAdvancedDevice = SettingsManager.GetLastAdvancedDeviceState();
            // With a 14-day expiry, a last Advanced run 15 days ago gives Advanced and one 10 days
            // ago gives Quick. A missing date also gives Advanced.
            if (!lastAdvancedDevice.HasValue ||
                _timeProvider.GetLocalNow() - (DateTimeOffset)lastAdvancedDevice.Value > _advancedExpiry)
            {
                deviceStateAuto = DeviceStateType.Advanced;

                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace("{deviceStateType} device state has expired, last was {last}, expiry is after {expiry}", DeviceStateType.Advanced,
                        lastAdvancedDevice, _advancedExpiry);
                }
            }
        }
        catch (Exception e)
        {
            // The exception is logged and not rethrown, so a registry problem never stops a
            // snapshot from being built.
            Logger.LogError(e,
                "Could not get the last advanced device state date from the registry, defaulting to {deviceStateType}",
                deviceStateAuto);
        }

        return deviceStateAuto;
    }

    /// <summary>
    /// Compares two addresses by family and raw bytes. An IPv4 address and its IPv6-mapped form
    /// count as different.
    /// </summary>
    private static bool IpAddressMatches(IPAddress left, IPAddress right)
    {
        if (left.AddressFamily != right.AddressFamily)
        {
            return false;
        }

        // GetAddressBytes leaves out the IPv6 scope id, so two link-local addresses on different
        // scopes still match.
        return left.GetAddressBytes().SequenceEqual(right.GetAddressBytes());
    }

    private static bool IsPortInUse(int port, TcpConnectionInformation[] activeConnections,
        IPEndPoint[] activeListeners)
    {
        return activeConnections.Any(connection => connection.LocalEndPoint.Port == port) ||
               activeListeners.Any(listener => listener.Port == port);
    }

    /// <summary>
    /// Writes six culture properties under the given group name; it is called once for the current
    /// culture and once for the current UI culture.
    /// </summary>
    private void PopulateCulture(JObject deviceState, CultureInfo cultureInfo, string groupName)
    {
        try
        {
            deviceState.Add(groupName,
                new JObject
                {
                    { "LCID", cultureInfo.LCID },
                    { "Name", cultureInfo.Name },
                    { "DisplayName", cultureInfo.DisplayName },
                    { "EnglishName", cultureInfo.EnglishName },
                    { "ThreeLetterISOLanguageName", cultureInfo.ThreeLetterISOLanguageName },
                    { "IetfLanguageTag", cultureInfo.IetfLanguageTag },
                });
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, groupName);
        }
    }

    private async Task PopulateDotNetRuntimesAsync(JObject deviceState, CancellationToken stoppingToken)
    {
        try
        {
            // Each runtime entry is turned into its ToString form, so the group is a flat array of
            // strings.
            var data = (await _dotNetRuntimeManager.GetListAsync(stoppingToken).ConfigureAwait(false))
                .Select(item => item.ToString());
            deviceState.Add(DeviceStateGroupNames.DotNetCore, JArray.FromObject(data));
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.DotNetCore);
        }
    }

    private void PopulateEnvironment(JObject deviceState)
    {
        // UTC time from the TimeProvider is converted to the machine's local time zone, so both
        // formats below show the local offset.
        var now = _timeProvider.GetUtcNow().ToLocalTime();

        deviceState.Add(DeviceStateGroupNames.ComputerName, EnvironmentInformationRetriever.MachineName);
        deviceState.Add(DeviceStateGroupNames.CurrentUser, EnvironmentInformationRetriever.UserName);
        deviceState.Add(DeviceStateGroupNames.CurrentUserDomain, EnvironmentInformationRetriever.UserDomainName);
        // "R" gives the RFC1123 form and "O" the round-trip ISO 8601 form of the same moment.
        deviceState.Add(DeviceStateGroupNames.DateTimeR, now.ToString("R"));
        deviceState.Add(DeviceStateGroupNames.DateTimeO, now.ToString("O"));
        deviceState.Add(DeviceStateGroupNames.Is64Bit, EnvironmentInformationRetriever.Is64BitOperatingSystem);
    }

    private void PopulateInstalledSoftware(JObject deviceState)
    {
        try
        {
            // Only software matching the two installation constants is asked for; the result is
            // stored as an array.
            var installedSoftware = _installationManager.GetInstalledSoftware([
                Common.Constants.Installation.BestPracticeSoftware,
                Common.Constants.Installation.BestPracticeSoftwarePtyLtd,
            ]);
            deviceState.Add(DeviceStateGroupNames.InstalledSoftware, JArray.FromObject(installedSoftware));
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.InstalledSoftware);
        }
    }

    private async Task PopulateMaintenanceScriptVersionAsync(JObject deviceState, CancellationToken stoppingToken)
    {
        try
        {
            var maintenanceScriptVersion =
                await _fieldMaintenanceManager.GetMaintenanceScriptVersionAsync(stoppingToken).ConfigureAwait(false);
            // A null version is stored as an explicit null value rather than leaving the key out.
            deviceState.Add(DeviceStateGroupNames.MaintScriptVersion, maintenanceScriptVersion?.ToString());
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.MaintScriptVersion);
        }
    }

    private void PopulateNashCertificate(JObject deviceState)
    {
        try
        {
            // Reads the local machine's personal certificate store in read-only mode; the store is
            // disposed when the method leaves.
            using var certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            certStore.Open(OpenFlags.ReadOnly);
            // FindBySubjectName matches on a substring, and validOnly is false, so expired or
            // untrusted certificates are included. Only certificates whose simple name starts with
            // "general." are kept, and the one with the latest NotAfter is chosen.
            var nashCert = certStore.Certificates.Find(X509FindType.FindBySubjectName, ".id.electronichealth.net.au",
                    false).Where(cert => cert.GetNameInfo(X509NameType.SimpleName, false).StartsWith("general."))
                .OrderByDescending(cert => cert.NotAfter).FirstOrDefault();

            // Subject, issuer and validity dates are written first, as nulls when no certificate
            // matched, so the group is always present.
            var nashCertificateGroup =
                PopulateGroups(deviceState, DeviceStateGroupNames.NASHCertificate);
            nashCertificateGroup.Add("Subject", nashCert?.Subject);
            nashCertificateGroup.Add("Issuer", nashCert?.Issuer);
            nashCertificateGroup.Add("NotBefore", nashCert?.NotBefore);
            nashCertificateGroup.Add("NotAfter", nashCert?.NotAfter);

            // Throwing here moves the missing-certificate case into the catch, so it is also
            // recorded as an error for the group.
            if (nashCert == null)
            {
                throw new ApplicationException("Couldn't find certificate");
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.NASHCertificate);
        }
    }

    private void PopulatePremierUsers(JObject deviceState)
    {
        try
        {
            using IRegistryKey hkeyUsers = Registry.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            // Each subkey of HKEY_USERS is visited, one per loaded user hive.
            var subKeyNames = hkeyUsers.GetSubKeyNames();

            var valueNames = new[] { "InstallType", "LastLocation", "LastUser", "LicenceKey", "SiteID", "UserID" };

            foreach (var subKeyName in subKeyNames)
            {
                // Reads the 32-bit registry view of the per-user path and files the values under
                // PremRegistryUser, then the user's HKEY_USERS path, then x86.
                var registryQuery = new RegistryQuery($"{subKeyName}\\{Common.Constants.RegistryKeys.PremSiteX86Path}",
                    valueNames, RegistryView.Registry32, RegistryHive.Users,
                    new[] { DeviceStateGroupNames.PremRegistryUser, $"HKEY_USERS\\{subKeyName}", DeviceStateGroupNames.x86 });
                PopulateRegistryQuery(deviceState, registryQuery, false, false, true);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.PremRegistryUser);
        }
    }

    private async Task PopulatePremierDatabaseAsync(JObject deviceState)
    {
        try
        {
            // The group is created before any server is tried, so it appears even when every
            // server fails.
            deviceState.Add(DeviceStateGroupNames.PremierDatabaseDetails, new JObject());

            // Local host is tried first, then the servers found in the x86 and then x64 registry
            // groups, each added once.
            var premierSqlServers = new List<string> { _localHostSqlServer };
            AddPremierServersToList(DeviceStateGroupNames.x86, premierSqlServers, deviceState);
            AddPremierServersToList(DeviceStateGroupNames.x64, premierSqlServers, deviceState);

            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace(
                    "Database connection timeout is {connectionTimeout} seconds, command timeout is {commandTimeout} seconds",
                    _databaseConnectionTimeoutSeconds, _databaseCommandTimeoutSeconds);
            }

            // Servers are queried one at a time; a failure on one is recorded under Errors and the
            // loop goes on to the next.
            foreach (var premierSqlServer in premierSqlServers)
            {
                await PopulateDatabaseAsync(deviceState, premierSqlServer).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.PremierDatabaseDetails);
        }
    }
    
    private async Task PopulateDatabaseConnectorHealthAsync(JObject deviceState, CancellationToken stoppingToken)
    {
        try
        {
            var databaseConnectorHealth =
                await _databaseConnectorApiManager.GetHealthAsync(stoppingToken).ConfigureAwait(false);
            // A null health result is stored as an explicit null value.
            deviceState.Add(DeviceStateGroupNames.DatabaseConnectorHealth,
                databaseConnectorHealth != null ? JObject.FromObject(databaseConnectorHealth) : null);
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.DatabaseConnectorHealth);
        }
    }

    /// <summary>
    /// Adds candidate server names from one architecture's PremRegistryDb group, keeping first-seen
    /// order. If the group or the architecture is missing, it returns without adding anything or
    /// recording an error.
    /// </summary>
    private void AddPremierServersToList(string architecture, List<string> premierSqlServers, JObject deviceState)
    {
        try
        {
            var registryDbGroup = deviceState.GetValue(DeviceStateGroupNames.PremRegistryDb);

            var registryArchitectureGroup = registryDbGroup?.SelectToken(architecture);
            if (registryArchitectureGroup == null)
            {
                return;
            }

            // ServerList holds names separated by "|": "SRV1|SRV2" adds SRV1 and SRV2, empty parts
            // are skipped, and each name is trimmed before it is added.
            var servers = registryArchitectureGroup.SelectToken("ServerList")?.Value<string>()?.Split("|");
            if (servers != null)
            {
                foreach (var server in servers)
                {
                    if (!server.IsNullOrEmpty() && !premierSqlServers.Contains(server))
                    {
                        premierSqlServers.Add(server.Trim());
                    }
                }
            }

            // LastConnection, LastServerIP and Server are then each added if present and not
            // already listed.
            var lastConnection = registryArchitectureGroup.SelectToken("LastConnection")?.Value<string>();
            if (!lastConnection.IsNullOrEmpty() && !premierSqlServers.Contains(lastConnection))
            {
                premierSqlServers.Add(lastConnection.Trim());
            }

            var lastServerIp = registryArchitectureGroup.SelectToken("LastServerIP")?.Value<string>();
            if (!lastServerIp.IsNullOrEmpty() && !premierSqlServers.Contains(lastServerIp))
            {
                premierSqlServers.Add(lastServerIp.Trim());
            }

            var serverName = registryArchitectureGroup.SelectToken("Server")?.Value<string>();
            if (!serverName.IsNullOrEmpty() && !premierSqlServers.Contains(serverName))
            {
                premierSqlServers.Add(serverName.Trim());
            }
        }
        catch (Exception e)
        {
            // Failures are recorded under PremierDatabaseDetails with the architecture as a
            // sub-key.
            PopulateError(deviceState, e, DeviceStateGroupNames.PremierDatabaseDetails, architecture);
        }
    }

    private async Task PopulateDatabaseAsync(JObject deviceState, string server)
    {
        var dataSource = $"{server}\\BPSINSTANCE";

        var licenceSqlQuery = "[dbo].[BP_GetLicenceDetails] @Salt = ''";
        var productVersionSqlQuery = "SELECT SERVERPROPERTY('ProductVersion') AS ProductVersion";
        try
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Getting database and identifier details from server \"{dataSource}\" for group \"{group}\"",
                    dataSource, DeviceStateGroupNames.PremierDatabaseDetails);
            }

            using SqlConnection dbConnection = await _sqlConnectionClient.GetPatientsDbConnectionAsync(SqlCredentialType.ExternalConnectorRead, dataSource, connectionTimeoutSeconds: _databaseConnectionTimeoutSeconds);
            // Dapper's QueryFirstAsync throws when a query returns no rows, so an empty result
            // ends up in the catch block as an error for this data source.
            var licenseResults = await dbConnection.QueryFirstAsync<PremierLicenceDetails>(licenceSqlQuery, commandTimeout: _databaseCommandTimeoutSeconds).ConfigureAwait(false);
            var productVersion = await dbConnection.QueryFirstAsync<DatabaseProductVersionDto>(productVersionSqlQuery, commandTimeout: _databaseCommandTimeoutSeconds).ConfigureAwait(false);

            var group = PopulateGroups(deviceState, DeviceStateGroupNames.PremierDatabaseDetails);

            // Commas in the Premier version are turned into dots, so "12,3,0" becomes "12.3.0".
            var serverDetails = new JObject
            {
                { "PracticeName", licenseResults?.PracticeName },
                { "PremierVersion", licenseResults?.PremierVersion?.Replace(",", ".") },
                { "SiteId", licenseResults?.SiteId },
                { "PremierSqlServer", server },
                { "SqlServerProductVersion", productVersion.ProductVersion }
            };
            
            // Identifier failures are caught inside that call, so the server's details are still
            // added without an Identifiers entry.
            await PopulateDatabaseIdentifiersAsync(deviceState, dataSource, dbConnection, serverDetails).ConfigureAwait(false);

            // Details are keyed by the server name without the instance suffix.
            group.Add(server, serverDetails);
        }
        catch (Exception e)
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace(e, "An error occurred while processing database server \"{dataSource}\" for group \"{group}\"",
                    dataSource, DeviceStateGroupNames.PremierDatabaseDetails);
            }

            // The first error for a data source creates a one-message array; later errors for the
            // same data source are appended to it.
            var errors = (JObject)deviceState[DeviceStateGroupNames.Errors];
            if (errors[dataSource] is not JArray errorMessages)
            {
                errors[dataSource] = JArray.FromObject(new[] { e.Message });
                return;
            }

            errorMessages.Add(e.Message);
        }
    }

    private async Task PopulateDatabaseIdentifiersAsync(JObject deviceState, string dataSource, SqlConnection dbConnection, JObject serverDetails)
    {
        // LIKE 'field%' keeps schemas whose names start with "field", in name order; whether case
        // matters depends on the database collation.
        string identifiersSqlQuery =
            "SELECT [name] AS [Schema] FROM [sys].[schemas] WHERE [name] LIKE 'field%' ORDER BY [name]";
        try
        {
            var schemas = await dbConnection.QueryAsync<PremierSchemaDetails>(identifiersSqlQuery, commandTimeout: _databaseCommandTimeoutSeconds).ConfigureAwait(false);
            // Rows with empty names are dropped, and the rest are grouped by name into a map from
            // name to its ids.
            var identifiers = schemas.Where(schema => !string.IsNullOrEmpty(schema.Name)).GroupBy(
                schema => schema.Name).ToDictionary(group => group.Key, group => group.Select(schema => schema.Id));
        
            serverDetails.Add(DeviceStateGroupNames.Identifiers, JObject.FromObject(identifiers));
        }
        catch (Exception e)
        {
            // Uses the same Errors entry keyed by data source as PopulateDatabaseAsync, so
            // messages from both steps gather in one array.
            var errors = (JObject)deviceState[DeviceStateGroupNames.Errors];
            if (errors[dataSource] is not JArray errorMessages)
            {
                errors[dataSource] = JArray.FromObject(new[] { e.Message });
                return;
            }

            errorMessages.Add(e.Message);
        }
    }

    private void PopulateOneTimeActionRegistryLogs(JObject deviceState)
    {
        try
        {
            using IRegistryKey hklm = Registry.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var key = hklm.OpenSubKey(Common.Constants.RegistryKeys.OneTimeActionsLog);
            var subKeyNames = key?.GetSubKeyNames();

            string[] valueNames = ["Arguments", "DateTimeActionRun", "Executable", "ExitCode", "Version", "ActionRunnerVersion"];

            // A missing log key is not an error; the method returns without adding a group.
            if (subKeyNames == null)
            {
                return;
            }

            foreach (var subKeyName in subKeyNames)
            {
                var registryQuery = new RegistryQuery($"{Common.Constants.RegistryKeys.OneTimeActionsLog}\\{subKeyName}",
                    valueNames, RegistryView.Default,
                    RegistryHive.LocalMachine, new[] { DeviceStateGroupNames.OneTimeActionLogs, subKeyName });
                // Each action's values are filed under OneTimeActionLogs and then the action's
                // subkey name.
                PopulateRegistryQuery(deviceState, registryQuery, false, true, true);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.OneTimeActionLogs);
        }
    }

    /// <summary>
    /// Rewrites each service entry in the Services array: PathName becomes CmdLine and a Version
    /// object is added. A missing Services array is recorded as an error, and each service has its
    /// own try so one bad entry does not stop the rest.
    /// </summary>
    protected void PopulateServices(JObject deviceState)
    {
        try
        {
            // ReSharper disable once LocalVariableHidesMember
            if (deviceState[DeviceStateGroupNames.Services] is not JArray services)
            {
                throw new ApplicationException($"Couldn't find \"{DeviceStateGroupNames.Services}\" group");
            }

            foreach (var service in services.Cast<JObject>())
            {
                try
                {
                    // Only quotes at the two ends are trimmed: "\"C:\\svc.exe\"" becomes
                    // C:\svc.exe, but a path followed by arguments keeps them, the file check then
                    // fails and Version is null. A missing PathName gives a null CmdLine.
                    var pathName = service.Property("PathName")?.Value.ToString().Trim('"');
                    service.Add("CmdLine", pathName);
                    service.Remove("PathName");

                    IFileVersionInfo? fileVersion = null;
                    // Version info is read only when the path names an existing file; otherwise
                    // Version is stored as null.
                    if (!string.IsNullOrEmpty(pathName) && _fileAssistant.GetFile(pathName).Exists)
                    {
                        fileVersion = _fileAssistant.GetFileVersionInfo(pathName);
                    }

                    if (fileVersion != null)
                    {
                        var version = new JObject
                        {
                            { "FileVersion", fileVersion.FileVersion },
                            { "ProductVersion", fileVersion.ProductVersion },
                        };
                        service.Add(DeviceStateGroupNames.Version, version);
                    }
                    else
                    {
                        service.Add(DeviceStateGroupNames.Version, null);
                    }
                }
                catch (Exception e)
                {
                    PopulateError(deviceState, e, DeviceStateGroupNames.Services);
                }
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.Services);
        }
    }

    private void PopulatePortsUsage(JObject deviceState)
    {
        try
        {
            // Every port in the list gets a value, so the result always has the same keys, for
            // example {"5108":"unused","7292":"used","6063":"unused"}.
            var portUsageState = new Dictionary<int, string>();
            var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            var activeConnections = ipGlobalProperties.GetActiveTcpConnections();
            var activeListeners = ipGlobalProperties.GetActiveTcpListeners();

            foreach (var port in _ports)
            {
                portUsageState[port] = IsPortInUse(port, activeConnections, activeListeners) ? "used" : "unused";
            }

            // The indexer is used here, so this replaces any existing group instead of throwing.
            deviceState[DeviceStateGroupNames.PortUsageState] = JToken.FromObject(portUsageState);
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.PortUsageState);
        }
    }

    private void PopulateRebootPending(JObject deviceState)
    {
        try
        {
            // The reboot status object is turned into a JObject as it is.
            var rebootStatus = _rebootPendingManager.GetRebootPendingStatus();
            deviceState.Add(DeviceStateGroupNames.RebootPending, JObject.FromObject(rebootStatus));
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.RebootPending);
        }
    }

    private void PopulateTextScalingMetrics(JObject deviceState)
    {
        try
        {
            using IRegistryKey hkeyUsers = Registry.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
            // For each user hive, reads the default text scaling value and then one scaling value
            // per monitor subkey.
            var subKeyNames = hkeyUsers.GetSubKeyNames();

            var valueName = Common.Constants.RegistryKeys.DefaultTextScalingKey;
            foreach (var subKeyName in subKeyNames)
            {
                try
                {
                    var registryQuery = new RegistryQuery($"{subKeyName}\\{Common.Constants.RegistryKeys.WindowMetricsPath}",
                        [valueName], RegistryView.Default,
                        RegistryHive.Users, [DeviceStateGroupNames.TextScaling, $"HKEY_USERS\\{subKeyName}", DeviceStateGroupNames.Default]);
                    // Filed under TextScaling, then the user's HKEY_USERS path, then Default.
                    PopulateRegistryQuery(deviceState, registryQuery, false, false, false);

                    using var perMonitorKey = hkeyUsers.OpenSubKey($"{subKeyName}\\{Common.Constants.RegistryKeys.DesktopPerMonitorPath}");
                    var monitorKeys = perMonitorKey?.GetSubKeyNames();

                    // A user with no per-monitor key or no monitor subkeys just has its default
                    // value recorded.
                    if (monitorKeys == null || monitorKeys.Length == 0)
                    {
                        continue;
                    }

                    foreach (var monitorKey in monitorKeys)
                    {
                        var monitorRegistryQuery = new RegistryQuery($"{subKeyName}\\{Common.Constants.RegistryKeys.DesktopPerMonitorPath}\\{monitorKey}",
                            [Common.Constants.RegistryKeys.MonitorTextScalingKey], RegistryView.Default,
                            RegistryHive.Users, [DeviceStateGroupNames.TextScaling, $"HKEY_USERS\\{subKeyName}", DeviceStateGroupNames.PerMonitor, monitorKey]);
                        PopulateRegistryQuery(deviceState, monitorRegistryQuery, false, false, false);
                    }
                }
                catch (Exception e)
                {
                    // Per-user failures are recorded under TextScaling with the user's subkey
                    // name, and the loop goes on with the next user.
                    PopulateError(deviceState, e, DeviceStateGroupNames.TextScaling, subKeyName);
                }
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.TextScaling);
        }
    }

    private void PopulateNetworkSignatures(JObject deviceState)
    {
        try
        {
            using IRegistryKey hklm = Registry.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using var key = hklm.OpenSubKey(Common.Constants.RegistryKeys.NetworkSignaturesPath);
            var subKeyNames = key?.GetSubKeyNames();

            var valueNames = new[] { "DefaultGatewayMac", "ProfileGuid", "DnsSuffix" };

            // No signatures key means nothing is added and no error is recorded.
            if (subKeyNames == null)
            {
                return;
            }

            foreach (var subKeyName in subKeyNames)
            {
                var registryQuery = new RegistryQuery($"{Common.Constants.RegistryKeys.NetworkSignaturesPath}\\{subKeyName}", valueNames,
                    RegistryView.Default, RegistryHive.LocalMachine, new[] { DeviceStateGroupNames.NetworkSignatures, subKeyName });
                PopulateRegistryQuery(deviceState, registryQuery, false, true, true);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.NetworkSignatures);
        }
    }

    private List<string> GetPremierServers(JObject deviceState)
    {
        // Builds the same list as PopulatePremierDatabaseAsync: local host first, then x86 and x64
        // registry entries.
        var premierSqlServers = new List<string> { _localHostSqlServer };
        AddPremierServersToList(DeviceStateGroupNames.x86, premierSqlServers, deviceState);
        AddPremierServersToList(DeviceStateGroupNames.x64, premierSqlServers, deviceState);

        return premierSqlServers;
    }

    private async Task PopulateTestServerConnectionAsync(JObject deviceState, List<string> premierSqlServers,
        CancellationToken stoppingToken)
    {
        // The group is created outside the try, so it exists even when no command runs or all of
        // them fail.
        var targetGroup = PopulateGroups(deviceState, DeviceStateGroupNames.TestServerConnection);

        try
        {
            foreach (var server in premierSqlServers)
            {
                // The exact string "(local)" is skipped; the check is case-sensitive, so "(LOCAL)"
                // is still tested.
                if (server.Equals("(local)"))
                {
                    continue;
                }

                // Single quotes are doubled and the name is wrapped in single quotes, so a name
                // such as O'Brien stays one PowerShell string literal.
                var quotedServer = $"'{server.Replace("'", "''")}'";
                var commandQuery = new CommandQuery(CommandQueryType.PowerShellFormattedList, "Test-Connection",
                    $"-Count 1 {quotedServer} | Format-List -Property Ping, Source, Address, Latency, BufferSize, Status",
                    server, "\n");
                await PopulatePowerShellListCommandAsync(targetGroup, commandQuery, stoppingToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.TestServerConnection);
        }
    }

    private async Task PopulateTestTcpServerConnectionAsync(JObject deviceState, List<string> premierSqlServers,
        CancellationToken stoppingToken)
    {
        try
        {
            // Each server is pinged in turn; per-server failures are caught inside
            // PopulatePingRequestAsync, so this catch only sees failures outside it.
            foreach (var server in premierSqlServers)
            {
                if (server.Equals("(local)"))
                {
                    continue;
                }

                await PopulatePingRequestAsync(deviceState, server, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.TestTcpServerConnection);
        }
    }
    
    private async Task PopulatePingRequestAsync(JObject deviceState, string server, CancellationToken stoppingToken)
    {
        // Resolves the server, pings its first address and records the result under
        // TestTcpServerConnection keyed by server. DNS failure or timeout lands in the catch,
        // which records the error under the server name and writes no result entry.
        var targetGroup = PopulateGroups(deviceState, DeviceStateGroupNames.TestTcpServerConnection);

        try
        {
            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Resolving DNS for \"{server}\" for group \"{group}\", timeout is {timeout}", server,
                    DeviceStateGroupNames.TestTcpServerConnection, PingTimeout);
            }

            // DNS resolution stops at whichever comes first, the caller's stop signal or
            // PingTimeout.
            using var timeoutCancellation = new CancellationTokenSource(PingTimeout);
            using var linkedCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, timeoutCancellation.Token);

            var serverResult = new JObject { ["ComputerName"] = EnvironmentInformationRetriever.MachineName };

            var ipAddresses = await Dns.GetHostAddressesAsync(server, linkedCancellation.Token)
                .ConfigureAwait(false);
            if (ipAddresses.Length == 0)
            {
                serverResult["NameResolutionResults"] = null;
                serverResult["RemoteAddress"] = null;
            }
            else
            {
                serverResult["NameResolutionResults"] = new JArray(ipAddresses.Select(static address => address.ToString()));
                serverResult["RemoteAddress"] = ipAddresses.First().ToString();
            }

            // No resolved address means the result is written with PingSucceeded false and the
            // other fields null, and no ping is sent.
            var remoteAddress = ipAddresses.FirstOrDefault();
            if (remoteAddress is null)
            {
                serverResult["PingSucceeded"] = false;
                serverResult["RoundtripTime"] = null;
                serverResult["SourceAddress"] = null;
                serverResult["InterfaceAlias"] = null;
                serverResult["TraceRoute"] = null;
                targetGroup[server] = serverResult;

                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace(
                        "Cannot ping \"{server}\" for group \"{group}\" as remote address could not be resolved", server,
                        DeviceStateGroupNames.TestTcpServerConnection);
                }
                return;
            }

            if (Logger.IsEnabled(LogLevel.Trace))
            {
                Logger.LogTrace("Pinging \"{server}\" for group \"{group}\", timeout is {timeout}", server,
                    DeviceStateGroupNames.TestTcpServerConnection, PingTimeout);
            }

            using var pingInstance = new Ping();
            // The ping has its own PingTimeout and listens only to the caller's token, not to the
            // DNS timeout source.
            var reply = await pingInstance.SendPingAsync(remoteAddress, PingTimeout, cancellationToken: stoppingToken)
                .ConfigureAwait(false);

            serverResult["PingSucceeded"] = reply.Status == IPStatus.Success;
            // Round-trip time is stored as text with a unit, for example "12ms".
            serverResult["RoundtripTime"] = $"{reply.RoundtripTime}ms";

            var (localAddress, interfaceAlias) = GetInterfaceInfo(remoteAddress);
            serverResult["SourceAddress"] = localAddress;
            serverResult["InterfaceAlias"] = interfaceAlias;

            // TraceRoute holds only the single resolved address, not the hops.
            serverResult["TraceRoute"] = remoteAddress is null ? null : new JArray { remoteAddress.ToString() };
            targetGroup[server] = serverResult;
        }
        catch (Exception e)
        {
            PopulateError(deviceState, e, DeviceStateGroupNames.TestTcpServerConnection, server);
        }
    }

    /// <summary>
    /// Finds the local address and network interface the system would use to reach the target. Any
    /// failure returns two nulls.
    /// </summary>
    private static (string? LocalAddress, string? InterfaceAlias) GetInterfaceInfo(IPAddress targetAddress)
    {
        try
        {
            using var socket = new Socket(targetAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends no packet; it only makes the system pick a route and
            // bind a local endpoint, which is then read back.
            socket.Connect(targetAddress, 65530);

            if (socket.LocalEndPoint is not IPEndPoint localEndPoint)
            {
                return (null, null);
            }

            var localAddress = localEndPoint.Address;

            // Only interfaces that are up are searched for the chosen local address; the first
            // match gives the interface name.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                foreach (var unicastAddress in nic.GetIPProperties().UnicastAddresses)
                {
                    if (IpAddressMatches(unicastAddress.Address, localAddress))
                    {
                        return (localAddress.ToString(), nic.Name);
                    }
                }
            }

            // If no up interface has the address, the address is still returned but the alias is
            // null.
            return (localAddress.ToString(), null);
        }
        catch
        {
            return (null, null);
        }
    }

    private void SaveLastAdvancedDeviceState()
    {
        try
        {
            // Stores the local wall-clock time, which GetAutoDeviceStateType later compares with
            // the expiry. A save failure is only logged, so the next automatic request may pick
            // Advanced again.
            SettingsManager.SaveLastAdvancedDeviceState(_timeProvider.GetLocalNow().DateTime);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Could not save the last advanced device state date to the registry");
        }
    }
}
