/*
 * Gathers device identifiers for the token request from WMI queries and registry values into a
 * dictionary. Each key maps to a list of every non-blank value found for it. The first entry
 * records the identifier format version. All CIM queries run before the registry queries, and each
 * failure is only trace-logged, so a failed source leaves its keys out instead of failing the
 * whole result. The dictionary is held in the memory cache under a fixed key for a configured
 * duration unless the caller opts out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Obfuscation.Attributes;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[Obfuscate(Exclude = AssemblyConstants.ObfuscationExclusionAttributeName)]
[SupportedOSPlatform("windows")]
public class DeviceIdentifiersManager : IDeviceIdentifiersManager
{
    /// <summary>
    /// Emitted as "1.1" under the version key, so consumers can tell which identifier layout they
    /// received.
    /// </summary>
    public Version Version { get; } = new(1, 1);

    private readonly string _cacheKey = "DeviceIdentifiers";

    /// <summary>
    /// The order of this list is the order in which values are appended when several queries
    /// produce the same key.
    /// </summary>
    public List<CimQuery> CimQueries { get; } =
    [
        new CimQuery(DeviceIdentifierGroupNames.DomainAdminGroup, DeviceIdentifierCimQueries.DomainAdminGroupQuery),
        new CimQuery(DeviceIdentifierGroupNames.OperatingSystem, DeviceIdentifierCimQueries.OperatingSystemQuery),
        new CimQuery(DeviceIdentifierGroupNames.Bios, DeviceIdentifierCimQueries.BiosQuery),
        new CimQuery(DeviceIdentifierGroupNames.Processor, DeviceIdentifierCimQueries.ProcessorQuery),
        new CimQuery(DeviceIdentifierGroupNames.ComputerSystemProduct, DeviceIdentifierCimQueries.ComputerSystemProductQuery),
        new CimQuery(DeviceIdentifierGroupNames.BaseBoard, DeviceIdentifierCimQueries.BaseboardQuery),
        new CimQuery(DeviceIdentifierGroupNames.NTDomain, DeviceIdentifierCimQueries.NTDomainQuery)
    ];

    /// <summary>
    /// Both entries for the same named group and GUID key, one per registry view, write to the same
    /// result key, so a machine with both values gets a two-item list.
    /// </summary>
    private readonly List<RegistryQuery> _registryQueries =
    [
        new RegistryQuery(RegistryKeys.HaloX86Path, RegistryKeys.HaloGuidKey, RegistryView.Registry32, RegistryHive.LocalMachine, [DeviceIdentifierGroupNames.HaloRegistry]),
        new RegistryQuery(RegistryKeys.HaloX64Path, RegistryKeys.HaloGuidKey, RegistryView.Registry64, RegistryHive.LocalMachine, [DeviceIdentifierGroupNames.HaloRegistry]),
        new RegistryQuery(RegistryKeys.MachinePath, RegistryKeys.MachineGuidKey, RegistryView.Default, RegistryHive.LocalMachine, []),
        new RegistryQuery(RegistryKeys.CloudConnector, RegistryKeys.CloudConnectorId, RegistryView.Default, RegistryHive.LocalMachine, [])
    ];

    private readonly ILogger<DeviceIdentifiersManager> _logger;

    private readonly IMemoryCache _memoryCache;
    private readonly ILazyConfigurator _lazyConfigurator;
    private readonly IRegistry _registry;

    public DeviceIdentifiersManager(ILogger<DeviceIdentifiersManager> logger, IRegistry registry, IMemoryCache memoryCache, ILazyConfigurator lazyConfigurator)
    {
        _logger = logger.MustNotBeNull();
        _registry = registry.MustNotBeNull();
        _memoryCache = memoryCache.MustNotBeNull();
        _lazyConfigurator = lazyConfigurator.MustNotBeNull();
    }

    public Dictionary<string, List<string>> GetIdentifiers(bool cache = true)
    {
        // With cache false, the cache is neither read nor written, so each call queries WMI and
        // the registry again.
        if (cache && _memoryCache.TryGetValue(_cacheKey, out Dictionary<string, List<string>>? identifiers) && identifiers is not null)
        {
            return identifiers;
        }

        Dictionary<string, List<string>> results = new()
        {
            { DeviceIdentifierGroupNames.DeviceIdentifiersVersion, [Version.ToString()] }
        };

        foreach (CimQuery cimQuery in CimQueries)
        {
            this.PopulateFromCimQuery(results, cimQuery);
        }

        foreach (var registryQuery in _registryQueries)
        {
            this.PopulateFromRegistry(results, registryQuery);
        }

        // The duration is read on each rebuild, so a change to the configured setting applies at
        // the next cache miss.
        if (cache)
        {
            TimeSpan duration = _lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(ControllerConfigurationKeys.DeviceIdentifierCacheDuration);
            _memoryCache.Set(_cacheKey, results, duration);
        }

        return results;
    }

    protected void PopulateFromRegistry(Dictionary<string, List<string>> results, RegistryQuery registryQuery)
    {
        // check for registry key presence.

        try
        {
            using IRegistryKey localMachineKey = _registry.OpenBaseKey(registryQuery.RegistryHive, registryQuery.RegistryView);
            using IRegistryKey? key = localMachineKey.OpenSubKey(registryQuery.Path);

            // A missing key is a normal case and produces no entries.
            if (key == null)
            {
                _logger.LogTrace("Couldn't find registry entry '{RegistryPath}'", registryQuery.Path);
                return;
            }

            foreach (string keyName in registryQuery.KeyNames)
            {
                string? value = key.GetValue(keyName)?.ToString();

                // Null, empty and whitespace values are skipped, so a key never maps to an empty
                // string.
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // For example, group names ["A","B"] and key name "K" give "A_B_K"; with no group
                // names, the key stays "K".
                string resultsKeyName = registryQuery.GroupNames.Length > 0
                    ? string.Join("_", registryQuery.GroupNames) + "_" + keyName
                    : keyName;

                if (results.TryGetValue(resultsKeyName, out List<string>? resultsValues))
                {
                    // key is already in the dictionary, we could have multiple registry types from the one query
                    resultsValues.Add(value);
                }
                else
                {
                    // key isn't in the dictionary, add it.
                    results.Add(resultsKeyName, [value]);
                }
            }
        }
        catch (Exception e)
        {
            // Any registry error, including an access failure on open, is swallowed after trace
            // logging.
            _logger.LogTrace(e, "Error retrieving registry details for '{GroupNames}' using path '{RegistryPath}'", string.Join("_", registryQuery.GroupNames), registryQuery.Path);
        }
    }

    protected void PopulateFromCimQuery(Dictionary<string, List<string>> results, CimQuery cimQuery)
    {
        try
        {
            // An empty or null Scope uses the searcher's default scope; otherwise the named scope
            // is queried.
            SelectQuery selectQuery = new(cimQuery.Query);
            using ManagementObjectSearcher managementObjectSearcher = string.IsNullOrEmpty(cimQuery.Scope)
                ? new ManagementObjectSearcher(selectQuery) : new ManagementObjectSearcher(new ManagementScope(cimQuery.Scope), selectQuery);
            using var managementObjectCollection = managementObjectSearcher.Get();

            // OfType skips any item that is not a ManagementObject.
            var managementObjects = managementObjectCollection.OfType<ManagementObject>().ToList();

            if (managementObjects == null || managementObjects.Count == 0)
            {
                _logger.LogTrace("Couldn't find management object properties for query '{query}'", selectQuery.QueryString);
                return;
            }

            // Every property of every returned object is added, so a query that returns two
            // processors gives two values for each processor property key.
            foreach (var result in managementObjects)
            {
                foreach (PropertyData property in result.Properties)
                {
                    // get calculated CIM query keyname
                    string resultsKeyName = cimQuery.GroupName + "_" + property.Name;

                    // Each key is GroupName + "_" + property name. For example, group "G" and
                    // property "Name" give "G_Name".
                    string? value = property.Value?.ToString();

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    // Values are appended in the order in which WMI returns the objects.
                    if (results.TryGetValue(resultsKeyName, out List<string>? resultsValues))
                    {
                        // key is already in the dictionary, we could have multiple results from the one query
                        resultsValues.Add(value);
                    }
                    else
                    {
                        // key isn't in the dictionary, add it.
                        results.Add(resultsKeyName, [value]);
                    }
                }
            }
        }
        catch (Exception e) when (e.Message.Contains("Not supported") && cimQuery.Query.Contains("MSStorageDriver_FailurePredictStatus"))
        {
            // handle device with a domain policy preventing this operation (forbidden)
            // expected exception scenario http://stackoverflow.com/a/15094720
            // unfortunately no specific exception handling available
            _logger.LogTrace("Querying WMI object MSStorageDriver_FailurePredictStatus failed with error 'Not supported'. Likely forbidden by domain policy.");
        }
        catch (Exception e)
        {
            // Other WMI failures, such as an invalid query or scope, are also only trace-logged.
            _logger.LogTrace(e, "Error obtaining management object properties for '{groupName}' using query '{query}'", cimQuery.GroupName, cimQuery.Query);
        }
    }
}
