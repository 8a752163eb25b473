using Ellera.Platform.FieldManagement.OnSite.Common.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Gathers the identifiers of this device, by group name
/// </summary>
public interface IDeviceIdentifiersManager
{
	Version Version { get; }

	List<CimQuery> CimQueries { get; }

	Dictionary<string, List<string>> GetIdentifiers(bool cache = true);
}
