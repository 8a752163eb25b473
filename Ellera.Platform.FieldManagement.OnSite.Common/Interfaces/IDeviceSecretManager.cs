namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Stores and retrieves the device secret, protected on this device
/// </summary>
public interface IDeviceSecretManager
{
	Task StoreDeviceSecretAsync(string secret, CancellationToken cancellationToken);

	Task<string> RetrieveDeviceSecretAsync(CancellationToken cancellationToken);

	void ClearCachedSecret();
}
