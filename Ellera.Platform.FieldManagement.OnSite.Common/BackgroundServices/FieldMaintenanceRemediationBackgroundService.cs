/*
 * Periodically runs a Field Maintenance remediation cycle through IFieldManagementRemediation,
 * when ConfigurationOptions enables it. The base interval comes from the
 * FieldMaintenanceRemediationInterval setting. The second TimeSpan passed to the base is a fixed
 * three minutes, with no debugger shortcut and no random spread. Errors from a cycle are logged
 * and absorbed.
 */
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Microsoft.Extensions.Options;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;

/// <summary>
/// Background service for performing Field Maintenance remediation.
/// </summary>
[ObfuscateTo("FieldMaintenanceRemediationBackgroundService")]
public sealed class FieldMaintenanceRemediationBackgroundService
    : TimedBackgroundService<FieldMaintenanceRemediationBackgroundService>
{
    private readonly IFieldManagementRemediation _fieldManagementRemediation;
    private readonly IOptions<ConfigurationOptions> _options;

    /// <summary>
    /// Unlike the sibling services, the second base TimeSpan does not depend on Debugger.IsAttached
    /// or Random.
    /// </summary>
    public FieldMaintenanceRemediationBackgroundService(
        IFieldManagementRemediation fieldManagementRemediation,
        TimeProvider timeProvider,
        ILazyConfigurator lazyConfigurator,
        ILogger<FieldMaintenanceRemediationBackgroundService> logger,
        IOptions<ConfigurationOptions> options
    )
        : base(
            lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys
                .FieldMaintenanceRemediationInterval),
            TimeSpan.FromMinutes(3),
            logger,
            timeProvider)
    {
        _options = Check.MustNotBeNull(options);
        _fieldManagementRemediation = Check.MustNotBeNull(fieldManagementRemediation);
        this.WithInterval(logger, lazyConfigurator,
            CommonConfigurationKeys.FieldMaintenanceRemediationInterval);
    }

    /// <summary>
    /// Performs the local stale device state check and remediation.
    /// </summary>
    protected override async Task ExecuteAsync(Guid correlationId, CancellationToken cancellationToken)
    {
        // The flag is checked on each cycle, but IOptions yields a value bound once. A disabled
        // service still ticks and simply returns each time.
        if (!_options.Value.FieldMaintenanceRemediationEnabled)
        {
            // Field Maintenance background service is disabled.
            return;
        }

        try
        {
            // The three boolean arguments are passed positionally. Their meaning is defined by
            // IFieldManagementRemediation.RemediateAsync.
            await _fieldManagementRemediation.RemediateAsync(false, true, false, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged here, so a failed cycle does not
            // stop later ones from being scheduled by the base.
            Logger.LogError(ex, "An error occurred whilst performing a Field Maintenance remediation cycle");
        }
    }
}
