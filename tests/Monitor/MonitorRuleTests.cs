/*
 * Tests the rules behind service monitoring and remediation, mostly with mocks and, in
 * RemediationRuleTests, with a real host over file-backed stores. The monitor test drives the
 * protected ExecuteAsync by reflection and reads Interval after each tick. The service manager
 * test checks that a held update lock cuts start and stop short. The remediation tests cover when
 * the maintenance task and script are replaced, the order of bundle checks and of lock, install
 * and release calls, and a zipped ActionMan that is extracted once. RemediationRuleTests joins the
 * WindowsStandIns collection because it reads and writes the same tasks file.
 */
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.Platform.FieldManagement.Models.Constants;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.Tests.Common;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Monitor;

public class MonitorRuleTests
{
    [Fact]
    public async Task Failed_start_attempts_switch_the_monitor_to_the_long_interval_at_the_threshold_and_a_success_switches_it_back()
    {
        // Short interval 1 minute, long interval 30 minutes, switching after 3 failed attempts.
        var configurator = new Mock<ILazyConfigurator>();
        configurator.Setup(c => c.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys.ServicePollingInterval, It.IsAny<List<ConfigurationSetting>?>()))
            .Returns(TimeSpan.FromMinutes(1));
        configurator.Setup(c => c.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys.ServicePollingLongInterval, It.IsAny<List<ConfigurationSetting>?>()))
            .Returns(TimeSpan.FromMinutes(30));
        configurator.Setup(c => c.GetFieldConfigurationSetting<int>(CommonConfigurationKeys.ServiceRestartAttemptsBeforeLongIntervalMode, It.IsAny<List<ConfigurationSetting>?>()))
            .Returns(3);
        var manager = new Mock<IWindowsServiceManager>();
        // Five start results in order: fail, throw, fail, fail, succeed; the exception counts as a
        // failed attempt.
        manager.SetupSequence(m => m.StartServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent, false))
            .ReturnsAsync(false).ThrowsAsync(new InvalidOperationException("Cannot start")).ReturnsAsync(false).ReturnsAsync(false).ReturnsAsync(true);
        var monitor = new WindowsServiceMonitorBackgroundService(ApplicationContext.FieldController,
            new ServiceCheckConfiguration { WindowsServicePerformingTheCheck = WindowsService.FieldController, WindowsServiceToCheck = WindowsService.FieldRecoveryAgent },
            manager.Object, TimeProvider.System, Mock.Of<IHostApplicationLifetime>(), NullLogger<WindowsServiceMonitorBackgroundService>.Instance, configurator.Object);

        var intervals = new List<double>();
        for (var tick = 0; tick < 5; tick++)
        {
            // ExecuteAsync isn't public and takes (Guid, CancellationToken), so it is found by
            // those parameter types and its returned Task is awaited.
            await (Task)typeof(WindowsServiceMonitorBackgroundService).GetMethod("ExecuteAsync", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(Guid), typeof(CancellationToken)])!
                .Invoke(monitor, [Guid.NewGuid(), CancellationToken.None])!;
            // Read after each tick, because the tick sets the wait before the next one.
            intervals.Add(monitor.Interval.TotalMinutes);
        }

        // Trace: failures after ticks one to three count 1, 2 and 3; the third reaches the
        // threshold and moves the interval to 30, tick four stays at 30, and tick five's success
        // resets it to 1.
        Assert.Equal([1, 1, 30, 30, 1], intervals);
    }

    [Fact]
    public async Task While_the_update_lock_is_held_the_service_manager_reports_success_without_touching_the_service()
    {
        var lockFiles = new Mock<ILockFileManager>();
        // CanBeLockedAsync returning false stands for the update lock being held.
        lockFiles.Setup(l => l.CanBeLockedAsync(It.IsAny<WindowsService>(), It.IsAny<Stream>(), It.IsAny<bool>())).ReturnsAsync(false);
        // Strict: any call through to the service controllers would throw, and VerifyNoOtherCalls
        // confirms that none was made.
        var controllers = new Mock<IServiceProviderWrapper>(MockBehavior.Strict);
        var manager = new WindowsServiceManager(ApplicationContext.FieldController, NullLogger<WindowsServiceManager>.Instance, lockFiles.Object, controllers.Object);

        // Both calls report success even though the service was never touched.
        Assert.True(await manager.StartServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent));
        Assert.True(await manager.StopServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent));
        controllers.VerifyNoOtherCalls();
    }
}

