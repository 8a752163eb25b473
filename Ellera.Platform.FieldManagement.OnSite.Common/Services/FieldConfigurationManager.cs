/*
 * Refreshes the device's field configuration on each call to DownloadAsync, preferring the API,
 * then the cached copy, then a downloaded default. The first configuration found is published at
 * once through ConfigurationLoaded. That pushes it, along with this application's component
 * settings, to the lazy providers and the settings store, so consumers have values before any
 * network call finishes. Once a final configuration is chosen, it is compared with the cached one.
 * On a change, or when there was no cache, it is written to the cache and the logger may be
 * rebuilt. Finally both lazy providers receive the previous and latest values, and all errors are
 * logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("FieldConfigurationManager")]
public class FieldConfigurationManager : IFieldConfigurationManager
{
    private readonly IFieldConfigurationCache _fieldConfigurationCache;

    private readonly ApplicationContext _applicationContext;
    /// <summary>
    /// Invoked only on the default-download fallback path, producing a downloader at that point.
    /// </summary>
    private readonly Func<IFileDownloader> _fileDownloaderFactory;
    private readonly IFieldManagementApiManager _fieldManagementApiManager;
    private readonly ILazyConfigurationProvider<FieldConfiguration> _lazyFieldConfigurationProvider;

    private readonly ILazyConfigurationProvider<List<ConfigurationSetting>> _lazyConfigSettingProvider;
    private readonly ILogger<FieldConfigurationManager> _logger;
    private readonly ILoggerConfigurator _loggerConfigurator;
    private readonly IConfigurationSettingsStoreUpdate _configurationSettingsStoreUpdate;
    
    public FieldConfigurationManager(
        IFieldConfigurationCache fieldConfigurationCache,
        Func<IFileDownloader> fileDownloaderFactory,
        IFieldManagementApiManager fieldManagementApiManager,
        ILazyConfigurationProvider<FieldConfiguration> lazyFieldConfigurationProvider,
        ILoggerConfigurator loggerConfigurator,
        ILogger<FieldConfigurationManager> logger,
        ApplicationContext applicationContext,
        ILazyConfigurationProvider<List<ConfigurationSetting>> lazyConfigSettingProvider,
        IConfigurationSettingsStoreUpdate configurationSettingsStoreUpdate)
    {
        _lazyConfigSettingProvider = lazyConfigSettingProvider.MustNotBeNull();
        _applicationContext = applicationContext.MustNotBeNull();
        _fieldConfigurationCache = fieldConfigurationCache.MustNotBeNull();
        _fileDownloaderFactory = fileDownloaderFactory.MustNotBeNull();
        _fieldManagementApiManager = fieldManagementApiManager.MustNotBeNull();
        _lazyFieldConfigurationProvider = lazyFieldConfigurationProvider.MustNotBeNull();
        _loggerConfigurator = loggerConfigurator.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _configurationSettingsStoreUpdate = configurationSettingsStoreUpdate.MustNotBeNull();
    }

    public async Task DownloadAsync(CancellationToken stoppingToken)
    {
        _logger.LogDebug("Checking for an updated device Field Configuration");

        try
        {
            // Stays null when there is no readable cache; that null later forces a cache write and
            // a logger rebuild.
            FieldConfiguration previousConfiguration = null;
            FieldConfiguration latestConfiguration = null;

            var cached = await _fieldConfigurationCache.GetCachedFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);
            // update our config asap
            if (cached != null)
            {
                previousConfiguration = cached;
                // Published before the API call so the cached values are in use even if the API is
                // slow or unreachable.
                ConfigurationLoaded(previousConfiguration, "previous configuration");
            }

            // check the API for the latest config
            latestConfiguration = await _fieldManagementApiManager.GetFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);
            if (latestConfiguration == null)
            {
                _logger.LogDebug("Failed to retrieve the device Field Configuration from the API endpoint");
                // A cached copy is reused only if it carries a non-empty API base URL. A cached
                // copy with an empty URL is treated as unusable, and the default download is tried
                // instead.
                if (previousConfiguration != null && ! string.IsNullOrEmpty(previousConfiguration.Options.FieldManagementApiBaseUrl))
                {
                    latestConfiguration = previousConfiguration;
                }
                else
                {
                    _logger.LogDebug("Attempting to download default Field Configuration");
                    try
                    {
                        var fieldConfiguration = await _fileDownloaderFactory().DownloadFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);
                        if (fieldConfiguration == null)
                        {
                            _logger.LogDebug("Failed to download the default Field Configuration");
                        }
                        else
                        {
                            // The default is published before the second API call, so that call
                            // runs with the default already in place in the providers.
                            ConfigurationLoaded(fieldConfiguration, "downloaded default");

                            // attempt to get our config from the API asap
                            latestConfiguration = await _fieldManagementApiManager.GetFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);
                            if (latestConfiguration == null)
                            {
                                // If the API still returns nothing, the downloaded default becomes
                                // the final configuration.
                                latestConfiguration = fieldConfiguration;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // If the second API call throws, the default has already been published
                        // but latestConfiguration stays null, so the outcome below is the
                        // not-found message.
                        _logger.LogError(e, "An error occurred whilst getting the Field Configuration");
                    }
                }
            }

            // When nothing was found, the providers keep whatever ConfigurationLoaded last gave
            // them and no cache write occurs.
            if (latestConfiguration == null)
            {
                _logger.LogDebug("The Field Configuration can not be found by the API, local cache or default download");
            }
            else
            {
                ConfigurationLoaded(latestConfiguration, "latest configuration");

                // Example: when the API failed and the cache was reused above, previous and latest
                // are the same object. The comparison is then true and nothing is written or
                // reconfigured.
                if (previousConfiguration != null && _fieldConfigurationCache.AreConfigurationsIdentical(previousConfiguration, latestConfiguration))
                {
                    _logger.LogTrace("Field Configuration has not changed from cached version");
                }
                else
                {
                    _logger.LogDebug("Field Configuration has changed");
                    await _fieldConfigurationCache.StoreCachedFieldConfigurationAsync(latestConfiguration, stoppingToken).ConfigureAwait(false);
                    await ReconfigureLoggerIfRequiredAsync(previousConfiguration, latestConfiguration, stoppingToken).ConfigureAwait(false);
                }

                // Called on every pass that found a configuration, changed or not, with a null
                // previous value when there was no cache.
                await _lazyFieldConfigurationProvider.UpdateConfigurationAsync(previousConfiguration, latestConfiguration).ConfigureAwait(false);

                // Settings come from the first component whose Code matches this application; no
                // match, or a component without settings, gives null.
                var latestConfigSettings = latestConfiguration.CurrentComponents.FirstOrDefault(
                    component => component.Code == _applicationContext.Code)?.ConfigurationSettings;

                var previousConfigSettings = previousConfiguration?.CurrentComponents.FirstOrDefault(
                    component => component.Code == _applicationContext.Code)?.ConfigurationSettings;

                // Unlike ConfigurationLoaded, nulls are passed through here rather than replaced
                // with empty lists.
                await _lazyConfigSettingProvider
                    .UpdateConfigurationAsync(previousConfigSettings, latestConfigSettings).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            // Cancellation exceptions raised through the token derive from Exception and are
            // caught here too, so this method does not throw.
            _logger.LogError(e, "An error occurred whilst checking for an updated device Field Configuration");
        }
    }

    /// <summary>
    /// Publishes one configuration to the full-configuration provider, the settings store and the
    /// settings provider, in that order. A missing component or settings list becomes an empty
    /// list, and the store and the provider each receive their own new list.
    /// </summary>
    private void ConfigurationLoaded(FieldConfiguration fieldConfiguration, string reason)
    {
        _logger.LogDebug("Using Field Configuration ({reason}): {details}", reason, fieldConfiguration);
        _lazyFieldConfigurationProvider.ConfigurationLoadComplete(fieldConfiguration);
        var configurationList = fieldConfiguration.CurrentComponents.FirstOrDefault(component => component.Code == _applicationContext.Code)
            ?.ConfigurationSettings;
        _configurationSettingsStoreUpdate.Update(configurationList ?? new List<ConfigurationSetting>());
        _lazyConfigSettingProvider.ConfigurationLoadComplete(configurationList ?? new List<ConfigurationSetting>());
    }

    private async Task ReconfigureLoggerIfRequiredAsync(FieldConfiguration previousFieldConfiguration, FieldConfiguration latestFieldConfiguration, CancellationToken stoppingToken)
    {
        // Skips the rebuild only when a previous configuration exists and its connection string
        // matches the latest one ignoring case. Strings differing only in letter case count as
        // unchanged, and with no previous configuration the logger is always rebuilt.
        if (previousFieldConfiguration != null && string.Equals(latestFieldConfiguration.Options.ApplicationInsightsConnectionString,
                previousFieldConfiguration.Options.ApplicationInsightsConnectionString, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // This message is written before the global logger is replaced below, so it goes through
        // the existing logger.
        var logger = Serilog.Log.ForContext("SourceContext", nameof(FieldConfigurationManager), false);
        logger.Debug("Updating logger configuration as AppInsights connection string has changed");

        // Replaces the process-wide static Serilog logger with one built by the configurator.
        Serilog.Log.Logger = await _loggerConfigurator.CreateLoggerAsync(stoppingToken).ConfigureAwait(false);
    }
}
