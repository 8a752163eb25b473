/*
 * Tests the individual update rules: download and install windows, file download on failure, which
 * components are installed and in what order, installer output handling, the update lock, one-time
 * action selection and the action timeout. Most tests build a host from a device folder whose
 * registry holds the given JSON. They then resolve a service and cast it to its concrete class to
 * reach members outside the interface.
 */
using System.IO.Abstractions;
using System.Reflection;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.Constants;
using Ellera.Platform.FieldManagement.Models.Enums;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.Tests.Common;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Update;

public class UpdateRuleTests
{
    /// <summary>
    /// Builds a device folder from the registry JSON. The configure callback can replace services,
    /// such as the signature verifier or the clock.
    /// </summary>
    private static IHost Host(JObject registry, Action<IServiceCollection>? configure = null) =>
        RegistrationTests.BuildHost(RegistrationTests.DeviceFolder(registry), configure: configure);

    /// <summary>
    /// An uninstall entry with these two values is how an installed program and its version appear.
    /// </summary>
    private static JObject Installed(string name, string version) => new() { ["DisplayName"] = name, ["DisplayVersion"] = version };

    [Fact]
    public void Download_and_install_windows_are_open_ended_and_an_install_window_also_allows_the_download()
    {
        // The download window opens in an hour, yet the install window opened a minute ago, so
        // downloading is allowed now. Two minutes ago precedes both windows, so both checks fail;
        // 90 minutes ahead lies inside the download window.
        var now = DateTime.Now;
        var component = new LocalComponent<Component>(new Component
        {
            DownloadStartUtc = now.ToUniversalTime().AddHours(1), DownloadEndUtc = now.ToUniversalTime().AddHours(2), InstallStartUtc = now.ToUniversalTime().AddMinutes(-1),
            MinimumWindowsVersion = new Version(10, 0), LaunchArguments = "/quiet /log \"{log}\""
        });
        Assert.True(component.IsDownloadable(now));
        Assert.True(component.IsInstallable(now));
        Assert.False(component.IsInstallable(now.AddMinutes(-2)));
        Assert.False(component.IsDownloadable(now.AddMinutes(-2)));
        Assert.True(component.IsDownloadable(now.AddMinutes(90)));
        // 10.0.19045 meets the 10.0 minimum, while 6.3 is below it.
        Assert.True(component.IsCompatibleWithOperatingSystem(new Version(10, 0, 19045)));
        Assert.False(component.IsCompatibleWithOperatingSystem(new Version(6, 3)));
        // The "{log}" placeholder is replaced by the log file's path, keeping the template's
        // quotes.
        Assert.Equal("/quiet /log \"/logs/Installs.log\"", component.GetLaunchArguments(new System.IO.Abstractions.FileSystem().FileInfo.New("/logs/Installs.log")));
    }

