/*
 * Installs Microsoft .NET runtimes for requested major versions from a fixed catalog of installer
 * downloads. It first asks the runtime manager which runtimes are present, then, for each
 * requested major version, walks the matching catalog entries. Each entry is either skipped as
 * already installed or downloaded alone and handed to the installation manager. Failures are
 * logged and turned into a false result instead of being thrown, except for the argument check at
 * the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellera.Platform.FieldManagement.Models.Constants;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <inheritdoc />
[ObfuscateTo("DotNetInstallationManager")]
public class DotNetInstallationManager(
    IDotNetRuntimeManager dotNetRuntimeManager,
    IFileDownloader fileDownloader,
    IInstallationManager installationManager,
    ILogger<DotNetInstallationManager> logger)
    : IDotNetInstallationManager
{
    /// <summary>
    /// Each dependency is checked at construction, so a null argument throws there rather than
    /// during installation.
    /// </summary>
    private readonly IDotNetRuntimeManager _dotNetRuntimeManager = dotNetRuntimeManager.MustNotBeNull();
    private readonly IFileDownloader _fileDownloader = fileDownloader.MustNotBeNull();
    private readonly IInstallationManager _installationManager = installationManager.MustNotBeNull();
    private readonly ILogger<DotNetInstallationManager> _logger = logger.MustNotBeNull();

    /// <summary>
    /// Because this is an expression-bodied property, every access builds a new list with fresh
    /// Guid ids. Major version 4 matches one entry, while 6, 8 and 10 each match two: a hosting
    /// bundle and a desktop runtime.
    /// </summary>
    private static List<Component> _components =>
    [
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}4", DownloadUrl = new Uri("https://download.microsoft.com/download/4/b/2/cd00d4ed-ebdd-49ee-8a33-eabc3d1030e3/NDP481-x86-x64-AllOS-ENU.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = "Framework", Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(4, 8, 1) },
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}6", DownloadUrl = new Uri("https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/6.0.36/dotnet-hosting-6.0.36-win.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = Constants.Installation.NetRuntimeName, Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(6, 0, 36) },
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}6{Constants.Installation.NetDesktopCodeSuffix}", DownloadUrl = new Uri("https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/6.0.36/windowsdesktop-runtime-6.0.36-win-x64.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = Constants.Installation.NetDesktopRuntimeName, Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(6, 0, 36) },
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}8", DownloadUrl = new Uri("https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/8.0.25/dotnet-hosting-8.0.25-win.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = Constants.Installation.NetRuntimeName, Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(8, 0, 25) },
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}8{Constants.Installation.NetDesktopCodeSuffix}", DownloadUrl = new Uri("https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/8.0.25/windowsdesktop-runtime-8.0.25-win-x64.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = Constants.Installation.NetDesktopRuntimeName, Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(8, 0, 25) },
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}10", DownloadUrl = new Uri("https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/10.0.5/dotnet-hosting-10.0.5-win.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = Constants.Installation.NetRuntimeName, Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(10, 0, 5) },
        new() { Code = $"{Constants.Installation.NetRuntimeCodePrefix}10{Constants.Installation.NetDesktopCodeSuffix}", DownloadUrl = new Uri("https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.5/windowsdesktop-runtime-10.0.5-win-x64.exe"), Id = Guid.NewGuid(), LaunchArguments = "/install /quiet /norestart /log \"{log}\"", Name = Constants.Installation.NetDesktopRuntimeName, Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(10, 0, 5) },
    ];

    /// <inheritdoc />
    public async Task<bool> InstallAsync(IEnumerable<int> majorVersions, CancellationToken cancellationToken = default)
    {
        // An empty or null sequence throws here instead of producing a false result.
        majorVersions.MustNotBeNullOrEmpty();

        var error = false;
        var alreadyInstalled = false;
        // Starts as an empty list so that, if the query below fails, IsInstalled still receives a
        // list to check against.
        IReadOnlyList<DotNetRuntime> runtimes = new List<DotNetRuntime>().AsReadOnly();

        try
        {
            // Any exception here, including cancellation, is caught and logged, and installation
            // goes on with the empty list.
            runtimes = await _dotNetRuntimeManager.GetListAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting Microsoft .NET Runtime data, proceeding with installation");
        }

        foreach (var majorVersion in majorVersions)
        {
            // The filter is deferred, so it runs once for Any and again for the foreach; both
            // passes read the same list instance.
            var majorVersionMatches = _components.Where(component => component.Version.Major == majorVersion);
            if (!majorVersionMatches.Any())
            {
                _logger.LogWarning("There are no Microsoft .NET components that need to be installed for major version v{majorVersion}", majorVersion);
                // Returns at the first unknown major version, so later versions are never
                // processed. For input [8, 7], the v8 components are handled and then false is
                // returned; for [7, 8], nothing is installed.
                return false;
            }

            foreach (var component in majorVersionMatches)
            {
                try
                {
                    // Only an explicit true skips the component; any other result leads to a
                    // download.
                    if (_dotNetRuntimeManager.IsInstalled(component.Name, component.Version, runtimes) == true)
                    {
                        // One skipped component is enough to trigger the Windows Update hint after
                        // the loop.
                        alreadyInstalled = true;
                        _logger.LogInformation("Skipped installing Microsoft .NET \"{name}\" v{version} as a compatible version is already installed", component.Name, component.Version);
                        continue;
                    }

                    // The single-element array starts with a null file, and the check below reads
                    // the same array after the download to see whether the file was filled in.
                    LocalComponent<Component>[] componentsToInstall = [new LocalComponent<Component>(component, null)];

                    await _fileDownloader.DownloadComponentsAsync(componentsToInstall, false, cancellationToken).ConfigureAwait(false);

                    // A failed download marks the result as failed, and the remaining components
                    // are still attempted.
                    if (componentsToInstall.Count(localComponent => localComponent.File != null) != 1)
                    {
                        _logger.LogWarning("Skipped installing Microsoft .NET \"{name}\" v{version} as download failed", component.Name, component.Version);
                        error = true;
                        continue;
                    }

                    // This runs only after exactly one downloaded file is present in the array.
                    await _installationManager.InstallUpdatesAsync(componentsToInstall, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // This catch also receives OperationCanceledException, so a cancelled download
                    // or install is logged, counted as an error, and the loop moves on to the next
                    // component.
                    _logger.LogError(ex, "Could not install Microsoft .NET \"{name}\" v{version}", component.Name, component.Version);
                    error = true;
                }
            }
        }

        // Already installed runtimes are never reinstalled or patched by this method, so only a
        // log hint is given.
        if (alreadyInstalled)
        {
            //https://learn.microsoft.com/en-gb/answers/questions/37378/how-to-patch-the-dotnet-runtime-using-offline-inst
            _logger.LogInformation("Use Microsoft Windows Update to update already installed versions of the Microsoft .NET runtimes");
        }

        // True means no component threw or failed to download; skipped components count as success.
        return !error;
    }
}
