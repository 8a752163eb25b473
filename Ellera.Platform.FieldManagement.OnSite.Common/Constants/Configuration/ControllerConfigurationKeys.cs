using System.Diagnostics.CodeAnalysis;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;

/// <summary>
/// Configuration keys stored locally either in registry or live in a Field Configuration json-encoded file
/// against the Controller.
/// </summary>
[Serializable]
[SuppressMessage("Self-documenting enum values", "SA1602", Justification = "Self documenting enum value")]
public class ControllerConfigurationKeys : CommonConfigurationKeys
{
    /// <summary>
    /// Whether real-time commands should be used (0 or 1).
    /// </summary>
    public static readonly string RealtimeCommandsEnabled = nameof(RealtimeCommandsEnabled);

    /// <summary>
    /// The interval at which to check the Field Management API for any queued commands to execute.
    /// </summary>
    public static readonly string QueuedCommandsPollingInterval = nameof(QueuedCommandsPollingInterval);

    /// <summary>
    /// The interval at which to check for connectivity status.
    /// </summary>
    public static readonly string ConnectivityStatusInterval = nameof(ConnectivityStatusInterval);

    /// <summary>
    /// Specifies the duration for which the Controller caches the device's current state.
    /// </summary>
    /// <remarks>
    /// Caching the device state reduces unnecessary calls to retrieve the device state, which is used to
    /// send command replies back to the API. This ensures the most up-to-date device state is sent,
    /// rather than the device state at the time the command was received.
    /// </remarks>
    public static readonly string DeviceStateCacheDuration = nameof(DeviceStateCacheDuration);

    /// <summary>
    /// Specifies the duration for which the Controller caches the device's system identifiers (SID).
    /// </summary>
    public static readonly string DeviceIdentifierCacheDuration = nameof(DeviceIdentifierCacheDuration);

    /// <summary>
    /// Specifies the duration for which the Controller caches the diagnostic report.
    /// </summary>
    /// <remarks>
    /// Caching the diagnostic report reduces unnecessary calls to collate information, which is used to
    /// send command replies back to the API. This ensures a diagnostic report is sent, rather than the diagnostic
    /// report at the time the command was received.
    /// </remarks>
    public static readonly string DiagnosticReportCacheDuration = nameof(DiagnosticReportCacheDuration);

    /// <summary>
    /// The interval at which to send a message to Field Modules configuring them.
    /// </summary>
    public static readonly string ModuleConfigurationSettingsMessageInterval =
        nameof(ModuleConfigurationSettingsMessageInterval);

    /// <summary>
    /// The interval at which the Field Controller will stop attempting to download the module update,
    /// after a series of continual false attempts.
    /// </summary>
    public static readonly string ModuleDownloadErrorDelayInterval =
        nameof(ModuleDownloadErrorDelayInterval);

    /// <summary>
    /// The interval at which the Field Controller will stop attempting to remediate a module,
    /// after a series of continual false attempts.
    /// </summary>
    public static readonly string ModuleRemediationErrorDelayInterval =
        nameof(ModuleRemediationErrorDelayInterval);

    /// <summary>
    /// The amount of Module Download attempts that have been attempted and failed, before subsequence attempts
    /// are stopped for a delay interval.
    /// </summary>
    public static readonly string ModuleDownloadAttemptsBeforeDelaying =
        nameof(ModuleDownloadAttemptsBeforeDelaying);

    /// <summary>
    /// The interval at which the Field Controller will check for any module updates.
    /// </summary>
    public static readonly string ModuleUpdateInterval = nameof(ModuleUpdateInterval);


    /// <summary>
    /// The amount of Module Remediation attempts that have been attempted and failed, before subsequence attempts
    /// are stopped for a delay interval.
    /// </summary>
    public static readonly string ModuleRemediationAttemptsBeforeDelaying =
        nameof(ModuleRemediationAttemptsBeforeDelaying);


    /// <summary>
    /// The interval at which the Field Controller will check modules for health and status.
    /// </summary>
    public static readonly string ModuleManagementInterval = nameof(ModuleManagementInterval);

    /// <summary>
    /// Indicates whether metrics reporting is enabled.
    /// </summary>
    public static readonly string MetricsReportingEnabled = nameof(MetricsReportingEnabled);

    /// <summary>
    /// The interval at which the Field Controller sends module metrics.
    /// </summary>
    public static readonly string MetricsReportingInterval = nameof(MetricsReportingInterval);

    /// <summary>
    /// The interval at which the Field Controller checks to see if a connection can take place.
    /// </summary>
    public static readonly string CommunicationPollingInterval = nameof(CommunicationPollingInterval);

    /// <summary>
    /// Configuration key for storing the maximum connection error count before Control Refresh.
    /// </summary>
    public static readonly string MaxConnectionErrorCountBeforeRefresh = nameof(MaxConnectionErrorCountBeforeRefresh);

    /// <summary>
    /// The maximum duration for disabled connections before Control Refresh.
    /// </summary>
    public static readonly string MaxConnectionDisabledDurationBeforeRefresh =
        nameof(MaxConnectionDisabledDurationBeforeRefresh);
}
