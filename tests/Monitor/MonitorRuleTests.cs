using System.Reflection;
using System.ServiceProcess;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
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
        var configurator = new Mock<ILazyConfigurator>();
        configurator.Setup(c => c.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys.ServicePollingInterval, It.IsAny<List<ConfigurationSetting>?>()))
            .Returns(TimeSpan.FromMinutes(1));
        configurator.Setup(c => c.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys.ServicePollingLongInterval, It.IsAny<List<ConfigurationSetting>?>()))
            .Returns(TimeSpan.FromMinutes(30));
        configurator.Setup(c => c.GetFieldConfigurationSetting<int>(CommonConfigurationKeys.ServiceRestartAttemptsBeforeLongIntervalMode, It.IsAny<List<ConfigurationSetting>?>()))
            .Returns(3);
        var manager = new Mock<IWindowsServiceManager>();
        manager.SetupSequence(m => m.StartServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent, false))
            .ReturnsAsync(false).ThrowsAsync(new InvalidOperationException("Cannot start")).ReturnsAsync(false).ReturnsAsync(false).ReturnsAsync(true);
        var monitor = new WindowsServiceMonitorBackgroundService(ApplicationContext.FieldController,
            new ServiceCheckConfiguration { WindowsServicePerformingTheCheck = WindowsService.FieldController, WindowsServiceToCheck = WindowsService.FieldRecoveryAgent },
            manager.Object, TimeProvider.System, Mock.Of<IHostApplicationLifetime>(), NullLogger<WindowsServiceMonitorBackgroundService>.Instance, configurator.Object);

        var intervals = new List<double>();
        for (var tick = 0; tick < 5; tick++)
        {
            await (Task)typeof(WindowsServiceMonitorBackgroundService).GetMethod("ExecuteAsync", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(Guid), typeof(CancellationToken)])!
                .Invoke(monitor, [Guid.NewGuid(), CancellationToken.None])!;
            intervals.Add(monitor.Interval.TotalMinutes);
        }

        Assert.Equal([1, 1, 30, 30, 1], intervals);
    }

    [Fact]
    public async Task While_the_update_lock_is_held_the_service_manager_reports_success_without_touching_the_service()
    {
        var lockFiles = new Mock<ILockFileManager>();
        lockFiles.Setup(l => l.CanBeLockedAsync(It.IsAny<WindowsService>(), It.IsAny<Stream>(), It.IsAny<bool>())).ReturnsAsync(false);
        var controllers = new Mock<IServiceProviderWrapper>(MockBehavior.Strict);
        var manager = new WindowsServiceManager(ApplicationContext.FieldController, NullLogger<WindowsServiceManager>.Instance, lockFiles.Object, controllers.Object);

        Assert.True(await manager.StartServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent));
        Assert.True(await manager.StopServiceAsync(WindowsService.FieldController, WindowsService.FieldRecoveryAgent));
        controllers.VerifyNoOtherCalls();
    }
}

[Collection(WindowsStandIns.Name)]
public class RemediationRuleTests(CloudStandIn cloud)
{
    private const string ScriptVersionLine = "$maintScriptVersion = \"{0}\"";

    private static string CurrentTaskVersion => typeof(ScheduledTaskManager).Assembly.GetName().Version!.ToString();

    [Fact]
    public async Task A_missing_task_is_created_an_outdated_script_gets_its_latest_beside_it_and_a_missing_script_is_fetched_and_its_outdated_task_replaced()
    {
        // Task missing, script outdated.
        File.Delete(WindowsStandIns.TasksFile);
        var folder = await NewDeviceWithConfigurationAsync();
        var scripts = Directory.CreateDirectory(RegistrationTests.DataPath(folder.Path, "Maintenance", "Scripts")).FullName;
        File.WriteAllText(Path.Combine(scripts, "ElleraFieldMaint.ps1"), string.Format(ScriptVersionLine, "0.9.0.0"));

        await CloudJobTests.TickAsync<FieldMaintenanceRemediationBackgroundService>(folder.Host);

        Assert.Equal(CurrentTaskVersion, WindowsStandIns.MaintenanceTask()?["RegistrationInfo"]?["Version"]?.ToString());
        Assert.Equal(string.Format(ScriptVersionLine, "0.9.0.0"), File.ReadAllText(Path.Combine(scripts, "ElleraFieldMaint.ps1")));
        Assert.Contains(string.Format(ScriptVersionLine, "1.0.0.0"), File.ReadAllText(Path.Combine(scripts, "Latest-ElleraFieldMaint.ps1")));
        folder.Host.Dispose();

        // Script missing, task outdated.
        File.WriteAllText(WindowsStandIns.TasksFile, new JObject
        {
            [@"\VelneNo"] = new JObject { ["Jallevio Background Maintenance"] = new JObject { ["RegistrationInfo"] = new JObject { ["Version"] = "0.0.0.1" } } }
        }.ToString());
        folder = await NewDeviceWithConfigurationAsync();
        using var host = folder.Host;

        await CloudJobTests.TickAsync<FieldMaintenanceRemediationBackgroundService>(host);

        Assert.Contains(string.Format(ScriptVersionLine, "1.0.0.0"), File.ReadAllText(RegistrationTests.DataPath(folder.Path, "Maintenance", "Scripts", "ElleraFieldMaint.ps1")));
        Assert.Equal(CurrentTaskVersion, WindowsStandIns.MaintenanceTask()?["RegistrationInfo"]?["Version"]?.ToString());
    }

    private async Task<(string Path, IHost Host)> NewDeviceWithConfigurationAsync()
    {
        var folder = CloudJobTests.NewDevice(cloud.ConfigurationUrl);
        var host = RegistrationTests.BuildHost(folder);
        await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);
        return (folder, host);
    }
}
