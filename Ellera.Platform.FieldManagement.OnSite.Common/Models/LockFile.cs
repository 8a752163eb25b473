using Ellera.FieldComponentLibrary.Abstractions.Enumerations;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// The content of the update lock file: which service holds the lock, and since when.
/// </summary>
public class LockFile
{
    public WindowsService? LockObtainedBy { get; set; }

    public DateTime? LockObtainedAt { get; set; }
}
