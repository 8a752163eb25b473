namespace Ellera.FieldComponentLibrary.Premier.SqlClient.Constants;

/// <summary>
/// The kind of PREM database login a connection is opened with.
/// </summary>
public enum SqlCredentialType
{
    /// <summary>
    /// Read access for an external connector (see <see cref="SqlClientConstants.ExternalConnectorReadUserName" />).
    /// </summary>
    ExternalConnectorRead,
}
