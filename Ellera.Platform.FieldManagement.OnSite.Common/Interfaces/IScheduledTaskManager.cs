using Microsoft.Win32.TaskScheduler;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstractions for managing the scheduled task which kicks off FM maintenance
/// </summary>
public interface IScheduledTaskManager
{
	/// <summary>
	///     Gets the power shell script which wraps the FieldMaintenance executable
	/// </summary>
	string MaintenancePowerShellScript { get; }

	/// <summary>
	///     Gets the location where the latest PowerShell scripts are downloaded from
	/// </summary>
	string LatestMaintenancePowerShellScriptName { get; }

	/// <summary>
	///     Deletes the Field Management scheduled task
	/// </summary>
	void DeleteFieldMaintenanceTask();

	/// <summary>
	///     Delete's the folder created by Field Management to house the scheduled task
	/// </summary>
	void DeleteTaskFolder();

	/// <summary>
	///     Ensures the Field Maintenance task exists
	/// </summary>
	Task? EnsureFieldMaintenanceTaskExists();

	/// <summary>
	///     Ensures the folder exists where the scheduled task will reside
	/// </summary>
	TaskFolder EnsureTaskFolderExists();

	/// <summary>
	///     Fetches the Field Management Maintenance scheduled task
	/// </summary>
	/// <returns>If task exists; Task object otherwise returns null</returns>
	Task? GetFieldMaintenanceTask();

	/// <summary>
	///     Lists all the tasks under Field Management's scheduled tasks folder
	/// </summary>
	/// <returns>List containing all Tasks under Field Management's scheduled tasks folder</returns>
	IList<Task?> GetTasks();
}
