using System.Net;
using System.Net.Http.Headers;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Puts a bearer token for the Field Management Api on each request of the authenticated client;
/// after a 401 it sends the request once more with a freshly requested token.
/// </summary>
[ObfuscateTo("AuthenticationHandler")]
public class AuthenticationHandler(IAuthenticationManager authenticationManager, IFieldManagementApiUrlProvider fieldManagementApiUrlProvider)
    : DelegatingHandler
{
    private readonly IAuthenticationManager _authenticationManager = authenticationManager.MustNotBeNull();
    private readonly IFieldManagementApiUrlProvider _fieldManagementApiUrlProvider = fieldManagementApiUrlProvider.MustNotBeNull();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only a 401 leads to a retry; every other status is returned as it is.
        var response = await SendWithTokenAsync(request, false, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // The 401 response is disposed here, so only the second response reaches the caller,
        // whatever its status.
        response.Dispose();
        // Retries once only: a second 401 is returned to the caller.
        return await SendWithTokenAsync(request, true, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendWithTokenAsync(HttpRequestMessage request, bool forceRefresh, CancellationToken cancellationToken)
    {
        // The base URL is read on every send, so a changed provider value applies to the next
        // request.
        var token = await _authenticationManager.GetAccessTokenAsync(_fieldManagementApiUrlProvider.FieldManagementApiBaseUrl, cancellationToken, forceRefresh)
            .ConfigureAwait(false);
        // Replaces any existing Authorization header, so the retry carries the new token rather
        // than the old one.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
