/*
 * Holds the WQL query text and WMI namespace paths used to read device state from WMI classes.
 * Most constants are SELECT statements that name each property to read; the Scope constants name
 * the namespaces for the BitLocker, TPM and storage-driver classes, which are not in the standard
 * root\cimv2 namespace. The screen-resolution query is built from two property-name constants so
 * the query and the code that reads its results share the same names.
 */
namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

internal static class DeviceStateCimQueries
{
    /// <summary>
    /// BitLockerQuery reads Win32_EncryptableVolume, which lives in this namespace, so it needs
    /// this scope rather than the default one.
    /// </summary>
    internal static readonly string BitLockerScope = @"root\cimv2\security\MicrosoftVolumeEncryption";
    internal static readonly string BitLockerQuery = "SELECT ConversionStatus, DeviceID, DriveLetter, EncryptionMethod, IsVolumeInitializedForProtection, PersistentVolumeID, ProtectionStatus, VolumeType FROM Win32_Encryptablevolume";
    internal static readonly string ComputerSystemQuery = "SELECT Domain, TotalPhysicalMemory, HypervisorPresent, Model, PartOfDomain, DaylightInEffect FROM Win32_ComputerSystem";
    internal static readonly string DiskDriveQuery = "SELECT Partitions, DeviceID, Signature, FirmwareRevision, Model, PNPDeviceID, Size, Status, StatusInfo, SerialNumber FROM Win32_DiskDrive";
    internal static readonly string LogicalDiskQuery = "SELECT DeviceID, DriveType, FreeSpace, Size FROM Win32_LogicalDisk";
    internal static readonly string NetworkAdapterConfigQuery = "SELECT Description, MacAddress, IPEnabled, IPAddress, DefaultIPGateway, DNSDomain, SettingID, IPSubnet FROM Win32_NetworkAdapterConfiguration";
    internal static readonly string PhysicalMemoryQuery = "SELECT Manufacturer, Model, PartNumber, SerialNumber, FormFactor, Capacity, DataWidth, MemoryType, Speed, TotalWidth, ConfiguredClockSpeed, ConfiguredVoltage, DeviceLocator, TypeDetail FROM Win32_PhysicalMemory";
    /// <summary>
    /// The WHERE clause keeps only image, camera and audio-endpoint devices, so other PnP devices
    /// never reach the report.
    /// </summary>
    internal static readonly string PnPQuery = "SELECT Caption, Status, DeviceID, Present, PNPClass, Service FROM Win32_PnPEntity WHERE PNPClass = 'Image' OR PNPClass = 'Camera' OR PNPClass = 'AudioEndpoint'";
    /// <summary>
    /// Returns only services whose executable path or service name matches one of the LIKE
    /// patterns; % matches any run of characters, so each pattern matches anywhere in the value.
    /// </summary>
    internal static readonly string ServicesQuery = "SELECT ProcessId, Name, State, Status, StartMode, ExitCode, PathName FROM Win32_Service WHERE PathName LIKE '%Best Practice%' OR PathName LIKE '%Halo Connect%' OR Name LIKE '%bpsinstance%' OR Name LIKE '%erx%'";
    /// <summary>
    /// StorageDriverQuery reads MSStorageDriver_FailurePredictStatus, which is in root\wmi, so it
    /// must be run against this scope.
    /// </summary>
    internal static readonly string StorageDriverScope = @"root\wmi";
    internal static readonly string StorageDriverQuery = "SELECT InstanceName, Active, PredictFailure, Reason FROM MSStorageDriver_FailurePredictStatus";
    internal static readonly string TimeZoneQuery = "SELECT Bias, Caption FROM Win32_TimeZone";
    internal static readonly string TpmScope = @"root\cimv2\security\MicrosoftTpm";
    internal static readonly string TpmQuery = "SELECT IsActivated_InitialValue, IsEnabled_InitialValue, IsOwned_InitialValue, PhysicalPresenceVersionInfo, SpecVersion FROM Win32_Tpm";
    internal static readonly string VideoControllerQuery = "SELECT Caption, Status, Availability, DriverDate, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution, VideoModeDescription FROM Win32_VideoController";
    internal static readonly string VolumeQuery = "SELECT DeviceId, SerialNumber, LastErrorCode, BlockSize, Automount, BootVolume, Capacity, Compressed, FileSystem, FreeSpace, IndexingEnabled, Label, MaximumFileNameLength, PageFilePresent, SystemVolume, Status, DriveLetter, DriveType FROM Win32_Volume";
    internal static readonly string HorizontalResolutionProperty = "HorizontalResolution";
    internal static readonly string VerticalResolutionProperty = "VerticalResolution";
    /// <summary>
    /// Static field initializers run in textual order, so the two property constants must stay
    /// declared above this line; if they were moved below it, they would still be null here and the
    /// query would be built without its column names.
    /// </summary>
    internal static readonly string ScreenResolutionQuery = $"SELECT {HorizontalResolutionProperty}, {VerticalResolutionProperty}, Caption  FROM Cim_VideoControllerResolution";
}
