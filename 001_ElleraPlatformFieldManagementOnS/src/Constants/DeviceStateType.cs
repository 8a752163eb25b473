using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

/// <summary>
/// Implicit values: Advanced is 0, Standard is 1; reordering changes them.
/// </summary>
[DoNotObfuscate]
public enum DeviceStateType
{
    [DoNotObfuscate]
    Advanced,
    [DoNotObfuscate]
    Standard
}
