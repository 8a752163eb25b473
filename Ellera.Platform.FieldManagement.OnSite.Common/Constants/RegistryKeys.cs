using System.Diagnostics.CodeAnalysis;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Registry keys used throughout configuration and application code.
/// </summary>
public static class RegistryKeys
{
    /// <summary>
    /// Path of where downloaded bundle artifacts will be cached on the local file system.
    /// </summary>
    public static readonly string BundleCachePath = nameof(BundleCachePath);

    /// <summary>
    /// Registry key for storing Connector-specific configuration and properties.
    /// </summary>
    public static readonly string CloudConnector = @"SOFTWARE\Best Practice Cloud\Connector";

    /// <summary>
    /// Registry key for storing the globally-unique Cloud Connector ID.
    /// </summary>
    public static readonly string CloudConnectorId = nameof(CloudConnectorId);

    /// <summary>
    /// Path in registry to where the public-facing settings are stored.
    /// </summary>
    public static readonly string CloudConnectorPublic = $@"{CloudConnector}\Public";

    /// <summary>
    /// Registry key detailing the .NET Framework executable location
    /// </summary>
    public static readonly string DotNetFrameworkx64Path =
        @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

    /// <summary>
    /// Registry key detailing the .NET Framework executable location
    /// </summary>
    public static readonly string DotNetFrameworkx86Path =
        @"SOFTWARE\Wow6432Node\Microsoft\NET Framework Setup\NDP\v4\Full";

    /// <summary>
    /// Registry key for the release, within Release
    /// </summary>
    public static readonly string DotNetFrameworkReleaseKey = "Release";

    /// <summary>
    /// Registry key for the .Net milestone version.
    /// </summary>
    public static readonly string DotNetFrameworkVersionKey = "Version";

    /// <summary>
    /// Registry key for storing the globally-unique GUID allocated to the device when a Halo Link account has been created.
    /// It is used to ensure that the same device does not attempt to create more than one Halo Link account.
    /// </summary>
    public static readonly string HaloGuidKey = "HaloGuid";

    /// <summary>
    /// Registry key for the encrypted value of the device secret.
    /// </summary>
    public static readonly string EncryptedDeviceSecret = "DeviceSecret";

    /// <summary>
    /// Registry key for the encrypted value of the resilient file encryption key.
    /// </summary>
    public static readonly string EncryptedResilientFileEncryptionKey =
        "ResilientFileEncryptionKey";

    /// <summary>
    /// Registry key for the encrypted value of the resilient file entropy (encryption salt).
    /// </summary>
    public static readonly string EncryptedResilientFileEntropy = "ResilientFileEntropy";

    /// <summary>
    /// Registry key for the location of the Field Configuration file to use.
    /// </summary>
    public static readonly string FieldConfigurationFileLocation = nameof(FieldConfigurationFileLocation);

    /// <summary>
    /// Registry key detailing the Halo Link executable location
    /// </summary>
    public static readonly string HaloX64Path = @"SOFTWARE\Halo Connect\Halo Link";

    /// <summary>
    /// Registry key detailing the Halo Link executable location on x86
    /// </summary>
    public static readonly string HaloX86Path = @"SOFTWARE\WOW6432Node\Halo Connect\Halo Link";

    /// <summary>
    /// Registry key for the installer components registered for the local system account.
    /// </summary>
    public static readonly string InstallerComponentsX64 =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";

    /// <summary>
    /// Registry key for HKLM InstallTrigger value.
    /// </summary>
    public static readonly string InstallTrigger = nameof(InstallTrigger);

    /// <summary>
    /// Internet settings key for the Field Controller to set/remove proxy settings which may be needed.
    /// </summary>
    public static readonly string InternetSettings =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings";


    /// <summary>
    /// Registry key for the last advanced device state.
    /// </summary>
    public static readonly string LastAdvancedDeviceState = nameof(LastAdvancedDeviceState);

    /// <summary>
    /// Registry key for the device's Machine GUID to be stored under.
    /// </summary>
    public static readonly string MachinePath = @"SOFTWARE\Microsoft\Cryptography";

    /// <summary>
    /// Value name read under MachinePath; it is a name within that key, not a path of its own.
    /// </summary>
    public static readonly string MachineGuidKey = "MachineGuid";

    /// <summary>
    /// Registry key for the run ID for Maintenance
    /// </summary>
    public static readonly string MaintenanceRunId = nameof(MaintenanceRunId);

    /// <summary>
    /// Represents the registry key where the set of executed one time actions are logged.
    /// </summary>
    public static readonly string OneTimeActionsLog = $@"{CloudConnector}\OneTimeActionLog";

