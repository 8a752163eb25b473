namespace Ellera.FieldComponentLibrary.Premier.Models;

/// <summary>
/// A PREM database login issued by the Database Connector. A credential without a user name stands
/// for Windows (integrated) authentication.
/// </summary>
public class DatabaseConnectorDbCredential
{
    /// <summary>
    /// The database user name.
    /// </summary>
    public string? DbUser { get; set; }

    /// <summary>
    /// The database password.
    /// </summary>
    public string? DbPassword { get; set; }

    /// <summary>
    /// Names the user only, so that logging a credential never writes its password.
    /// </summary>
    public override string ToString() => $"{{ DbUser = {DbUser} }}";
}
