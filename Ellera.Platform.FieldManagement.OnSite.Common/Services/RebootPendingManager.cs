/*
 * Reports whether Windows is waiting for a restart by probing five registry locations under the
 * 64-bit view of HKEY_LOCAL_MACHINE, and returns the results as a RebootPendingStatus. Each probe
 * runs in its own try/catch, so a failure only logs a warning and leaves that flag false while the
 * remaining probes still run. The three Session Manager probes are merged into one flag. When the
 * status reports a pending reboot, a warning is logged that includes the connector id read from
 * the settings manager.
 */
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartAssembly.Attributes;
using System;
using System.Runtime.Versioning;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("RebootPendingManager")]
[SupportedOSPlatform("windows")]
public class RebootPendingManager : IRebootPendingManager
{
    private readonly ILogger<RebootPendingManager> _logger;
    private readonly IRegistry _registry;
    /// <summary>
    /// Used only to read the connector id for the pending-reboot warning.
    /// </summary>
    private readonly ISettingsManager _settingsManager;

    /// <summary>
    /// Each dependency goes through MustNotBeNull, so a null argument fails construction instead of
    /// failing on the first status check.
    /// </summary>
    public RebootPendingManager(IRegistry registry, ISettingsManager settingsManager, ILogger<RebootPendingManager> logger)
    {
        _registry = registry.MustNotBeNull(nameof(registry));
        _settingsManager = settingsManager.MustNotBeNull(nameof(settingsManager));
        _logger = logger.MustNotBeNull(nameof(logger));
    }

    public RebootPendingStatus GetRebootPendingStatus()
    {
        // Every flag starts false, so a probe that throws counts as "no reboot pending" for that
        // source.
        var componentBasedServicing = false;
        var currentControlSetSessionManager = false;
        var currentControlSet001SessionManager = false;
        var currentControlSet002SessionManager = false;
        var windowsUpdate = false;

        using IRegistryKey localMachineKey = _registry.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Only the existence of the RebootPending key matters here; its values are never read.
        try
        {
            using IRegistryKey? key = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            componentBasedServicing = key != null;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not get pending reboot information from Component Based Servicing");
        }

        try
        {
            using IRegistryKey? key = localMachineKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
            // Any PendingFileRenameOperations value counts, whatever its content. If the key is
            // missing, the ?. operator yields null and the flag stays false.
            currentControlSetSessionManager = key?.GetValue("PendingFileRenameOperations") != null;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not get pending reboot information from Current Control Set Control Session Manager");
        }

        // ControlSet001 and ControlSet002 are read directly as well as CurrentControlSet, so a
        // pending rename recorded in either numbered set is also caught.
        try
        {
            using IRegistryKey? key = localMachineKey.OpenSubKey(@"SYSTEM\ControlSet001\Control\Session Manager");
            currentControlSet001SessionManager = key?.GetValue("PendingFileRenameOperations") != null;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not get pending reboot information from Current Control Set 001 Session Manager");
        }

        try
        {
            using IRegistryKey? key = localMachineKey.OpenSubKey(@"SYSTEM\ControlSet002\Control\Session Manager");
            currentControlSet002SessionManager = key?.GetValue("PendingFileRenameOperations") != null;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not get pending reboot information from Current Control Set 002 Session Manager");
        }

        try
        {
            // ReSharper disable once StringLiteralTypo
            using IRegistryKey? key = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            // As with Component Based Servicing, the presence of the RebootRequired key alone sets
            // the flag.
            windowsUpdate = key != null;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Could not get pending reboot information from Windows Update");
        }

        // The three Session Manager results are ORed into a single property, so a caller cannot
        // tell which control set held the value.
        var rebootPending = new RebootPendingStatus
        {
            ComponentBasedServicing = componentBasedServicing,
            // ReSharper disable once MergeConditionalExpression
            CurrentControlSetSessionManager = currentControlSetSessionManager || currentControlSet001SessionManager || currentControlSet002SessionManager,
            WindowsUpdate = windowsUpdate
        };

        _logger.LogTrace(
            "Pending reboot status: IsRebootPending = {isRebootPending}, ComponentBasedServicing = {componentBasedServicing}, CurrentControlSetSessionManager = {currentControlSetSessionManager}, WindowsUpdate = {windowsUpdate}",
            rebootPending.IsRebootPending, rebootPending.ComponentBasedServicing, rebootPending.CurrentControlSetSessionManager, rebootPending.WindowsUpdate);

        // The settings manager is asked for the connector id only when a reboot is pending.
        if (rebootPending.IsRebootPending)
            _logger.LogWarning("A reboot is pending on Field Device with Cloud Connector Id {cloudConnectorId:B}", _settingsManager.GetCloudConnectorId());
        return rebootPending;
    }
}
