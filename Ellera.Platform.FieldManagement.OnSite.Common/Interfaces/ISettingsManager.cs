using Ellera.Platform.FieldManagement.OnSite.Common.Constants;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
/// Contract for reading and saving device settings, identifiers and the stored encrypted key
/// material. The encrypted getters return null when no value has been saved, so callers must treat
/// null as nothing stored before decrypting. A default Guid from GetMachineGuid means no machine
/// guid was found. GetMaintenanceRunId returns the current run id by default and advances it only
/// when increment is true, so a call meant only to read must leave increment false or it will use
/// up an id. SaveLastAdvancedDeviceState saves the current time when no value is passed, so
/// omitting the argument records the upload as happening now. The resilient file encryption key and
/// its entropy are kept as separate settings, so both must be saved together to stay consistent.
/// GetInstallTrigger returns null when no trigger is set.
/// </summary>
public interface ISettingsManager
{
	#region CloudConnectorId

	/// <summary>
	///     Gets the CloudConnectorId
	/// </summary>
	/// <returns>The CloudConnectorId</returns>
	Guid GetCloudConnectorId();

	/// <summary>
	///     Clears out the CloudConnectorId setting
	/// </summary>
	void ClearCloudConnectorId();

	#endregion

	#region FieldConfigurationUrl

	/// <summary>
	///     Returns the FieldConfigurationUrl
	/// </summary>
	/// <returns></returns>
	Uri FieldConfigurationUrl { get; }

	/// <summary>
	///     Gets the FieldConfigurationUrl
	/// </summary>
	/// <returns>The FieldConfigurationUrl</returns>
	Uri GetFieldConfigurationUrl();

	#endregion

	/// <summary>
	///     Gets the unique guid representing this machine
	/// </summary>
	/// <returns>unique guid or default if none found</returns>
	Guid GetMachineGuid();

	/// <summary>
	///     Gets the OperatingSystem Version
	/// </summary>
	/// <returns></returns>
	string GetOperatingSystemVersion();

	/// <summary>
	///     Gets the ProfileName
	/// </summary>
	/// <returns>The ProfileName</returns>
	string GetProfileName();

	/// <summary>
	///     Gets the Unique SessionIdentifier for this session.
	/// </summary>
	/// <returns></returns>
	Guid GetSessionId();

	/// <summary>
	///     Saves the web server host port on which the web server must listen.
	/// </summary>
	/// <param name="port">The port to use for the web server.</param>
	void SaveWebServerHostPort(int port);

	/// <summary>
	///     Gets the verbose logging setting
	/// </summary>
	/// <returns>The verbose logging setting</returns>
	bool GetVerboseLogging();

	/// <summary>
	///     Toggles verbose logging on or off
	/// </summary>
	/// <param name="verboseLogging">True to toggle logging on, otherwise false</param>
	void SaveVerboseLogging(bool verboseLogging);

	/// <summary>
	///     Gets the last advanced device state timestamp
	/// </summary>
	/// <returns>A <see cref="DateTime" /> for the most recent advanced device state upload, otherwise <c>null</c></returns>
	DateTime? GetLastAdvancedDeviceState();

	/// <summary>
	///     Saves the last advanced device state upload timestamp.
	///     If <paramref name="lastAdvancedDeviceState" /> is not specified, saves the current timestamp
	/// </summary>
	/// <param name="lastAdvancedDeviceState">The <see cref="DateTime" /> indicating the last advanced device state upload</param>
	void SaveLastAdvancedDeviceState(DateTime? lastAdvancedDeviceState = null);

	/// <summary>
	/// Gets the current install trigger environment variable name. This indicates what process has triggered an install
	/// </summary>
	/// <returns>The value of the install trigger or <c>null</c> wheh not specified</returns>
	string? GetInstallTrigger();

	/// <summary>
	/// Gets the most recent Field Maintenance run
	/// </summary>
	/// <param name="increment">Increments maintenance run id</param>
	/// <returns>The incremented maintenance run id</returns>
	int GetMaintenanceRunId(bool increment = false);

	/// <summary>
	/// Gets the encrypted device secret for this device
	/// </summary>
	/// <returns>The current encrypted device secret value</returns>
	byte[]? GetEncryptedDeviceSecret();

	/// <summary>
	/// Stores the provided encrypted device secret value
	/// </summary>
	/// <param name="encryptedValue">The value to store for the encrypted device secret</param>
	void SaveEncryptedDeviceSecret(byte[] encryptedValue);

	/// <summary>
	/// Gets the current encrypted resilient file encryption key
	/// </summary>
	/// <returns>The current encrypted resilient file encryption key value</returns>
	byte[]? GetEncryptedResilientFileEncryptionKey();

	/// <summary>
	/// Stores the provided encrypted resilient file encryption key
	/// </summary>
	/// <param name="encryptedValue">The value to store for the resilient file encryption key</param>
	void SaveEncryptedResilientFileEncryptionKey(byte[] encryptedValue);

	/// <summary>
	/// Gets the current encrypted resilient file entropy value
	/// </summary>
	/// <returns>The current encrypted resilient file encryption key entropy value</returns>
	byte[]? GetEncryptedResilientFileEntropy();

	/// <summary>
	/// Stores the provided encrypted resilient file entropy value
	/// </summary>
	/// <param name="encryptedValue">The value to store for the resilient file entropy</param>
	void SaveEncryptedResilientFileEntropy(byte[] encryptedValue);
}
