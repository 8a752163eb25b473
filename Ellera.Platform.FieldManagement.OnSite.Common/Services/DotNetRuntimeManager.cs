/*
 * Finds which Microsoft .NET runtimes and .NET Framework versions are on a Windows device.
 * RunCommandAsync runs dotnet --list-runtimes and returns its trimmed, non-empty output lines.
 * GetListAsync turns each line into a DotNetRuntime through GetDotNetRuntime, logging and skipping
 * lines that fail. IsInstalled sends versions below 5.0.0 to a registry lookup of the Framework
 * release number and matches other versions by name and major version against that list. The two
 * IsInstalledAsync overloads chain these steps and turn runtime failures into false or null, while
 * their argument guards still throw to the caller.
 */
using System.IO.Abstractions;
using System.Runtime.Versioning;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
///     This class provides methods for listing and checking for the presence of various components of the Microsoft .NET
///     Runtime system.
/// </summary>
[ObfuscateTo("DotNetRuntimeManager")]
[SupportedOSPlatform("windows")]
public class DotNetRuntimeManager : IDotNetRuntimeManager
{
    /// <summary>
    /// Supplies the newline string that splits the command's output and error text into lines.
    /// </summary>
    private readonly IEnvironmentInformationRetriever _environmentInformationRetriever;

    /// <summary>
    /// Used only to join a runtime's directory with its version.
    /// </summary>
    private readonly IFileSystem _fileSystem;

    private readonly ILogger<DotNetRuntimeManager> _logger;

    /// <summary>
    /// Creates the process that runs the dotnet command in RunCommandAsync.
    /// </summary>
    private readonly IProcessFactory _processFactory;

    /// <summary>
    /// Registry access used only by IsFrameworkInstalled.
    /// </summary>
    private readonly IRegistry _registry;

    /// <summary>
    /// Every dependency is checked here, so a null argument throws at construction rather than on
    /// first use.
    /// </summary>
    public DotNetRuntimeManager(
        IEnvironmentInformationRetriever environmentInformationRetriever,
        IFileSystem fileSystem,
        IProcessFactory processFactory,
        IRegistry registry,
        ILogger<DotNetRuntimeManager> logger
    )
    {
        _environmentInformationRetriever =
            environmentInformationRetriever.MustNotBeNull(nameof(environmentInformationRetriever));
        _fileSystem = fileSystem.MustNotBeNull(nameof(fileSystem));
        _processFactory = processFactory.MustNotBeNull(nameof(processFactory));
        _registry = registry.MustNotBeNull(nameof(registry));
        _logger = logger.MustNotBeNull(nameof(logger));
    }

    /// <summary>
    ///     Gets a Microsoft .NET Runtime dependency object from a string of relevant data.
    /// </summary>
    /// <param name="data">
    ///     The string containing relevant data about the dependency.
    ///     eg. Microsoft.NETCore.App 8.0.2 [/usr/share/dotnet/shared/Microsoft.NETCore.App]
    ///     -- or --
    ///     Microsoft.WindowsDesktop.App 8.0.10 [C:\Program Files\dotnet\shared\Microsoft.WindowsDesktop.App]
    /// </param>
    private DotNetRuntime GetDotNetRuntime(string data)
    {
        // A null or empty line throws here; GetListAsync catches that and skips the line.
        data.MustNotBeNullOrEmpty(nameof(data));

        // Splitting into at most three parts keeps a path with spaces whole: for
        // "Microsoft.WindowsDesktop.App 8.0.10 [C:\Program
        // Files\dotnet\shared\Microsoft.WindowsDesktop.App]" the parts are the name, "8.0.10" and
        // the whole bracketed path.
        var parts = data.Split(
            ' ',
            3,
            StringSplitOptions.TrimEntries |
            StringSplitOptions.RemoveEmptyEntries
        );

        // A line of only spaces passes the previous guard but leaves no parts, so it is rejected
        // here.
        parts.Length.MustBeGreaterThan(0, nameof(data),
            $"Microsoft .NET Runtime data is not in a valid format: \"{data}\"");

        var dependency = new DotNetRuntime();

        if (parts.Length > 0 && !string.IsNullOrEmpty(parts[0]))
        {
            dependency.Name = parts[0];
        }

        if (parts.Length > 1 && !string.IsNullOrEmpty(parts[1]))
        {
            if (parts[1].Contains('-'))
            {
                // deal with non-standard versions like 8.0.0-preview.7.23375.6
                parts[1] = parts[1].Split('-')[0];
            }

            // A version that still fails to parse leaves Version null rather than throwing, and
            // IsInstalled's major-version match is then false for this entry.
            dependency.Version = Version.TryParse(parts[1], out var version) ? version : null;
        }

        if (parts.Length > 2 && !string.IsNullOrEmpty(parts[2]))
        {
            // The surrounding brackets are removed so the path can be combined.
            var directory = parts[2].TrimStart('[').TrimEnd(']');

            // With a parsed version the directory points at that version's folder, e.g. C:\Program
            // Files\dotnet\shared\Microsoft.WindowsDesktop.App with 8.0.10 gives
            // ...\Microsoft.WindowsDesktop.App\8.0.10; without one the bare path is kept.
            dependency.Directory = dependency.Version != null
                ? _fileSystem.Path.Combine(directory, dependency.Version.ToString())
                : directory;
        }

        return dependency;
    }

