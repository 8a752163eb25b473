using System.Diagnostics.CodeAnalysis;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;

/// <summary>
/// Defines the Field Configuration versions supported by Field Administrative components and Field Modules.
/// </summary>
[Serializable]
[SuppressMessage("Self-documenting enum values", "SA1602", Justification = "Self documenting enum value")]
public abstract class ConfigurationVersion
{
    /// <summary>
    /// Protected constructor stops instances; the versions are only ever read as statics.
    /// </summary>
    protected ConfigurationVersion() { }

    /// <summary>
    /// Version(3, 0) compares lower than Version(3, 1), so callers can order supported versions
    /// with the usual comparison operators.
    /// </summary>
    public static readonly Version V3 = new(3, 0);
    public static readonly Version V3_1 = new(3, 1);
}
