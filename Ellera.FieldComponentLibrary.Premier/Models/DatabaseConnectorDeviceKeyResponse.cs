using Ellera.FieldComponentLibrary.Premier.Constants;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Ellera.FieldComponentLibrary.Premier.Models;

/// <summary>
/// The Database Connector's reply to <c>POST api/v1/credentials/device-key</c>.
/// </summary>
public class DatabaseConnectorDeviceKeyResponse
{
    /// <summary>
    /// The Device Key, sent back to the Database Connector in the API key header.
    /// </summary>
    public string? DeviceKey { get; set; }

    /// <summary>
    /// The approval status of the Device Key; read from either <c>PRE_APPROVED</c> or
    /// <c>PreApproved</c> style values.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter), typeof(SnakeCaseNamingStrategy))]
    public DatabaseConnectorDeviceKeyStatus Status { get; set; }

    /// <summary>
    /// Names the status only, so that logging the reply never writes the key.
    /// </summary>
    public override string ToString() => $"{{ Status = {Status} }}";
}
