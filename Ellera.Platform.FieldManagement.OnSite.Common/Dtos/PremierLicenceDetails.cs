namespace Ellera.Platform.FieldManagement.OnSite.Common.Dtos;

/// <summary>
/// Represents details about a Premier licence.
/// </summary>
public class PremierLicenceDetails
{
    #region Properties

    /// <summary>
    /// Gets or sets the site ID associated with the licence.
    /// </summary>
    public int SiteId { get; set; }

    /// <summary>
    /// Gets or sets the Premier version associated with the licence.
    /// </summary>
    public string? PremierVersion { get; set; }

    /// <summary>
    /// Gets or sets the practice name associated with the licence.
    /// </summary>
    public string? PracticeName { get; set; }

    /// <summary>
    /// Gets or sets the activation key associated with the licence.
    /// </summary>
    public string? ActivationKey { get; set; }

    #endregion
}
