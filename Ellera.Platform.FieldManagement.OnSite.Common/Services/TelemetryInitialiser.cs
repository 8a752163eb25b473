/*
 * Stamps each telemetry item it initialises with the fixed cloud role name supplied at
 * construction.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Light.GuardClauses;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

public class TelemetryInitialiser : ITelemetryInitializer
{
    private readonly string _cloudRoleName;

    public TelemetryInitialiser(string cloudRoleName)
    {
        // A null or empty name is rejected here, at construction, rather than when telemetry is
        // sent.
        _cloudRoleName = cloudRoleName.MustNotBeNullOrEmpty();
    }

    public void Initialize(ITelemetry telemetry)
    {
        telemetry.Context.Cloud.RoleName = _cloudRoleName;
    }
}
