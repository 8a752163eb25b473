namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Contains CIM queries for retrieving device identifier information.
/// </summary>
internal static class DeviceIdentifierCimQueries
{
    #region Properties

    /// <summary>
    /// Query to retrieve baseboard information.
    /// </summary>
    internal static readonly string BaseboardQuery = "SELECT Manufacturer, Model, PartNumber, SerialNumber, Version, Product FROM Win32_BaseBoard";

    /// <summary>
    /// Query to retrieve BIOS information.
    /// </summary>
    internal static readonly string BiosQuery = "SELECT Manufacturer, SerialNumber, Version, BIOSVersion, CurrentLanguage, ReleaseDate, SystemBiosMajorVersion, SystemBiosMinorVersion FROM Win32_BIOS";

    /// <summary>
    /// Query to retrieve computer system product information.
    /// </summary>
    internal static readonly string ComputerSystemProductQuery = "SELECT IdentifyingNumber, Name, Vendor, Version, UUID FROM Win32_ComputerSystemProduct";

    /// <summary>
    /// Query to retrieve information about the local domain admin group.
    /// </summary>
    internal static readonly string DomainAdminGroupQuery = "SELECT Domain, SID FROM Win32_Group WHERE Name = 'Domain Admins'";

    /// <summary>
    /// Query to retrieve NT domain information of the computer (if available).
    /// </summary>
    internal static readonly string NTDomainQuery = "SELECT Status, DomainName, DomainGuid, DomainControllerAddress, DomainControllerAddressType, DomainControllerName FROM Win32_NTDomain";

    /// <summary>
    /// Query to retrieve operating system information.
    /// </summary>
    internal static readonly string OperatingSystemQuery = "SELECT Caption, Version, BuildNumber, SerialNumber, FreePhysicalMemory, FreeVirtualMemory, LastBootUpTime, InstallDate, SystemDrive, OSArchitecture, OSLanguage, Locale, Codeset FROM Win32_OperatingSystem";

    /// <summary>
    /// Query to retrieve processor information.
    /// </summary>
    internal static readonly string ProcessorQuery = "SELECT Caption, NumberOfCores, NumberOfLogicalProcessors, ProcessorId, MaxClockSpeed, Name FROM Win32_Processor";

    /// <summary>
    /// Query to retrieve maximum screen resolution that is supported by the graphics controller/card.
    /// </summary>
    internal static readonly string MaxScreenResolutionQuery = "SELECT HorizontalResolution, VerticalResolution FROM CIM_VideoControllerResolution";

    #endregion
}
