/*
 * Runs the Windows service monitor and the field maintenance remediation background services for
 * one tick each, then reads back the file-backed service and task stores. WindowsStandIns sets the
 * store paths as process-wide environment variables, so the tests share one collection and run in
 * sequence. The remediation test runs a second pass and checks that it leaves both the tasks file
 * and the script's write time unchanged.
 */
using Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.Tests.Common;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Monitor;

/// <summary>
/// The service control manager and Task Scheduler stand-ins read process-wide environment variables,
/// so the tests that use them run one after another in this collection, with files of this run.
/// </summary>
[CollectionDefinition(Name)]
public class WindowsStandIns : ICollectionFixture<CloudStandIn>
{
    /// <summary>
    /// Collection name used by the attributes below and by RemediationRuleTests, which joins the
    /// same sequence.
    /// </summary>
    public const string Name = "Windows stand-ins";

    /// <summary>
    /// Declared before the two file properties, so the folder exists when their initialisers call
    /// Set.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("field-stand-ins").FullName;

    /// <summary>
    /// Static initialisers set the variables the first time the class is used, before any host
    /// reads them.
    /// </summary>
    public static string ServicesFile { get; } = Set("FIELD_SERVICES_FILE", "services.json");

    public static string TasksFile { get; } = Set("FIELD_TASKS_FILE", "tasks.json");

    private static string Set(string variable, string fileName)
    {
        var path = Path.Combine(Folder, fileName);
        // Process-wide, which is why tests that use these files can't run side by side.
        Environment.SetEnvironmentVariable(variable, path);
        return path;
    }

    /// <summary>
    /// Overwrites the whole services file with only the recovery agent entry, so services that an
    /// earlier test left behind are removed.
    /// </summary>
    public static void RecoveryAgent(string status, bool startable = true) =>
        File.WriteAllText(ServicesFile, new JObject { ["BestPracticeFieldRecoveryAgent"] = new JObject { ["status"] = status, ["startable"] = startable } }.ToString());

    /// <summary>
    /// Returns null when the file, the task folder or the task name is absent.
    /// </summary>
    public static JObject? MaintenanceTask() =>
        File.Exists(TasksFile) ? JObject.Parse(File.ReadAllText(TasksFile))[@"\VelneNo"]?["Jallevio Background Maintenance"] as JObject : null;
}

[Collection(WindowsStandIns.Name)]
public class MonitorJobTests(CloudStandIn cloud)
{
    [Fact]
    public async Task The_monitor_starts_the_stopped_recovery_agent()
    {
        // Seeded before the host is built, so the first tick sees the service as stopped.
        WindowsStandIns.RecoveryAgent("Stopped");
        using var host = RegistrationTests.BuildHost(CloudJobTests.NewDevice(cloud.ConfigurationUrl));

        // One tick finds the agent stopped and starts it, and its stored status becomes Running.
        await CloudJobTests.TickAsync<WindowsServiceMonitorBackgroundService>(host);

        Assert.Equal("Running", JObject.Parse(File.ReadAllText(WindowsStandIns.ServicesFile))["BestPracticeFieldRecoveryAgent"]!["status"]!.ToString());
    }

    [Fact]
    public async Task A_remediation_pass_sets_up_field_maintenance_and_a_second_pass_changes_nothing()
    {
        // With no tasks file the maintenance task is missing, so this pass has to create it.
        File.Delete(WindowsStandIns.TasksFile);
        var folder = CloudJobTests.NewDevice(cloud.ConfigurationUrl);
        using var host = RegistrationTests.BuildHost(folder);
        // Remediation works from the downloaded configuration, which supplies the script and
        // ActionMan.
        await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);

        await CloudJobTests.TickAsync<FieldMaintenanceRemediationBackgroundService>(host);

        var script = RegistrationTests.DataPath(folder, "Maintenance", "Scripts", "ElleraFieldMaint.ps1");
        Assert.Contains("$maintScriptVersion = \"1.0.0.0\"", File.ReadAllText(script));
        Assert.True(File.Exists(RegistrationTests.DataPath(folder, "Maintenance", "Cli", "ActionMan.exe")));
        var task = WindowsStandIns.MaintenanceTask()!;
        // The task's version is the assembly version of ScheduledTaskManager's assembly.
        Assert.Equal(typeof(ScheduledTaskManager).Assembly.GetName().Version!.ToString(), task["RegistrationInfo"]!["Version"]!.ToString());
        Assert.True((bool)task["Settings"]!["Enabled"]!);

        // Snapshot taken between passes: the full text of the tasks file and the script's last
        // write time.
        var (tasks, written) = (File.ReadAllText(WindowsStandIns.TasksFile), File.GetLastWriteTimeUtc(script));
        await CloudJobTests.TickAsync<FieldMaintenanceRemediationBackgroundService>(host);
        Assert.Equal(tasks, File.ReadAllText(WindowsStandIns.TasksFile));
        Assert.Equal(written, File.GetLastWriteTimeUtc(script));
    }
}
