/*
 * Tests four areas, each on a subject built by a local helper that returns the mocks it wires in.
 * The first is where the field configuration manager takes its configuration from, and the second
 * is how the encryption key manager behaves under a concurrent regeneration and a failed save. The
 * third is how the authentication manager reacts to conflict, service-unavailable and
 * too-many-requests responses, with a fake clock standing in for waiting. The fourth is whether
 * the settings manager clears the connector id in the same registry view it reads it from.
 */
using System.IdentityModel.Tokens.Jwt;
using HttpStatusCode = System.Net.HttpStatusCode;
using System.Security.Authentication;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Caches;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.Common.Services;
using Ellera.Platform.FieldManagement.OnSite.Tests.FieldController;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using Microsoft.Win32;
using Moq;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Common;

public class CloudRuleTests
{
    /// <summary>
    /// Builds a configuration whose only set option is the API base URL; null gives a configuration
    /// that names no API.
    /// </summary>
    private static FieldConfiguration Configuration(string? apiBaseUrl) => new() { Options = { FieldManagementApiBaseUrl = apiBaseUrl } };

    /// <summary>
    /// The cache mock always returns the given configuration, and its comparison is handed to a
    /// real FieldConfigurationCache. Change detection inside the manager therefore uses the real
    /// comparison, not a mocked answer. The mocks are returned so each case can add setups and
    /// verify calls afterwards.
    /// </summary>
    private static (FieldConfigurationManager Manager, Mock<IFieldManagementApiManager> Api, Mock<IFieldConfigurationCache> Cache, Mock<IFileDownloader> Downloader)
        CreateManager(FieldConfiguration? cached)
    {
        var api = new Mock<IFieldManagementApiManager>();
        var cache = new Mock<IFieldConfigurationCache>();
        cache.Setup(c => c.GetCachedFieldConfigurationAsync(It.IsAny<CancellationToken>())).ReturnsAsync(cached);
        cache.Setup(c => c.AreConfigurationsIdentical(It.IsAny<FieldConfiguration>(), It.IsAny<FieldConfiguration>()))
            .Returns((FieldConfiguration a, FieldConfiguration b) => new FieldConfigurationCache(Mock.Of<Ellera.FieldComponentLibrary.Abstractions.Interfaces.ICryptor>(),
                Mock.Of<Ellera.FieldComponentLibrary.Abstractions.Interfaces.IDirectoryRetriever>(), Polly.Policy.NoOp(), new System.IO.Abstractions.FileSystem()).AreConfigurationsIdentical(a, b));
        var downloader = new Mock<IFileDownloader>();
        // The downloader is passed as a factory that returns the same mock every time, so setups
        // added to it after this call still take effect.
        var manager = new FieldConfigurationManager(cache.Object, () => downloader.Object, api.Object, new LazyConfigurationProvider<FieldConfiguration>(),
            Mock.Of<ILoggerConfigurator>(), NullLogger<FieldConfigurationManager>.Instance, ApplicationContext.FieldController,
            new LazyConfigurationProvider<List<ConfigurationSetting>>(), new NullConfigurationStoreSettingsUpdate(NullLogger<NullConfigurationStoreSettingsUpdate>.Instance));
        return (manager, api, cache, downloader);
    }

    [Fact]
    public async Task The_configuration_comes_from_the_api_then_a_cache_that_names_the_api_then_the_default_download()
    {
        // The cache names an API and the API mock has no setup. The manager is expected neither to
        // fall back to the default download nor to store anything.
        var (manager, api, cache, downloader) = CreateManager(Configuration("http://api/"));
        await manager.DownloadAsync(CancellationToken.None);
        downloader.Verify(d => d.DownloadFieldConfigurationAsync(It.IsAny<CancellationToken>()), Times.Never);
        cache.Verify(c => c.StoreCachedFieldConfigurationAsync(It.IsAny<FieldConfiguration>(), It.IsAny<CancellationToken>()), Times.Never);

        (manager, api, cache, downloader) = CreateManager(Configuration(null));
        var fromDefault = Configuration("http://default/");
        downloader.Setup(d => d.DownloadFieldConfigurationAsync(It.IsAny<CancellationToken>())).ReturnsAsync(fromDefault);
        await manager.DownloadAsync(CancellationToken.None);
        // The cached configuration names no API, yet the API is still expected to be asked twice.
        // Only then is the default download used, and its result is the one stored.
        api.Verify(a => a.GetFieldConfigurationAsync(It.IsAny<CancellationToken>()), Times.Exactly(2));
        cache.Verify(c => c.StoreCachedFieldConfigurationAsync(fromDefault, It.IsAny<CancellationToken>()));

        (manager, api, cache, downloader) = CreateManager(Configuration("http://api/"));
        var fromApi = Configuration("http://api/");
        // The extra component makes the API's configuration differ from the cached one under the
        // real comparison, which is what makes a store expected.
        fromApi.CurrentComponents.Add(new Component { Code = "New" });
        api.Setup(a => a.GetFieldConfigurationAsync(It.IsAny<CancellationToken>())).ReturnsAsync(fromApi);
        await manager.DownloadAsync(CancellationToken.None);
        cache.Verify(c => c.StoreCachedFieldConfigurationAsync(fromApi, It.IsAny<CancellationToken>()));
    }

