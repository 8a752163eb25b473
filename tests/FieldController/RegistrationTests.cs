using Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.FieldController;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

// Each host built here becomes Serilog's static logger, whose settings enricher reads (and, if absent, stores) the
// cloud connector id of that host's registry file; tests running side by side would write ids into each other's files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;

public class RegistrationTests
{
    /// <summary>
    /// A folder of the test's own whose registry stand-in file holds the given keys.
    /// </summary>
    internal static string DeviceFolder(JObject registry)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        WriteRegistry(folder, registry);
        return folder;
    }

    /// <summary>
    /// Replaces the keys of the folder's registry stand-in file; the stand-in reads it on each use.
    /// </summary>
    internal static void WriteRegistry(string folder, JObject registry) => File.WriteAllText(Path.Combine(folder, "registry.json"), registry.ToString());

    /// <summary>
    /// A path under the product's data folder (ProgramData) in the folder's special folders.
    /// </summary>
    internal static string DataPath(string folder, params string[] path) => Path.Combine([folder, "folders", "CommonApplicationData", "Best Practice Cloud", .. path]);

    /// <summary>
    /// Points the DPAPI stand-in at the tests' own key file.
    /// </summary>
    internal static void UseTestDataProtectionKey() =>
        Environment.SetEnvironmentVariable("FIELD_DPAPI_KEY_FILE", Path.Combine(Path.GetTempPath(), "field-controller-tests-dpapi.key"));

    /// <summary>
    /// The host as Program builds it, with its stand-ins in a folder of the test's own.
    /// </summary>
    internal static IHost BuildHost(string folder, string[]? arguments = null, Action<IServiceCollection>? configure = null)
    {
        UseTestDataProtectionKey();
        var options = new CommandLine.Parser().ParseArguments<ServiceCommandLineArgumentOptions>(arguments ?? []).Value ?? new ServiceCommandLineArgumentOptions();
        var builder = Host.CreateDefaultBuilder().UseContentRoot(AppContext.BaseDirectory)
            .ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["StandIns:RegistryFile"] = Path.Combine(folder, "registry.json"),
                ["StandIns:SpecialFoldersRoot"] = Path.Combine(folder, "folders")
            }));
        builder.AddStandardLogging(ApplicationContext.FieldController, CancellationToken.None);
        builder.ConfigureServices((context, services) => (configure ?? (_ => { }))(services.AddFieldController(context.Configuration, options)));
        return builder.Build();
    }

    [Fact]
    public void Every_registered_service_and_background_service_resolves_and_the_flags_leave_theirs_out()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var host = BuildHost(folder);
        foreach (var descriptor in new ServiceCollection().AddFieldController(new ConfigurationBuilder().Build(), new ServiceCommandLineArgumentOptions())
                     .Where(descriptor => descriptor.ServiceType.Namespace?.StartsWith("Ellera") == true && !descriptor.ServiceType.IsGenericTypeDefinition))
        {
            Assert.NotNull(host.Services.GetRequiredService(descriptor.ServiceType));
        }

        Assert.Equal(
            [typeof(FieldConfigurationDownloadBackgroundService), typeof(DeviceStatusBackgroundService), typeof(FieldMaintenanceRemediationBackgroundService),
                typeof(UpdateBackgroundService), typeof(WindowsServiceMonitorBackgroundService)],
            host.Services.GetServices<IHostedService>().Select(service => service.GetType()));

        using var withoutFlagged = BuildHost(folder, ["--DoNotUpdate", "--DoNotMonitorServices"]);
        Assert.Equal(3, withoutFlagged.Services.GetServices<IHostedService>().Count());
    }

    [Theory]
    [InlineData("--help", 0)]
    [InlineData("--DoNotUpdat", 1)]
    public async Task A_help_request_or_a_mistyped_flag_ends_the_program_before_its_host_starts(string argument, int exitCode)
    {
        var run = Task.Run(() => typeof(FieldControllerServices).Assembly.EntryPoint!.Invoke(null, [new[] { argument }]));
        Assert.Equal(exitCode, await run.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
