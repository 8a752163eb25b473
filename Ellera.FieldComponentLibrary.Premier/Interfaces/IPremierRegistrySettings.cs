using System.Diagnostics.CodeAnalysis;
using Ellera.FieldComponentLibrary.Premier.Models;

namespace Ellera.FieldComponentLibrary.Premier.Interfaces;

/// <summary>
/// Most getters return null when a value is unset rather than throwing, so callers must check.
/// GetSecureConfig is the exception and falls back to default credentials when nothing is stored.
/// GetInstallType returns null when no install type is recorded, which suggests a non-PREMIER
/// database. Compare its result with PremierRegistryValues.ClientInstallType (1) or
/// ServerInstallType (0). Passing null to SetSecureConfig or SetSecureConfigApiKey wipes the stored
/// value. Stored values are DPAPI-protected, so they can be read back only where DPAPI can
/// unprotect them.
/// </summary>
public interface IPremierRegistrySettings
{
    /// <summary>
    /// Gets the Database Connector hostname stored in the registry for the configured PREM data
    /// source (<c>BpCredsApiHostName</c>), if one has been set.
    /// </summary>
    /// <param name="dataSourceOrHost">
    /// The data source (or host portion of one) to look the hostname up under. When omitted, the
    /// first configured PREM data source from the registry is used, or <c>127.0.0.1\BPSINSTANCE</c>
    /// when none is configured.
    /// </param>
    /// <returns>The stored hostname for the data source, or null if none has been set.</returns>
    [return: MaybeNull]
    string GetBpCredsApiHostName(string? dataSourceOrHost = null);

    /// <summary>
    /// Gets the Database Connector port stored in the registry (<c>BpCredsApiPort</c>).
    /// </summary>
    /// <returns>The Database Connector port.</returns>
    int GetBpCredsApiPort();

    /// <summary>
    /// Gets the value of a specific PREM database property/registry key, or null if it has not been
    /// set.
    /// </summary>
    /// <param name="key">The registry key name to retrieve (e.g. <c>Version</c>)</param>
    [return: MaybeNull]
    string GetDatabaseProperty(string key);

    /// <summary>
    /// Gets the Halo path in the registry, if it has been set. This is checked for existence,
    /// so if someone is running Halo back-office on a x32 machine, the path WILL be returned.
    /// </summary>
    /// <returns>The string of the path</returns>
    [return: MaybeNull]
    string GetHaloPath();

    /// <summary>
    /// Gets the install type of the PREM installation. If the client or server installation type
    /// is not returned, this likely means that the database is not a PREMIER database.
    /// </summary>
    /// <returns>
    /// An <see cref="int"/> representing the install type or null if the install type is not
    /// specified
    /// </returns>
    int? GetInstallType();

    /// <summary>
    /// Retrieves all available registry values related to data sources.
    /// </summary>
    /// <returns>An <see cref="IReadOnlyList{T}" /> of the data source IP addresses</returns>
    IReadOnlyList<string> GetPremierDataSources();

    /// <summary>
    /// Gets the stored Database Connector <see cref="DatabaseConnectorDbCredential"/> credentials
    /// from the registry (<c>SecureConfig</c>), DPAPI-unprotected. When no credentials have been
    /// stored, it falls back to presuming the (default) SQL server credentials and returns those.
    /// </summary>
    IReadOnlyList<DatabaseConnectorDbCredential> GetSecureConfig();

    /// <summary>
    /// Gets the Database Connector Device API key stored in the registry
    /// (<c>SecureConfigApiKey</c>), DPAPI-unprotected, or null if none is stored.
    /// </summary>
    [return: MaybeNull]
    string GetSecureConfigApiKey();

    /// <summary>
    /// Determines whether the machine is a Premier client installation.
    /// </summary>
    /// <returns>True if it is a client install</returns>
    bool IsClientInstall();

    /// <summary>
    /// Determines whether the machine is a Premier server installation.
    /// </summary>
    /// <returns>True if it is a server install</returns>
    bool IsServerInstall();

    /// <summary>
    /// Sets new Database Connector credentials to the registry (<c>SecureConfig</c>), DPAPI-protected,
    /// and to the common machine-level location used by the Database Connector.
    /// </summary>
    /// <param name="databaseCredentials">The credentials to store. Wipes stored credentials when null.</param>
    void SetSecureConfig(IEnumerable<DatabaseConnectorDbCredential>? databaseCredentials = null);

    /// <summary>
    /// Sets the Database Connector Device API key to the registry
    /// (<c>SecureConfigApiKey</c>), DPAPI-protected.
    /// </summary>
    /// <param name="deviceKey">The Device Key to store. Wipes the stored key when null.</param>
    void SetSecureConfigApiKey(string? deviceKey = null);
}
