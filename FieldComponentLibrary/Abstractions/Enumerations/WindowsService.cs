namespace Ellera.FieldComponentLibrary.Abstractions.Enumerations;

/// <summary>
/// Mapped to service names by ToServiceName, which names the program folders.
/// </summary>
public enum WindowsService
{
    FieldController,
    FieldRecoveryAgent
}
