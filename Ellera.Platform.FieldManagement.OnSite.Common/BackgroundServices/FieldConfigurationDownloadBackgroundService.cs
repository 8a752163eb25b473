/*
 * Periodically asks the field configuration manager to download the Field Configuration. The base
 * interval comes from the DesiredConfigInterval setting. The second TimeSpan passed to the base is
 * 3 seconds under a debugger, otherwise a random 20 to 29 seconds. Every failure of a download is
 * logged and absorbed inside the cycle.
 */
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;

/// <summary>
/// Background service for downloading the Field Configuration from the Management Platform API.
/// </summary>
[ObfuscateTo("FieldConfigurationDownloadBackgroundService")]
public sealed class FieldConfigurationDownloadBackgroundService
    : TimedBackgroundService<FieldConfigurationDownloadBackgroundService>
{
    private readonly IFieldConfigurationManager _fieldConfigurationManager;

    public FieldConfigurationDownloadBackgroundService(
        IFieldConfigurationManager fieldConfigurationManager,
        TimeProvider timeProvider,
        ILazyConfigurator lazyConfigurator,
        ILogger<FieldConfigurationDownloadBackgroundService> logger)
        : base(
            lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys.DesiredConfigInterval),
            Debugger.IsAttached ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(20 + Random.Shared.Next(10)),
            logger,
            timeProvider)
    {
        // A null manager throws ArgumentNullException here instead of failing inside a later
        // cycle.
        _fieldConfigurationManager = Check.MustNotBeNull(fieldConfigurationManager);
        this.WithInterval(logger, lazyConfigurator, CommonConfigurationKeys.DesiredConfigInterval);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(Guid correlationId, CancellationToken stoppingToken)
    {
        // Catching Exception also catches OperationCanceledException, so cancellation during a
        // download is logged as an error too. No exception propagates to the base class.
        try
        {
            await _fieldConfigurationManager.DownloadAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "An error occurred while checking for an updated device Field Configuration");
        }
    }
}
