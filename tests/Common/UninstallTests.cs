using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Ellera.Platform.FieldManagement.OnSite.Tests.Monitor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Common;

[Collection(WindowsStandIns.Name)]
public class UninstallTests
{
    private const string UninstallX64 = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallX86 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// A program of the test's own where Windows has one (msiexec, sc.exe, a bundle): it notes its
    /// arguments in a file beside it, whose path is returned, runs the given shell commands and
    /// exits with the given code.
    /// </summary>
    internal static string Program(string path, int exitCode, string commands = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each run appends its arguments as one line to the .args file. The shebang and the Unix
        // file mode mean these tests need a Unix-like host.
        File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" >> \"{path}.args\"\n{commands}\nexit {exitCode}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path + ".args";
    }

    private static string SystemProgram(string folder, string name, int exitCode, string commands = "") =>
        Program(Path.Combine(folder, "folders", "System", name), exitCode, commands);

    private static JObject Application(string name) => new() { ["DisplayName"] = name };

    [Fact]
    public async Task Uninstall_removes_the_bundle_both_services_and_the_task_then_old_data_but_keeps_recent_logs()
    {
        Guid controller = Guid.NewGuid(), agent = Guid.NewGuid();
        var bundle = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "bundle.exe");
        // The bundle's entry points at the bundle script and sits under the 32-bit HKLM key. The
        // controller sits under 64-bit HKLM and the agent under 32-bit HKEY_USERS.
        var folder = RegistrationTests.DeviceFolder(new JObject
        {
            [$@"HKEY_LOCAL_MACHINE\{UninstallX86}\{Guid.NewGuid():B}"] = new JObject { ["DisplayName"] = "Contoso Cloud Connector", ["BundleCachePath"] = bundle },
            [$@"HKEY_LOCAL_MACHINE\{UninstallX64}\{controller:B}"] = Application("Fabrikam Field Controller"),
            [$@"HKEY_USERS\{UninstallX86}\{agent:B}"] = Application("Fabrikam Field Recovery Agent")
        });
        var (bundleArguments, msiexecArguments) = (Program(bundle, 0), SystemProgram(folder, "msiexec.exe", 0));
        foreach (var file in new[] { RegistrationTests.DataPath(folder, "Downloads", "old.msi"), RegistrationTests.DataPath(folder, "Maintenance", "Scripts", "ElleraFieldMaint.ps1"), RegistrationTests.DataPath(folder, "Logs", "old.log"), RegistrationTests.DataPath(folder, "Logs", "recent.log") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "data");
        }

        // The old log is made ten days old, while the recent log keeps its new timestamp and is
        // expected to survive.
        File.SetLastWriteTime(RegistrationTests.DataPath(folder, "Logs", "old.log"), DateTime.Now.AddDays(-10));
        using var host = RegistrationTests.BuildHost(folder);
        // The maintenance task is created first so its removal can be checked.
        host.Services.GetRequiredService<IScheduledTaskManager>().EnsureFieldMaintenanceTaskExists();

        Assert.True(await host.Services.GetRequiredService<IFieldManagementUninstall>().UninstallAsync());

