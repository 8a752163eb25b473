using System.Runtime.Versioning;
using Ellera.FieldComponentLibrary.Premier.Interfaces;
using Ellera.FieldComponentLibrary.Premier.Models;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Constants;
using Ellera.FieldComponentLibrary.Premier.SqlClient.Interfaces;
using Light.GuardClauses;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.FieldComponentLibrary.Premier.SqlClient.Services;

/// <summary>
/// Opens connections to the PREM patients database with credentials from the Database Connector.
/// </summary>
[ObfuscateTo("SqlConnectionClient")]
[SupportedOSPlatform("windows")]
public sealed class SqlConnectionClient : ISqlConnectionClient
{
    private readonly IDatabaseConnectorApiManager _databaseConnectorApiManager;
    private readonly ILogger<SqlConnectionClient> _logger;
    private readonly IPremierRegistrySettings _premierRegistrySettings;

    public SqlConnectionClient(
        IDatabaseConnectorApiManager databaseConnectorApiManager,
        IPremierRegistrySettings premierRegistrySettings,
        ILogger<SqlConnectionClient> logger
    )
    {
        _databaseConnectorApiManager = databaseConnectorApiManager.MustNotBeNull();
        _premierRegistrySettings = premierRegistrySettings.MustNotBeNull();
        _logger = logger.MustNotBeNull();
    }

    /// <inheritdoc />
    public async Task<SqlConnection> GetPatientsDbConnectionAsync(
        SqlCredentialType credentialType,
        string dataSource,
        int connectionTimeoutSeconds = 15,
        CancellationToken cancellationToken = default
    )
    {
        dataSource.MustNotBeNullOrWhiteSpace();

        var userName = credentialType switch
        {
            SqlCredentialType.ExternalConnectorRead => SqlClientConstants.ExternalConnectorReadUserName,
            _ => throw new ArgumentOutOfRangeException(nameof(credentialType), credentialType, null),
        };

        // A stored credential is used first, because every fetch from the Database Connector
        // re-issues the password. Only when none is stored for the user is one fetched (and
        // stored); when that fails too, the stored default (integrated) credential is used.
        var storedCredentials = _premierRegistrySettings.GetSecureConfig();
        var credential = FindCredential(storedCredentials, userName);
        var isStoredCredential = credential != null;

        credential ??= await FetchAndStoreCredentialAsync(userName, storedCredentials, cancellationToken).ConfigureAwait(false)
            ?? storedCredentials.FirstOrDefault(storedCredential => string.IsNullOrWhiteSpace(storedCredential.DbUser))
            ?? throw new InvalidOperationException($"No Database Connector credential is available for the {credentialType} database user.");

        try
        {
            return await OpenConnectionAsync(dataSource, credential, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        }
        catch (SqlException sqlException) when (isStoredCredential && sqlException.Number == SqlClientConstants.LoginFailedErrorNumber)
        {
            // The stored password may have been re-issued since it was stored; one fresh credential
            // is fetched and tried.
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Login to \"{dataSource}\" with the stored {credentialType} credential failed, fetching a new one from the Database Connector", dataSource, credentialType);
            }

            var freshCredential = await FetchAndStoreCredentialAsync(userName, storedCredentials, cancellationToken).ConfigureAwait(false);
            if (freshCredential is null)
            {
                throw;
            }

            return await OpenConnectionAsync(dataSource, freshCredential, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        }
    }

    private static DatabaseConnectorDbCredential? FindCredential(IEnumerable<DatabaseConnectorDbCredential> credentials, string userName) =>
        credentials.FirstOrDefault(credential => !string.IsNullOrWhiteSpace(credential.DbUser) && credential.DbUser.Equals(userName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Fetches the user's credential from the Database Connector and stores it beside the other
    /// stored credentials. Returns null when the Database Connector gives none.
    /// </summary>
    private async Task<DatabaseConnectorDbCredential?> FetchAndStoreCredentialAsync(string userName, IReadOnlyList<DatabaseConnectorDbCredential> storedCredentials, CancellationToken cancellationToken)
    {
        DatabaseConnectorDbCredential? credential;

        try
        {
            credential = await _databaseConnectorApiManager.GetDatabaseCredentialAsync(userName, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Could not get the \"{userName}\" credential from the Database Connector: {error}", userName, ex.Message);
            }

            return null;
        }

        if (credential is null || string.IsNullOrWhiteSpace(credential.DbUser))
        {
            return null;
        }

        // The default (integrated) credential and any older credential for the same user are not
        // kept.
        var credentials = storedCredentials
            .Where(storedCredential => !string.IsNullOrWhiteSpace(storedCredential.DbUser) && !storedCredential.DbUser.Equals(credential.DbUser, StringComparison.OrdinalIgnoreCase))
            .Append(credential)
            .ToList();

        _premierRegistrySettings.SetSecureConfig(credentials);
        return credential;
    }

    private static async Task<SqlConnection> OpenConnectionAsync(string dataSource, DatabaseConnectorDbCredential credential, int connectionTimeoutSeconds, CancellationToken cancellationToken)
    {
        // The instance presents a self-signed certificate unless one has been installed, so its
        // certificate is trusted without validation, whatever certificate it presents.
        var connectionStringBuilder = new SqlConnectionStringBuilder
        {
            ConnectTimeout = connectionTimeoutSeconds,
            DataSource = dataSource,
            InitialCatalog = SqlClientConstants.PatientsDatabaseName,
            TrustServerCertificate = true,
        };

        if (string.IsNullOrWhiteSpace(credential.DbUser))
        {
            connectionStringBuilder.IntegratedSecurity = true;
        }
        else
        {
            connectionStringBuilder.UserID = credential.DbUser;
            connectionStringBuilder.Password = credential.DbPassword ?? string.Empty;
        }

        var connection = new SqlConnection(connectionStringBuilder.ConnectionString);

        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
