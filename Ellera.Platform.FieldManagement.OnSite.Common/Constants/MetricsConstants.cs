namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Defines constants for metric names used in Application Insights.
/// </summary>
public static class MetricsConstants
{
    #region Fields

    /// <summary>
    /// Represents the count of consecutive token request authentication failures.
    /// </summary>
    public static readonly string AuthFailuresCount = nameof(AuthFailuresCount);

    #endregion
}
