namespace Ellera.Platform.FieldManagement.OnSite.Common.Dtos;

/// <summary>
/// Represents a response containing a token and device secret.
/// </summary>
public class TokenResponse
{
    #region Properties

    /// <summary>
    /// Gets or sets the token.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// Gets or sets the device secret.
    /// </summary>
    public string? DeviceSecret { get; set; }

    #endregion
}
