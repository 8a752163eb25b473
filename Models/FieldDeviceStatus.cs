namespace Ellera.Platform.FieldManagement.Models;

/// <summary>
/// The status that a field device uploads: its cloud connector id and the software packages on it.
/// </summary>
public class FieldDeviceStatus
{
    public Guid Ccid { get; set; }

    public List<SoftwarePackage> SoftwarePackages { get; set; } = [];
}

public class SoftwarePackage
{
    public string Code { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public Version? Version { get; set; }
}

public class FieldDevicePropertiesUploadRequest
{
    public Dictionary<string, string?> Properties { get; set; } = [];
}
