namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Download and opereations around field configurations
/// </summary>
public interface IFieldConfigurationManager
{
	/// <summary>
	///     Downloads the field configuration from the configured location
	/// </summary>
	/// <param name="stoppingToken">Cancellation token</param>
	Task DownloadAsync(CancellationToken stoppingToken);
}
