using System;
using System.Threading.Tasks;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services
{
    /// <summary>
    /// For internal use only. Use <see cref="ILazyConfigurator"/> instead.
    /// Generic provider for providing a method to subscribe for changes in the configuration.
    /// The subscription will only get invoked when configKeys matching the given filtering are changed.
    /// </summary>
    [ObfuscateTo("LazyConfigurationProvider")]
    public class LazyConfigurationProvider<T> : ILazyConfigurationProvider<T> where T : class, new()
    {
        /// <summary>
        /// Completes once with the first loaded configuration; later ConfigurationLoadComplete
        /// calls are ignored because TrySetResult does not overwrite a set result.
        /// </summary>
        private readonly TaskCompletionSource<T> _taskCompletionSource = new TaskCompletionSource<T>();
        private Func<T, T, Task> _multiCastConfigurationChangedDelegate;
        private Func<T, Task> _multiCastConfigurationLoadedDelegate;
        public void ConfigurationLoadComplete(T configuration)
        {
            _taskCompletionSource.TrySetResult(configuration);
        }

        /// <summary>
        /// With no changed subscribers this completes without doing anything; the multicast
        /// delegate awaits only the task of the last handler.
        /// </summary>
        public async Task UpdateConfigurationAsync(T previousConfiguration, T newConfiguration)
        {
            if (_multiCastConfigurationChangedDelegate != null)
            {
                //Execute Notification methods
                await _multiCastConfigurationChangedDelegate(previousConfiguration, newConfiguration);
            }
        }

        /// <summary>
        /// Only the first subscriber awaits the load and invokes the loaded delegate; later
        /// subscribers are combined into it, and one that arrives after the load has completed is
        /// invoked by this method with the loaded configuration.
        /// </summary>
        public async Task WhenLoadCompletedAsync(Func<T , Task> onCompletion)
        {
            if (_multiCastConfigurationLoadedDelegate == null)
            {
                // The first subscriber also invokes any handlers added while it waits, because the
                // combined delegate is read after the await.
                _multiCastConfigurationLoadedDelegate = onCompletion;
                //wait until load async has completes to get the config
                var config = await _taskCompletionSource.Task;
                //and then execute the delegate
                await _multiCastConfigurationLoadedDelegate(config);
            }
            else
            {
                _multiCastConfigurationLoadedDelegate += onCompletion;
                if (_taskCompletionSource.Task.IsCompleted)
                    await onCompletion(await _taskCompletionSource.Task);
            }
        }

        public Task OnConfigurationChangedAsync(Func<T , T, Task> onChanged)
        {
            if (_multiCastConfigurationChangedDelegate == null)
                _multiCastConfigurationChangedDelegate = onChanged;
            else
                _multiCastConfigurationChangedDelegate += onChanged;

            return Task.CompletedTask;
        }

        /// <summary>
        /// The changed subscription is added only after the load has completed for the first
        /// caller, so changes raised before that are not seen by it.
        /// </summary>
        public async Task OnLoadOrConfigurationChangedAsync(Func<T , T, Task> passedMethod)
        {
            //Configuration Load
            if (_multiCastConfigurationLoadedDelegate == null)
            {
                // On load the previous configuration is passed as null, so handlers must accept a
                // null first argument.
                _multiCastConfigurationLoadedDelegate = async (value) => await passedMethod(null, value);
                //wait until load async has completes to get the config
                var config = await _taskCompletionSource.Task;
                //and then execute the delegate
                await _multiCastConfigurationLoadedDelegate(config);
            }
            else
            {
                _multiCastConfigurationLoadedDelegate += async (value) => await passedMethod(null, value);
                // The loaded delegate is not invoked again, so a subscriber that arrives after the
                // load has completed is invoked here.
                if (_taskCompletionSource.Task.IsCompleted)
                    await passedMethod(null, await _taskCompletionSource.Task);
            }
            
            //on Configuration subscription
            if (_multiCastConfigurationChangedDelegate == null)
                _multiCastConfigurationChangedDelegate = passedMethod;
            else
                _multiCastConfigurationChangedDelegate += passedMethod;
        }
    }
    
    
}
