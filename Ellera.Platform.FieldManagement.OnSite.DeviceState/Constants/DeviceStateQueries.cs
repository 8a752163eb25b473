/*
 * Declares the fixed catalog of device-state queries as static lists of CIM, command and registry
 * queries, with minimum, standard and advanced lists for each source. Each entry ties a query to
 * one or more group names that label its results. The only logic in the class is the
 * screen-resolution sorter, which the ScreenResolution CIM query carries as its ordering step. The
 * lists are shared List instances, so anything added to one is seen by every later reader.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Models;
using CommandQuery = Ellera.Platform.FieldManagement.OnSite.DeviceState.Models.CommandQuery;
using Microsoft.Win32;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

/// <summary>
/// The queries use WMI, PowerShell and Windows registry views, so the class is marked Windows-only
/// and the platform analyzer flags calls from other platforms.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class DeviceStateQueries
{
    /// <summary>
    /// Ranks display results by pixel area, largest first, from each object's horizontal and
    /// vertical resolution. For example, 1920 by 1080 gives 2073600 and sorts ahead of 1280 by 1024
    /// at 1310720. Equal areas keep their incoming order, because OrderByDescending is stable. A
    /// null value converts to 0, so that entry sorts last.
    /// </summary>
    private static List<ManagementObject> SortScreenResolutionResults(List<ManagementObject> results)
    {
        try
        {
            // ToList runs the sort inside the try. If the sort stayed lazy, a conversion error
            // would surface later in the caller instead of being caught here.
            return results.OrderByDescending(x =>
                Convert.ToInt32(x.Properties[DeviceStateCimQueries.HorizontalResolutionProperty].Value) *
                Convert.ToInt32(x.Properties[DeviceStateCimQueries.VerticalResolutionProperty].Value)).ToList();
        }
        catch
        {
            // On any failure, such as a value that cannot convert to Int32, the results come back
            // unsorted rather than being lost.
            return results;
        }
    }

    internal static readonly List<CimQuery> CimQueriesMinimum = new()
    {
        new CimQuery(DeviceStateGroupNames.Services, DeviceStateCimQueries.ServicesQuery)
    };

    internal static readonly List<CimQuery> CimQueries = new()
    {
        new CimQuery(DeviceStateGroupNames.TimeZone, DeviceStateCimQueries.TimeZoneQuery)
    };

    /// <summary>
    /// BitLocker, StorageDriver and Tpm pass their own scope constant. ScreenResolution passes null
    /// for scope, then the sorter above and maxResults: 1, and it is the only entry here with a
    /// sort step or a result cap.
    /// </summary>
    internal static readonly List<CimQuery> CimQueriesAdvanced = new()
    {
        new CimQuery(DeviceStateGroupNames.BitLocker, DeviceStateCimQueries.BitLockerQuery, DeviceStateCimQueries.BitLockerScope),
        new CimQuery(DeviceStateGroupNames.ComputerSystem, DeviceStateCimQueries.ComputerSystemQuery),
        new CimQuery(DeviceStateGroupNames.DiskDrive, DeviceStateCimQueries.DiskDriveQuery),
        new CimQuery(DeviceStateGroupNames.LogicalDisk, DeviceStateCimQueries.LogicalDiskQuery),
        new CimQuery(DeviceStateGroupNames.NetworkAdapterConfig, DeviceStateCimQueries.NetworkAdapterConfigQuery),
        new CimQuery(DeviceStateGroupNames.PhysicalMemory, DeviceStateCimQueries.PhysicalMemoryQuery),
        new CimQuery(DeviceStateGroupNames.PnP, DeviceStateCimQueries.PnPQuery),
        new CimQuery(DeviceStateGroupNames.ScreenResolution, DeviceStateCimQueries.ScreenResolutionQuery, null, SortScreenResolutionResults, maxResults: 1),
        new CimQuery(DeviceStateGroupNames.StorageDriver, DeviceStateCimQueries.StorageDriverQuery, DeviceStateCimQueries.StorageDriverScope),
        new CimQuery(DeviceStateGroupNames.Tpm, DeviceStateCimQueries.TpmQuery, DeviceStateCimQueries.TpmScope),
        new CimQuery(DeviceStateGroupNames.VideoController, DeviceStateCimQueries.VideoControllerQuery),
        new CimQuery(DeviceStateGroupNames.Volume, DeviceStateCimQueries.VolumeQuery)
    };

    /// <summary>
    /// Each entry gives its type, the command, the text appended after it and its group name, and a
    /// newline string is the last argument. For PowerShell the appended text is parameters or a
    /// pipeline into a Format cmdlet; for w32tm it is the executable's arguments, taking one time
    /// sample in data-only form. w32tm is the only Executable entry.
    /// </summary>
    internal static readonly List<CommandQuery> CommandQueriesAdvanced = new()
    {
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-NetAdapter", "| Format-List -Property Name, InterfaceDescription, DriverVersion, DriverDate, DriverProvider", DeviceStateGroupNames.NetworkAdapter, "\n"),
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-NetAdapterAdvancedProperty", "| Format-List -Property Name, DisplayName, DisplayValue, RegistryKeyword, RegistryValue", DeviceStateGroupNames.NetworkAdapterAdvanced, "\n"),
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-NetAdapterStatistics", "| Format-List -Property Name, InterfaceDescription, ReceivedBytes, ReceivedDiscardedPackets, ReceivedPacketErrors, ReceivedMulticastPackets, ReceivedUnicastPackets, SentBytes, OutboundDiscardedPackets, OutboundPacketErrors, SentMulticastPackets, SentUnicastPackets", DeviceStateGroupNames.NetworkAdapterStatistics, "\n"),
        new CommandQuery(CommandQueryType.Executable, "w32tm", "/stripchart /computer:time.windows.com /samples:1 /dataonly", DeviceStateGroupNames.NetworkTime, "\n"),
        new CommandQuery(CommandQueryType.PowerShellTable, "$PSVersionTable", "| Format-Table -HideTableHeaders", DeviceStateGroupNames.PSVersion, "\n"),
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-Volume", "| Format-List -Property OperationalStatus, HealthStatus, DriveType, DedupMode, DriveLetter, UniqueId", DeviceStateGroupNames.VolumeStatus, "\n"),
        new CommandQuery(CommandQueryType.PowerShellFormattedList, "Get-WindowsFeature", "-Name Remote-Desktop*, RDS-*, RSAT-RDS-* | Format-List -Property Name, InstallState", DeviceStateGroupNames.WindowsFeature, "\n")
    };

    /// <summary>
    /// Each entry gives a key path, the value names to read (an array or a single key constant), an
    /// optional RegistryView and its group names. Registry32 reads the 32-bit view on 64-bit
    /// Windows, and the x86 group name records that view.
    /// </summary>
    internal static readonly List<RegistryQuery> RegistryQueriesMinimum = new()
    {
        new RegistryQuery(RegistryKeys.CloudConnector, new[] { RegistryKeys.CloudConnectorId }, groupNames: new[] { DeviceStateGroupNames.CloudConnector }),
        new RegistryQuery(RegistryKeys.MachinePath, RegistryKeys.MachineGuidKey, groupNames: new[] { DeviceStateGroupNames.MachineGuid }),
        new RegistryQuery(RegistryKeys.PremSiteX86Path, new[]{ "BPCC", "EXEPath", "InstallType", "LicenceKey", "PBS", "PrName", "SiteID", "Version" }, RegistryView.Registry32, groupNames: new []{ DeviceStateGroupNames.PremRegistryGeneral, DeviceStateGroupNames.x86 })
    };

    /// <summary>
    /// The CloudConnector key appears again here, but this entry reads different value names from
    /// it than the minimum list does.
    /// </summary>
    internal static readonly List<RegistryQuery> RegistryQueries = new()
    {
        new RegistryQuery(RegistryKeys.CloudConnector, new[] { RegistryKeys.InstallTrigger, RegistryKeys.Profile }, groupNames: new[] { DeviceStateGroupNames.CloudConnector }),
        new RegistryQuery(RegistryKeys.CloudConnectorPublic, new[]{ RegistryKeys.MaintenanceRunId, RegistryKeys.VerboseLogging, RegistryKeys.WebServerHostPort }, groupNames: new[] { DeviceStateGroupNames.CloudConnectorPublic }),
        new RegistryQuery(RegistryKeys.HaloX64Path, new[] { RegistryKeys.HaloGuidKey, "Bootstrap", "Environment", "Version" }, RegistryView.Registry64, groupNames: new[]{ DeviceIdentifierGroupNames.HaloRegistry, DeviceStateGroupNames.x64 }),
        new RegistryQuery(RegistryKeys.PremDatabaseX86Path, new[] { "LastConnection", "LastServerIP", "Server", "ServerList", "Net4ProdExitCode", "SqlProdExitCode", "SQLVersion" }, RegistryView.Registry32, groupNames: new[]{ DeviceStateGroupNames.PremRegistryDb, DeviceStateGroupNames.x86 }),
        new RegistryQuery(RegistryKeys.PremUpdateX86Path, new[] { "Databases", "LiveUpdate", "UpdateDatabase.exe" }, RegistryView.Registry32, groupNames: new[]{ DeviceStateGroupNames.PremRegistryUpdate, DeviceStateGroupNames.x86 }),
        new RegistryQuery(RegistryKeys.VirtualMachineParameterPath, RegistryKeys.VirtualMachineHostNameKey, groupNames: new[] { DeviceStateGroupNames.VirtualMachineParameters })
    };

    /// <summary>
    /// Both .NET Framework entries share the DotNetFull group and differ in path, view and the x86
    /// or x64 group name, so the results from the two views stay apart.
    /// </summary>
    internal static readonly List<RegistryQuery> RegistryQueriesAdvanced = new()
    {
        new RegistryQuery(RegistryKeys.DotNetFrameworkx86Path, new[] { "Release", "Version" }, RegistryView.Registry32, groupNames: new[]{ DeviceStateGroupNames.DotNetFull, DeviceStateGroupNames.x86 }),
        new RegistryQuery(RegistryKeys.DotNetFrameworkx64Path, new[] { "Release", "Version" }, RegistryView.Registry64, groupNames: new[]{ DeviceStateGroupNames.DotNetFull, DeviceStateGroupNames.x64 })
    };
}
