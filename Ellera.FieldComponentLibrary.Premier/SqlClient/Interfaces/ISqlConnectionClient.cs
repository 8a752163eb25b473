using Ellera.FieldComponentLibrary.Premier.SqlClient.Constants;
using Microsoft.Data.SqlClient;

namespace Ellera.FieldComponentLibrary.Premier.SqlClient.Interfaces;

public interface ISqlConnectionClient
{
    /// <summary>
    /// Opens a connection to the PREM patients database on the given data source, logging in with
    /// the Database Connector credential of the given type. The caller disposes it.
    /// </summary>
    /// <param name="credentialType">The kind of login to use</param>
    /// <param name="dataSource">The SQL Server data source, e.g. <c>127.0.0.1\BPSINSTANCE</c></param>
    /// <param name="connectionTimeoutSeconds">How long to wait for the connection to open</param>
    /// <param name="cancellationToken">A token for cancelling the operation</param>
    /// <returns>An open <see cref="SqlConnection" /></returns>
    Task<SqlConnection> GetPatientsDbConnectionAsync(
        SqlCredentialType credentialType,
        string dataSource,
        int connectionTimeoutSeconds = 15,
        CancellationToken cancellationToken = default
    );
}
