/*
 * Reads and writes the service's settings in the local machine registry, under a cloud connector
 * key and a public key. Both keys are opened in the registry view that matches the operating
 * system's bitness, and they are created if they are missing. Most getters cache the first value
 * they read in a field, so later changes made outside this instance go unseen. The Save methods
 * for cached values write to both the registry and the field. Several getters store a default when
 * the value is absent: a new GUID, an empty string, "False" or run id 1. Encrypted values are kept
 * as Base64 strings.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Light.GuardClauses;
using Microsoft.Win32;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Marked Windows-only because it depends on Microsoft.Win32 registry types and Windows access
/// control lists.
/// </summary>
[SupportedOSPlatform("windows")]
public class SettingsManager : Interfaces.ISettingsManager
{
	/// <summary>
	/// This is the fallback that GetFieldConfigurationUrl returns when no usable override is
	/// stored, and each access builds a new Uri.
	/// </summary>
	public Uri FieldConfigurationUrl => new Uri(@"https://fielddownloads.example/downloads/field-configuration-v3.0.json", UriKind.Absolute);
	
	private readonly ILogger _logger = Log.ForContext("SourceContext", nameof (SettingsManager));

	/// <summary>
	/// Set once in the constructor and returned by GetSessionId, so two instances in the same
	/// process report different session ids.
	/// </summary>
	private readonly Guid _internalSessionId;
	
	private readonly IRegistry _registryAccessor;
	private readonly IEnvironmentInformationRetriever _environmentInformationRetriever;

	/// <summary>
	/// Guid.Empty means the id has not been loaded; GetCloudConnectorId rejects Guid.Empty and
	/// generates an id instead, so this field is never left at Guid.Empty after a successful read.
	/// </summary>
	private Guid _cachedCloudConnectorId;
	/// <summary>
	/// For this and the next two fields, null means not loaded, while an empty array is a loaded
	/// result meaning nothing is stored, so a missing value is looked up once and then served from
	/// the cache.
	/// </summary>
	private byte[]? _cachedEncryptedDeviceSecret;
	private byte[]? _cachedEncryptedResilientFileEncryptionKey;
	private byte[]? _cachedEncryptedResilientFileEntropy;
	private string? _cachedInstallTrigger;
	/// <summary>
	/// Null means the run id has not been loaded; both GetMaintenanceRunId and SaveMaintenanceRunId
	/// set it.
	/// </summary>
	private int? _cachedMaintenanceRunId;
	private string? _cachedProfileName;

	public SettingsManager(IEnvironmentInformationRetriever environmentInformationRetriever, IRegistry registryAccessor)
	{
		_environmentInformationRetriever = environmentInformationRetriever.MustNotBeNull();
		_registryAccessor = registryAccessor.MustNotBeNull();
		
		_internalSessionId = Guid.NewGuid();
		
		_cachedCloudConnectorId = Guid.Empty;
		_cachedProfileName = null;
	}

	public void ClearCloudConnectorId()
	{
		try
		{
			// The view follows the OS bitness, as in the other accessors, so a 32-bit process on a
			// 64-bit machine clears the id where GetCloudConnectorId reads it.
			using var baseKey = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
			// ReadWriteSubTree is needed for DeleteValue; unlike OpenCloudConnectorKey, this path
			// does not create the key when it is missing.
			using var cloudConnectorRegistryKey = baseKey.OpenSubKey(RegistryKeys.CloudConnector, RegistryKeyPermissionCheck.ReadWriteSubTree);
			if (cloudConnectorRegistryKey == null)
			{
				_logger.Debug("Couldn't find registry entry for {CloudConnector}", RegistryKeys.CloudConnector);

				return;
			}
			
			cloudConnectorRegistryKey.DeleteValue(RegistryKeys.CloudConnectorId);
			// Resetting the cache makes the next GetCloudConnectorId read the registry again;
			// finding no value there, it generates and stores a new id.
			_cachedCloudConnectorId = Guid.Empty;
			
			_logger.Debug("The cloud connector id has been cleared out.");
		}
		catch (Exception e)
		{
			_logger.Debug(e, "Error removing registry details for cloud connector Id using path '{RegistryPath}'", RegistryKeys.CloudConnector);
		}
	}
	
	public Guid GetCloudConnectorId()
	{
		if (_cachedCloudConnectorId != Guid.Empty) return _cachedCloudConnectorId;
		
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);

		var installedCandidateGuid = cloudConnectorRegistryKey.GetValue(RegistryKeys.CloudConnectorId);
		// Only a parseable GUID other than Guid.Empty is accepted; text such as "abc" or an empty
		// GUID falls through and is overwritten with a fresh id.
		if (installedCandidateGuid != null && Guid.TryParse(installedCandidateGuid.ToString(), out var usableGuid) && usableGuid != Guid.Empty) return _cachedCloudConnectorId = usableGuid;

		usableGuid = Guid.NewGuid();
		// The id is stored as a string so the next read can parse it back with Guid.TryParse.
		cloudConnectorRegistryKey.SetValue(RegistryKeys.CloudConnectorId, usableGuid.ToString(), RegistryValueKind.String);

		return _cachedCloudConnectorId = usableGuid;
	}
	
	public Uri GetFieldConfigurationUrl()
	{
		try
		{
			// Opened read-only when the key exists; if it is missing, OpenCloudConnectorKey
			// creates it.
			using var cloudConnectorRegistryKey = OpenCloudConnectorKey(false);
			var installedCandidateUrl = cloudConnectorRegistryKey.GetValue(RegistryKeys.FieldConfigurationFileLocation);
			if (installedCandidateUrl != null)
			{
				var urlString = installedCandidateUrl.ToString();
				// Throwing sends a bad override into the catch below, so a blank or relative value
				// such as "config.json" logs a warning and yields the default instead of failing
				// the caller.
				if (string.IsNullOrWhiteSpace(urlString) || !Uri.IsWellFormedUriString(urlString, UriKind.Absolute)) throw new UriFormatException($@"RegistryKey {RegistryKeys.CloudConnector}\{RegistryKeys.FieldConfigurationFileLocation} contains an invalid fully qualified URL of ""{urlString}""");
			
				return new Uri(urlString);
			}
		}
		catch (Exception e)
		{
			// Registry access failures land here as well, so each of these cases falls back to the
			// default URL.
			_logger.Warning(e, "Failed to read field configuration override so reverting to Production");
		}
		
		return FieldConfigurationUrl;
	}

	public byte[] GetEncryptedDeviceSecret()
	{
		if (_cachedEncryptedDeviceSecret != null) return _cachedEncryptedDeviceSecret;
		
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		
		var registryKeyName = GetEncryptedRegistryKeyName(RegistryKeys.EncryptedDeviceSecret);
		var installedCandidateEncryptedDeviceSecret = cloudConnectorRegistryKey.GetValue(registryKeyName)?.ToString();

		// If the stored text is not valid Base64, FromBase64String throws to the caller and
		// nothing is cached; when no text is stored, an empty array is cached instead.
		return _cachedEncryptedDeviceSecret = !string.IsNullOrEmpty(installedCandidateEncryptedDeviceSecret) ? System.Convert.FromBase64String(installedCandidateEncryptedDeviceSecret) : Array.Empty<byte>() ;
	}

	/// <summary>
	/// While a debugger is attached, ":" and the current user name are appended, so a value name N
	/// becomes "N:&lt;user&gt;", and a debug session reads and writes its own copies apart from the
	/// unsuffixed values.
	/// </summary>
	private string GetEncryptedRegistryKeyName(string keyName)
	{
		var result = keyName;
		if (Debugger.IsAttached) result += ":" + _environmentInformationRetriever.UserName;
		return result;
	}

	public byte[] GetEncryptedResilientFileEncryptionKey()
	{
		if (_cachedEncryptedResilientFileEncryptionKey != null) return _cachedEncryptedResilientFileEncryptionKey;
		
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		
		var registryKeyName = GetEncryptedRegistryKeyName(RegistryKeys.EncryptedResilientFileEncryptionKey);
		var installedCandidateEncryptedResilientFileEncryptionKey = cloudConnectorRegistryKey.GetValue(registryKeyName)?.ToString();

		// Uses the same caching, naming and Base64 handling as GetEncryptedDeviceSecret, under its
		// own value name.
		return _cachedEncryptedResilientFileEncryptionKey = !string.IsNullOrEmpty(installedCandidateEncryptedResilientFileEncryptionKey) ? System.Convert.FromBase64String(installedCandidateEncryptedResilientFileEncryptionKey) : Array.Empty<byte>() ;
	}

	public byte[] GetEncryptedResilientFileEntropy()
	{
		if (_cachedEncryptedResilientFileEntropy != null) return _cachedEncryptedResilientFileEntropy;
		
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		
		var registryKeyName = GetEncryptedRegistryKeyName(RegistryKeys.EncryptedResilientFileEntropy);
		var installedCandidateEncryptedResilientFileEntropy = cloudConnectorRegistryKey.GetValue(registryKeyName)?.ToString();

		// Uses the same caching, naming and Base64 handling as GetEncryptedDeviceSecret, under its
		// own value name.
		return _cachedEncryptedResilientFileEntropy = !string.IsNullOrEmpty(installedCandidateEncryptedResilientFileEntropy) ? System.Convert.FromBase64String(installedCandidateEncryptedResilientFileEntropy) : Array.Empty<byte>() ;
	}

	public string GetInstallTrigger()
	{
		if (_cachedInstallTrigger != null) return _cachedInstallTrigger;
		
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		var installedCandidateInstallTrigger = cloudConnectorRegistryKey.GetValue(RegistryKeys.InstallTrigger);
		if (installedCandidateInstallTrigger != null)
		{
			var installTrigger = installedCandidateInstallTrigger.ToString();
			if (!string.IsNullOrWhiteSpace(installTrigger)) return _cachedInstallTrigger = installTrigger;
		}
			
		// A missing or whitespace-only value is replaced in the registry by an empty string, and
		// the empty string is cached, so later calls return it without reading the registry.
		cloudConnectorRegistryKey.SetValue(RegistryKeys.InstallTrigger, string.Empty, RegistryValueKind.String);
		return _cachedInstallTrigger = string.Empty;
	}

	public DateTime? GetLastAdvancedDeviceState()
	{
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		
		var installed = cloudConnectorRegistryKey.GetValue(RegistryKeys.LastAdvancedDeviceState);
		// Only the round-trip "O" format that SaveLastAdvancedDeviceState writes is accepted, and
		// RoundtripKind keeps the stored UTC or local kind. The empty string saved for null fails
		// to parse and returns null. Nothing is cached, so each call reads the registry.
		if (installed != null && DateTime.TryParseExact(installed.ToString(), "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsedDateTime)) return parsedDateTime;

		return null;
	}
	
	/// <summary>
	/// Null-conditional steps mean that a missing key, a missing value or an unparseable value
	/// returns Guid.Empty rather than throwing; this method writes nothing.
	/// </summary>
	public Guid GetMachineGuid()
	{
		var guid = Guid.Empty;
		using var baseKey = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
		using var cryptographyRegistryKey = baseKey?.OpenSubKey(RegistryKeys.MachinePath, false);
		var candidateMachineGuid = cryptographyRegistryKey?.GetValue(RegistryKeys.MachineGuidKey);
		if (candidateMachineGuid != null && Guid.TryParse(candidateMachineGuid.ToString(), out var usableMachineGuid) && usableMachineGuid != Guid.Empty)
		{
			guid = usableMachineGuid;
		}

		return guid;
	}

	/// <summary>
	/// Trace: if nothing is stored, 1 is saved and returned whatever increment is. If 5 is stored
	/// and increment is true, 6 is saved, cached and returned. A stored -3 is clamped to 0, and
	/// incrementing then gives 1. The cache check runs before increment is looked at, so
	/// incrementing happens at most on the call that loads the value.
	/// </summary>
	public int GetMaintenanceRunId(bool increment = false)
	{
		if (_cachedMaintenanceRunId != null) return _cachedMaintenanceRunId.Value;
		
		using var publicFieldComputingToolsRegistryKey = OpenPublicKey(true);

		// Any stored value that is not a boxed int, such as a string "5", becomes null here and
		// takes the missing-value path.
		var runIdCandidate = publicFieldComputingToolsRegistryKey.GetValue(RegistryKeys.MaintenanceRunId) as int?;

		if (runIdCandidate is null)
		{
			return SaveMaintenanceRunId(1);
		}

		if (runIdCandidate is < 0) runIdCandidate = 0;

		if (increment)
		{
			runIdCandidate += 1;
			SaveMaintenanceRunId(runIdCandidate.Value);
		}
		
		_cachedMaintenanceRunId = runIdCandidate;

		return runIdCandidate.Value;
	}

	public string GetOperatingSystemVersion()
	{
		return _environmentInformationRetriever.OperatingSystem.Version.ToString();
	}

	public string GetProfileName()
	{
		if (_cachedProfileName != null) return _cachedProfileName;
		
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		var installedCandidateProfileName = cloudConnectorRegistryKey.GetValue(RegistryKeys.Profile);
		if (installedCandidateProfileName != null)
		{
			var profileName = installedCandidateProfileName.ToString();
			if (!string.IsNullOrWhiteSpace(profileName)) return _cachedProfileName = profileName;
		}
			
		// Follows the same pattern as GetInstallTrigger: a blank or missing profile is stored and
		// cached as an empty string.
		cloudConnectorRegistryKey.SetValue(RegistryKeys.Profile, string.Empty, RegistryValueKind.String);
		return _cachedProfileName = string.Empty;
	}

	public Guid GetSessionId()
	{
		return _internalSessionId;
	}
	
	public bool GetVerboseLogging()
	{
		try
		{
			using var publicRegistryKey = OpenPublicKey(true);
			var registryValue = publicRegistryKey.GetValue(RegistryKeys.VerboseLogging);
			if (registryValue == null)
			{
				// A missing value is written as "False" and false is returned.
				publicRegistryKey.SetValue(RegistryKeys.VerboseLogging, "False", RegistryValueKind.String);
				return false;
			}

			// Any text that bool.TryParse rejects, such as "1", falls through to false and leaves
			// the registry unchanged.
			if (bool.TryParse(registryValue.ToString(), out var verboseLogging)) return verboseLogging;
		}
		catch (Exception e)
		{
			_logger.Error(e, "Unable to read verbose logging setting from the public registry key");
		}

		return false;
	}
	
	/// <summary>
	/// If the subkey is absent, CreateSubKey creates it whatever allowWriting is. The base key is
	/// disposed on return, and the caller owns and disposes the returned subkey.
	/// </summary>
	private IRegistryKey OpenCloudConnectorKey(bool allowWriting)
	{
		using var localMachineRegistryKey = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

		return localMachineRegistryKey.OpenSubKey(RegistryKeys.CloudConnector, allowWriting) ?? localMachineRegistryKey.CreateSubKey(RegistryKeys.CloudConnector);
	}
	
	private IRegistryKey OpenPublicKey(bool allowWriting)
	{
		using var localMachineRegistryKey = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

		var publicFieldComputingTools = localMachineRegistryKey.OpenSubKey(RegistryKeys.PublicPath, allowWriting);

		// The rule grants authenticated users ExecuteKey (read) access. Because it is InheritOnly
		// with container and object inheritance, it applies to what lies below the key and not to
		// the key itself.
		var registrySecurity = new RegistrySecurity();
		var authenticatedUserSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
		registrySecurity.AddAccessRule(new RegistryAccessRule(authenticatedUserSecurityIdentifier, RegistryRights.ExecuteKey, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
		
		if (publicFieldComputingTools != null)
		{
			// Every open, reads included, applies this descriptor to the existing key.
			publicFieldComputingTools.SetAccessControl(registrySecurity);
		}
		else
		{
			publicFieldComputingTools = localMachineRegistryKey.CreateSubKey(RegistryKeys.PublicPath, RegistryKeyPermissionCheck.Default, registrySecurity);
		}

		return publicFieldComputingTools;
	}

	public void SaveEncryptedDeviceSecret(byte[] encryptedValue)
	{
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);

		var registryKeyName = GetEncryptedRegistryKeyName(RegistryKeys.EncryptedDeviceSecret);
		cloudConnectorRegistryKey.SetValue(registryKeyName, System.Convert.ToBase64String(encryptedValue), RegistryValueKind.String);
		// The array passed in is cached by reference after Base64 encoding under the same value
		// name the getter reads, so a later Get returns that same array.
		_cachedEncryptedDeviceSecret = encryptedValue;
	}

	public void SaveEncryptedResilientFileEncryptionKey(byte[] encryptedValue)
	{
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);

		var registryKeyName = GetEncryptedRegistryKeyName(RegistryKeys.EncryptedResilientFileEncryptionKey);
		cloudConnectorRegistryKey.SetValue(registryKeyName, System.Convert.ToBase64String(encryptedValue), RegistryValueKind.String);
		_cachedEncryptedResilientFileEncryptionKey = encryptedValue;
	}

	public void SaveEncryptedResilientFileEntropy(byte[] encryptedValue)
	{
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);

		var registryKeyName = GetEncryptedRegistryKeyName(RegistryKeys.EncryptedResilientFileEntropy);
		cloudConnectorRegistryKey.SetValue(registryKeyName, System.Convert.ToBase64String(encryptedValue), RegistryValueKind.String);
		_cachedEncryptedResilientFileEntropy = encryptedValue;
	}

	public void SaveLastAdvancedDeviceState(DateTime? lastAdvancedDeviceState = null)
	{
		using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
		
		// Null is stored as an empty string, which GetLastAdvancedDeviceState reads back as null;
		// other values are written in round-trip "O" format.
		cloudConnectorRegistryKey.SetValue(RegistryKeys.LastAdvancedDeviceState, lastAdvancedDeviceState?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty, RegistryValueKind.String);
	}

	private int SaveMaintenanceRunId(int value)
	{
		// Negative values are clamped to 0, matching the clamp in GetMaintenanceRunId. The value
		// is stored as a DWord so that the "as int?" read there recognises it.
		if (value < 0) value = 0;
		
		using var publicFieldComputingToolsRegistryKey = OpenPublicKey(true);

		publicFieldComputingToolsRegistryKey.SetValue(RegistryKeys.MaintenanceRunId, value, RegistryValueKind.DWord);

		_cachedMaintenanceRunId = value;
			
		_logger.Verbose("{key} has been updated to {value}", RegistryKeys.MaintenanceRunId, value);

		return value;
	}
	
	public void SaveVerboseLogging(bool verboseLogging)
	{
		try
		{
			using var publicRegistryKey = OpenPublicKey(true);
			// This setting is not cached, so the next GetVerboseLogging call reads the new value
			// from the registry.
			publicRegistryKey.SetValue(RegistryKeys.VerboseLogging, verboseLogging,
				RegistryValueKind.String);
		}
		catch (Exception e)
		{
			_logger.Error(e, "Unable to save verbose logging setting to the public registry key");
		}
	}

	/// <summary>
	/// The port is written to both keys in separate try blocks, so a failure on one key does not
	/// stop the write to the other; errors are logged and not thrown.
	/// </summary>
	public void SaveWebServerHostPort(int port)
	{
		try
		{
			using var cloudConnectorRegistryKey = OpenCloudConnectorKey(true);
			cloudConnectorRegistryKey.SetValue(RegistryKeys.WebServerHostPort, port, RegistryValueKind.String);
		}
		catch (Exception e)
		{
			_logger.Error(e, "Unable to write the host port to the cloud connector registry key");
		}

		try
		{
			using var publicRegistryKey = OpenPublicKey(true);
			publicRegistryKey.SetValue(RegistryKeys.WebServerHostPort, port, RegistryValueKind.String);
		}
		catch (Exception e)
		{
			_logger.Error(e, "Unable to write the host port to the public registry key");
		}
	}
}
