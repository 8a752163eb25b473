/*
 * Periodically uploads this device's status, made of the cloud connector id from settings and the
 * software package state, through the Field Management API manager. The base
 * TimedBackgroundService is given an interval read from the ReportedConfigInterval setting.
 * ExecuteAsync holds the work for each cycle. It does nothing while no auth token is available.
 * Otherwise it gathers the package state, wraps it in a FieldDeviceStatus and awaits the upload.
 */
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using Ellera.Platform.FieldManagement.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;

/// <summary>
/// Service that handles sending up device status.
/// </summary>
[ObfuscateTo("DeviceStatusBackgroundService")]
public sealed class DeviceStatusBackgroundService
    : TimedBackgroundService<DeviceStatusBackgroundService>
{
    private readonly ISettingsManager _settingsManager;
    private readonly IDeviceStateRetriever _deviceStateRetriever;
    private readonly IFieldManagementApiManager _fieldManagementApiManager;
    private readonly IAuthenticationStatus _authenticationStatus;

    /// <summary>
    /// Random.Shared.Next(40) returns 0 to 39, so outside a debugger the second TimeSpan passed to
    /// the base is 30 to 69 seconds. For example, 30 + 17 gives 47 seconds, so separate instances
    /// get different values.
    /// </summary>
    public DeviceStatusBackgroundService(
        IFieldManagementApiManager fieldManagementApiManager,
        TimeProvider timeProvider,
        ILogger<DeviceStatusBackgroundService> logger,
        ISettingsManager settingsManager,
        ILazyConfigurator lazyConfigurator,
        IDeviceStateRetriever deviceStateRetriever,
        IAuthenticationStatus authenticationStatus)
        : base(
            lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys
                .ReportedConfigInterval),
            Debugger.IsAttached
                ? TimeSpan.FromSeconds(5)
                : TimeSpan.FromSeconds(30 + Random.Shared.Next(40)),
            logger,
            timeProvider)
    {
        // Check.MustNotBeNull throws ArgumentNullException for a null dependency, so a missing
        // service fails construction rather than a later cycle.
        _deviceStateRetriever = Check.MustNotBeNull(deviceStateRetriever);
        _settingsManager = Check.MustNotBeNull(settingsManager);
        _fieldManagementApiManager = Check.MustNotBeNull(fieldManagementApiManager);
        _authenticationStatus = Check.MustNotBeNull(authenticationStatus);
        this.WithInterval(logger, lazyConfigurator, CommonConfigurationKeys.ReportedConfigInterval);
    }

    /// <inheritdoc/>
    protected override async Task ExecuteAsync(Guid correlationId, CancellationToken stoppingToken)
    {
        // Without a token the cycle logs and returns before touching device state, so nothing is
        // uploaded until a later cycle finds a token.
        if (!_authenticationStatus.IsAuthTokenAvailable())
        {
            Logger.LogInformation("The authentication token is not available and this background service is " +
                "unable to complete its operation. Retrying at next " +
                        "interval tick: {interval}.", Interval);
            return;
        }

        // Exceptions from this call or from the upload below are not caught here, unlike the other
        // timed services in this folder, so they leave ExecuteAsync.
        var softwarePackageState = _deviceStateRetriever.GetSoftwarePackageState(stoppingToken);

        Logger.LogDebug("Found {numberOfSoftwarePackages} software packages running on this device.",
            softwarePackageState.Count);

        // The package state is sent exactly as retrieved. If it is empty, a status with zero
        // packages is still uploaded.
        var deviceStatus = new FieldDeviceStatus
        {
            Ccid = _settingsManager.GetCloudConnectorId(), SoftwarePackages = softwarePackageState,
        };

        Logger.LogTrace("Sending up device status.");
        await _fieldManagementApiManager.UploadStatusAsync(deviceStatus, stoppingToken);
    }
}