[Collection(WindowsStandIns.Name)]
public class RemediationRuleTests(CloudStandIn cloud)
{
    /// <summary>
    /// Format of the version line that the script files carry; {0} takes the version.
    /// </summary>
    private const string ScriptVersionLine = "$maintScriptVersion = \"{0}\"";

    /// <summary>
    /// Tracks the build under test, because it comes from the assembly that holds
    /// ScheduledTaskManager.
    /// </summary>
    private static string CurrentTaskVersion => typeof(ScheduledTaskManager).Assembly.GetName().Version!.ToString();

    [Fact]
    public async Task A_missing_task_is_created_an_outdated_script_gets_its_latest_beside_it_and_a_missing_script_is_fetched_and_its_outdated_task_replaced()
    {
        // Task missing, script outdated.
        File.Delete(WindowsStandIns.TasksFile);
        // The helper downloads the configuration before returning, so the tick has the latest
        // script version to compare against.
        var folder = await NewDeviceWithConfigurationAsync();
        var scripts = Directory.CreateDirectory(RegistrationTests.DataPath(folder.Path, "Maintenance", "Scripts")).FullName;
        File.WriteAllText(Path.Combine(scripts, "ElleraFieldMaint.ps1"), string.Format(ScriptVersionLine, "0.9.0.0"));

        await CloudJobTests.TickAsync<FieldMaintenanceRemediationBackgroundService>(folder.Host);

        Assert.Equal(CurrentTaskVersion, WindowsStandIns.MaintenanceTask()?["RegistrationInfo"]?["Version"]?.ToString());
        // The existing script is left as it was; the newer one is written beside it under the
        // Latest- prefix.
        Assert.Equal(string.Format(ScriptVersionLine, "0.9.0.0"), File.ReadAllText(Path.Combine(scripts, "ElleraFieldMaint.ps1")));
        Assert.Contains(string.Format(ScriptVersionLine, "1.0.0.0"), File.ReadAllText(Path.Combine(scripts, "Latest-ElleraFieldMaint.ps1")));
        // Disposed by hand before the second half, which builds a new host over a new folder.
        folder.Host.Dispose();

        // Script missing, task outdated.
        File.WriteAllText(WindowsStandIns.TasksFile, new JObject
        {
            [@"\VelneNo"] = new JObject { ["Jallevio Background Maintenance"] = new JObject { ["RegistrationInfo"] = new JObject { ["Version"] = "0.0.0.1" } } }
        }.ToString());
        // A fresh device folder has no script, while the tasks file just written holds an older
        // task version.
        folder = await NewDeviceWithConfigurationAsync();
        using var host = folder.Host;

        await CloudJobTests.TickAsync<FieldMaintenanceRemediationBackgroundService>(host);

        Assert.Contains(string.Format(ScriptVersionLine, "1.0.0.0"), File.ReadAllText(RegistrationTests.DataPath(folder.Path, "Maintenance", "Scripts", "ElleraFieldMaint.ps1")));
        Assert.Equal(CurrentTaskVersion, WindowsStandIns.MaintenanceTask()?["RegistrationInfo"]?["Version"]?.ToString());
    }

