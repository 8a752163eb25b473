namespace Ellera.FieldComponentLibrary.Premier.SqlClient.Constants;

internal static class SqlClientConstants
{
    /// <summary>
    /// The database user whose credential <see cref="SqlCredentialType.ExternalConnectorRead" /> uses;
    /// one of the users the Database Connector generates credentials for by default.
    /// </summary>
    internal static readonly string ExternalConnectorReadUserName = "BatchUser";

    /// <summary>
    /// SQL Server's error number for a failed login.
    /// </summary>
    internal static readonly int LoginFailedErrorNumber = 18456;

    /// <summary>
    /// The PREM patients database on the BPSINSTANCE instance.
    /// </summary>
    internal static readonly string PatientsDatabaseName = "BPSPatients";
}
