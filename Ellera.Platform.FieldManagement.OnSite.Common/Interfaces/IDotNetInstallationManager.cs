namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Installs the .NET runtimes of the given major versions
/// </summary>
public interface IDotNetInstallationManager
{
	Task<bool> InstallAsync(IEnumerable<int> majorVersions, CancellationToken cancellationToken = default);
}
