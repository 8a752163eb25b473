using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Consumed by classes which need to lazily load field configurations after construction.
/// </summary>
public interface ILazyConfigurator
{
	/// <summary>
	///     Extension method which returns the configuration setting's Value if found
	///     by the specified <paramref name="settingName" />. Converted to <typeparamref name="T" /> if specified.
	/// </summary>
	/// <typeparam name="T">The underlying value returned by the setting</typeparam>
	/// <param name="settingName">The setting name used for lookup</param>
	/// <param name="fieldConfigSettings">The provided configuration setting list</param>
	/// <returns>The value of the lazily loaded configuration setting</returns>
	T GetFieldConfigurationSetting<T>(string settingName, List<ConfigurationSetting>? fieldConfigSettings = null);

	/// <summary>
	///     Provides the underlying lazy configuration provider for the
	/// </summary>
	ILazyConfigurationProvider<List<ConfigurationSetting>?> LazyConfigSettingProvider { get; }

	/// <summary>
	///     Provides the underlying lazy configuration provider for the <see cref="FieldConfiguration" />
	///     setting provider.
	/// </summary>
	ILazyConfigurationProvider<FieldConfiguration?> LazyFieldConfigurationProvider { get; }

	/// <summary>
	///     Returns a list of config settings based on a FieldConfiguration.
	///     The configuration settings are set on a apiGroup basis, but this isn't preserved.
	///     The settings will also be project/configuration dependent.
	/// </summary>
	List<ConfigurationSetting>? FieldConfigurationSettings { get; }

	/// <summary>
	///     Gets the currently loaded module configuration.
	/// </summary>
	/// <returns></returns>
	FieldConfiguration? FieldConfiguration { get; }
}
