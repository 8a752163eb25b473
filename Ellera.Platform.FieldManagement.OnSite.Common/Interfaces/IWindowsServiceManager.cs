using Ellera.FieldComponentLibrary.Abstractions.Enumerations;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abctraction for managing Field Management Windows services
/// </summary>
public interface IWindowsServiceManager
{
	/// <summary>
	///     Starts the specified windows service
	/// </summary>
	/// <param name="thisWindowsService">The windows service starting another service</param>
	/// <param name="windowsServiceToStart">The service being started</param>
	/// <param name="isUpdating"></param>
	/// <returns>
	///     <c>true</c> When service has been successfully started otherwise <c>false</c>
	/// </returns>
	Task<bool> StartServiceAsync(WindowsService thisWindowsService, WindowsService windowsServiceToStart, bool isUpdating = false);

	/// <summary>
	///     Stops the specified windows service
	/// </summary>
	/// <param name="thisWindowsService">The windows service stopping another service</param>
	/// <param name="windowsServiceToStop">The service being stopped</param>
	/// <param name="force"></param>
	/// <returns>
	///     <c>true</c> When service has been successfully stopped otherwise <c>false</c>
	/// </returns>
	Task<bool> StopServiceAsync(WindowsService thisWindowsService, WindowsService windowsServiceToStop, bool force = false);
}
