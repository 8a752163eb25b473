using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Abstractions for uninstalling Field Management components
/// </summary>
public interface IUninstallManager
{
	/// <summary>
	///     Performs the steps to stop and uninstall Field Management services and MSI Wrapped EXE's
	/// </summary>
	/// <param name="stoppingToken"><see cref="CancellationToken" /> signalling operation cancellation</param>
	/// <returns><c>true</c> if successfully uninstalled else <c>false</c></returns>
	Task<bool> NukeServiceAsync(string serviceName, CancellationToken stoppingToken = default);

	/// <summary>
	///     Uninstalls the specified application
	/// </summary>
	/// <param name="applicationRegistryDisplayName">
	///     The registry key of the application to be uninstalled
	/// </param>
	/// <param name="stoppingToken"><see cref="CancellationToken" /> signalling operation cancellation</param>
	/// <returns>An integer representing exit code for the uninstall command</returns>
	Task<int> UninstallAsync(string applicationRegistryDisplayName, CancellationToken stoppingToken = default);

	/// <summary>
	///     Uninstalls the field management bundle
	/// </summary>
	/// <param name="stoppingToken"><see cref="CancellationToken" /> signalling operation cancellation</param>
	Task UninstallBundleAsync(CancellationToken stoppingToken = default);
}
