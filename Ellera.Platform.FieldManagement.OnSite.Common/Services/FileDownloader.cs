/*
 * Fetches files and JSON documents over one HttpClient. Components are written to download files
 * chosen by IFileAssistant and optionally unzipped, and the resulting file is stored back on the
 * LocalComponent. The field configuration is read from the URL given by ISettingsManager and
 * deserialised with Newtonsoft.Json. DownloadFileAsync reuses an existing file, so repeat
 * component downloads are skipped. Two health checks probe the same configuration URL, one with
 * HEAD and one with GET. Disposing this class disposes the HttpClient it was given.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Extensions;
using Ellera.FieldComponentLibrary.Serialisation;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("FileDownloader")]
public class FileDownloader : IFileDownloader, IDisposable
{
    private bool _disposed;
    private readonly IFileAssistant _fileAssistant;
    private readonly HttpClient _httpClient;
    private readonly ILogger<FileDownloader> _logger;
    private readonly ISettingsManager _settingsManager;

    public FileDownloader(IFileAssistant fileAssistant, HttpClient httpClient, ISettingsManager settingsManager,
        ILogger<FileDownloader> logger)
    {
        _fileAssistant = fileAssistant.MustNotBeNull();
        _httpClient = httpClient.MustNotBeNull();
        _settingsManager = settingsManager.MustNotBeNull();
        _logger = logger.MustNotBeNull();
    }

    /// <summary>
    /// The flag makes repeated calls harmless, and the HttpClient is disposed only when disposing
    /// is true.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
                _httpClient?.Dispose();
            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Leaves localComponent.File unset when the download reports failure; HTTP errors and
    /// cancellation from DownloadFileAsync are not caught and reach the caller. A zipped component
    /// with extraction requested must name its executable, which is looked up inside the extracted
    /// directory; otherwise File is the downloaded file itself.
    /// </summary>
    public async Task DownloadComponentAsync<TEntity>(LocalComponent<TEntity> localComponent,
        Boolean extractComponentIfZipped, CancellationToken stoppingToken)
        where TEntity : Component
    {
        _logger.LogDebug("Attempting to download component {component}", localComponent);

        var sourceFile = _fileAssistant.GetDownloadFile(localComponent.Component);

        var success = await DownloadFileAsync(localComponent.Component.DownloadUrl, sourceFile, stoppingToken)
            .ConfigureAwait(false);
        if (!success)
        {
            _logger.LogError("Error downloading component {component} from {url}", localComponent,
                localComponent.Component.DownloadUrl);
            return;
        }

        var shouldExtractComponent = localComponent.Component.IsZipped() && extractComponentIfZipped;
        if (shouldExtractComponent)
        {
            localComponent.Component.ExecutableName.MustNotBeNullOrEmpty();
            var directory = _fileAssistant.ExtractFile(sourceFile);
            localComponent.File = _fileAssistant.GetFile(directory, localComponent.Component.ExecutableName);
            return;
        }

        localComponent.File = sourceFile;
    }

    /// <summary>
    /// Downloads one component at a time in collection order. A null or empty collection throws,
    /// and an exception on one component stops the rest.
    /// </summary>
    public async Task DownloadComponentsAsync<TEntity>(ICollection<LocalComponent<TEntity>> localComponents,
        Boolean extractComponentIfZipped, CancellationToken stoppingToken)
        where TEntity : Component
    {
        localComponents.MustNotBeNullOrEmpty();
        _logger.LogDebug("{count} components to download", localComponents.Count);

        foreach (var localComponent in localComponents)
            await DownloadComponentAsync(localComponent, extractComponentIfZipped, stoppingToken)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null only when the body deserialises to null; network errors and non-success
    /// statuses from DownloadJsonFileAsync reach the caller instead.
    /// </summary>
    public async Task<FieldConfiguration> DownloadFieldConfigurationAsync(CancellationToken stoppingToken)
    {
        var url = _settingsManager.GetFieldConfigurationUrl();

        _logger.LogTrace("Downloading field configuration from {url}.", url);

        var fieldConfiguration = await DownloadJsonFileAsync<FieldConfiguration>(url, stoppingToken)
            .ConfigureAwait(false);

        if (fieldConfiguration == null)
        {
            _logger.LogWarning("Could not download field configuration from {url}.", url);
            return null;
        }

        return fieldConfiguration;
    }

    public async Task<bool> DownloadFileAsync(Uri sourceUrl, IFileInfo destinationFile, CancellationToken stoppingToken)
    {
        sourceUrl.MustNotBeNull();
        sourceUrl.MustBeAbsoluteUri();
        destinationFile.MustNotBeNull();

        // An existing file counts as success and is never checked again; a failed or empty
        // download below removes its file, so only a completed download is reused.
        if (destinationFile.Exists)
        {
            _logger.LogDebug("Skipped downloading from url {url} to file \"{file}\" as the file already exists.",
                sourceUrl, destinationFile);
            return true;
        }

        _logger.LogDebug("Downloading from url {url} to file \"{file}\".", sourceUrl, destinationFile);

        // The response is disposed when the block ends, on every path, including the false return
        // for an empty body.
        using (var response = await _httpClient.GetAsync(sourceUrl, stoppingToken).ConfigureAwait(false))
        {
            // A non-success status throws here, before any file is created, so a failed request
            // leaves no file behind.
            response.EnsureSuccessStatusCode();

            // CreateNew throws instead of overwriting if a file with this name appears between the
            // Exists check and this call.
            await using var fileStream = _fileAssistant.GetFileStream(destinationFile.FullName, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);
            try
            {
                await response.Content.CopyToAsync(fileStream, stoppingToken).ConfigureAwait(false);
            }
            catch
            {
                // A copy interrupted by cancellation or a network error leaves no partial file.
                fileStream.Close();
                destinationFile.Delete();
                throw;
            }

            // Closing flushes the stream, and Refresh reloads the cached Exists and Length, so the
            // checks below see the bytes actually written.
            fileStream.Close();
            destinationFile.Refresh();


            // An empty body counts as a failure, and the zero-length file is removed so the next
            // call downloads again.
            if (destinationFile == null || !destinationFile.Exists || destinationFile.Length == 0)
            {
                _logger.LogError("An error occurred downloading from url {url} to file \"{file}\".", sourceUrl,
                    destinationFile.FullName);
                destinationFile.Delete();
                return false;
            }

            _logger.LogDebug("Successfully downloaded file \"{file}\" ({size} bytes).", destinationFile.FullName,
                destinationFile.Length);
            return true;
        }
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so a null result comes only from the body
    /// itself, for instance the JSON literal null, and that case is logged as an error.
    /// </summary>
    public async Task<T> DownloadJsonFileAsync<T>(Uri sourceUrl, CancellationToken stoppingToken) where T : class
    {
        sourceUrl.MustNotBeNull();
        sourceUrl.MustBeAbsoluteUri();

        _logger.LogTrace("Downloading file from {url}.", sourceUrl);

        var response = await _httpClient.GetStringAsync(sourceUrl, stoppingToken).ConfigureAwait(false);
        var deserializedObject = JsonConvert.DeserializeObject<T>(response, Defaults.JsonSerializerSettings);

        if (deserializedObject != null)
            _logger.LogTrace("Successfully downloaded file from {url}.", sourceUrl);
        else
            _logger.LogError("Error downloading file from {url}.", sourceUrl);

        return deserializedObject;
    }

    /// <summary>
    /// Any exception, cancellation included, is logged and reported as false. Otherwise the result
    /// is whether the HEAD status is in the 200–299 range.
    /// </summary>
    public async Task<bool> CheckCdnHealthAsync(CancellationToken token)
    {
        var url = _settingsManager.GetFieldConfigurationUrl();
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Head, url);
            var response = await _httpClient.SendAsync(request, token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The CDN [HEAD] check failed.");
            return false;
        }
    }

    /// <summary>
    /// Unlike the HEAD check, a non-success status is returned as a code rather than treated as
    /// failure. Exceptions from sending, such as cancellation or connection errors, reach the
    /// caller.
    /// </summary>
    public async Task<HttpStatusCode> CheckFieldConfigurationHealthAsync(CancellationToken token)
    {
        var url = _settingsManager.GetFieldConfigurationUrl();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        var response = await _httpClient.SendAsync(request, token).ConfigureAwait(false);
        return response.StatusCode;
    }
}