    /// <summary>
    /// Path in registry to where the public-facing settings are stored.
    /// </summary>
    public static readonly string PublicPath = $@"{CloudConnector}\Public";

    /// <summary>
    /// Registry key for 64-bit Prem clients.
    /// </summary>
    public static readonly string PremDatabaseX64Path = @"SOFTWARE\Best Practice Software\Best Practice\Database";

    /// <summary>
    /// Registry key for 32-bit Prem clients.
    /// </summary>
    public static readonly string PremDatabaseX86Path =
        @"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\Database";

    /// <summary>
    /// Registry key for 64-bit Prem clients.
    /// </summary>
    public static readonly string PremSiteX64Path = @"SOFTWARE\Best Practice Software\Best Practice\General";

    /// <summary>
    /// Registry key for 32-bit Prem clients.
    /// </summary>
    public static readonly string PremSiteX86Path = @"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\General";


    /// <summary>
    /// Registry key for Prem Install type
    /// </summary>
    public static readonly string PremSiteInstallType = "InstallType";

    /// <summary>
    /// Registry key for 64-bit Prem clients.
    /// </summary>
    public static readonly string PremUpdateX64Path = @"SOFTWARE\Best Practice Software\Best Practice\Update";

    /// <summary>
    /// Registry key for 32-bit Prem clients.
    /// </summary>
    public static readonly string PremUpdateX86Path =
        @"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\Update";

    /// <summary>
    /// Value name built with nameof, so renaming this field changes the stored name and orphans
    /// existing values.
    /// </summary>
    public static readonly string Profile = nameof(Profile);

    /// <summary>
    /// Registry key for reading the value of the DisplayName of a windows uninstall.
    /// </summary>
    public static readonly string UninstallDisplayName = "DisplayName";

    /// <summary>
    /// Registry key for reading the value of the DisplayVersion of a windows uninstall.
    /// </summary>
    public static readonly string UninstallDisplayVersion = "DisplayVersion";

    /// <summary>
    /// Registry key for reading the value of the InstallDate of a windows uninstall.
    /// </summary>
    public static readonly string UninstallInstallDate = "InstallDate";

    /// <summary>
    /// Registry key for reading the value of the Publisher of a windows uninstall.
    /// </summary>
    public static readonly string UninstallPublisher = "Publisher";

    /// <summary>
    /// Registry key for reading the value of the Version of a windows uninstall.
    /// </summary>
    public static readonly string UninstallVersion = "Version";

    /// <summary>
    /// Registry key indicating the device has a 64-bit Uninstall path.
    /// </summary>
    public static readonly string UninstallX64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Registry key indicating the device has a 32-bit Uninstall path.
    /// </summary>
    public static readonly string UninstallX86 =
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";


    /// <summary>
    /// Registry key for the log file verbosity, i.e. Debug, Verbose.
    /// </summary>
    public static readonly string VerboseLogging = nameof(VerboseLogging);

    /// <summary>
    /// Registry key for the port the Web Server uses to accept HTTP/HTTPS requests from the Field Hub.
    /// </summary>
    public static readonly string WebServerHostPort = nameof(WebServerHostPort);

    /// <summary>
    /// For 64-bit only application.
    /// </summary>
    public static readonly string X64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// For 32-bit and 64-bit applications on 64-bit presentable systems and 32-bit applications on 32-bit Windows systems.
    /// </summary>
    public static readonly string X86 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Paths under Control Panel with no SOFTWARE prefix, so they are read from a user hive rather
    /// than the machine hive.
    /// </summary>
    public static readonly string WindowMetricsPath = @"Control Panel\Desktop\WindowMetrics";
    public static readonly string DesktopPerMonitorPath = @"Control Panel\Desktop\PerMonitorSettings";
    /// <summary>
    /// AppliedDPI is read under WindowMetricsPath and DpiValue under a per-monitor key of
    /// DesktopPerMonitorPath.
    /// </summary>
    public static readonly string DefaultTextScalingKey = "AppliedDPI";
    public static readonly string MonitorTextScalingKey = "DpiValue";

    /// <summary>
    /// Represents the path in the system registry where virtual machine parameters are stored.
    /// </summary>
    public static readonly string VirtualMachineParameterPath =
        @"SOFTWARE\Microsoft\Virtual Machine\Guest\Parameters";

    /// <summary>
    /// Represents the key name in the system registry where the virtual machine hostname is stored.
    /// </summary>
    public static readonly string VirtualMachineHostNameKey = "HostName";

    /// <summary>
    /// Represents the path in the system registry where the network signatures are stored.
    /// </summary>
    /// <remarks>
    /// This path is under the HKEY_LOCAL_MACHINE hive.
    /// </remarks>
    public static readonly string NetworkSignaturesPath =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Signatures\Unmanaged";
}
