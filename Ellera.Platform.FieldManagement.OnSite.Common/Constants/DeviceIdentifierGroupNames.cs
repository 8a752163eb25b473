namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Contains constants for device identifier group names.
/// </summary>
public static class DeviceIdentifierGroupNames
{
    #region Fields

    /// <summary>
    /// Group name for BaseBoard cim device identifiers.
    /// </summary>
    public static readonly string BaseBoard = nameof(BaseBoard);

    /// <summary>
    /// Group name for BIOS cim device identifiers.
    /// </summary>
    public static readonly string Bios = nameof(Bios);

    /// <summary>
    /// Group name for ComputerSystemProduct cim device identifiers.
    /// </summary>
    public static readonly string ComputerSystemProduct = nameof(ComputerSystemProduct);

    /// <summary>
    /// Group name for device identifiers version.
    /// </summary>
    public static readonly string DeviceIdentifiersVersion = nameof(DeviceIdentifiersVersion);

    /// <summary>
    /// Group name for DomainAdminGroup cim device identifiers.
    /// </summary>
    public static readonly string DomainAdminGroup = nameof(DomainAdminGroup);

    /// <summary>
    /// Group name for HaloRegistry registry device identifiers.
    /// </summary>
    public static readonly string HaloRegistry = nameof(HaloRegistry);

    /// <summary>
    /// Group name for NTDomain cim device identifiers.
    /// </summary>
    public static readonly string NTDomain = nameof(NTDomain);

    /// <summary>
    /// Group name for OperatingSystem cim device identifiers.
    /// </summary>
    public static readonly string OperatingSystem = nameof(OperatingSystem);

    /// <summary>
    /// Group name for Processor cim device identifiers.
    /// </summary>
    public static readonly string Processor = nameof(Processor);

    #endregion
}
