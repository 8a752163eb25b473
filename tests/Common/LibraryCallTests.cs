/*
 * Exercises registry and runtime services through the real service host, built over a device
 * folder whose registry is held in JSON. The cases cover porting legacy connector keys, each
 * registry cause of a pending reboot, listing and matching .NET runtimes, and downloading only the
 * runtimes that are missing. Two smaller cases read a struct back through a pointer and expect
 * empty event logs off Windows.
 */
using System.Runtime.InteropServices;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Common;

public class LibraryCallTests
{
    [Fact]
    public void Legacy_connector_values_are_ported_where_the_settings_are_read_and_newer_values_stay()
    {
        var id = Guid.NewGuid();
        // The legacy key holds all four values, while the newer key holds only the configuration
        // URL.
        using var host = RegistrationTests.BuildHost(RegistrationTests.DeviceFolder(new JObject
        {
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\VelneNo Software\Cloud Connector"] = new JObject
            {
                ["Profile"] = "Advanced", ["CloudConnectorId"] = id.ToString(), ["InstallTrigger"] = "Installer", ["FieldConfigurationFileLocation"] = "http://legacy.invalid/configuration.json"
            },
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Best Practice Cloud\Connector"] = new JObject { ["FieldConfigurationFileLocation"] = "http://localhost/configuration.json" }
        }));

        Assert.True(host.Services.GetRequiredService<IRegistryPorter>().PortLegacyRegistryKeys());

        var settings = host.Services.GetRequiredService<ISettingsManager>();
        // Id, profile and install trigger are expected to come across from the legacy key. The URL
        // is expected to stay the newer localhost value rather than the legacy one.
        Assert.Equal((id, "Advanced", "Installer", new Uri("http://localhost/configuration.json")),
            (settings.GetCloudConnectorId(), settings.GetProfileName(), settings.GetInstallTrigger(), settings.GetFieldConfigurationUrl()));
    }

    [Fact]
    public void A_reboot_is_pending_for_each_of_its_causes_and_not_for_an_empty_session_manager()
    {
        var folder = RegistrationTests.DeviceFolder([]);
        using var host = RegistrationTests.BuildHost(folder);
        var rebootPendingManager = host.Services.GetRequiredService<IRebootPendingManager>();
        // Session Manager values holding one pending file rename.
        JObject renames = new() { ["PendingFileRenameOperations"] = new JArray(@"\??\C:\old.dll") };

        // Each call writes a registry containing just this one key. The final false assertion
        // relies on that, because otherwise keys from earlier causes would still mark a reboot as
        // pending.
        bool RebootPending(string key, JObject values)
        {
            RegistrationTests.WriteRegistry(folder, new JObject { [$@"HKEY_LOCAL_MACHINE\{key}"] = values });
            return rebootPendingManager.GetRebootPendingStatus().IsRebootPending;
        }

        // The mere presence of these keys, with no values, is expected to mark a reboot as
        // pending.
        Assert.All(new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
        }, key => Assert.True(RebootPending(key, [])));
        // Each of the three Session Manager control sets counts as a cause once it holds pending
        // renames.
        Assert.All(new[]
        {
            @"SYSTEM\CurrentControlSet\Control\Session Manager", @"SYSTEM\ControlSet001\Control\Session Manager", @"SYSTEM\ControlSet002\Control\Session Manager"
        }, key => Assert.True(RebootPending(key, renames)));
        Assert.False(RebootPending(@"SYSTEM\CurrentControlSet\Control\Session Manager", []));
    }

    [Fact]
    public async Task The_installed_runtimes_are_listed_and_matched_by_major_version()
    {
        using var host = RegistrationTests.BuildHost(Directory.CreateTempSubdirectory().FullName);
        var dotNetRuntimeManager = host.Services.GetRequiredService<IDotNetRuntimeManager>();

        var runtimes = await dotNetRuntimeManager.GetListAsync();

        // Exactly one listed runtime is expected to match the running one, with its version cut to
        // three parts. Its directory is the one holding the assembly that defines object.
        var running = Assert.Single(runtimes, runtime => runtime.Name == "Microsoft.NETCore.App" && runtime.Version == new Version(Environment.Version.ToString(3)));
        Assert.Equal(Path.GetDirectoryName(typeof(object).Assembly.Location), running.Directory);
        // Matching is by major version, so a component version of major.0.99 is expected to count
        // as installed.
        Assert.True(await dotNetRuntimeManager.IsInstalledAsync(new Component
        {
            Code = "DotNet" + Environment.Version.Major, Type = "Dependency", Version = new Version(Environment.Version.Major, 0, 99)
        }));
        Assert.False(await dotNetRuntimeManager.IsInstalledAsync("Microsoft.NETCore.App", new Version(Environment.Version.Major + 1, 0)));
    }

    [Fact]
    public async Task Only_the_runtimes_that_are_missing_are_downloaded_and_a_failed_download_or_an_unknown_major_version_fails()
    {
        var requested = new List<Uri>();
        var fileDownloader = new Mock<IFileDownloader>();
        // The download mock installs nothing and only records the URLs it was asked for.
        fileDownloader.Setup(downloader => downloader.DownloadComponentsAsync(It.IsAny<ICollection<LocalComponent<Component>>>(), false, It.IsAny<CancellationToken>()))
            .Callback<ICollection<LocalComponent<Component>>, bool, CancellationToken>((components, _, _) => requested.AddRange(components.Select(component => component.Component.DownloadUrl)));
        // The registry holds a .NET Framework release value that the test expects to count as
        // major version 4 already being installed.
        using var host = RegistrationTests.BuildHost(RegistrationTests.DeviceFolder(new JObject
        {
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"] = new JObject { ["Release"] = 533320 }
        }), configure: services => services.AddSingleton(fileDownloader.Object));
        var dotNetInstallationManager = host.Services.GetRequiredService<IDotNetInstallationManager>();

        // Major 10 is downloaded, but the mock installs nothing, so the combined request fails; 4
        // alone is present and succeeds; 7 is expected to fail as unknown.
        Assert.False(await dotNetInstallationManager.InstallAsync([4, 10]));
        Assert.True(await dotNetInstallationManager.InstallAsync([4]));
        Assert.False(await dotNetInstallationManager.InstallAsync([7]));

        // Only the major 10 URL is requested, so neither the present 4 nor the unknown 7 triggers
        // a download.
        Assert.Equal([new Uri("https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.5/windowsdesktop-runtime-10.0.5-win-x64.exe")], requested);
    }

    [Fact]
    public void A_pointer_converts_to_the_struct_in_the_memory_it_points_at()
    {
        var value = Guid.NewGuid();
        // Unmanaged memory sized for a Guid. The finally block frees it even when an assertion
        // fails.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<Guid>());
        try
        {
            Marshal.StructureToPtr(value, pointer, false);
            Assert.Equal(value, pointer.ToStruct<Guid>());
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    [Fact]
    public void Off_Windows_the_event_logs_read_as_empty()
    {
        using var host = RegistrationTests.BuildHost(Directory.CreateTempSubdirectory().FullName);

        // An empty filter string and a one-day span.
        Assert.Empty(host.Services.GetRequiredService<IEventLogEntryExtractor>().ExtractEventLogs(TimeSpan.FromDays(1), string.Empty));
    }
}