    /// <summary>
    /// Every client the factory creates serves the given responses in order through Handler. A
    /// shared counter indexes the responses, so asking for more requests than there are responses
    /// throws. The count is returned as a function so a test reads its value at the time of the
    /// assertion.
    /// </summary>
    private static (AuthenticationManager Manager, Mock<ISettingsManager> Settings, FakeTimeProvider Time, Func<int> Requests, Mock<IPerformanceMetrics> Metrics) CreateAuthentication(
        params HttpResponseMessage[] responses)
    {
        var requests = 0;
        var factory = new Mock<IHttpClientFactory>();
        // Post-increment picks response 0 for the first request and leaves the count at 1
        // afterwards.
        factory.Setup(f => f.CreateClient(It.IsAny<string>())).Returns(() => new HttpClient(new Handler(() => responses[requests++])));
        var settings = new Mock<ISettingsManager>();
        var secrets = new Mock<IDeviceSecretManager>();
        secrets.Setup(s => s.RetrieveDeviceSecretAsync(It.IsAny<CancellationToken>())).ReturnsAsync("secret");
        var identifiers = new Mock<IDeviceIdentifiersManager>();
        identifiers.Setup(i => i.GetIdentifiers(true)).Returns([]);
        // The one fake clock is shared by the token cache, the authentication status and the
        // manager, so a single Advance moves all of them.
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var options = Options.Create(new AuthTokenHandlerOptions());
        var metrics = new Mock<IPerformanceMetrics>();
        var manager = new AuthenticationManager(options, settings.Object, factory.Object, NullLogger<AuthenticationManager>.Instance, secrets.Object,
            new AccessTokenCache(options, time), identifiers.Object, metrics.Object, time, Mock.Of<IExecutionContextUpdateService>(),
            new AuthenticationStatus(time, options));
        return (manager, settings, time, () => requests, metrics);
    }

