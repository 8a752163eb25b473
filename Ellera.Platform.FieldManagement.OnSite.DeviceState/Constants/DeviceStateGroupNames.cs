namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

/// <summary>
/// Names for sections in Device Report
/// </summary>
internal static class DeviceStateGroupNames
{
    /// <summary>
    /// BitLocker group name.
    /// </summary>
    internal static readonly string BitLocker = nameof(BitLocker);

    /// <summary>
    /// CloudConnector group name.
    /// </summary>
    internal static readonly string CloudConnector = nameof(CloudConnector);

    /// <summary>
    /// CloudConnectorPublic group name.
    /// </summary>
    internal static readonly string CloudConnectorPublic = nameof(CloudConnectorPublic);

    /// <summary>
    /// ComputerName group name.
    /// </summary>
    internal static readonly string ComputerName = nameof(ComputerName);

    /// <summary>
    /// ComputerSystem group name.
    /// </summary>
    internal static readonly string ComputerSystem = nameof(ComputerSystem);

    /// <summary>
    /// Culture group name.
    /// </summary>
    internal static readonly string Culture = nameof(Culture);

    /// <summary>
    /// CurrentUser group name.
    /// </summary>
    internal static readonly string CurrentUser = nameof(CurrentUser);

    /// <summary>
    /// CurrentUserDomain group name.
    /// </summary>
    internal static readonly string CurrentUserDomain = nameof(CurrentUserDomain);

    /// <summary>
    /// DateTime_r group name.
    /// </summary>
    internal static readonly string DateTimeR = "DateTime_r";

    /// <summary>
    /// DateTime_o group name.
    /// </summary>
    internal static readonly string DateTimeO = "DateTime_o";

    /// <summary>
    /// DatabaseConnectorHealth group name.
    /// </summary>
    internal static readonly string DatabaseConnectorHealth = nameof(DatabaseConnectorHealth);

    /// <summary>
    /// Default group name.
    /// </summary>
    internal static readonly string Default = nameof(Default);

    /// <summary>
    /// DeviceStateProcessingTime group name.
    /// </summary>
    internal static readonly string DeviceStateProcessingTime = nameof(DeviceStateProcessingTime);

    /// <summary>
    /// DeviceStateType group name.
    /// </summary>
    internal static readonly string DeviceStateType = nameof(DeviceStateType);

    /// <summary>
    /// DeviceStateVersion group name.
    /// </summary>
    internal static readonly string DeviceStateVersion = nameof(DeviceStateVersion);

    /// <summary>
    /// DiskDrive group name.
    /// </summary>
    internal static readonly string DiskDrive = nameof(DiskDrive);

    /// <summary>
    /// DotNetCore group name.
    /// </summary>
    internal static readonly string DotNetCore = nameof(DotNetCore);

    /// <summary>
    /// DotNetFull group name.
    /// </summary>
    internal static readonly string DotNetFull = nameof(DotNetFull);

    /// <summary>
    /// Errors group name.
    /// </summary>
    internal static readonly string Errors = nameof(Errors);

    /// <summary>
    /// Identifiers group name.
    /// </summary>
    internal static readonly string Identifiers = nameof(Identifiers);

    /// <summary>
    /// InstalledSoftware group name.
    /// </summary>
    internal static readonly string InstalledSoftware = nameof(InstalledSoftware);

    /// <summary>
    /// Is64Bit group name.
    /// </summary>
    internal static readonly string Is64Bit = nameof(Is64Bit);

    /// <summary>
    /// LogicalDisk group name.
    /// </summary>
    internal static readonly string LogicalDisk = nameof(LogicalDisk);

    /// <summary>
    /// MachineGuid group name.
    /// </summary>
    internal static readonly string MachineGuid = nameof(MachineGuid);

    /// <summary>
    /// MaintScriptVersion group name.
    /// </summary>
    internal static readonly string MaintScriptVersion = nameof(MaintScriptVersion);

    /// <summary>
    /// NASHCertificate group name.
    /// </summary>
    internal static readonly string NASHCertificate = nameof(NASHCertificate);

    /// <summary>
    /// NetworkAdapter group name.
    /// </summary>
    internal static readonly string NetworkAdapter = nameof(NetworkAdapter);

    /// <summary>
    /// NetworkAdapterAdvanced group name.
    /// </summary>
    internal static readonly string NetworkAdapterAdvanced = nameof(NetworkAdapterAdvanced);

    /// <summary>
    /// NetworkAdapterConfig group name.
    /// </summary>
    internal static readonly string NetworkAdapterConfig = nameof(NetworkAdapterConfig);

