namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Keeps the current access token until it expires
/// </summary>
public interface IAccessTokenCache
{
	bool IsAccessTokenExpired();

	void CacheAccessToken(string? accessToken);

	string? GetCachedAccessToken();

	void ClearAccessToken();
}