    /// <summary>
    /// A key keeper whose settings hold the stored key and entropy in memory; readKey runs on each
    /// read of the stored key.
    /// </summary>
    private static (EncryptionKeyManager Keys, Mock<ISettingsManager> Settings) CreateKeys(Action? readKey = null)
    {
        RegistrationTests.UseTestDataProtectionKey();
        // Key and entropy live in this closure, so whatever the manager saves is what its next
        // read returns; both start null, meaning nothing is stored.
        byte[]? key = null, entropy = null;
        var settings = new Mock<ISettingsManager>();
        settings.Setup(s => s.GetEncryptedResilientFileEncryptionKey()).Returns(() =>
        {
            readKey?.Invoke();
            return key;
        });
        settings.Setup(s => s.SaveEncryptedResilientFileEncryptionKey(It.IsAny<byte[]>())).Callback((byte[] value) => key = value);
        settings.Setup(s => s.GetEncryptedResilientFileEntropy()).Returns(() => entropy);
        settings.Setup(s => s.SaveEncryptedResilientFileEntropy(It.IsAny<byte[]>())).Callback((byte[] value) => entropy = value);
        var cryptor = new Mock<Ellera.FieldComponentLibrary.Abstractions.Interfaces.ICryptor>();
        // Each GenerateKey call yields 32 fresh random bytes, so two generated keys can be told
        // apart.
        cryptor.Setup(c => c.GenerateKey()).Returns(() => System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        return (new EncryptionKeyManager(cryptor.Object, settings.Object, NullLogger<EncryptionKeyManager>.Instance), settings);
    }

    [Fact]
    public async Task A_regeneration_that_starts_while_a_retrieve_stores_a_new_key_replaces_that_key_once_the_retrieve_is_done()
    {
        // The read callback starts the regeneration on the first read only, since ??= skips later
        // reads. It then sleeps so the regeneration is already waiting while the retrieve is still
        // in progress.
        Task? regeneration = null;
        EncryptionKeyManager keys = null!;
        (keys, _) = CreateKeys(() =>
        {
            // The retrieve holds its semaphore here, before it stores the new key.
            regeneration ??= Task.Run(() => keys.GenerateEncryptionKeysAsync());
            Thread.Sleep(200);
        });
        using var disposal = keys;

        var first = await keys.RetrieveResilientFileEncryptionKeyAsync();
        await regeneration!;

        Assert.NotNull(first);
        // A second retrieve must return a different key. This shows the regeneration ran after the
        // retrieve stored its key and replaced it, rather than being overwritten by it.
        Assert.NotEqual(first, await keys.RetrieveResilientFileEncryptionKeyAsync());
    }

    [Fact]
    public async Task A_key_that_cannot_be_saved_fails_the_store()
    {
        var (keys, settings) = CreateKeys();
        using var disposal = keys;
        // This setup replaces the in-memory save from CreateKeys, so the store is expected to let
        // the IOException propagate.
        settings.Setup(s => s.SaveEncryptedResilientFileEncryptionKey(It.IsAny<byte[]>())).Throws(new IOException("The settings are read-only."));

        await Assert.ThrowsAsync<IOException>(() => keys.StoreResilientFileEncryptionKeyAsync([1, 2, 3]));
    }

    [Fact]
    public async Task A_conflict_clears_the_connector_id_and_unavailable_holds_requests_back_until_retry_after()
    {
        // A 409 is expected to fail the call with AuthenticationException, clear the stored
        // connector id and record exactly one authentication failure metric.
        var (manager, settings, _, _, metrics) = CreateAuthentication(new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("taken") });
        await Assert.ThrowsAsync<AuthenticationException>(() => manager.GetAccessTokenAsync("http://api/", CancellationToken.None));
        settings.Verify(s => s.ClearCloudConnectorId());
        metrics.Verify(m => m.WithMetric(MetricsConstants.AuthFailuresCount, It.IsAny<Action>()), Times.Once);

        // Retry-After is given as a five-minute delta here.
        var unavailable = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("busy"), Headers = { RetryAfter = new(TimeSpan.FromMinutes(5)) } };
        // An unsigned token expiring in an hour, which the manager is expected to hand back
        // unchanged once the OK response is served.
        var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.AddHours(1)));
        var (backedOff, _, time, requests, _) = CreateAuthentication(unavailable,
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$"""{"token":"{{token}}","deviceSecret":"secret"}""") });
        await Assert.ThrowsAsync<AuthenticationException>(() => backedOff.GetAccessTokenAsync("http://api/", CancellationToken.None));
        // Four minutes is still inside the five-minute window. The call fails with a plain
        // Exception, since xUnit matches the exact type, and sends no request, so the count stays
        // at 1.
        time.Advance(TimeSpan.FromMinutes(4));
        await Assert.ThrowsAsync<Exception>(() => backedOff.GetAccessTokenAsync("http://api/", CancellationToken.None));
        Assert.Equal(1, requests());
        // Six minutes in total passes the window, so the next call sends the second request and
        // returns the token.
        time.Advance(TimeSpan.FromMinutes(2));
        Assert.Equal(token, await backedOff.GetAccessTokenAsync("http://api/", CancellationToken.None));
    }

    [Fact]
    public async Task Too_many_requests_with_a_retry_after_date_are_retried_once()
    {
        // Retry-After is an absolute date set to now. The test expects one GetAccessTokenAsync
        // call to wait, retry and succeed, using two requests in total.
        var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.AddHours(1)));
        var (manager, _, _, requests, _) = CreateAuthentication(
            new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent("slow down"), Headers = { RetryAfter = new(DateTimeOffset.UtcNow) } },
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$"""{"token":"{{token}}","deviceSecret":"secret"}""") });

        Assert.Equal(token, await manager.GetAccessTokenAsync("http://api/", CancellationToken.None));
        Assert.Equal(2, requests());
    }

    [Fact]
    public void A_32_bit_process_clears_the_connector_id_in_the_view_that_it_reads_it_from()
    {
        var id = Guid.NewGuid();
        var folder = RegistrationTests.DeviceFolder(new JObject { [@"HKEY_LOCAL_MACHINE\SOFTWARE\Best Practice Cloud\Connector"] = new JObject { ["CloudConnectorId"] = id.ToString() } });
        // Two file-backed registries stand for the 64-bit view (registry.json) and the 32-bit view
        // (registry32.json).
        IRegistry view64 = new Stubs.FileRegistry.FileRegistry(Path.Combine(folder, "registry.json")), view32 = new Stubs.FileRegistry.FileRegistry(Path.Combine(folder, "registry32.json"));
        var registry = new Mock<IRegistry>();
        // A 32-bit process's default view is the 32-bit one.
        registry.Setup(r => r.OpenBaseKey(It.IsAny<RegistryHive>(), It.IsAny<RegistryView>()))
            .Returns((RegistryHive hive, RegistryView view) => (view == RegistryView.Registry64 ? view64 : view32).OpenBaseKey(hive, view));
        // The environment mock reports a 64-bit operating system.
        var settings = new SettingsManager(Mock.Of<IEnvironmentInformationRetriever>(environment => environment.Is64BitOperatingSystem), registry.Object);

        Assert.Equal(id, settings.GetCloudConnectorId());
        settings.ClearCloudConnectorId();
        Assert.NotEqual(id, settings.GetCloudConnectorId());
    }

    /// <summary>
    /// Answers every request with the next response from the callback, whatever the request holds,
    /// as an already completed task.
    /// </summary>
    internal sealed class Handler(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(respond());
    }
}