    /// <summary>
    /// NetworkAdapterStatistics group name.
    /// </summary>
    internal static readonly string NetworkAdapterStatistics = nameof(NetworkAdapterStatistics);

    /// <summary>
    /// NetworkSignatures group name.
    /// </summary>
    internal static readonly string NetworkSignatures = nameof(NetworkSignatures);

    /// <summary>
    /// NetworkTime group name.
    /// </summary>
    internal static readonly string NetworkTime = nameof(NetworkTime);

    /// <summary>
    /// OneTimeActionLogs group name.
    /// </summary>
    internal static readonly string OneTimeActionLogs = nameof(OneTimeActionLogs);

    /// <summary>
    /// PerMonitor group name.
    /// </summary>
    internal static readonly string PerMonitor = nameof(PerMonitor);

    /// <summary>
    /// PhysicalMemory group name.
    /// </summary>
    internal static readonly string PhysicalMemory = nameof(PhysicalMemory);

    /// <summary>
    /// PnP group name.
    /// </summary>
    internal static readonly string PnP = nameof(PnP);

    /// <summary>
    /// PortUsageState group name.
    /// </summary>
    internal static readonly string PortUsageState = nameof(PortUsageState);

    /// <summary>
    /// PremierDatabaseDetails group name.
    /// </summary>
    internal static readonly string PremierDatabaseDetails = nameof(PremierDatabaseDetails);

    /// <summary>
    /// PremRegistryDb group name.
    /// </summary>
    internal static readonly string PremRegistryDb = nameof(PremRegistryDb);

    /// <summary>
    /// PremRegistryGeneral group name.
    /// </summary>
    internal static readonly string PremRegistryGeneral = nameof(PremRegistryGeneral);

    /// <summary>
    /// PremRegistryUpdate group name.
    /// </summary>
    internal static readonly string PremRegistryUpdate = nameof(PremRegistryUpdate);

    /// <summary>
    /// PremRegistryUser group name.
    /// </summary>
    internal static readonly string PremRegistryUser = nameof(PremRegistryUser);

    /// <summary>
    /// PSVersion group name.
    /// </summary>
    internal static readonly string PSVersion = nameof(PSVersion);

    /// <summary>
    /// RebootPending group name.
    /// </summary>
    internal static readonly string RebootPending = nameof(RebootPending);

    /// <summary>
    /// ScreenResolution group name.
    /// </summary>
    internal static readonly string ScreenResolution = nameof(ScreenResolution);

    /// <summary>
    /// Services group name.
    /// </summary>
    internal static readonly string Services = nameof(Services);

    /// <summary>
    /// StateSourceType group name.
    /// </summary>
    internal static readonly string StateSourceType = nameof(StateSourceType);

    /// <summary>
    /// StorageDriver group name.
    /// </summary>
    internal static readonly string StorageDriver = nameof(StorageDriver);

    /// <summary>
    /// TextScaling group name.
    /// </summary>
    internal static readonly string TextScaling = nameof(TextScaling);

    /// <summary>
    /// TestServerConnection group name.
    /// </summary>
    internal static readonly string TestServerConnection = nameof(TestServerConnection);

    /// <summary>
    /// TestTcpServerConnection group name.
    /// </summary>
    internal static readonly string TestTcpServerConnection = nameof(TestTcpServerConnection);

    /// <summary>
    /// TimeZone group name.
    /// </summary>
    internal static readonly string TimeZone = nameof(TimeZone);

    /// <summary>
    /// Tpm group name.
    /// </summary>
    internal static readonly string Tpm = nameof(Tpm);

    /// <summary>
    /// UICulture group name.
    /// </summary>
    internal static readonly string UICulture = nameof(UICulture);

    /// <summary>
    /// Version group name.
    /// </summary>
    internal static readonly string Version = nameof(Version);

    /// <summary>
    /// VideoController group name.
    /// </summary>
    internal static readonly string VideoController = nameof(VideoController);

    /// <summary>
    /// VirtualMachineParameters group name.
    /// </summary>
    internal static readonly string VirtualMachineParameters = nameof(VirtualMachineParameters);

    /// <summary>
    /// Volume group name.
    /// </summary>
    internal static readonly string Volume = nameof(Volume);

    /// <summary>
    /// VolumeStatus group name.
    /// </summary>
    internal static readonly string VolumeStatus = nameof(VolumeStatus);

    /// <summary>
    /// WindowsFeature group name.
    /// </summary>
    internal static readonly string WindowsFeature = nameof(WindowsFeature);

    /// <summary>
    /// x64 group name.
    /// </summary>
    internal static readonly string x64 = "64";

    /// <summary>
    /// x86 group name.
    /// </summary>
    internal static readonly string x86 = "32";
}
