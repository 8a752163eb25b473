using Ellera.Platform.FieldManagement.Models;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstractions for dealing with FieldManagement api operations
/// </summary>
public interface IFieldManagementApiManager : IDisposable
{
	/// <summary>
	///     Uploads the <see cref="FieldDeviceState" /> for this device
	/// </summary>
	/// <param name="status"><see cref="JObject" /> containing the <see cref="FieldDeviceState" /> stats to be uploaded</param>
	/// <param name="cancellationToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns>The <see cref="Task" /> signalling completion of the operation</returns>
	Task UploadStateAsync(JObject status, CancellationToken cancellationToken);

	/// <summary>
	///     Uploads the <see cref="FieldDeviceStatus" /> for this device
	/// </summary>
	/// <param name="status"><see cref="FieldDeviceStatus" /> containing the status to be uploaded</param>
	/// <param name="cancellationToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns>The <see cref="Task" /> signalling completion of the operation</returns>
	Task UploadStatusAsync(FieldDeviceStatus status, CancellationToken cancellationToken);

	/// <summary>
	///     Retrieves the <see cref="FieldConfiguration" /> for this device
	/// </summary>
	/// <param name="cancellationToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns>The <see cref="Task" /> that was started</returns>
	Task<FieldConfiguration?> GetFieldConfigurationAsync(CancellationToken cancellationToken);

	/// <summary>
	///     Retrieves a <see cref="Uri" /> containing a SAS token for this device's blob container
	/// </summary>
	/// <param name="cancellationToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns>The <see cref="Task" /> that was started</returns>
	Task<Uri?> GetDeviceContainerSasTokenAsync(CancellationToken cancellationToken);

	/// <summary>
	///     Uploads a <see cref="FieldDevicePropertiesUploadRequest" /> containing properties to upload for a device
	/// </summary>
	/// <param name="properties">The <see cref="FieldDevicePropertiesUploadRequest" /> to send to the Api</param>
	/// <param name="cancellationToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns>The <see cref="Task" /> signalling completion of the operation</returns>
	Task UploadPropertiesAsync(FieldDevicePropertiesUploadRequest properties, CancellationToken cancellationToken);

	/// <summary>
	///     Checks general Api health
	/// </summary>
	/// <param name="cancellationToken"><see cref="CancellationToken" /> signalling that operation should be aborted</param>
	/// <returns>The <see cref="Task" /> signalling completion of the operation</returns>
	Task<bool> HealthCheckAsync(CancellationToken cancellationToken);
}