        var session = host.Services.GetRequiredService<ISettingsManager>().GetSessionId();
        // The expected log path is Logs/<name>_Uninstall_{session}_{yyyyMMdd}.log, where the name
        // is the display name with its spaces removed, for example "Contoso Cloud Connector"
        // becomes "ContosoCloudConnector".
        string Log(string name) => $"{RegistrationTests.DataPath(folder, "Logs", name)}_Uninstall_{session:B}_{DateTime.Now:yyyyMMdd}.log";
        Assert.Equal($"/uninstall /quiet /norestart /log {Log("ContosoCloudConnector")}\n", File.ReadAllText(bundleArguments));
        // Two msiexec runs are expected, controller first and then agent, each with /X and the
        // product code in braces plus an appended verbose log.
        Assert.Equal([$"/X{controller:B} /quiet /norestart /L*+ {Log("FabrikamFieldController")}", $"/X{agent:B} /quiet /norestart /L*+ {Log("FabrikamFieldRecoveryAgent")}"],
            File.ReadAllLines(msiexecArguments));
        Assert.Null(WindowsStandIns.MaintenanceTask());
        Assert.False(File.Exists(RegistrationTests.DataPath(folder, "Downloads", "old.msi")) || File.Exists(RegistrationTests.DataPath(folder, "Maintenance", "Scripts", "ElleraFieldMaint.ps1")) ||
                     File.Exists(RegistrationTests.DataPath(folder, "Logs", "old.log")));
        Assert.True(File.Exists(RegistrationTests.DataPath(folder, "Logs", "recent.log")));
    }

    [Fact]
    public async Task Nuking_goes_on_to_the_recovery_agent_after_the_still_installed_controller_fails()
    {
        // The MSI components registry key, whose values hold installed file paths.
        const string components = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components";
        var folder = Directory.CreateTempSubdirectory().FullName;
        var agentFolder = Path.Combine(folder, "folders", "ProgramFiles", "Best Practice Cloud", "BestPracticeFieldRecoveryAgent");
        // Agent's file lies inside the agent folder and Other's lies elsewhere. Sibling's lies in
        // a folder whose path only begins with the agent folder's path, so removal must respect
        // the folder boundary.
        RegistrationTests.WriteRegistry(folder, new JObject
        {
            [$@"HKEY_LOCAL_MACHINE\{UninstallX64}\{Guid.NewGuid():B}"] = Application("Fabrikam Field Controller"),
            [$@"{components}\Agent"] = new JObject { ["Key"] = Path.Combine(agentFolder, "agent.exe") },
            [$@"{components}\Other"] = new JObject { ["Key"] = @"C:\Other\other.exe" },
            [$@"{components}\Sibling"] = new JObject { ["Key"] = Path.Combine(agentFolder + "Helper", "helper.exe") }
        });
        WindowsStandIns.RecoveryAgent("Running");
        var serviceControlArguments = SystemProgram(folder, "sc.exe", 0);
        using var host = RegistrationTests.BuildHost(folder);

        // The controller step is expected to fail the overall result, while the recovery agent is
        // still stopped, deleted and cleaned up.
        Assert.False(await host.Services.GetRequiredService<IFieldManagementUninstall>().NukeServicesAsync());

        Assert.Equal("Stopped", JObject.Parse(File.ReadAllText(WindowsStandIns.ServicesFile))["BestPracticeFieldRecoveryAgent"]!["status"]!.ToString());
        Assert.Equal("delete BestPracticeFieldRecoveryAgent\n", File.ReadAllText(serviceControlArguments));
        Assert.False(Directory.Exists(agentFolder));
        // Only the Agent component is expected to be removed. The slice drops the key prefix and
        // its backslash, leaving bare names.
        Assert.Equal(["Other", "Sibling"], JObject.Parse(File.ReadAllText(Path.Combine(folder, "registry.json"))).Properties()
            .Where(key => key.Name.StartsWith(components)).Select(key => key.Name[(components.Length + 1)..]));
    }

    [Fact]
    public async Task A_data_directory_that_is_not_found_is_skipped_and_the_other_data_is_still_cleaned_up()
    {
        // Only the maintenance CLI directory is set up. The retriever's other methods are left
        // unset and return null, which stands for directories that are not found.
        var fileSystem = new System.IO.Abstractions.FileSystem();
        var cli = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(cli, "ActionMan.exe"), "data");
        var directories = new Mock<IDirectoryRetriever>();
        directories.Setup(d => d.GetMaintenanceCliDirectory()).Returns(fileSystem.DirectoryInfo.New(cli));
        var cleanup = new Mock<IInstallationCleanupManager>();
        var uninstall = new FieldManagementUninstall(directories.Object, fileSystem, cleanup.Object, Mock.Of<IScheduledTaskManager>(), TimeProvider.System,
            Mock.Of<IUninstallManager>(), NullLogger<FieldManagementUninstall>.Instance);

        await uninstall.UninstallAsync();

        // The file in the found directory is still expected to reach the cleanup manager, and
        // Cleanup is still expected to run.
        cleanup.Verify(c => c.Add(It.Is<System.IO.Abstractions.IFileInfo>(file => file.FullName == Path.Combine(cli, "ActionMan.exe"))));
        cleanup.Verify(c => c.Cleanup());
    }

    [Fact]
    public async Task An_application_is_uninstalled_by_its_first_uninstall_key_named_by_a_guid_in_hive_and_view_order()
    {
        var found = Guid.NewGuid();
        // The HKLM entry is not named by a GUID, so it is expected to be skipped. The
        // HKEY_CURRENT_USER entry is expected to be chosen ahead of the HKEY_USERS one.
        var folder = RegistrationTests.DeviceFolder(new JObject
        {
            [$@"HKEY_LOCAL_MACHINE\{UninstallX64}\ContosoViewer"] = Application("Contoso Viewer"),
            [$@"HKEY_CURRENT_USER\{UninstallX86}\{found:B}"] = Application("Contoso Viewer"),
            [$@"HKEY_USERS\{UninstallX64}\{Guid.NewGuid():B}"] = Application("Contoso Viewer")
        });
        var msiexecArguments = SystemProgram(folder, "msiexec.exe", 1);
        using var host = RegistrationTests.BuildHost(folder);
        var uninstallManager = host.Services.GetRequiredService<IUninstallManager>();

        // The result is msiexec's exit code, 1 here. An unknown name is expected to give 0 and
        // start no run, which the single logged line confirms.
        Assert.Equal(1, await uninstallManager.UninstallAsync("Contoso Viewer"));
        Assert.Equal(0, await uninstallManager.UninstallAsync("Contoso Editor"));

        Assert.StartsWith($"/X{found:B} /quiet", Assert.Single(File.ReadAllLines(msiexecArguments)));
    }

    [Fact]
    public async Task An_uninstaller_still_running_when_the_caller_cancels_is_killed_and_fails()
    {
        var folder = RegistrationTests.DeviceFolder(new JObject { [$@"HKEY_LOCAL_MACHINE\{UninstallX64}\{Guid.NewGuid():B}"] = Application("Contoso Viewer") });
        // The uninstaller sleeps one second before creating a marker, while the caller cancels
        // after half a second.
        SystemProgram(folder, "msiexec.exe", 0, "sleep 1\ntouch \"$0.finished\"");
        using var host = RegistrationTests.BuildHost(folder);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        Assert.NotEqual(0, await host.Services.GetRequiredService<IUninstallManager>().UninstallAsync("Contoso Viewer", cancellation.Token));

        // Waiting past the script's sleep shows the process was killed, since it never got to
        // create the marker.
        await Task.Delay(TimeSpan.FromSeconds(1.5));
        Assert.False(File.Exists(Path.Combine(folder, "folders", "System", "msiexec.exe.finished")));
    }

    [Fact]
    public async Task Halo_Link_is_uninstalled_only_from_a_Premier_client_where_it_never_registered()
    {
        var folder = RegistrationTests.DeviceFolder([]);
        using var host = RegistrationTests.BuildHost(folder);
        var haloUninstaller = host.Services.GetRequiredService<IHaloUninstaller>();

        // Writes the install type and a Halo Link uninstall entry, plus a subscription key when
        // registered. It deletes the args file first, so only this call's msiexec runs are read.
        async Task<(bool Result, string[] Runs)> UninstallHalo(string installType, bool registered, int exitCode)
        {
            var registry = new JObject
            {
                [@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\General"] = new JObject { ["InstallType"] = installType },
                [$@"HKEY_LOCAL_MACHINE\{UninstallX86}\{Guid.Empty:B}"] = Application("Halo Link")
            };
            if (registered)
            {
                registry[@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Halo Connect\Halo Link"] = new JObject { ["Encrypted Subscription Key"] = "key" };
            }

            RegistrationTests.WriteRegistry(folder, registry);
            var arguments = SystemProgram(folder, "msiexec.exe", exitCode);
            File.Delete(arguments);
            var result = await haloUninstaller.UninstallHaloIfRequiredAsync();
            return (result, File.Exists(arguments) ? File.ReadAllLines(arguments) : []);
        }

        // " 0 " counts as a server and "1" with a subscription key as a registered client. Both
        // return true without running msiexec, even though it would exit 1.
        var server = await UninstallHalo(" 0 ", false, 1);
        var registeredClient = await UninstallHalo("1", true, 1);
        Assert.True(server.Result, "server");
        Assert.True(registeredClient.Result, "registered");
        Assert.Empty(server.Runs.Concat(registeredClient.Runs));
        // Only an unregistered client runs msiexec; its exit code decides the result, 0 giving
        // true and 1 giving false.
        var unregisteredClient = await UninstallHalo("1", false, 0);
        Assert.True(unregisteredClient.Result);
        Assert.StartsWith($"/X{Guid.Empty:B}", Assert.Single(unregisteredClient.Runs));
        Assert.False((await UninstallHalo("1", false, 1)).Result);
    }
}
