namespace Ellera.Platform.FieldManagement.OnSite.Common.Dtos;

/// <summary>
/// Represents a DTO containing the product version from the database.
/// </summary>
public class DatabaseProductVersionDto
{
    #region Properties

    /// <summary>
    /// Gets the product version as a string.
    /// </summary>
    public string ProductVersion { get; private set; } = default!;

    #endregion
}
