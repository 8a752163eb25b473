namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Halo managment
/// </summary>
public interface IHaloUninstaller
{
	/// <summary>
	///     Uninstalls halo if version is less than or equal to 4.9.0.0
	/// </summary>
	/// <param name="stoppingToken">Cancellation token</param>
	/// <returns>
	///     <c>true</c> If halo not installed, halo not required to be uninstalled, or halo successfully uninstalled
	///     otherwise <c>false</c>
	/// </returns>
	Task<bool> UninstallHaloIfRequiredAsync(CancellationToken stoppingToken = default);
}
