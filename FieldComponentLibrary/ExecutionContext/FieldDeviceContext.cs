namespace Ellera.FieldComponentLibrary.ExecutionContext;

/// <summary>
/// The identities of the field device that this process runs for, as its access token gives them.
/// </summary>
public record FieldDeviceContext
{
    public Guid? FieldDeviceId { get; set; }

    public Guid? CloudConnectorId { get; set; }

    public int? ExternalEncodingId { get; set; }

    public Guid? TenantId { get; set; }
}
