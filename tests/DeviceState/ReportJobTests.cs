/*
 * Runs the device state and diagnostic report managers end to end against a host built over a
 * per-test registry file. The cloud server and the database connector server are held by the class
 * fixture and shared by the tests. Each test builds its host from NewDevice, whose registry values
 * seed the report groups and point the connector lookups at the fixture's port. The tests check
 * which groups land in each report, that probes which can't read their source leave entries under
 * Errors, and that a second request returns the same cached object. The credential test walks the
 * device key from waiting to approved before credentials can be fetched and stored.
 */
using System.Net;
using Ellera.FieldComponentLibrary.Abstractions.Constants;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Constants;
using Ellera.FieldComponentLibrary.Premier.Interfaces;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Constants;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.DeviceState;

/// <summary>
/// The cloud stand-in and the database connector stand-in, for one class's tests.
/// </summary>
public sealed class ReportStandIns : IDisposable
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture; its ConfigurationUrl is what
    /// NewDevice writes into each device.
    /// </summary>
    public CloudStandIn Cloud { get; } = new();

    /// <summary>
    /// Its port, taken from BaseUrl, is what NewDevice writes to BpCredsApiPort, so the connector
    /// calls of each test reach this one server.
    /// </summary>
    public StandInServer Connector { get; } = new("DatabaseConnector", "https", (_, _) => []);

    /// <summary>
    /// xUnit calls this once, after all of the class's tests have run.
    /// </summary>
    public void Dispose()
    {
        Cloud.Dispose();
        Connector.Dispose();
    }
}

public class ReportJobTests(ReportStandIns standIns) : IClassFixture<ReportStandIns>
{
    private const string Software = @"HKEY_LOCAL_MACHINE\SOFTWARE\";
    /// <summary>
    /// Root for the database keys; WOW6432Node is the 32-bit registry view on 64-bit Windows.
    /// </summary>
    private const string Premier = Software + @"WOW6432Node\Best Practice Software\Best Practice\";

    /// <summary>
    /// A device whose registry points at both stand-ins and holds values for the report groups.
    /// </summary>
    private string NewDevice()
    {
        // The connector port is read from the live server's BaseUrl, so whatever port it bound is
        // the one the connector client dials; ServerList names the two hosts that the advanced
        // report checks.
        return Common.CloudJobTests.NewDevice(standIns.Cloud.ConfigurationUrl, new JObject
        {
            [Software + @"Best Practice Cloud\Connector"] = new JObject { ["InstallTrigger"] = "Installer" },
            [Software + @"Best Practice Cloud\Connector\OneTimeActionLog\6f1c2a9e-4b7d-4c1e-9a53-2d8e0f7b1c44"] = new JObject { ["Executable"] = "ActionMan.exe", ["ExitCode"] = "0" },
            [Software + @"Microsoft\Cryptography"] = new JObject { ["MachineGuid"] = "3f2b8c1d-5e6a-4b7c-8d9e-0a1b2c3d4e5f" },
            [Software + @"Microsoft\Windows\CurrentVersion\Internet Settings"] = new JObject { ["ProxyServer"] = "proxy.practice.local:8080" },
            [Premier + "Database"] = new JObject { ["ServerList"] = "127.0.0.1|localhost" },
            [Premier + @"Database\Config"] = new JObject { ["BpCredsApiPort"] = new Uri(standIns.Connector.BaseUrl).Port.ToString() },
            [Premier + @"Database\Config\127.0.0.1"] = new JObject { ["BpCredsApiHostName"] = "127.0.0.1" }
        });
    }

    [Fact]
    public async Task The_advanced_device_state_holds_the_registry_connector_and_network_groups_records_the_windows_ones_and_is_cached()
    {
        using var host = RegistrationTests.BuildHost(NewDevice());
        var manager = host.Services.GetRequiredService<IDeviceStateManager>();

        var state = await manager.GetDeviceStateAsync(DeviceStateType.Advanced);

        Assert.Equal("Advanced", state["DeviceStateType"]!.ToString());
        Assert.Equal("Installer", state["CloudConnector"]!["InstallTrigger"]!.ToString());
        // NewDevice seeds no CloudConnectorId; the logging enricher stores one in the registry
        // file when it is absent, so the report finds it there.
        Assert.NotNull(state["CloudConnector"]!["CloudConnectorId"]);
        Assert.Equal("0", state["OneTimeActionLogs"]!["6f1c2a9e-4b7d-4c1e-9a53-2d8e0f7b1c44"]!["ExitCode"]!.ToString());
        // Healthy comes from the connector server reached on the port that NewDevice wrote.
        Assert.Equal("Healthy", state["DatabaseConnectorHealth"]!["Status"]!.ToString());
        // localhost is the second ServerList entry and resolves to this machine, so its connection
        // check succeeds.
        Assert.True(state["TestTcpServerConnection"]!["localhost"]!.Value<bool>("PingSucceeded"));
        // These groups read sources the test machine doesn't provide, so each is expected to leave
        // an error under its own name rather than a value.
        Assert.NotNull(state["Errors"]!["NASHCertificate"]);
        Assert.NotNull(state["Errors"]!["BitLocker"]);
        Assert.NotNull(state["Errors"]![@"127.0.0.1\BPSINSTANCE"]);
        // Same, not Equal: the second call must hand back the cached JObject itself rather than
        // build a new one.
        Assert.Same(state, await manager.GetDeviceStateAsync(DeviceStateType.Advanced));
    }

