using Ellera.FieldComponentLibrary.Abstractions.Enumerations;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstract operations around inspecting Lock File state usnig an <see cref="IFileLocker" />
/// </summary>
public interface ILockFileManager
{
	/// <summary>
	///     Allows callers to determine if a lock can be released
	/// </summary>
	/// <param name="lockRequestedBy">Lock being requested by the Windows Service calling CanBeLockedAsync()</param>
	/// <param name="existingStream"></param>
	/// <param name="isUpdating"></param>
	/// <returns></returns>
	Task<bool> CanBeLockedAsync(WindowsService lockRequestedBy, Stream? existingStream = null, bool isUpdating = false);

	/// <summary>
	///     Causes the service to attempt to obtain a 'lock' to the lock file.
	/// </summary>
	/// <param name="lockRequestedBy">The service calling this method to request the lock.</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns></returns>
	Task<bool> ObtainLockAsync(WindowsService lockRequestedBy, CancellationToken stoppingToken);

	/// <summary>
	///     Causes the service to attempt to release a 'lock' to the lock file.
	/// </summary>
	/// <param name="lockHeldBy">The service with a lock to the file that wants to release it.</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>Success or failure</returns>
	Task<bool> ReleaseLockAsync(WindowsService lockHeldBy, CancellationToken stoppingToken);
}
