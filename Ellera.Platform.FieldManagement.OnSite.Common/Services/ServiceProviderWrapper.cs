/*
 * Wraps System.ServiceProcess.ServiceController calls behind an interface, so code that looks up,
 * starts, stops and waits on Windows services can be given a substitute.
 */
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[SupportedOSPlatform("windows")]
public class ServiceProviderWrapper : IServiceProviderWrapper
{
    public ServiceController? GetService(string serviceName)
    {
        // Name matching uses ordinal, case-sensitive string equality. No match gives null, and
        // more than one match throws.
        return ServiceController.GetServices()
            .SingleOrDefault(controller => controller.ServiceName == serviceName);
    }

    public ServiceControllerStatus GetServiceStatus(ServiceController serviceController)
    {
        return serviceController.Status;
    }

    public void StartService(ServiceController serviceController)
    {
        serviceController.Start();
    }

    public void StopService(ServiceController serviceController)
    {
        serviceController.Stop();
    }

    public void WaitForServiceStatus(ServiceController serviceController, ServiceControllerStatus status, TimeSpan timeout)
    {
        // Throws a System.ServiceProcess.TimeoutException if the status is not reached before the
        // timeout.
        serviceController.WaitForStatus(status, timeout);
    }

    public void RefreshService(ServiceController serviceController)
    {
        // Resets the controller's cached property values so that a later Status read reflects the
        // service's current state.
        serviceController.Refresh();
    }
}
