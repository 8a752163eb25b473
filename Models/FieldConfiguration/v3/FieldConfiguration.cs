namespace Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

/// <summary>
/// The configuration that the cloud hands a field device: its options, the components that it must
/// run now and later, and the one-time actions to run.
/// </summary>
public class FieldConfiguration
{
    public FieldConfigurationOptions Options { get; set; } = new();

    public List<Component> CurrentComponents { get; set; } = [];

    public List<Component> FutureComponents { get; set; } = [];

    public List<OneTimeAction> Actions { get; set; } = [];
}

public class FieldConfigurationOptions
{
    public string? FieldManagementApiBaseUrl { get; set; }

    public string? FieldGatewayApiBaseUrl { get; set; }

    public string? FieldGatewayEndpoint { get; set; }

    public string? ApplicationInsightsConnectionString { get; set; }

    public EnvironmentType FieldEnvironment { get; set; }
}
