using System.IO.Abstractions;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
/// Contract for downloading, installing and refreshing the Field Maintenance maintenance artifacts
/// and its maintenance script.
/// </summary>
public interface IFieldMaintenanceManager
{
	/// <summary>
	///     Downloads the latest ActionMan executable from the configured location
	/// </summary>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns><see cref="IFileInfo" /> of the downloaded ActionMan executable.</returns>
	Task<IFileInfo> DownloadActionManAsync(CancellationToken stoppingToken);

	/// <summary>
	///     Fetches the version of the Field Maintenance maintenance script from the JSON file hosted on the CDN
	/// </summary>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>The fetched maintenance script version, otherwise <c>null</c></returns>
	Task<Version?> GetMaintenanceScriptVersionAsync(CancellationToken stoppingToken);

	/// <summary>
	///     Performs the required steps to install Field Maintenance maintenance and install artifacts
	/// </summary>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns>True if the maintenance task has been setup, otherwise false</returns>
	Task<bool> SetupFieldMaintenanceAsync(CancellationToken stoppingToken);

	/// <summary>
	///     Orchestrates how the latest Field Maintenance maintenance script should be downloaded and updated
	///     so as to dynamically update the Field Maintence maintenance script without releasing a new version of
	///     Field Maintenance maintenance installer
	/// </summary>
	/// <param name="stoppingToken">Cancellation token</param>
	Task UpdateMaintenanceScriptAsync(CancellationToken stoppingToken);
}
