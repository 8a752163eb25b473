/*
 * Contract for producing the diagnostic report as JSON, with a cache flag and cancellation.
 */
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;

public interface IDiagnosticReportManager
{
    Task<JObject> GetDiagnosticReportAsync(bool cache = true, CancellationToken stoppingToken = default);
}
