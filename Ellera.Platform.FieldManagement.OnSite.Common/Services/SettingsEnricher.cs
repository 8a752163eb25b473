/*
 * A Serilog enricher that stamps every log event with the connector id from settings.
 */
#region

using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Serilog.Core;
using Serilog.Events;

#endregion

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

public class SettingsEnricher : ISettingsEnricher
{
    private readonly ISettingsManager _settings;

    public SettingsEnricher(ISettingsManager settings)
    {
        _settings = settings.MustNotBeNull();
    }

    /// <summary>
    /// Built on the first Enrich call and reused afterwards, so a later change to the setting is
    /// not reflected in logs.
    /// </summary>
    private LogEventProperty? CloudConnectorId { get; set; }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Because of ??=, the settings are read only once. AddOrUpdateProperty replaces any
        // property with the same name that is already on the event.
        logEvent.AddOrUpdateProperty(CloudConnectorId ??= propertyFactory.CreateProperty(Constants.ApplicationInsightsCustomDimensionConstants.CloudConnectorId, _settings.GetCloudConnectorId()));
    }
}
