namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Defines constants for messages sent to Application Insights.
/// </summary>
public class ApplicationInsightsMessageConstants
{
    #region Fields
    /// <summary>
    /// Defines a constant message for a software update that has been successfully completed.
    /// </summary>
    public static readonly string SoftwareUpdateCompleted = "Software update completed";

    /// <summary>
    /// Defines a constant message for when a Windows service is starting.
    /// </summary>
    public static readonly string WindowsServiceStarting = "Windows service starting";

    /// <summary>
    /// Defines a constant message for when a Windows service is stopping.
    /// </summary>
    public static readonly string WindowsServiceStopping = "Windows service stopping";
    #endregion
}
