namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Operation type for software downloads or installs performed.
/// </summary>
public static class OperationType
{
    #region Fields

    /// <summary>
    /// Represents an item being installed.
    /// </summary>
    public static readonly string Installed = "installed";

    /// <summary>
    /// Represents an item being downloaded.
    /// </summary>
    public static readonly string Downloaded = "downloaded";

    #endregion
}
