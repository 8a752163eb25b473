namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Tells whether an access token can be had now, backing off after authentication failures
/// </summary>
public interface IAuthenticationStatus
{
	bool IsInSustainedFailureMode { get; }

	event Action? AuthTokenObtained;

	bool IsAuthTokenAvailable();

	void SetAuthFailure();

	void SetAuthSuccess();
}
