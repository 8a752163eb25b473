/*
 * Tests the rules inside the report base and the device state manager. These cover how a tier is
 * picked when none is asked for, how registry queries merge into groups and leave errors, how
 * PowerShell list and table output becomes records, how stdout and stderr are both drained, and
 * how the connector handler judges a certificate. Probe subclasses BaseReportManager to reach its
 * protected PopulateCommandsAsync and PopulateRegistryQueries. Its mocked process reports having
 * exited and hands back fixed output and error streams. Each test builds its own probe or host, so
 * no state passes between tests.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Constants;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;
using CommandQuery = Ellera.Platform.FieldManagement.OnSite.DeviceState.Models.CommandQuery;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Services;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Microsoft.Win32;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.DeviceState;

public class ReportRuleTests
{
    /// <summary>
    /// The report base with its protected steps opened, over the given registry and a process that
    /// prints the given output, or over the given process factory.
    /// </summary>
    private sealed class Probe(IRegistry registry, string output = "", string error = "", IProcessFactory? processFactory = null) : BaseReportManager(ApplicationContext.FieldController,
        Mock.Of<IEnvironmentInformationRetriever>(), Mock.Of<ILazyConfigurator>(), new MemoryCache(new MemoryCacheOptions()),
        processFactory ?? Mock.Of<IProcessFactory>(factory => factory.CreateNew() == Mock.Of<IProcess>(process =>
            process.StandardOutput == new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(output)), Encoding.UTF8, false, 1024, false) &&
            process.StandardError == new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(error)), Encoding.UTF8, false, 1024, false) &&
            process.HasExited == true)),
        registry, Mock.Of<ISettingsManager>(), NullLogger.Instance)
    {
        /// <summary>
        /// Every RunAsync and Read call writes into this one object, so a test reads its groups and
        /// Errors from it afterwards.
        /// </summary>
        public JObject Report { get; } = new();

        /// <summary>
        /// Each call runs one query whose results land under the group named Group, with its stderr
        /// under Errors.Group.
        /// </summary>
        public Task RunAsync(CommandQueryType type, string command, string arguments) =>
            PopulateCommandsAsync([new CommandQuery(type, command, arguments, "Group", "\n")], Report, CancellationToken.None);

        /// <summary>
        /// The three flags are passed on in the order the base method takes them, after the report
        /// and the queries.
        /// </summary>
        public void Read(bool throwWhenNotFound, bool addEntryWhenNull, bool addGroupIfEmpty, params RegistryQuery[] queries) =>
            PopulateRegistryQueries(Report, queries, throwWhenNotFound, addEntryWhenNull, addGroupIfEmpty);
    }

    [Theory]
    [InlineData(null, "Advanced")]
    [InlineData(15, "Advanced")]
    [InlineData(13, "Quick")]
    public async Task With_no_tier_advanced_is_chosen_when_the_last_advanced_run_is_missing_or_over_14_days_old(int? daysAgo, string tier)
    {
        // The folder holds no registry file; the host only supplies DeviceStateManager's remaining
        // dependencies and the shared memory cache.
        using var host = RegistrationTests.BuildHost(Directory.CreateTempSubdirectory().FullName);
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 6, 1, 9, 0, 0, TimeSpan.Zero));
        var settings = new Mock<ISettingsManager>();
        // Example: with daysAgo 15 the last advanced run is 15 days before the fixed now, past 14,
        // so Advanced is chosen; 13 is within the limit and gives Quick; null means no recorded
        // run and also gives Advanced.
        settings.Setup(manager => manager.GetLastAdvancedDeviceState()).Returns(daysAgo is null ? null : time.GetLocalNow().DateTime.AddDays(-daysAgo.Value));
        // ActivatorUtilities uses the mocked settings and the clock as explicit arguments and
        // takes the rest from the host; the cast makes the fake clock match a TimeProvider
        // parameter.
        var manager = ActivatorUtilities.CreateInstance<DeviceStateManager>(host.Services, settings.Object, (TimeProvider)time);
        // Each tier is cached under its own key, so the tier chosen picks which report comes back.
        var cache = host.Services.GetRequiredService<IMemoryCache>();
        cache.Set("DeviceState_Quick", new JObject { ["DeviceStateType"] = "Quick" });
        cache.Set("DeviceState_Advanced", new JObject { ["DeviceStateType"] = "Advanced" });

        Assert.Equal(tier, (await manager.GetDeviceStateAsync())["DeviceStateType"]!.ToString());
    }

    [Fact]
    public void Registry_groups_at_one_path_merge_and_the_flags_decide_what_a_missing_key_leaves()
    {
        var file = Path.Combine(RegistrationTests.DeviceFolder(new JObject
        {
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\One"] = new JObject { ["A"] = "a", ["Number"] = 7 },
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Two"] = new JObject { ["B"] = "b" }
        }), "registry.json");
        // Reads the keys just written to registry.json.
        var probe = new Probe(new Stubs.FileRegistry.FileRegistry(file));

        // All flags on: both queries under Group then 32 merge into one object, the missing value
        // becomes a null entry, and the absent key gets a null-valued group plus an error under
        // Errors.Absent instead of escaping the call.
        probe.Read(true, true, true,
            new RegistryQuery(@"SOFTWARE\One", ["A", "Number"], groupNames: ["Group", "32"]),
            new RegistryQuery(@"SOFTWARE\Two", ["B", "Missing"], groupNames: ["Group", "32"]),
            new RegistryQuery(@"SOFTWARE\Absent", ["C"], groupNames: ["Absent"]));
        // All flags off: the absent key leaves neither a group nor a second error, so Skipped is
        // null and Errors still holds only Absent.
        probe.Read(false, false, false, new RegistryQuery(@"SOFTWARE\Absent", ["D"], groupNames: ["Skipped"]));

        // Number keeps its integer 7 rather than becoming a string, and the two group names nest
        // the values two levels deep.
        Assert.Equal(new JObject { ["A"] = "a", ["Number"] = 7, ["B"] = "b", ["Missing"] = null }, probe.Report["Group"]!["32"], JToken.EqualityComparer);
        Assert.Equal(new JObject { ["C"] = null }, probe.Report["Absent"], JToken.EqualityComparer);
        Assert.Equal(new JObject { ["Absent"] = new JArray("Couldn't find registry entry") }, probe.Report["Errors"], JToken.EqualityComparer);
        Assert.Null(probe.Report["Skipped"]);
    }

    [Fact]
    public async Task A_powershell_list_gives_one_record_per_blank_line_closed_block_without_colour_codes_and_with_versions_parsed()
    {
        // The output mixes CRLF line ends, an ANSI colour sequence around the first name, a
        // leading blank line and several trailing blank lines; stderr holds one warning.
        var probe = new Probe(Mock.Of<IRegistry>(),
            "\r\n\x1b[32;1mName         : \x1b[0mEthernet\r\nDriverVersion : 10.0.19041.1\r\nDriverDate : 1/1/2020 12:00:00 AM\r\n\r\n" +
            "Name          : Wi-Fi\r\nDriverVersion : 1.2\r\n\r\n\r\n", "WARNING: one adapter is disabled\r\n");

        // Records split on blank lines: the first block gives Ethernet, the second Wi-Fi, and the
        // extra trailing blank lines add no empty third record.
        await probe.RunAsync(CommandQueryType.PowerShellFormattedList, "Get-NetAdapter", "| Format-List -Property Name, DriverVersion, DriverDate");

        var records = (JArray)probe.Report["Group"]!;
        Assert.Equal(2, records.Count);
        Assert.Equal("Ethernet", records[0]["Name"]!.ToString());
        // Version strings become a version object: 10.0.19041.1 gives Build 19041.
        Assert.Equal(19041, records[0]["DriverVersion"]!.Value<int>("Build"));
        // The value keeps only the text between the first and second colon, so 1/1/2020 12:00:00
        // AM becomes 1/1/2020 12.
        Assert.Equal("1/1/2020 12", records[0]["DriverDate"]!.ToString());
        // 1.2 has only two parts, so Build is -1, as System.Version gives for an unset component.
        Assert.Equal(-1, records[1]["DriverVersion"]!.Value<int>("Build"));
        // Stderr lines go to Errors under the same group name, with their line ends trimmed.
        Assert.Equal("WARNING: one adapter is disabled", probe.Report["Errors"]!["Group"]![0]!.ToString());
    }

    [Fact]
    public async Task A_powershell_table_gives_the_first_word_as_name_and_the_second_as_value_from_its_first_row_on()
    {
        // One row per line, with name and value separated by spaces; the Empty row has no value,
        // and the blank lines add no rows.
        var probe = new Probe(Mock.Of<IRegistry>(),
            "\r\nPSVersion                      5.1.19041.4291\r\nPSEdition                      Desktop\r\nPSCompatibleVersions           {1.0, 2.0}\r\nEmpty\r\n\r\n\r\n");

        await probe.RunAsync(CommandQueryType.PowerShellTable, "$PSVersionTable", "| Format-Table -HideTableHeaders");

        var group = probe.Report["Group"]!;
        // 5.1.19041.4291 parses as Major 5, Minor 1, Build 19041, Revision 4291.
        Assert.Equal(5, group["PSVersion"]!.Value<int>("Major"));
        Assert.Equal(4291, group["PSVersion"]!.Value<int>("Revision"));
        Assert.Equal("Desktop", group["PSEdition"]!.ToString());
        // Only the second space-separated word is kept, so {1.0, 2.0} gives {1.0,.
        Assert.Equal("{1.0,", group["PSCompatibleVersions"]!.ToString());
        // A name with no second word becomes an explicit JSON null, not a missing key.
        Assert.Equal(JTokenType.Null, group["Empty"]!.Type);
        // Nothing was written to stderr, so no Errors object is created.
        Assert.Null(probe.Report["Errors"]);
    }

    [Fact]
    public async Task A_command_that_fills_the_error_pipe_before_its_output_ends_gives_both_its_output_and_its_error()
    {
        // The real ProcessFactory launches sh, so this test needs a POSIX shell on the path.
        var probe = new Probe(Mock.Of<IRegistry>(), processFactory: new ProcessFactory());

        // printf writes 100000 zeros to stderr before echo writes to stdout; that is more than a
        // pipe buffer usually holds, so reading stdout to its end before stderr would wait on a
        // child that is blocked writing stderr.
        await probe.RunAsync(CommandQueryType.Executable, "sh", "-c \"printf %0100000d 0 >&2; echo done\"");

        Assert.Equal(new JArray("done"), probe.Report["Group"], JToken.EqualityComparer);
        // All 100000 characters arrive as one error entry, because printf writes no line end.
        Assert.Equal(100000, probe.Report["Errors"]!["Group"]!.Single().ToString().Length);
    }

    [Fact]
    public void The_database_connector_handler_refuses_a_self_signed_certificate_for_another_host()
    {
        using var host = RegistrationTests.BuildHost(RegistrationTests.DeviceFolder(new JObject()));
        // The named client's handler chain is unwrapped down to the primary handler, which holds
        // the certificate callback.
        var handler = host.Services.GetRequiredService<IHttpMessageHandlerFactory>().CreateHandler("databaseconnector_unauthenticated");
        while (handler is DelegatingHandler delegating) handler = delegating.InnerHandler!;
        using var key = RSA.Create(2048);
        // Issued to a different host name and valid from a day ago to a day ahead, so only the
        // chain and name errors passed below apply.
        using var certificate = new CertificateRequest("CN=other.host", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The request targets the loopback address on the connector's health path, which the
        // certificate's CN doesn't match.
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://127.0.0.1:49189/api/v1/health");

        // Given chain and name-mismatch errors for this host, the callback must return false so
        // the connection is refused.
        Assert.False(((HttpClientHandler)handler).ServerCertificateCustomValidationCallback!(request, certificate, null,
            SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
    }
}
