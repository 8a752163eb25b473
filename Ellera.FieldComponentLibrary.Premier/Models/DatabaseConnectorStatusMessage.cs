namespace Ellera.FieldComponentLibrary.Premier.Models;

/// <summary>
/// A status reply from the Database Connector, e.g. to <c>POST api/v1/credentials/db/generate</c>.
/// </summary>
public class DatabaseConnectorStatusMessage
{
    /// <summary>
    /// The status, e.g. <c>WAITING_FOR_DEVICE_KEY_APPROVAL</c>.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// A description of the status.
    /// </summary>
    public string? Message { get; set; }

    /// <inheritdoc />
    public override string ToString() => $"{{ Status = {Status}, Message = {Message} }}";
}
