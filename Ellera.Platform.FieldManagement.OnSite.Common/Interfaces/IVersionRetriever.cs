namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstractions for obtaining Field Management application version information
/// </summary>
public interface IVersionRetriever
{
	/// <summary>
	///     Gathers the currently installed field management bundle version
	/// </summary>
	/// <returns>The version of the currently installed field management bundle</returns>
	string GetApplicationVersion();
}
