using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Takes the configuration settings of a newly loaded field configuration
/// </summary>
public interface IConfigurationSettingsStoreUpdate
{
	void Update(List<ConfigurationSetting> settings);
}
