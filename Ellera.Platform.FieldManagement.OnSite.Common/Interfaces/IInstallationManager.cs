using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Handles for installation requirements of FieldManagement
/// </summary>
public interface IInstallationManager
{
	/// <summary>
	///     Gets components to be installed
	/// </summary>
	/// <param name="softwarePackageCode">The <see cref="SoftwarePackage" /> code</param>
	/// <param name="fieldConfiguration">The current <see cref="FieldConfiguration" /></param>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns>The components which require installation</returns>
	Task<List<LocalComponent<Component>>> GetComponentsToBeInstalledAsync(string softwarePackageCode, FieldConfiguration fieldConfiguration,
			CancellationToken stoppingToken);

	/// <summary>
	///     Gets components to be downloaded
	/// </summary>
	/// <param name="softwarePackageCode">The <see cref="SoftwarePackage" /> code</param>
	/// <param name="fieldConfiguration">The current <see cref="FieldConfiguration" /></param>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns>The components that were successfully downloaded</returns>
	Task<List<LocalComponent<Component>>> GetComponentsToBeDownloadedAsync(string softwarePackageCode, FieldConfiguration fieldConfiguration,
			CancellationToken stoppingToken);

	/// <summary>
	///     Determines the currently installed components based on publisher name
	/// </summary>
	/// <param name="publishers">One or more publisher names</param>
	/// <returns>A list of <see cref="InstalledSoftware" /> from publishers matching <paramref name="publishers" /></returns>
	List<InstalledSoftware> GetInstalledSoftware(params string[] publishers);

	/// <summary>
	///     Determines the currently installed version for the current bundle (<see cref="SoftwarePackage" />)
	/// </summary>
	/// <param name="bundle">The bundle we want to determine installed version of</param>
	/// <returns>The currently installed version for the specified <see cref="SoftwarePackage" /></returns>
	InstalledSoftware GetInstalledVersion(Component bundle);

	/// <summary>
	///     Install Bundle
	/// </summary>
	/// <param name="localBundle">The LocalBundle instance which contains information about the bundle that should be installed locally</param>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns>True if bundle install began successfully, otherwise false</returns>
	Task<bool> InstallBundleAsync(LocalComponent<Component> localBundle, CancellationToken stoppingToken);

	/// <summary>
	///     Installs collection of components
	/// </summary>
	/// <param name="localComponents"><see cref="LocalComponent" /> containing reference to the remote component</param>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns>The Task signifying completion of install</returns>
	Task InstallUpdatesAsync(ICollection<LocalComponent<Component>> localComponents, CancellationToken stoppingToken);

	/// <summary>
	///     Gets a <see cref="bool" /> indicating if ELLERA FieldManagementBundle.msi installation is in progress
	/// </summary>
	bool IsInstallInProgress { get; }
}
