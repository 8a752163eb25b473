using System.Diagnostics.CodeAnalysis;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;

/// <summary>
/// Configuration keys stored locally either in registry or live in a Field Configuration json-encoded file.
/// </summary>
[Serializable]
[SuppressMessage("Self-documenting enum values", "SA1602", Justification = "Self documenting enum value")]
public abstract class CommonConfigurationKeys
{
    /// <summary>
    /// Protected constructor keeps this holder from being created while still letting the
    /// controller and recovery key classes derive from it.
    /// </summary>
    protected CommonConfigurationKeys() { }

    /// <summary>
    /// Whether the system is dormant and can only be resurrected manually.
    /// </summary>
    public static readonly string IsDormant = nameof(IsDormant);

    /// <summary>
    /// The interval at which to download the desired configuration; ensures that configuration is applied.
    /// </summary>
    public static readonly string DesiredConfigInterval = nameof(DesiredConfigInterval);

    /// <summary>
    /// The interval at which to complete Field Maintenance comparison and remediation.
    /// </summary>
    public static readonly string FieldMaintenanceRemediationInterval =
        nameof(FieldMaintenanceRemediationInterval);

    /// <summary>
    /// The interval at which to report a comprehensive system snapshot, including digital assets, software
    /// inventory, physical components, etc.
    /// </summary>
    public static readonly string ReportedConfigInterval = nameof(ReportedConfigInterval);

    /// <summary>
    /// The amount of time in which commands must begin execution to avoid being ignored by the controller.
    /// </summary>
    public static readonly string UpdateTimeAllowedInterval = nameof(UpdateTimeAllowedInterval);

    /// <summary>
    /// Setting key for the polling interval when checking the Field Management services are operational.
    /// </summary>
    public static readonly string ServicePollingInterval = nameof(ServicePollingInterval);

    /// <summary>
    /// Setting key for the polling interval when checking the Field Management services are operational when
    /// the service is in a failure state.
    /// </summary>
    public static readonly string ServicePollingLongInterval = nameof(ServicePollingLongInterval);

    /// <summary>
    /// Setting key for specifying the number of failed service check attempts the background service must have made
    /// before switching into long interval mode.
    /// </summary>
    public static readonly string ServiceRestartAttemptsBeforeLongIntervalMode =
        nameof(ServiceRestartAttemptsBeforeLongIntervalMode);

    /// <summary>
    /// Setting key for the polling interval when checking for a Cloud Connector update from the mothership.
    /// </summary>
    public static readonly string UpdatePollingInterval = nameof(UpdatePollingInterval);

    /// <summary>
    /// Setting key for the interval in which the Field Maintenance comparison tasks will be performed.
    /// </summary>
    public static readonly string SequentialTaskInterval = nameof(SequentialTaskInterval);
}
