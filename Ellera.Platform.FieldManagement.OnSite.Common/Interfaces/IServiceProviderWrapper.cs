using System.ServiceProcess;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides a wrapper around <see cref="ServiceController" />
/// </summary>
public interface IServiceProviderWrapper
{
	/// <summary>
	/// Hands back a raw ServiceController, and the other members act on one obtained this way.
	/// </summary>
	ServiceController GetService(string serviceName);

	/// <summary>
	/// A controller caches its status, so call RefreshService first when a current value is needed.
	/// </summary>
	ServiceControllerStatus GetServiceStatus(ServiceController serviceController);

	void StartService(ServiceController serviceController);

	void StopService(ServiceController serviceController);

	/// <summary>
	/// The timeout bounds how long the call waits for the service to reach the target status.
	/// </summary>
	void WaitForServiceStatus(ServiceController serviceController, ServiceControllerStatus status, TimeSpan timeout);

	/// <summary>
	///     Refreshes <see cref="ServiceController" />
	/// </summary>
	/// <param name="serviceController"><see cref="ServiceController" /> to be refreshed</param>
	void RefreshService(ServiceController serviceController);
}