    [Fact]
    public async Task The_diagnostic_report_checks_the_configured_download_point_and_the_api_and_is_cached()
    {
        using var host = RegistrationTests.BuildHost(NewDevice());
        // The report probes the configuration endpoint that this download uses, so the download
        // runs before the report is requested.
        await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);
        var manager = host.Services.GetRequiredService<IDiagnosticReportManager>();

        var report = await manager.GetDiagnosticReportAsync();

        var cdn = report["CDNConfigRequest"]!["Endpoint"]!;
        Assert.Equal(standIns.Cloud.ConfigurationUrl, cdn["Uri"]!.ToString());
        Assert.Equal(200, cdn.Value<int>("StatusCode"));
        // IpAddress holds the addresses the endpoint's host resolved to; the test server listens
        // on loopback.
        Assert.Contains("127.0.0.1", cdn["IpAddress"]!.Values<string>());
        // The rest of the API path after devices/ varies by device, so only the prefix is
        // compared.
        Assert.StartsWith(standIns.Cloud.Server.BaseUrl + "devices/", report["ConfigRequest"]!["Endpoint"]!["Uri"]!.ToString());
        Assert.Equal(200, report["ConfigRequest"]!["Endpoint"]!.Value<int>("StatusCode"));
        Assert.Equal("proxy.practice.local:8080", report["Proxy"]!["ProxyServer"]!.ToString());
        Assert.Equal("3f2b8c1d-5e6a-4b7c-8d9e-0a1b2c3d4e5f", report["MachineGuid"]!.ToString());
        Assert.NotNull(report["Errors"]!["OperatingSystem"]);
        Assert.Same(report, await manager.GetDiagnosticReportAsync());
    }

    [Fact]
    public async Task The_device_key_waits_for_approval_then_credentials_are_generated_fetched_and_stored_for_the_sql_client()
    {
        using var host = RegistrationTests.BuildHost(NewDevice());
        var api = host.Services.GetRequiredService<IDatabaseConnectorApiManager>();
        var settings = host.Services.GetRequiredService<IPremierRegistrySettings>();

        // The first generate call leaves a device key that the connector server hasn't yet
        // approved; the key is stored in the registry settings read next.
        Assert.Equal("WAITING_FOR_DEVICE_KEY_APPROVAL", (await api.GenerateDatabaseCredentialsAsync()).Status);
        var key = settings.GetSecureConfigApiKey();
        Assert.False(string.IsNullOrEmpty(key));
        // An unapproved key is refused with 403, which surfaces as an HttpRequestException
        // carrying that StatusCode.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetDatabaseCredentialAsync("BatchUser"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);

        // This client bypasses the connector handler under test and only drives the server's admin
        // approval route.
        using var admin = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // Approval is keyed by machine name, so the name that the host reports is used in the
        // route.
        var machineName = host.Services.GetRequiredService<IEnvironmentInformationRetriever>().MachineName;
        (await admin.PostAsync($"{standIns.Connector.BaseUrl}admin/devices/{machineName}/approve", null)).EnsureSuccessStatusCode();

        // After approval the stored key is reissued rather than replaced, so DeviceKey matches the
        // key read before approval.
        Assert.Equal("CREDENTIALS_GENERATED", (await api.GenerateDatabaseCredentialsAsync()).Status);
        var deviceKey = await api.IssueOrRefreshDeviceKeyAsync();
        Assert.Equal(key, deviceKey.DeviceKey);
        Assert.Equal(DatabaseConnectorDeviceKeyStatus.Approved, deviceKey.Status);
        Assert.False(string.IsNullOrEmpty((await api.GetDatabaseCredentialAsync("BatchUser")).DbPassword));

        // No SQL Server here: the client fetches and stores the credential, then the open fails.
        await Assert.ThrowsAsync<SqlException>(() => host.Services.GetRequiredService<ISqlConnectionClient>()
            .GetPatientsDbConnectionAsync(SqlCredentialType.ExternalConnectorRead, @"127.0.0.1\BPSINSTANCE", 1));
        // GetSecureConfig reads back what the SQL client stored before its open failed, so the
        // BatchUser credential is present with a password.
        Assert.Contains(settings.GetSecureConfig(), credential => credential.DbUser == "BatchUser" && !string.IsNullOrEmpty(credential.DbPassword));
    }
}
