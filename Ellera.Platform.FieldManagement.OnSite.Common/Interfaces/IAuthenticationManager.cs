namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Obtains access tokens for the Field Management Api at the given base url
/// </summary>
public interface IAuthenticationManager
{
	Task<string?> GetAccessTokenAsync(string baseUrl, CancellationToken cancellationToken, bool forceRefresh = false);
}
