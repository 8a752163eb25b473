namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
/// Holds key material, so callers own its disposal and should dispose it once the keys are no
/// longer needed.
/// </summary>
public interface IEncryptionKeyManager : IDisposable
{
	/// <summary>
	///     Clears the cache of any previously stored encryption keys and resilient encryption entropy.
	/// </summary>
	void ClearCache();

	/// <summary>
	///     Generates new encryption keys and entropy for the device.
	/// </summary>
	Task GenerateEncryptionKeysAsync(bool resetResilientFileEncryptionKey = true, CancellationToken cancellationToken = default);

	/// <summary>
	///     Retrieves the resilient file encryption key, initializing it if necessary.
	/// </summary>
	Task<byte[]> RetrieveResilientFileEncryptionKeyAsync(CancellationToken cancellationToken = default);

	/// <summary>
	///     Stores the specified resilient file encryption key value.
	/// </summary>
	Task StoreResilientFileEncryptionKeyAsync(byte[] value, CancellationToken cancellationToken = default);
}
