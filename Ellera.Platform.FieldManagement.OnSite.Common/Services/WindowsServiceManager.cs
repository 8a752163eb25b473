/*
 * Starts and stops Windows services through a wrapper around the Service Control Manager. Before
 * acting, each call refuses to touch the application's own service (stopping it needs force) and
 * skips the action when the lock file cannot be taken. It then reads the service status, asks for
 * a start or stop if needed, waits up to a fixed timeout, refreshes the status and reports whether
 * the target state was reached.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.FieldComponentLibrary.Extensions.FieldManagement;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("WindowsServiceManager")]
[SupportedOSPlatform("windows")]
[ExcludeFromCodeCoverage(Justification = "Pass through to actual Windows SCM so not reliably testable")]
public class WindowsServiceManager : IWindowsServiceManager
{
    /// <summary>
    /// Its Service value identifies the service this process runs as, which each call compares with
    /// its target.
    /// </summary>
    private readonly ApplicationContext _applicationContext;
    private readonly ILockFileManager _lockFileManager;
    private readonly ILogger<WindowsServiceManager> _logger;
    private readonly IServiceProviderWrapper _serviceProviderWrapper;

    public WindowsServiceManager(
        ApplicationContext applicationContext,
        ILogger<WindowsServiceManager> logger,
        ILockFileManager lockFileManager,
        IServiceProviderWrapper serviceProviderWrapper
    )
    {
        _applicationContext = applicationContext.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _lockFileManager = lockFileManager.MustNotBeNull();
        _serviceProviderWrapper = serviceProviderWrapper.MustNotBeNull();
    }

    /// <summary>
    /// Returns true when the target is this process's own service or when the lock file cannot be
    /// taken, so callers see no failure in those cases. Returns false only when the service is
    /// missing or not Running after the wait.
    /// </summary>
    public async Task<bool> StartServiceAsync(WindowsService thisWindowsService, WindowsService windowsServiceToStart,
        bool isUpdating = false)
    {
        if (_applicationContext.Service.HasValue && _applicationContext.Service == windowsServiceToStart)
        {
            _logger.LogDebug("{service} is the currently running application so not attempting to start service.", windowsServiceToStart);
            return true;
        }

        var serviceToStartName = windowsServiceToStart.ToServiceName();

        // isUpdating is passed through unchanged; UpdateManager passes true here.
        if (!await _lockFileManager.CanBeLockedAsync(thisWindowsService, null, isUpdating).ConfigureAwait(false))
        {
            _logger.LogDebug("{service} is flagged as being updated so not attempting to start service.", serviceToStartName);
            return true;
        }

        // The controller is disposed when the method exits.
        using var serviceController = _serviceProviderWrapper.GetService(serviceToStartName);
        if (serviceController == null)
        {
            _logger.LogDebug("No Windows service with the name {service} could be found in the Service Control Manager.", serviceToStartName);
            return false;
        }

        var currentStatus = _serviceProviderWrapper.GetServiceStatus(serviceController);
        // Only Stopped or Paused triggers a start; a service already starting or running is just
        // waited on.
        if (currentStatus is ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused)
        {
            _logger.LogDebug("Attempting to start service {service}.", serviceToStartName);
            _serviceProviderWrapper.StartService(serviceController);
        }

        // The WaitForStatus method is a blocking call which I would prefer to not be using within an asynchronous context, but since this is 
        // only used for the Ops Cli, I have done this for now so as not to start changing the types across multiple interfaces and classes.
        _serviceProviderWrapper.WaitForServiceStatus(serviceController, ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        // The status is refreshed after the wait so the final check reads the current state from
        // the Service Control Manager rather than a cached value.
        _serviceProviderWrapper.RefreshService(serviceController);
        return _serviceProviderWrapper.GetServiceStatus(serviceController) == ServiceControllerStatus.Running;
    }

    /// <summary>
    /// Unlike StartServiceAsync, stopping this process's own service is refused with false unless
    /// force is set.
    /// </summary>
    public async Task<bool> StopServiceAsync(
        WindowsService thisWindowsService,
        WindowsService windowsServiceToStop,
        bool force = false
    )
    {
        if (_applicationContext.Service.HasValue && _applicationContext.Service == windowsServiceToStop)
        {
            if (!force)
            {
                _logger.LogDebug(
                    "{service} is the currently running application, not attempting to stop service as force stop has not been requested.",
                    windowsServiceToStop
                );
                return false;
            }

            _logger.LogDebug("{service} is the currently running application and force stop of the service has been requested.", windowsServiceToStop);
        }

        // Here isUpdating is always false, whereas StartServiceAsync passes it through from the
        // caller.
        if (!await _lockFileManager.CanBeLockedAsync(thisWindowsService, null, false).ConfigureAwait(false))
        {
            _logger.LogDebug("{service} is flagged as being updated so not attempting to stop service.", windowsServiceToStop);
            return true;
        }

        using var serviceController = _serviceProviderWrapper.GetService(windowsServiceToStop.ToServiceName());
        // A service that does not exist is treated as already stopped and reported as success.
        if (serviceController == null)
        {
            _logger.LogDebug("No Windows service with the name {service} could be found in the Service Control Manager.", windowsServiceToStop);
            return true;
        }

        // Any state other than Stopped, such as Running or Paused, leads to a stop request.
        if (_serviceProviderWrapper.GetServiceStatus(serviceController) != ServiceControllerStatus.Stopped)
        {
            _logger.LogDebug("Attempting to stop service {service}.", windowsServiceToStop);
            _serviceProviderWrapper.StopService(serviceController);
        }

        // The WaitForStatus method is a blocking call which I would prefer to not be using within an asynchronous context, but since this is 
        // only used for the Ops Cli, I have done this for now so as not to start changing the types across multiple interfaces and classes.
        _serviceProviderWrapper.WaitForServiceStatus(serviceController, ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
        _serviceProviderWrapper.RefreshService(serviceController);
        // Returns true only if the service reaches Stopped within the one-minute wait.
        return _serviceProviderWrapper.GetServiceStatus(serviceController) == ServiceControllerStatus.Stopped;
    }
}
