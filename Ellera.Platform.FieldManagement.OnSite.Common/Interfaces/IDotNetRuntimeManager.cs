/*
 * Declares queries that list DotNetRuntime entries and check whether a framework version, a named
 * runtime version or a component is installed. Each check returns a nullable bool, so null is a
 * possible answer alongside true and false.
 */
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IDotNetRuntimeManager
{
	Task<IReadOnlyList<DotNetRuntime>> GetListAsync(CancellationToken cancellationToken = default);

	bool? IsFrameworkInstalled(Version version);

	/// <summary>
	/// Takes the runtime list as an argument, so one result of GetListAsync can serve several
	/// checks.
	/// </summary>
	bool? IsInstalled(string runtimeName, Version version, IEnumerable<DotNetRuntime> runtimes);

	Task<bool?> IsInstalledAsync(Component component, CancellationToken cancellationToken = default);

	Task<bool?> IsInstalledAsync(string runtimeName, Version version, CancellationToken cancellationToken = default);
}
