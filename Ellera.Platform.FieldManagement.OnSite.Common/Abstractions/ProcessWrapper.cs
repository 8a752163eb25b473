using System.Diagnostics;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Abstractions;

/// <summary>
/// <see cref="IProcess" /> over a <see cref="Process" />; its data events name the wrapper as sender.
/// </summary>
public sealed class ProcessWrapper : IProcess
{
    private readonly Process _process;

    public ProcessWrapper(Process process)
    {
        _process = process;
        // Handlers are attached once, here. Events fire only after BeginErrorReadLine or
        // BeginOutputReadLine is called with redirected streams.
        _process.ErrorDataReceived += (_, args) => ErrorDataReceived?.Invoke(this, args);
        _process.OutputDataReceived += (_, args) => OutputDataReceived?.Invoke(this, args);
    }

    public bool EnableRaisingEvents { get => _process.EnableRaisingEvents; set => _process.EnableRaisingEvents = value; }

    public int ExitCode => _process.ExitCode;

    public bool HasExited => _process.HasExited;

    public int Id => _process.Id;

    public ProcessStartInfo StartInfo { get => _process.StartInfo; set => _process.StartInfo = value; }

    public StreamReader StandardError => _process.StandardError;

    public StreamReader StandardOutput => _process.StandardOutput;

    public event DataReceivedEventHandler? ErrorDataReceived;

    public event DataReceivedEventHandler? OutputDataReceived;

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no running process has that id.
    /// </summary>
    public static IProcess GetProcessById(int processId) => new ProcessWrapper(Process.GetProcessById(processId));

    public static IProcess[] GetProcessesByName(string processName) => Wrap(Process.GetProcessesByName(processName));

    public static IProcess[] GetProcesses() => Wrap(Process.GetProcesses());

    public static IProcess GetCurrentProcess() => new ProcessWrapper(Process.GetCurrentProcess());

    public static IProcess Start(ProcessStartInfo? startInfo)
    {
        // With a null startInfo, an empty ProcessStartInfo is used; Process.Start then throws
        // because no file name is set.
        var process = new ProcessWrapper(new Process { StartInfo = startInfo ?? new ProcessStartInfo() });
        process.Start();
        return process;
    }

    public void BeginErrorReadLine() => _process.BeginErrorReadLine();

    public void BeginOutputReadLine() => _process.BeginOutputReadLine();

    public bool Start() => _process.Start();

    /// <summary>
    /// The start itself runs synchronously. The token is checked only before it, and the bool
    /// result of Start is not visible to the caller.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_process.Start());
    }

    public void Kill() => _process.Kill();

    public void WaitForExit() => _process.WaitForExit();

    public bool WaitForExit(int milliseconds) => _process.WaitForExit(milliseconds);

    public Task WaitForExitAsync(CancellationToken cancellationToken) => _process.WaitForExitAsync(cancellationToken);

    /// <summary>
    /// Disposes the wrapped Process, including one obtained through GetCurrentProcess.
    /// </summary>
    public void Dispose() => _process.Dispose();

    private static IProcess[] Wrap(Process[] processes) => processes.Select(process => (IProcess)new ProcessWrapper(process)).ToArray();
}
