/*
 * Hands out IProcess objects so callers can create, look up and start processes through an
 * injectable interface instead of using Process directly. Each method passes its work to
 * ProcessWrapper, and the factory keeps no state of its own.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using SmartAssembly.Attributes;
using Ellera.Platform.FieldManagement.OnSite.Common.Abstractions;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
///     Represents a process factory that can be used to start processes and manage local and remote processes.
/// </summary>
[ExcludeFromCodeCoverage]
[ObfuscateTo("ProcessFactory")]
[SupportedOSPlatform("windows")]
public class ProcessFactory : IProcessFactory
{
    /// <inheritdoc />
    public IProcess CreateNew()
    {
        // The Process is returned unstarted and without StartInfo; the caller, as
        // OneTimeActionRunner does, sets StartInfo, starts it and disposes the returned object.
        return new ProcessWrapper(new Process());
    }

    /// <inheritdoc />
    public IProcess GetProcessById(int processId)
    {
        return ProcessWrapper.GetProcessById(processId);
    }

    /// <inheritdoc />
    public IProcess[] GetProcessesByName(string processName)
    {
        return ProcessWrapper.GetProcessesByName(processName);
    }

    /// <inheritdoc />
    public IProcess[] GetProcesses()
    {
        return ProcessWrapper.GetProcesses();
    }

    /// <inheritdoc />
    public IProcess GetCurrentProcess()
    {
        return ProcessWrapper.GetCurrentProcess();
    }

    /// <inheritdoc />
    public IProcess Start(ProcessStartInfo startInfo)
    {
        return ProcessWrapper.Start(startInfo);
    }
}
