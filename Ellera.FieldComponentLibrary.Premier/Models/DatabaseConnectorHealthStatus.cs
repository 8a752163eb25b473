using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ellera.FieldComponentLibrary.Premier.Models;

/// <summary>
/// The Database Connector's reply to <c>GET api/v1/health</c>.
/// </summary>
public class DatabaseConnectorHealthStatus
{
    /// <summary>
    /// The health status the Database Connector reports.
    /// </summary>
    public string? Status { get; set; }

    /// <summary>
    /// Every other field of the reply, kept as sent so that the device state carries all of it.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }

    /// <inheritdoc />
    public override string ToString() => JsonConvert.SerializeObject(this, Formatting.None);
}
