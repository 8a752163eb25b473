/*
 * Holds the group-name strings that label diagnostic-report entries, and each value is spelled the
 * same as its field name. They are static readonly fields rather than const, so they cannot be
 * used as switch case labels or attribute arguments.
 */
namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

/// <summary>
/// DiagnosticReportQueries takes its OperatingSystem, Services, HttpsFirewallRules, ScheduledTask
/// and Proxy labels from here.
/// </summary>
internal static class DiagnosticReportGroupNames
{
    internal static readonly string BestPracticeCertificates = "BestPracticeCertificates";
    internal static readonly string CanPingSiteHost = "CanPingSiteHost";
    internal static readonly string CDNConfigRequest = "CDNConfigRequest";
    internal static readonly string CloudConnectorId = "CloudConnectorId";
    internal static readonly string ConfigRequest = "ConfigRequest";
    internal static readonly string DiagnosticReportProcessingTime = "DiagnosticReportProcessingTime";
    internal static readonly string DiagnosticReportVersion = "DiagnosticReportVersion";
    internal static readonly string DiagnosticReportSourceType = "DiagnosticReportSourceType";
    internal static readonly string Endpoint = "Endpoint";
    internal static readonly string Errors = "Errors";
    internal static readonly string HasDeviceSecret = "HasDeviceSecret";
    internal static readonly string HttpsFirewallRules = "HttpsFirewallRules";
    internal static readonly string IpAddress = "IpAddress";
    internal static readonly string MachineGuid = "MachineGuid";
    internal static readonly string OperatingSystem = "OperatingSystem";
    internal static readonly string PathName = "PathName";
    internal static readonly string Proxy = "Proxy";
    internal static readonly string ScheduledTask = "ScheduledTask";
    internal static readonly string Services = "Services";
    internal static readonly string StatusCode = "StatusCode";
    internal static readonly string Uri = "Uri";
    internal static readonly string Version = "Version";
}