    [Fact]
    public async Task Field_management_remediation_checks_the_latest_bundle_and_holds_the_update_lock_while_installing()
    {
        // Local helper that builds a bundle component at the given major version.
        Component Bundle(int major) => new() { Code = "Bundle", Type = SoftwarePackageTypeCodes.Bundle, Version = new Version(major, 0) };
        // Bundles at 2.0, 3.0 and 1.0, listed out of order.
        var configuration = new FieldConfiguration { CurrentComponents = [Bundle(2), Bundle(3), Bundle(1)] };
        var cache = new Mock<IFieldConfigurationCache>();
        cache.Setup(c => c.GetCachedFieldConfigurationAsync(It.IsAny<CancellationToken>())).ReturnsAsync(configuration);
        var steps = new List<string>();
        var installer = new Mock<IInstallationManager>();
        // Each version check is logged as check plus the version of the component it received.
        installer.Setup(i => i.GetInstalledVersion(It.IsAny<Component>())).Callback((Component bundle) => steps.Add($"check {bundle.Version}"));
        // Returns one component to install on every call, so each install step runs.
        installer.Setup(i => i.GetComponentsToBeInstalledAsync(It.IsAny<string>(), configuration, It.IsAny<CancellationToken>()))
            .ReturnsAsync(() => [new LocalComponent<Component>(new Component(), Mock.Of<System.IO.Abstractions.IFileInfo>())]);
        installer.Setup(i => i.InstallUpdatesAsync(It.IsAny<ICollection<LocalComponent<Component>>>(), It.IsAny<CancellationToken>())).Callback(() => steps.Add("install"));
        var locks = new Mock<ILockFileManager>();
        // Lock and release are logged in the same list, so their order relative to install can be
        // asserted.
        locks.Setup(l => l.ObtainLockAsync(It.IsAny<WindowsService>(), It.IsAny<CancellationToken>())).Callback(() => steps.Add("lock")).ReturnsAsync(true);
        locks.Setup(l => l.ReleaseLockAsync(It.IsAny<WindowsService>(), It.IsAny<CancellationToken>())).Callback(() => steps.Add("release")).ReturnsAsync(true);
        // Mock.Of<IFileDownloader> is passed as a method group, so the constructor receives a
        // factory that makes a new mock on each call.
        var remediation = new FieldManagementRemediation(cache.Object, Mock.Of<IFieldMaintenanceManager>(), Mock.Of<IFileAssistant>(), Mock.Of<IFileDownloader>,
            Mock.Of<IInstallationCleanupManager>(), installer.Object, locks.Object, Mock.Of<IScheduledTaskManager>(), Mock.Of<IUninstallManager>(),
            Mock.Of<IWindowsServiceManager>(), NullLogger<FieldManagementRemediation>.Instance);

        // Field maintenance is left out, so only field management remediation runs.
        await remediation.RemediateAsync(remediateFieldMaintenance: false);

        // Every check is given 3.0, the highest bundle, whatever its place in the list, and each
        // install is wrapped in a lock followed by a release.
        Assert.Equal(["check 3.0", "check 3.0", "lock", "install", "release", "lock", "install", "release", "check 3.0"], steps);
    }

    [Fact]
    public async Task A_zipped_ActionMan_is_extracted_to_its_executable_path_and_used_from_there_once_at_the_configured_version()
    {
        // The test assembly's own file is zipped as ActionMan.exe, so its file version sets the
        // configured version and its bytes are compared at the end.
        var actionMan = typeof(RemediationRuleTests).Assembly.Location;
        var component = new Component
        {
            Id = Guid.NewGuid(), Code = ApplicationContext.ActionMan.Code, DownloadUrl = new Uri("http://127.0.0.1/ActionMan.zip"), ExecutableName = "ActionMan.exe",
            Version = Version.Parse(System.Diagnostics.FileVersionInfo.GetVersionInfo(actionMan).FileVersion!)
        };
        var cache = new Mock<IFieldConfigurationCache>();
        cache.Setup(c => c.GetCachedFieldConfigurationAsync(It.IsAny<CancellationToken>())).ReturnsAsync(new FieldConfiguration { CurrentComponents = [component] });
        // Writes an empty registry object.
        var folder = RegistrationTests.DeviceFolder([]);
        // The mocked cache is registered after the normal registrations, so it is the one resolved
        // for IFieldConfigurationCache.
        using var host = RegistrationTests.BuildHost(folder, configure: services => services.AddSingleton(cache.Object));
        // The archive is placed at the path the file assistant gives for this component's
        // download.
        var archive = host.Services.GetRequiredService<IFileAssistant>().GetDownloadFile(component).FullName;
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(actionMan, "ActionMan.exe");
        }

        var extracted = await host.Services.GetRequiredService<IFieldMaintenanceManager>().DownloadActionManAsync(CancellationToken.None);
        // With the archive deleted, the second call can only succeed by using the executable
        // already extracted.
        File.Delete(archive);
        var used = await host.Services.GetRequiredService<IFieldMaintenanceManager>().DownloadActionManAsync(CancellationToken.None);

        Assert.Equal(RegistrationTests.DataPath(folder, "Maintenance", "Cli", "ActionMan.exe"), used.FullName);
        Assert.Equal(used.FullName, extracted.FullName);
        // The extracted file must match the zipped bytes exactly.
        Assert.Equal(File.ReadAllBytes(actionMan), File.ReadAllBytes(used.FullName));
    }

    /// <summary>
    /// Builds a host over a new device folder and downloads its configuration; the caller owns and
    /// disposes the host.
    /// </summary>
    private async Task<(string Path, IHost Host)> NewDeviceWithConfigurationAsync()
    {
        var folder = CloudJobTests.NewDevice(cloud.ConfigurationUrl);
        var host = RegistrationTests.BuildHost(folder);
        await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);
        return (folder, host);
    }
}
