namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstraction for self update operations
/// </summary>
public interface IUpdateManager
{
	/// <summary>
	///     Checks for and executes field management self-update patience if one is found
	/// </summary>
	/// <param name="stoppingToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns><see cref="Task" /> representing the run status</returns>
	Task UpdateAsync(CancellationToken stoppingToken);
}