    [Fact]
    public async Task An_empty_or_interrupted_download_leaves_no_file_so_the_next_attempt_downloads_again()
    {
        var file = new FileSystem().FileInfo.New(Path.Combine(Directory.CreateTempSubdirectory().FullName, "component.msi"));
        using var cancellation = new CancellationTokenSource();
        var files = new Mock<IFileAssistant>();
        // Opening the file cancels the shared token. CreateNew fails if the file already exists,
        // so a later attempt only succeeds when the earlier one left no file.
        files.Setup(f => f.GetFileStream(file.FullName, FileMode.CreateNew, FileAccess.Write)).Returns((string path, FileMode mode, FileAccess access) =>
        {
            var stream = new FileSystem().File.Open(path, mode, access);
            cancellation.Cancel();
            return stream;
        });
        // Each request dequeues one body: the first is empty and reports false. The second is
        // cancelled once the file opens. The third completes.
        var bodies = new Queue<string>(["", "component", "component"]);
        using var downloader = new FileDownloader(files.Object, new HttpClient(new CloudRuleTests.Handler(() => new HttpResponseMessage { Content = new StringContent(bodies.Dequeue()) })),
            Mock.Of<ISettingsManager>(), NullLogger<FileDownloader>.Instance);
        var url = new Uri("http://127.0.0.1/component.msi");

        Assert.False(await downloader.DownloadFileAsync(url, file, CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => downloader.DownloadFileAsync(url, file, cancellation.Token));
        // The third attempt succeeds with full content, so neither earlier attempt left a file
        // behind.
        Assert.True(await downloader.DownloadFileAsync(url, file, CancellationToken.None));
        Assert.Equal("component", File.ReadAllText(file.FullName));
    }

    [Fact]
    public async Task Only_older_or_missing_components_are_installed_each_once_after_their_dependencies()
    {
        var uninstall = UpdateJobTests.Uninstall;
        using var host = Host(new JObject
        {
            [uninstall + @"\Agent"] = Installed("Agent", "1.0"), [uninstall + @"\Same"] = Installed("Same", "1.0"), [uninstall + @"\Newer"] = Installed("Newer", "3.0")
        });
        var manager = (InstallationManager)host.Services.GetRequiredService<IInstallationManager>();
        Component Service(string code, string version, params string[] dependencies) =>
            new() { Code = code, Name = code, Type = SoftwarePackageTypeCodes.Service, Version = Version.Parse(version), DependencyCodes = [.. dependencies] };
        // The registry has Agent 1.0, Same 1.0 and Newer 3.0, and no Runtime. Agent 2.0 is newer
        // and Other is missing, so both are installed; Same is equal and Newer is already ahead,
        // so both are skipped. Runtime comes once, before both dependants. The entry with the
        // caller's own code is not returned.
        List<Component> components =
        [
            Service(ApplicationContext.FieldController.Code, "9.0"), Service("Agent", "2.0", "Runtime"), Service("Same", "1.0"), Service("Newer", "2.0"),
            Service("Other", "1.0", "Runtime"), new() { Code = "Runtime", Name = "Runtime", Type = SoftwarePackageTypeCodes.Dependency, Version = new Version(1, 0) }
        ];

        var toInstall = await manager.GetComponentsToProcessAsync(ApplicationContext.FieldController.Code, components, "installed", CancellationToken.None);
        Assert.Equal(["Runtime", "Other", "Agent"], toInstall.Select(local => local.Component.Code));

        // A dependency code that matches no component makes the whole selection throw.
        components.Add(Service("Broken", "1.0", "Missing"));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            manager.GetComponentsToProcessAsync(ApplicationContext.FieldController.Code, components, "installed", CancellationToken.None));
        // With WindowsService.FieldController as the caller, nothing is selected, even though
        // Broken is in the list.
        Assert.Empty(await manager.GetComponentsToProcessAsync(WindowsService.FieldController.ToString(), components, "installed", CancellationToken.None));
    }

    [Fact]
    public async Task An_installer_that_writes_more_than_a_pipe_holds_runs_to_its_end()
    {
        // The verifier mock accepts any file.
        using var host = Host([], services => services.AddSingleton(Mock.Of<ISignatureVerifier>(verifier =>
            verifier.IsSignatureValid(It.IsAny<IFileInfo>(), false, false, It.IsAny<string?>()))));
        var setup = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.exe");
        // The script writes 200,000 zero bytes to standard output. The install only returns true
        // if that output is drained while the process runs.
        UninstallTests.Program(setup, 0, "head -c 200000 /dev/zero");
        var manager = (InstallationManager)host.Services.GetRequiredService<IInstallationManager>();

        Assert.True(await manager.InstallComponentAsync(new LocalComponent<Component>(new Component { Code = "Tool", Name = "Tool", Version = new Version(1, 0) },
            new FileSystem().FileInfo.New(setup)), CancellationToken.None));
    }

