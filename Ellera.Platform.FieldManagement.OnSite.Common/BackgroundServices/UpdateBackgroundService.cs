/*
 * Periodically asks IUpdateManager to check for and apply a Cloud Connector update. The base
 * interval comes from the UpdatePollingInterval setting. The second TimeSpan passed to the base is
 * 20 seconds under a debugger, otherwise a random 30 to 69 seconds.
 */
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;

/// <summary>
/// Background service for performing a Cloud Connector update.
/// </summary>
[ObfuscateTo("UpdateBackgroundService")]
public sealed class UpdateBackgroundService
    : TimedBackgroundService<UpdateBackgroundService>

{
    private readonly IUpdateManager _updateManager;

    /// <summary>
    /// Random.Shared.Next(40) gives 0 to 39, hence the 30 to 69 second range outside a debugger.
    /// </summary>
    public UpdateBackgroundService(
        IUpdateManager updateManager,
        TimeProvider timeProvider,
        ILazyConfigurator lazyConfigurator,
        ILogger<UpdateBackgroundService> logger)
        : base(
            lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys
                .UpdatePollingInterval),
            Debugger.IsAttached ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(30 + Random.Shared.Next(40)),
            logger,
            timeProvider)
    {
        _updateManager = Check.MustNotBeNull(updateManager);
        this.WithInterval(logger, lazyConfigurator, CommonConfigurationKeys.UpdatePollingInterval);
    }

    /// <summary>
    /// Performs an update check and applies an update if any are found.
    /// </summary>
    protected override async Task ExecuteAsync(Guid correlationId, CancellationToken cancellationToken)
    {
        // Every exception from UpdateAsync, including cancellation, is logged and swallowed, so
        // ExecuteAsync completes normally.
        try
        {
            await _updateManager.UpdateAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "An error occurred whilst performing an update check cycle.");
        }
    }
}
