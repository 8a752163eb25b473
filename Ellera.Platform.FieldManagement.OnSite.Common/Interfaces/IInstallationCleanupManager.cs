// ReSharper disable LoopCanBeConvertedToQuery

// ReSharper disable once CheckNamespace

using System.Collections.Concurrent;
using System.IO.Abstractions;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstations for operations around cleaning up directories and files after FieldManagement installation
/// </summary>
public interface IInstallationCleanupManager
{
	/// <summary>
	///     Performs the cleanup directories
	/// </summary>
	void Cleanup();

	/// <summary>
	///     Adds a <see cref="IDirectoryInfo" /> for cleanup
	/// </summary>
	/// <param name="directory">The directory to be cleanud up</param>
	void Add(IDirectoryInfo directory);

	/// <summary>
	///     Adds a <see cref="IFileInfo" /> for cleanup
	/// </summary>
	/// <param name="file">The file to be cleaned up</param>
	void Add(IFileInfo file);

	/// <summary>
	///     Gets the directories that have been locked for cleanup
	/// </summary>
	ConcurrentBag<IDirectoryInfo> Directories { get; }

	/// <summary>
	///     Gets the files that have been locked for cleanup
	/// </summary>
	ConcurrentBag<IFileInfo> Files { get; }
}
