using Ellera.FieldComponentLibrary.Abstractions.Enumerations;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// Which field service checks which: each service keeps its partner running.
/// </summary>
public class ServiceCheckConfiguration
{
    public WindowsService WindowsServicePerformingTheCheck { get; init; }

    public WindowsService WindowsServiceToCheck { get; init; }
}