    /// <summary>
    ///     Gets the list of versions of Microsoft .NET Runtimes installed on the device.
    /// </summary>
    public async Task<IReadOnlyList<DotNetRuntime>> GetListAsync(
        CancellationToken cancellationToken = default
    )
    {
        var runtimes = new List<DotNetRuntime>();

        // Exceptions from starting or reading the command are not caught here; they reach the
        // caller, and IsInstalledAsync handles them.
        var output = await RunCommandAsync(cancellationToken).ConfigureAwait(false);

        if (output.Length == 0)
        {
            return runtimes;
        }

        // Each line is parsed on its own, so one malformed line is logged and dropped without
        // losing the others.
        foreach (var runtime in output)
        {
            try
            {
                runtimes.Add(GetDotNetRuntime(runtime));
            }
            catch (Exception ex)
            {
                _logger.LogError("An error occurred while parsing Microsoft .NET Runtime data: {error}", ex.Message);
            }
        }

        foreach (var runtime in runtimes)
        {
            _logger.LogTrace("Found .NET Runtime: {runtime}", runtime);
        }

        // Lines that failed to parse are absent, so the list can be shorter than the command
        // output.
        return runtimes.AsReadOnly();
    }

    /// <summary>
    ///     Determines if Microsoft .NET Framework is installed on the device.
    /// </summary>
    /// <param name="version">
    ///     The version of the Microsoft .NET Framework to check for.
    /// </param>
    /// <returns>
    ///     True if the installed Microsoft .NET Framework version is greater than or equal to the specified version (in case
    ///     we installed a newer version) otherwise false.
    /// </returns>
    public bool? IsFrameworkInstalled(Version version)
    {
        try
        {
            // A version outside the range from 4.5 up to but not including 5.0.0 throws here and
            // is caught below, so the method returns null for it.
            version
                .MustBeLessThan(new Version(5, 0, 0))
                .MustBeGreaterThanOrEqualTo(new Version(4, 5));

            #region Query the registry to find the Registry Key with the largest Release ID

            // https://learn.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed
            using var registryBaseKey = _registry.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // A missing key leaves registryKey null, and the null-conditional read then yields
            // null, so no version is found and the method returns false.
            using var registryKey = registryBaseKey.OpenSubKey(RegistryKeys.DotNetFrameworkx64Path);

            var releaseIdKeyData = registryKey?.GetValue(RegistryKeys.DotNetFrameworkReleaseKey);

            Version? frameworkVersion = null;

            // Only a value whose text parses as an integer is mapped; anything else leaves
            // frameworkVersion null.
            if (releaseIdKeyData != null && int.TryParse(releaseIdKeyData.ToString(), out var releaseId))
            {
                // Arms run from highest to lowest threshold, so the first match is the highest
                // version the release number reaches: 528049 is below 533320 but at least 528040,
                // so it maps to 4.8; numbers below the last threshold give null.
                frameworkVersion = releaseId switch
                {
                    >= 533320 => new Version(4, 8, 1),
                    >= 528040 => new Version(4, 8),
                    >= 461808 => new Version(4, 7, 2),
                    >= 461308 => new Version(4, 7, 1),
                    >= 460798 => new Version(4, 7),
                    >= 394802 => new Version(4, 6, 2),
                    >= 394254 => new Version(4, 6, 1),
                    >= 393295 => new Version(4, 6),
                    >= 379893 => new Version(4, 5, 2),
                    >= 378675 => new Version(4, 5, 1),
                    >= 378389 => new Version(4, 5),
                    _ => null
                };
            }

            #endregion

            #region Compare what we currently have installed against what's needed

            if (frameworkVersion != null)
            {
                _logger.LogDebug(
                    "Microsoft .NET Framework v{version} is installed.",
                    frameworkVersion
                );
            }

            // A null frameworkVersion makes this lifted comparison false, not null; otherwise a
            // newer install also counts, e.g. 4.8.1 installed satisfies a request for 4.7.2.
            return frameworkVersion >= version;

            #endregion
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Could not determine if Microsoft .NET Framework v{version} is installed.",
                version
            );

            // Null means the answer is unknown, as distinct from false for not installed.
            return null;
        }
    }

    /// <summary>
    ///     Determines if a compatible Microsoft .NET Runtime is installed on the device.
    /// </summary>
    /// <param name="runtimeName">Microsoft.DesktopRuntime / Microsoft.NETCore.App</param>
    /// <param name="version">8.0.0</param>
    /// <param name="runtimes">the list of installed dotnet Runtimes as an <see cref="IEnumerable{T}" />.</param>
    public bool? IsInstalled(
        string runtimeName,
        Version version,
        IEnumerable<DotNetRuntime> runtimes
    )
    {
        // Versions below 5.0.0, such as 4.8, are checked in the registry as .NET Framework, and
        // the runtimes list is ignored for them.
        if (version < new Version(5, 0, 0))
        {
            return IsFrameworkInstalled(version);
        }

        // Names are compared ignoring case and only the major version must match, so a request for
        // 8.0.0 is met by 8.0.10 but not by 9.0.1; an empty list gives false.
        return runtimes.Any(
            runtime => runtime.Name
                           .Equals(runtimeName, StringComparisonType.InvariantCultureIgnoreCase) &&
                       runtime.Version?.Major == version.Major
        );
    }

    /// <summary>
    ///     Determines if a compatible Microsoft .NET Runtime is installed on the device.
    /// </summary>
    /// <param name="component">The <see cref="Component" /> to check for.</param>
    public async Task<bool?> IsInstalledAsync(
        Component component,
        CancellationToken cancellationToken = default
    )
    {
        // These guards run outside any try, so a null component, a type other than dependency or a
        // code without the runtime prefix throws to the caller.
        component.MustNotBeNull(nameof(component));

        component.Type
            .MustBe(Ellera.Platform.FieldManagement.Models.Constants.SoftwarePackageTypeCodes.Dependency, nameof(component.Type));

        component.Code
            .StartsWith(Installation.NetRuntimeCodePrefix)
            .MustBe(true, nameof(component.Code));

        // A code ending in the desktop suffix selects the desktop runtime name; any other runtime
        // code selects the base runtime name.
        var runtimeName = component.Code.EndsWith(Installation.NetDesktopCodeSuffix)
            ? Installation.NetDesktopRuntimeName
            : Installation.NetRuntimeName;

        return await IsInstalledAsync(runtimeName, component.Version, cancellationToken)
              .ConfigureAwait(false);
    }

    /// <summary>
    ///     Determines if a compatible Microsoft .NET Runtime is installed on the device.
    /// </summary>
    /// <param name="runtimeName">Microsoft.DesktopRuntime / Microsoft.NETCore.App</param>
    /// <param name="version">8.0.0</param>
    public async Task<bool?> IsInstalledAsync(
        string runtimeName,
        Version version,
        CancellationToken cancellationToken = default
    )
    {
        runtimeName.MustNotBeNullOrEmpty(nameof(runtimeName));
        // Version is a reference type whose default is null, so this rejects a null version; like
        // the check above it throws to the caller.
        version.MustNotBeDefault(nameof(version));

        try
        {
            // The runtime list is fetched even for Framework versions below 5.0.0, so a failure to
            // run dotnet ends the call before the registry is consulted.
            var runtimes = await GetListAsync(cancellationToken).ConfigureAwait(false);

            return IsInstalled(runtimeName, version, runtimes);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A Win32Exception with this message is taken to mean the dotnet executable could not
            // be started, which is reported as no runtimes installed rather than as an error.
            if (ex.Message.Contains(
                    "The system cannot find the file specified",
                    StringComparison.InvariantCultureIgnoreCase
                ))
            {
                _logger.LogWarning(ex, "No Microsoft .NET Runtimes are installed");

                return false;
            }

            _logger.LogError(
                ex,
                "Could not determine if a compatible Microsoft .NET Runtime \"{name}\" v{version} is installed",
                runtimeName,
                version
            );

            // Any other start failure leaves the answer unknown.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Could not determine if a compatible Microsoft .NET Runtime \"{name}\" v{version} is installed.",
                runtimeName,
                version
            );
            // This also covers cancellation and the 30-second timeout in RunCommandAsync, which
            // surface as exceptions and so give null.
            return null;
        }
    }

    /// <summary>
    ///     Runs the "dotnet --list-runtimes" command in the operating system's shell.
    /// </summary>
    private async Task<string[]> RunCommandAsync(CancellationToken cancellationToken)
    {
        // The process is disposed when the method exits, after the finally block below has killed
        // it if needed.
        using var process = _processFactory.CreateNew();

        process.EnableRaisingEvents = true;

        // Both streams are redirected and decoded as UTF-8, and no shell or window is used, so the
        // text can be read straight from the process.
        process.StartInfo = new System.Diagnostics.ProcessStartInfo
        {
            Arguments = "--list-runtimes",
            CreateNoWindow = true,
            ErrorDialog = false,
            FileName = "dotnet",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        };

        // The reads and the wait stop after 30 seconds even if the caller's token is never
        // cancelled; either source cancels the linked token.
        using var timeoutCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCancellation.Token);

        // Starting honours only the caller's token; the 30-second timeout, already counting,
        // bounds the reads and the wait that follow.
        await process.StartAsync(cancellationToken).ConfigureAwait(false);

        // Both streams are read at once, so a command that fills one pipe is not left blocked
        // while the other is read. A command still running when the reads or the wait throw is
        // killed.
        string standardError;
        string standardOutput;
        try
        {
            var standardErrorTask = process.StandardError.ReadToEndAsync(linkedCancellation.Token);
            standardOutput = await process.StandardOutput.ReadToEndAsync(linkedCancellation.Token).ConfigureAwait(false);
            standardError = await standardErrorTask.ConfigureAwait(false);

            // Waiting for exit after both streams reach their end means HasExited is normally true
            // by the time the finally block checks it.
            await process.WaitForExitAsync(linkedCancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            // A cancelled or timed-out read or wait can leave the process running, so it is killed
            // before the exception propagates.
            if (!process.HasExited)
            {
                process.Kill();
            }
        }

        // Lines are split on the environment's newline, trimmed and stripped of empties, so a
        // command with no output yields an empty array.
        var output = standardOutput.Split(
            _environmentInformationRetriever.NewLine,
            StringSplitOptions.TrimEntries |
            StringSplitOptions.RemoveEmptyEntries
        );

        var errors = standardError.Split(
            _environmentInformationRetriever.NewLine,
            StringSplitOptions.TrimEntries |
            StringSplitOptions.RemoveEmptyEntries
        );

        // Error text is only logged; the output lines are still returned, so a partial listing can
        // still be parsed.
        if (errors is { Length: > 0 })
        {
            foreach (var error in errors)
            {
                if (!string.IsNullOrEmpty(error))
                {
                    _logger.LogError(
                        "An error occurred while getting Microsoft .NET Runtime data: {error}",
                        error
                    );
                }
            }
        }

        return output;
    }
}
