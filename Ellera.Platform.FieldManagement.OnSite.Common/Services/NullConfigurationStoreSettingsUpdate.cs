/*
 * Implements the settings-store update contract as a no-op: Update accepts any list of settings,
 * including an empty one, and returns without storing or changing anything.
 */
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

public class NullConfigurationStoreSettingsUpdate : IConfigurationSettingsStoreUpdate
{
    private readonly ILogger<NullConfigurationStoreSettingsUpdate> _logger;
    public NullConfigurationStoreSettingsUpdate(ILogger<NullConfigurationStoreSettingsUpdate> logger)
    {
        _logger = logger.MustNotBeNull();
    }

    public void Update(List<ConfigurationSetting> settings)
    {
    }
}
