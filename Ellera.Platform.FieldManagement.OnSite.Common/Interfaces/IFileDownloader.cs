using System.IO.Abstractions;
using System.Net;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstractions for downloading files
/// </summary>
public interface IFileDownloader : IDisposable
{
	/// <summary>
	///     Downloads the specified <typeparamref name="TEntity" /> to the specified
	///     <paramref name="localComponent" />
	/// </summary>
	/// <typeparam name="TEntity">The component to download remote file for</typeparam>
	/// <param name="localComponent">The Local Component entity with reference to a remote component</param>
	/// <param name="extractComponentIfZipped">True to extract component if zipped otherwise false</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>A task signifying completion of download</returns>
	Task DownloadComponentAsync<TEntity>(LocalComponent<TEntity> localComponent, bool extractComponentIfZipped,
			CancellationToken stoppingToken)
			where TEntity : Component;

	/// <summary>
	///     Downloads the specified <typeparamref name="TEntity" />
	/// </summary>
	/// <typeparam name="TEntity">The component(s) to download remote file for</typeparam>
	/// <param name="localComponents">The Local Component entities with reference to remote components</param>
	/// <param name="extractComponentIfZipped">True to extract component if zipped otherwise false</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>A task signifying completion of download</returns>
	Task DownloadComponentsAsync<TEntity>(ICollection<LocalComponent<TEntity>> localComponents, bool extractComponentIfZipped,
			CancellationToken stoppingToken)
			where TEntity : Component;

	/// <summary>
	///     Downloads the field configuration file for the specified <paramref name="sourceUrl" /> to the specified
	///     <paramref name="destinationFile" />
	/// </summary>
	/// <param name="sourceUrl">The url of the file to download</param>
	/// <param name="destinationFile">The output file path</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns><c>true</c> if successfully downloaded otherwise <c>false</c></returns>
	Task<bool> DownloadFileAsync(Uri sourceUrl, IFileInfo destinationFile, CancellationToken stoppingToken);

	/// <summary>
	///     Downloads the JSON file specified by <paramref name="sourceUrl" /> to a <typeparamref name="T" /> object
	/// </summary>
	/// <typeparam name="T">The Type to Deserialize the JSON file to</typeparam>
	/// <param name="sourceUrl">The url of the file to download</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>An object of <typeparamref name="T" /> if file was successfully downloaded otherwise <c>null</c></returns>
	Task<T?> DownloadJsonFileAsync<T>(Uri sourceUrl, CancellationToken stoppingToken) where T : class;

	/// <summary>
	///     Downloads the field configuration
	/// </summary>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>A FieldConfiguration object if the configuration file was successfully downloaded otherwise <c>null</c></returns>
	Task<FieldConfiguration?> DownloadFieldConfigurationAsync(CancellationToken stoppingToken);

	/// <summary>
	///     Performs a health check of the CDN by attempting to connect to a hosted configuration file
	/// </summary>
	/// <param name="token">Cancellation Token</param>
	/// <returns><c>True</c> if connection successfully established, otherwise <c>false</c></returns>
	Task<bool> CheckCdnHealthAsync(CancellationToken token);

	/// <summary>
	/// Checks the health of the field configuration endpoint by making a HEAD request.
	/// This method is specifically designed to verify if the Field Configuration endpoint is healthy.
	/// </summary>
	/// <param name="token">Cancellation Token</param>
	/// <returns>The HTTP status code from the Field Configuration endpoint</returns>
	Task<HttpStatusCode> CheckFieldConfigurationHealthAsync(CancellationToken token);
}
