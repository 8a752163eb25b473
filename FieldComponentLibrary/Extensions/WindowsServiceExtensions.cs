using Ellera.FieldComponentLibrary.Abstractions.Enumerations;

namespace Ellera.FieldComponentLibrary.Extensions.FieldManagement;

public static class WindowsServiceExtensions
{
    /// <summary>
    /// The name under which the service is installed, which is the code of its application.
    /// </summary>
    public static string ToServiceName(this WindowsService service) => service switch
    {
        WindowsService.FieldController => "BestPracticeFieldController",
        WindowsService.FieldRecoveryAgent => "BestPracticeFieldRecoveryAgent",
        _ => throw new ArgumentOutOfRangeException(nameof(service), service, null)
    };
}
