using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides access to the cached field configuration object from storage
/// </summary>
public interface IFieldConfigurationCache
{
	/// <summary>
	///     Compares the two <see cref="FieldConfiguration" /> instances for equality
	/// </summary>
	/// <param name="cached">Typically the <see cref="FieldConfiguration" /> instance cached on disk</param>
	/// <param name="latest">Typically latest <see cref="FieldConfiguration" /> instance downloaded from the api</param>
	/// <returns><c>true</c> when both configurations are considered identical; otherwise; <c>false</c></returns>
	bool AreConfigurationsIdentical(FieldConfiguration cached, FieldConfiguration latest);

	/// <summary>
	///     Gets the <see cref="FieldConfiguration" /> cached on disk
	/// </summary>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns>The <see cref="FieldConfiguration" /> cached on disk</returns>
	Task<FieldConfiguration?> GetCachedFieldConfigurationAsync(CancellationToken stoppingToken);

	/// <summary>
	///     Stores the provided <see cref="FieldConfiguration" /> to disk
	/// </summary>
	/// <param name="fieldConfiguration">The field configuration to store to disk</param>
	/// <param name="stoppingToken">Cancellation Token</param>
	Task StoreCachedFieldConfigurationAsync(FieldConfiguration fieldConfiguration, CancellationToken stoppingToken);
}
