using System.Reflection;
using System.Security.Authentication;
using Ellera.FieldComponentLibrary.Abstractions.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.BackgroundServices;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Common;

public class CloudJobTests(CloudStandIn cloud) : IClassFixture<CloudStandIn>
{
    /// <summary>
    /// A device whose registry points it at the cloud stand-in, with any further keys merged in.
    /// </summary>
    internal static string NewDevice(string configurationUrl, JObject? keys = null)
    {
        var registry = new JObject
        {
            [@"HKEY_LOCAL_MACHINE\SOFTWARE\Best Practice Cloud\Connector"] = new JObject { ["FieldConfigurationFileLocation"] = configurationUrl }
        };
        registry.Merge(keys);
        return RegistrationTests.DeviceFolder(registry);
    }

    internal static Task TickAsync<T>(IHost host) where T : class =>
        (Task)typeof(T).GetMethod("ExecuteAsync", BindingFlags.NonPublic | BindingFlags.Instance, [typeof(Guid), typeof(CancellationToken)])!
            .Invoke(host.Services.GetServices<IHostedService>().OfType<T>().Single(), [Guid.NewGuid(), CancellationToken.None])!;

    [Fact]
    public async Task The_device_registers_caches_its_configuration_and_uploads_its_status_then_reuses_its_secret()
    {
        var folder = NewDevice(cloud.ConfigurationUrl);
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Server.BaseUrl) };
        using (var host = RegistrationTests.BuildHost(folder))
        {
            await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);
            var cached = await host.Services.GetRequiredService<IFieldConfigurationCache>().GetCachedFieldConfigurationAsync(CancellationToken.None);
            Assert.Equal(cloud.Server.BaseUrl, cached!.Options.FieldManagementApiBaseUrl);
            Assert.DoesNotContain("fieldManagementApiBaseUrl", File.ReadAllText(Directory.GetFiles(folder, "field-configuration-v3.1.json", SearchOption.AllDirectories).Single()));

            await TickAsync<DeviceStatusBackgroundService>(host);
            var id = host.Services.GetRequiredService<ISettingsManager>().GetCloudConnectorId();
            Assert.Equal(id.ToString(), JObject.Parse(await http.GetStringAsync($"devices/{id}/status"))["ccid"]!.ToString());
        }

        var registered = JArray.Parse(await http.GetStringAsync("devices")).Count;
        using (var secondStart = RegistrationTests.BuildHost(folder))
        {
            Assert.NotNull(await secondStart.Services.GetRequiredService<IFieldConfigurationCache>().GetCachedFieldConfigurationAsync(CancellationToken.None));
            await secondStart.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);
            Assert.NotNull(await secondStart.Services.GetRequiredService<IAuthenticationManager>()
                .GetAccessTokenAsync(cloud.Server.BaseUrl, CancellationToken.None, forceRefresh: true));
        }

        Assert.Equal(registered, JArray.Parse(await http.GetStringAsync("devices")).Count);
    }

    [Fact]
    public async Task A_wrong_stored_secret_is_refused_and_the_status_waits_for_the_recovery_interval()
    {
        var folder = NewDevice(cloud.ConfigurationUrl);
        using var host = RegistrationTests.BuildHost(folder);
        await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);
        Assert.NotNull(await host.Services.GetRequiredService<IAuthenticationManager>().GetAccessTokenAsync(cloud.Server.BaseUrl, CancellationToken.None));
        await host.Services.GetRequiredService<IDeviceSecretManager>().StoreDeviceSecretAsync("not the secret", CancellationToken.None);

        await Assert.ThrowsAsync<AuthenticationException>(() => host.Services.GetRequiredService<IAuthenticationManager>()
            .GetAccessTokenAsync(cloud.Server.BaseUrl, CancellationToken.None, forceRefresh: true));

        var status = host.Services.GetRequiredService<IAuthenticationStatus>();
        Assert.True(status.IsInSustainedFailureMode);
        Assert.False(status.IsAuthTokenAvailable());
        await TickAsync<DeviceStatusBackgroundService>(host);
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Server.BaseUrl) };
        var id = host.Services.GetRequiredService<ISettingsManager>().GetCloudConnectorId();
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync($"devices/{id}/status")).StatusCode);
    }
}
