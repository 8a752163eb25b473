/*
 * Declares one async remediation call. Its flags choose which parts run, and the bundle is off by
 * default.
 */
namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IFieldManagementRemediation
{
	Task<bool> RemediateAsync(bool remediateFieldManagement = true, bool remediateFieldMaintenance = true, bool remediateBundle = false,
			CancellationToken stoppingToken = default);
}