    [Fact]
    public async Task The_update_lock_refuses_the_other_service_until_released_or_expired()
    {
        // A fake clock lets the test pass the lock's expiry without waiting.
        var time = new FakeTimeProvider(DateTimeOffset.Now);
        using var host = Host([], services => services.AddSingleton<TimeProvider>(time));
        var locks = host.Services.GetRequiredService<ILockFileManager>();

        Assert.True(await locks.ObtainLockAsync(WindowsService.FieldController, CancellationToken.None));
        Assert.False(await locks.CanBeLockedAsync(WindowsService.FieldRecoveryAgent));
        Assert.False(await locks.ObtainLockAsync(WindowsService.FieldRecoveryAgent, CancellationToken.None));
        // The current holder may still lock again.
        Assert.True(await locks.CanBeLockedAsync(WindowsService.FieldController, null, true));
        Assert.True(await locks.ReleaseLockAsync(WindowsService.FieldController, CancellationToken.None));
        Assert.True(await locks.ObtainLockAsync(WindowsService.FieldRecoveryAgent, CancellationToken.None));

        // After 31 minutes the recovery agent's lock no longer blocks the controller, so the lock
        // expires within that time.
        time.Advance(TimeSpan.FromMinutes(31));
        Assert.True(await locks.CanBeLockedAsync(WindowsService.FieldController));
    }

    [Fact]
    public void One_time_actions_already_run_outside_their_window_or_bounds_or_for_the_other_service_are_not_selected()
    {
        var log = @"HKEY_LOCAL_MACHINE\SOFTWARE\Best Practice Cloud\Connector\OneTimeActionLog";
        // Action 1 has exit code 0 logged and counts as run; action 2's empty exit code does not,
        // so it is selected again.
        using var host = Host(new JObject { [log + @"\1"] = new JObject { ["ExitCode"] = "0" }, [log + @"\2"] = new JObject { ["ExitCode"] = "" } });
        var runner = (OneTimeActionRunner)host.Services.GetRequiredService<IOneTimeActionRunner>();
        var configuration = new FieldConfiguration
        {
            Actions =
            [
                new() { Id = 1 }, new() { Id = 2 }, new() { Id = 3, CannotBeRunBeforeUtc = DateTime.UtcNow.AddDays(1) },
                new() { Id = 4, CannotBeRunAfterUtc = DateTime.UtcNow.AddDays(-1) }, new() { Id = 5, ToBeRunBy = ActionManLauncher.FieldRecoveryAgentAndService },
                new() { Id = 6, MinimumWindowsVersion = new Version(99, 0) }, new() { Id = 7, MaximumWindowsVersion = new Version(0, 1) },
                new() { Id = 8, ToBeRunBy = ActionManLauncher.FieldService, CannotBeRunAfterUtc = DateTime.UtcNow.AddDays(1) }
            ]
        };

        // Action 3 is not yet allowed and 4 is past its end. Action 5 belongs to another launcher.
        // Action 6 needs Windows 99 and action 7 allows at most 0.1. Only 2 and 8 remain.
        Assert.Equal([2, 8], runner.CalculateOneTimeActionsToRun(configuration).Select(action => action.Id));
    }

    [Fact]
    public async Task A_one_time_action_still_running_at_its_timeout_is_killed()
    {
        using var host = Host([]);
        var action = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ActionMan.exe");
        // The script sleeps one second, then creates a marker file next to itself.
        UninstallTests.Program(action, 0, "sleep 1\ntouch \"$0.finished\"");
        // RunActionAsync is private and reached by reflection. It takes the file, the arguments, a
        // 200 ms timeout and a token, so a changed signature fails only when the test runs.
        var run = (Task<int>)typeof(OneTimeActionRunner).GetMethod("RunActionAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(host.Services.GetRequiredService<IOneTimeActionRunner>(), [new FileSystem().FileInfo.New(action), "", TimeSpan.FromMilliseconds(200), CancellationToken.None])!;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        // The wait outlasts the script's sleep. A missing marker shows the process was killed, not
        // just the wait abandoned.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        Assert.False(File.Exists(action + ".finished"));
    }
}
