namespace Ellera.Platform.FieldManagement.Models.Enums;

public enum FieldComponent
{
    FieldController,
    FieldRecoveryAgent,
    Maintenance
}

/// <summary>
/// Which field service runs a one-time action.
/// </summary>
public enum ActionManLauncher
{
    AnyService,
    FieldService,
    FieldRecoveryAgentAndService
}
