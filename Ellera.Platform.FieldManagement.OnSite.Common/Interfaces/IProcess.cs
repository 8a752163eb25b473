using System.Diagnostics;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     A <see cref="Process" /> behind an interface, so that running programs can be replaced
/// </summary>
public interface IProcess : IDisposable
{
	bool EnableRaisingEvents { get; set; }

	int ExitCode { get; }

	bool HasExited { get; }

	int Id { get; }

	ProcessStartInfo StartInfo { get; set; }

	StreamReader StandardError { get; }

	StreamReader StandardOutput { get; }

	event DataReceivedEventHandler? ErrorDataReceived;

	event DataReceivedEventHandler? OutputDataReceived;

	/// <summary>
	/// Call these after Start, with the matching stream redirected in StartInfo; the events then
	/// receive each line.
	/// </summary>
	void BeginErrorReadLine();

	void BeginOutputReadLine();

	bool Start();

	Task StartAsync(CancellationToken cancellationToken);

	void Kill();

	void WaitForExit();

	/// <summary>
	/// Returns false if the process is still running when the milliseconds run out.
	/// </summary>
	bool WaitForExit(int milliseconds);

	Task WaitForExitAsync(CancellationToken cancellationToken);
}
