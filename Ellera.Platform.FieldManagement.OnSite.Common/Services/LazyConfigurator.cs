/*
 * Keeps the latest field configuration and its list of key/value settings in memory, and turns a
 * single setting into a typed value. The constructor subscribes to both lazy providers once. Each
 * callback stores the value it receives in a property whenever the provider reports a load or a
 * change. GetFieldConfigurationSetting reads from that cached list, or from a list the caller
 * passes. When the key is absent or its value cannot be converted, it falls back to the same-named
 * property of the bound ConfigurationOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services
{
    [ObfuscateTo("LazyConfigurator")]
    public class LazyConfigurator : ILazyConfigurator
    {
        private readonly IOptions<ConfigurationOptions> _options;
        private readonly ILogger<LazyConfigurator> _logger;
        private readonly ApplicationContext _applicationContext;
        /// <summary>
        /// Null until the settings provider first delivers a value, then replaced on every load or
        /// change it reports.
        /// </summary>
        public List<ConfigurationSetting> FieldConfigurationSettings { get; private set; }
        public FieldConfiguration FieldConfiguration { get; private set; }
        public ILazyConfigurationProvider<List<ConfigurationSetting>> LazyConfigSettingProvider { get; }
        public ILazyConfigurationProvider<FieldConfiguration> LazyFieldConfigurationProvider { get; }
        
        
        public LazyConfigurator(ILazyConfigurationProvider<List<ConfigurationSetting>> lazyConfigSettingProvider, ILazyConfigurationProvider<FieldConfiguration> lazyFieldConfigurationProvider, IOptions<ConfigurationOptions> options, ILogger<LazyConfigurator> logger, ApplicationContext applicationContext)
        {
            LazyFieldConfigurationProvider = lazyFieldConfigurationProvider.MustNotBeNull();
            LazyConfigSettingProvider = lazyConfigSettingProvider.MustNotBeNull();
            _applicationContext = applicationContext.MustNotBeNull();
            _logger = logger.MustNotBeNull();
            _options = options.MustNotBeNull();
            
            // The returned tasks are not awaited, so the constructor returns without waiting for
            // the load, and both properties may still be null at that point.
            LazyConfigSettingProvider.OnLoadOrConfigurationChangedAsync((_, currentFieldConfigSettings) =>
            {
                FieldConfigurationSettings = currentFieldConfigSettings;
                return Task.CompletedTask;
            });
            
            LazyFieldConfigurationProvider.OnLoadOrConfigurationChangedAsync((_, currentFieldConfiguration) =>
            {
                FieldConfiguration =  currentFieldConfiguration;
                return Task.CompletedTask;
            });
            
            
        }

        /// <summary>
        /// settingName must match both a setting key and a public property name of
        /// ConfigurationOptions, and that property's type must be T for the final cast to succeed.
        /// </summary>
        public T GetFieldConfigurationSetting<T>(string settingName, List<ConfigurationSetting> configurationSettings = null)
        {
            var settings = configurationSettings ?? FieldConfigurationSettings;
            var settingFromFieldConfig = settings?.FirstOrDefault(cs => cs.Key == settingName)?.Value;

            if (settingFromFieldConfig != null)
            {
                try
                {
                    // TimeSpan is handled apart because Convert.ChangeType cannot target it:
                    // "00:05:00" parses to five minutes, while "30" with T as int goes through
                    // ChangeType to 30.
                    if (typeof(T) == typeof(TimeSpan))
                        return (T)(object)TimeSpan.Parse(settingFromFieldConfig);
                    return (T)Convert.ChangeType(settingFromFieldConfig, typeof(T));
                }
                catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
                {
                    // A value that cannot be converted or parsed falls back to the default.
                    _logger.LogError(ex, "Failed to convert setting {settingName} to type {T}.", settingName, typeof(T).Name);
                }
            }

            //Value Not found in Fieldconfigsettings so returning default value from AppSettings
            var defaultValue = typeof(ConfigurationOptions).GetProperty(settingName).GetValue(_options.Value);
            if(defaultValue == null)
                _logger.LogError("The setting {settingName} does not have a default value in app settings.", settingName);

            return (T)defaultValue;
        }
    }
}
