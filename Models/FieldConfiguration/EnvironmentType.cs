namespace Ellera.Platform.FieldManagement.Models.FieldConfiguration;

public enum EnvironmentType
{
    Development,
    Test,
    Staging,
    Production
}
