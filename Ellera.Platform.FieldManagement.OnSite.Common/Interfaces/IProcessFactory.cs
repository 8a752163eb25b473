// ReSharper disable StyleCop.SA1201

using System.Diagnostics;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides a wrapper to <see cref="Process" />
/// </summary>
public interface IProcessFactory
{
	/// <summary>
	/// Creates, finds and starts processes through the IProcess wrapper, so callers can run without
	/// live processes.
	/// </summary>
	IProcess CreateNew();

	IProcess GetProcessById(int processId);

	IProcess[] GetProcessesByName(string processName);

	IProcess[] GetProcesses();

	IProcess GetCurrentProcess();
	/// <summary>
	/// The start info is nullable, so implementations must decide what a null value means.
	/// </summary>
	IProcess Start(ProcessStartInfo? startInfo);
}
