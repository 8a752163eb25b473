namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Defines an object which will manage a lazy configuration provider,
///     etc where we load some configuration slower than the host.
/// </summary>
/// <typeparam name="T">The underlying configuration type handled by the provider</typeparam>
public interface ILazyConfigurationProvider<T> where T : class, new()
{
	/// <summary>
	/// Invokes a method when the underlying configuration provided is first loaded.
	/// </summary>
	/// <param name="onCompletion"></param>
	/// <returns></returns>
	Task WhenLoadCompletedAsync(Func<T, Task> onCompletion);

	/// <summary>
	/// Invokes a method when the underlying configuration provider loads a new configuration
	/// or a change is made to the configuration.
	/// </summary>
	/// <param name="onChanged"></param>
	/// <returns></returns>
	Task OnConfigurationChangedAsync(Func<T, T, Task> onChanged);

	/// <summary>
	/// Invokes a method when the underlying configuration is first loaded or a
	/// the configuration is changed.
	/// </summary>
	/// <param name="passedMethod"></param>
	/// <returns></returns>
	Task OnLoadOrConfigurationChangedAsync(Func<T, T, Task> passedMethod);

	/// <summary>
	/// Should be called by the base loading the configuration
	/// when the load is completed.
	/// </summary>
	/// <param name="configuration"></param>
	void ConfigurationLoadComplete(T configuration);

	/// <summary>
	/// Should be called by the base loading the configuration when
	/// the configuration has changed.
	/// </summary>
	/// <param name="previousConfiguration"></param>
	/// <param name="newConfiguration"></param>
	/// <returns></returns>
	Task UpdateConfigurationAsync(T previousConfiguration, T newConfiguration);
}
