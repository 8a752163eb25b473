using SmartAssembly.Attributes;

namespace Ellera.FieldComponentLibrary.Abstractions.Constants;

/// <summary>
/// Implicit values: Quick is 0, Standard is 1, Advanced is 2; reordering changes them and the
/// tier comparisons that rest on them.
/// </summary>
[DoNotObfuscate]
public enum DeviceStateType
{
    [DoNotObfuscate]
    Quick,
    [DoNotObfuscate]
    Standard,
    [DoNotObfuscate]
    Advanced
}
