namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstraction for uninstalling Field Management components
/// </summary>
public interface IFieldManagementUninstall
{
	/// <summary>
	///     Performs the steps to stop and uninstall Field Management services and MSI Wrapped EXE's
	/// </summary>
	/// <param name="stoppingToken"><see cref="CancellationToken" /> signalling operation cancellation</param>
	/// <returns><c>true</c> if successfully uninstalled else <c>false</c></returns>
	Task<bool> NukeServicesAsync(CancellationToken stoppingToken = default);

	/// <summary>
	///     Performs the steps to completely uninstall the currently installed Field Mangement components including the bundle
	/// </summary>
	/// <param name="stoppingToken"><see cref="CancellationToken" /> signalling operation cancellation</param>
	/// <returns><c>true</c> if successfully uninstalled else <c>false</c></returns>
	Task<bool> UninstallAsync(CancellationToken stoppingToken = default);
}
