using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Serialisation;
using Ellera.Platform.FieldManagement.Models;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Calls the Field Management Api for this device through the authenticated client, at the base
/// url that the field configuration names.
/// </summary>
[ObfuscateTo("FieldManagementApiManager")]
public class FieldManagementApiManager(
    IHttpClientFactory httpClientFactory,
    IFieldManagementApiUrlProvider fieldManagementApiUrlProvider,
    ISettingsManager settingsManager,
    ILogger<FieldManagementApiManager> logger) : IFieldManagementApiManager
{
    private readonly IFieldManagementApiUrlProvider _fieldManagementApiUrlProvider = fieldManagementApiUrlProvider.MustNotBeNull();
    private readonly ISettingsManager _settingsManager = settingsManager.MustNotBeNull();
    private readonly ILogger<FieldManagementApiManager> _logger = logger.MustNotBeNull();
    /// <summary>
    /// One authenticated client is created at construction and disposed by Dispose.
    /// </summary>
    private readonly HttpClient _httpClient = httpClientFactory.MustNotBeNull().CreateClient(HttpClientNames.Authenticated);

    /// <summary>
    /// Upload calls post the body as UTF-8 JSON using the shared serialiser settings.
    /// </summary>
    public Task UploadStateAsync(JObject status, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "state", status, cancellationToken);

    public Task UploadStatusAsync(FieldDeviceStatus status, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "status", status, cancellationToken);

    /// <summary>
    /// Null on any failure, so that the caller falls back on its cached or default configuration.
    /// </summary>
    public async Task<FieldConfiguration?> GetFieldConfigurationAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var response = await SendAsync(HttpMethod.Get, "configuration", null, cancellationToken).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<FieldConfiguration>(
                await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), Defaults.JsonSerializerSettings);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Unable to get the Field Configuration from the Field Management Api.");
            return null;
        }
    }

    /// <summary>
    /// Unlike the configuration call, failures here are not caught and reach the caller.
    /// </summary>
    public async Task<Uri?> GetDeviceContainerSasTokenAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, "sasToken", null, cancellationToken).ConfigureAwait(false);
        return JsonConvert.DeserializeObject<Uri>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), Defaults.JsonSerializerSettings);
    }

    public Task UploadPropertiesAsync(FieldDevicePropertiesUploadRequest properties, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "properties", properties, cancellationToken);

    public async Task<bool> HealthCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The base URL is resolved with standard URI rules. A base ending in /api/ gives
            // /api/health, while a base ending in /api without the slash gives /health.
            using var response = await _httpClient.GetAsync(new Uri(new Uri(_fieldManagementApiUrlProvider.FieldManagementApiBaseUrl), "health"), cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "The Field Management Api health check failed.");
            return false;
        }
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Returns only successful responses, which the caller owns and must dispose. A failed response
    /// is disposed here before throwing.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Every call goes under devices/{cloud connector id}/ and is resolved against the base URL
        // the same way as the health check.
        using var request = new HttpRequestMessage(method,
            new Uri(new Uri(_fieldManagementApiUrlProvider.FieldManagementApiBaseUrl), $"devices/{_settingsManager.GetCloudConnectorId()}/{path}"));
        if (body is not null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body, Defaults.JsonSerializerSettings), Encoding.UTF8, "application/json");
        }

        var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            using (response)
            {
                // The exception carries the status code. GetFieldConfigurationAsync turns it into
                // null, as it does with any other error.
                throw new HttpRequestException($"{method} {request.RequestUri} answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
            }
        }

        return response;
    }
}
