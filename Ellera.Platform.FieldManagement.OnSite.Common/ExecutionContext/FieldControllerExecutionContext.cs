using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using Ellera.FieldComponentLibrary.Abstractions.ExecutionContext;
using Ellera.FieldComponentLibrary.ExecutionContext;
using Ellera.FieldComponentLibrary.Serialisation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Ellera.Platform.FieldManagement.OnSite.Common.ExecutionContext;

/// <summary>
/// Extends <see cref="FieldDeviceExecutionContext"/> to manage execution context from JWT tokens.
/// Handles parsing the custom claims from tokens.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Simple")]
public class FieldControllerExecutionContext : FieldDeviceExecutionContext
{
    #region Methods

    /// <summary>
    /// Updates the execution context with claims from the provided JWT token.
    /// </summary>
    /// <param name="token">The JWT token string containing the custom claims.</param>
    /// <returns>True if the token contained new or updated claims, otherwise false.</returns>
    public bool UpdateExecutionContext(string? token)
    {
        // A null token leaves the current context untouched and reports no change.
        if (token == null)
        {
            return false;
        }

        var newFieldDeviceContext = new FieldDeviceContext();
        var bpcClaims = GetBpcClaims(token);
        if (bpcClaims == null)
        {
            // A token without bpc claims also leaves the current context as it was.
            return false;
        }

        // Claims that are absent or null give null properties rather than errors. A value of the
        // wrong shape makes ToObject throw.
        newFieldDeviceContext.FieldDeviceId = bpcClaims?.GetValue("FieldDeviceId")?.ToObject<Guid?>();
        newFieldDeviceContext.CloudConnectorId = bpcClaims?.GetValue("CloudConnectorId")?.ToObject<Guid?>();
        newFieldDeviceContext.ExternalEncodingId = bpcClaims?.GetValue("ENCID")?.ToObject<int?>();
        newFieldDeviceContext.TenantId = bpcClaims?.GetValue("TenantId")?.ToObject<Guid?>();

        // The old context must be read before SetCurrent replaces it, or the comparison below
        // would always see equal values.
        var currentFieldDeviceContext = GetCurrent();
        SetCurrent(newFieldDeviceContext);

        // True when any identifier differs from the previous context, including on the first call
        // after start-up.
        return !newFieldDeviceContext.Equals(currentFieldDeviceContext);
    }

    /// <summary>
    /// Extracts and parses the custom claims from a JWT token.
    /// </summary>
    /// <param name="token">The JWT token containing the claims.</param>
    /// <returns>A <see cref="JObject"/> containing the parsed claims, or null if the claims are missing.</returns>
    /// <exception cref="Exception">Thrown when the deserialization of claims fails.</exception>
    private JObject? GetBpcClaims(string token)
    {
        // ReadJwtToken only decodes the token and throws on a malformed string; no signature or
        // lifetime check happens here.
        var bpcClaimsString = new JwtSecurityTokenHandler()
            .ReadJwtToken(token)?.Claims
            .FirstOrDefault(claim => claim.Type == "bpc_claims")?.Value;

        if (bpcClaimsString is null)
        {
            Log.Logger.ForContext(typeof(FieldControllerExecutionContext)).Error("Unable to find bpc claims in token.");
            return null;
        }

        // A claim that deserialises to null is treated as an error rather than a missing claim.
        return JsonConvert.DeserializeObject<JObject>(bpcClaimsString, Defaults.JsonSerializerSettings) ?? throw new Exception("Deserialized bpcClaims object does not exist");
    }

    #endregion
}
