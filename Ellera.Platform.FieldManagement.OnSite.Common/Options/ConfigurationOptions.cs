namespace Ellera.Platform.FieldManagement.OnSite.Common.Options;

[Serializable]
public class ConfigurationOptions
{
    /// <summary>
    /// Defaults to dormant, so configuration must set false explicitly to activate.
    /// </summary>
    public bool IsDormant { get; set; } = true;

    /// <summary>
    ///     How often to check for changed (needs reporting) config.
    /// </summary>
    public TimeSpan CommunicationPollingInterval { get; set; }

    /// <summary>
    /// These interval properties have no default and are TimeSpan.Zero unless bound from
    /// configuration.
    /// </summary>
    public TimeSpan DesiredConfigInterval { get; set; }

    /// <summary>
    ///     How long a Device Identifier is cached for without an explicit refresh.
    /// </summary>
    public TimeSpan DeviceIdentifierCacheDuration { get; set; }

    /// <summary>
    ///     How long a Device State Assessment is cached for without an explicit refresh.
    /// </summary>
    public TimeSpan DeviceStateCacheDuration { get; set; }

    /// <summary>
    ///     How many days a Device Diagnostic Assessment is cached for without an explicit refresh.
    /// </summary>
    public TimeSpan DiagnosticReportCacheDuration { get; set; }

    /// <summary>
    ///     Whether or not the Field Controller can perform self-remediation for FieldService Blocked by Maintenance states.
    /// </summary>
    public bool FieldMaintenanceRemediationEnabled { get; set; } = true;

    /// <summary>
    ///     How often the remediation will look for modules to perform remediation on.
    /// </summary>
    public TimeSpan FieldMaintenanceRemediationInterval { get; set; }

    public TimeSpan MaxConnectionDisabledDurationBeforeRefresh { get; set; }

    public int MaxConnectionErrorCountBeforeRefresh { get; set; }

    public bool MetricsReportingEnabled { get; set; }

    public TimeSpan MetricsReportingInterval { get; set; }

    public TimeSpan ModuleConfigurationSettingsMessageInterval { get; set; }

    /// <summary>
    ///     The number of failed download attempts that can happen before the Field Controller will delay for
    ///     <see cref="ModuleDownloadErrorDelayInterval" />.
    /// </summary>
    public int ModuleDownloadAttemptsBeforeDelaying { get; set; } = 3;

    /// <summary>
    ///     How long the Field Controller calculates a download attempt should be delayed based on when the last failure
    ///     happened.
    /// </summary>
    public TimeSpan ModuleDownloadErrorDelayInterval { get; set; }

    public TimeSpan ModuleManagementInterval { get; set; }

    /// <summary>
    ///     The number of module remediation/maintenance failed attempts that can happen before the Field Controller will delay
    ///     for
    ///     <see cref="ModuleRemediationErrorDelayInterval" /> until trying again.
    /// </summary>
    public int ModuleRemediationAttemptsBeforeDelaying { get; set; } = 3;

    /// <summary>
    ///     How long the Field Controller calculates a module remediation/maintenance attempt should be delayed based on when
    ///     the last failure happened.
    /// </summary>
    public TimeSpan ModuleRemediationErrorDelayInterval { get; set; } = TimeSpan.FromDays(1);

    public TimeSpan ModuleUpdateInterval { get; set; }

    public TimeSpan QueuedCommandsPollingInterval { get; set; }

    public bool RealtimeCommandsEnabled { get; set; }

    public TimeSpan ReportedConfigInterval { get; set; }

    public TimeSpan ServicePollingInterval { get; set; }
    /// <summary>
    /// Together with the attempt count below, this governs the switch to the longer polling
    /// interval after repeated restart attempts.
    /// </summary>
    public TimeSpan ServicePollingLongInterval { get; set; }

    public int ServiceRestartAttemptsBeforeLongIntervalMode { get; set; }

    public TimeSpan UpdatePollingInterval { get; set; }

    /// <summary>
    ///     How long we will wait to obtain a lock on some tasks that need mutual exclusion.
    /// </summary>
    public TimeSpan UpdateTimeAllowedInterval { get; set; }

    /// <summary>
    ///     How often to check if the device can connect to the right endpoints, only applies to "ServiceBus,AzurePortal" mode.
    /// </summary>
    public TimeSpan ConnectivityStatusInterval { get; set; }

    /// <summary>
    ///     How long will the sequentially run tasks will wait in-between joining and starting to run the tasks, only applies
    ///     to
    ///     "ServiceBus,AzurePortal" mode.
    /// </summary>
    public TimeSpan SequentialTaskInterval { get; set; }
}
