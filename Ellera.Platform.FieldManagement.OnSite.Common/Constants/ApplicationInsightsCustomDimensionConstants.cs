namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Defines constants for names of Application Insights custom dimensions.
/// </summary>
public static class ApplicationInsightsCustomDimensionConstants
{
    #region Fields

    /// <summary>
    /// The Cloud Connector identifier.
    /// </summary>
    public static readonly string CloudConnectorId = nameof(CloudConnectorId);

    /// <summary>
    /// The new version of a software product.
    /// </summary>
    public static readonly string NewVersion = nameof(NewVersion);

    /// <summary>
    /// The old version of a software product.
    /// </summary>
    public static readonly string OldVersion = nameof(OldVersion);

    /// <summary>
    /// Indicates that an operation was successful.
    /// </summary>
    public static readonly string WasSuccessful = nameof(WasSuccessful);

    #endregion
}
