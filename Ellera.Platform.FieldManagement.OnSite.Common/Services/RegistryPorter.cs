/*
 * Runs a one-off migration of connector settings from a legacy registry location into the current
 * one. It opens HKEY_LOCAL_MACHINE in the view that matches the operating system's bitness, then
 * the legacy base key, then its connector subkey. If any of these is missing, it returns true with
 * nothing to do. Otherwise it opens or creates the new connector key and passes four named values
 * through PortValue one at a time. Any exception is logged as an error and reported as false.
 */
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartAssembly.Attributes;
using System;
using System.Linq;
using System.Runtime.Versioning;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Copies connector settings from the legacy SOFTWARE\VelneNo Software\Cloud Connector key to
/// <see cref="RegistryKeys.CloudConnector" />, where the settings are read, without overwriting
/// values already present there.
/// </summary>
[ObfuscateTo("RegistryPorter")]
[SupportedOSPlatform("windows")]
public class RegistryPorter : IRegistryPorter
{
    /// <summary>
    /// Used only to pick the 32-bit or 64-bit registry view.
    /// </summary>
    private readonly IEnvironmentInformationRetriever _environmentInformationRetriever;
    private readonly ILogger<RegistryPorter> _logger;
    private readonly IRegistry _registry;

    /// <summary>
    /// The legacy path is kept as a base key and a subkey name because each level is opened
    /// separately, and either level being absent ends the port early.
    /// </summary>
    private readonly string _oldBaseRegistryKey = @"SOFTWARE\VelneNo Software";
    private readonly string _oldConnectorRegistryKey = "Cloud Connector";

    public RegistryPorter(IRegistry registry, IEnvironmentInformationRetriever environmentInformationRetriever, ILogger<RegistryPorter> logger)
    {
        _registry = registry.MustNotBeNull(nameof(registry));
        _environmentInformationRetriever = environmentInformationRetriever.MustNotBeNull(nameof(environmentInformationRetriever));
        _logger = logger.MustNotBeNull(nameof(logger));
    }

    /// <summary>
    ///     Ports legacy Registry keys to new Registry keys
    /// </summary>
    /// <returns>True if Legacy registry keys are ported/do not exist, false if there was an error.</returns>
    public bool PortLegacyRegistryKeys()
    {
        try
        {
            _logger.LogDebug("Porting legacy registry keys.");

            // On a 32-bit OS the 32-bit view is used; otherwise the 64-bit view is used.
            RegistryView registryView = _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using IRegistryKey baseKey = _registry.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using IRegistryKey? oldBaseCloudConnectorKey = baseKey.OpenSubKey(_oldBaseRegistryKey, true);
            // A missing legacy key is treated as success, because there is nothing left to
            // migrate.
            if (oldBaseCloudConnectorKey is null)
            {
                _logger.LogDebug("Legacy registry key not found so nothing to do");
                return true;
            }

            using IRegistryKey? oldConnectorKey = oldBaseCloudConnectorKey.OpenSubKey(_oldConnectorRegistryKey, false);
            if (oldConnectorKey is null)
            {
                _logger.LogDebug("Legacy registry key not found so nothing to do");
                return true;
            }

            using IRegistryKey newConnectorKey = baseKey.OpenSubKey(RegistryKeys.CloudConnector, true) ?? baseKey.CreateSubKey(RegistryKeys.CloudConnector);

            PortValue(oldConnectorKey, newConnectorKey, "Profile");
            PortValue(oldConnectorKey, newConnectorKey, "CloudConnectorId");
            PortValue(oldConnectorKey, newConnectorKey, "InstallTrigger");
            PortValue(oldConnectorKey, newConnectorKey, "FieldConfigurationFileLocation");

            _logger.LogInformation("Porting legacy registry keys completed successfully.");

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to port legacy registry keys");

            return false;
        }
    }

    /// <summary>
    /// Copies nothing when the legacy key lacks the value name, when the new key already holds a
    /// non-blank string, or when the legacy value is not a string. The last case covers a DWORD,
    /// because the as cast then gives null. Example: legacy Profile "A" with new Profile "" or " "
    /// writes "A"; with new Profile "B" it keeps "B".
    /// </summary>
    private void PortValue(IRegistryKey oldConnectorKey, IRegistryKey newConnectorKey, string valueName)
    {
        if (!oldConnectorKey.GetValueNames().Contains(valueName))
            return;
        var existingValue = oldConnectorKey.GetValue(valueName) as string;
        if (!string.IsNullOrWhiteSpace(newConnectorKey.GetValue(valueName) as string))
            return;
        if (existingValue is null)
            return;
        // The value is always written as REG_SZ, whatever kind the legacy value had.
        newConnectorKey.SetValue(valueName, existingValue, RegistryValueKind.String);
        _logger.LogDebug("Ported {ValueName} value of '{ValueContents}' to new registry keys", valueName, existingValue);
    }
}
