/*
 * Declares the fixed query set for the diagnostic report: two CIM queries, two PowerShell commands
 * and one registry read, each labelled with a DiagnosticReportGroupNames entry.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Models;
using CommandQuery = Ellera.Platform.FieldManagement.OnSite.DeviceState.Models.CommandQuery;
using Microsoft.Win32;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

[SupportedOSPlatform("windows")]
internal static class DiagnosticReportQueries
{
    /// <summary>
    /// Reuses the operating-system query from DeviceIdentifierCimQueries and the same services
    /// query as the minimum device-state list.
    /// </summary>
    internal static readonly List<CimQuery> CimQueries = new()
    {
        new CimQuery(DiagnosticReportGroupNames.OperatingSystem, DeviceIdentifierCimQueries.OperatingSystemQuery),
        new CimQuery(DiagnosticReportGroupNames.Services, DeviceStateCimQueries.ServicesQuery)
    };

    /// <summary>
    /// The firewall pipeline keeps only port filters on local port 443, resolves their rules and
    /// keeps the enabled ones. SilentlyContinue means a missing task writes no error output.
    /// </summary>
    internal static readonly List<CommandQuery> CommandQueries = new()
    {
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-NetFirewallPortFilter", "| Where-Object { $_.LocalPort -eq 443 } | Get-NetFirewallRule | Where-Object { $_.Enabled -eq 1 } | Format-List -Property Name, Description, Enabled, Direction, Action, Profile, Status", DiagnosticReportGroupNames.HttpsFirewallRules, "\n"),
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-ScheduledTaskInfo", "-TaskName '\\VelneNo\\Jallevio Background Maintenance' -ErrorAction SilentlyContinue | Format-List -Property LastRunTime, LastTaskResult, NextRunTime, NumberOfMissedRuns, TaskName", DiagnosticReportGroupNames.ScheduledTask, "\n")
    };

    /// <summary>
    /// Reads both proxy values from the 64-bit registry view.
    /// </summary>
    internal static readonly List<RegistryQuery> RegistryQueries = new()
    {
        new RegistryQuery(RegistryKeys.InternetSettings, new[] { "ProxyServer", "ProxyEnable" }, RegistryView.Registry64, groupNames: new[] { DiagnosticReportGroupNames.Proxy }),
    };
}
