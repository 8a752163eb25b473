using Ellera.Platform.FieldManagement.Models.Enums;

namespace Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

/// <summary>
/// An action that a field service runs once through ActionMan, within its UTC window and Windows
/// version bounds (a null bound leaves that side open).
/// </summary>
public class OneTimeAction
{
    public int Id { get; set; }

    public string? Arguments { get; set; }

    public DateTime? CannotBeRunBeforeUtc { get; set; }

    public DateTime? CannotBeRunAfterUtc { get; set; }

    public Version? MinimumWindowsVersion { get; set; }

    public Version? MaximumWindowsVersion { get; set; }

    public int? TimeoutSeconds { get; set; }

    public ActionManLauncher ToBeRunBy { get; set; }
}
