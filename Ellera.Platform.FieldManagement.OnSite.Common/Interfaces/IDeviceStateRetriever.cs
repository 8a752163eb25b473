using Ellera.Platform.FieldManagement.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Gives the software packages of this device
/// </summary>
public interface IDeviceStateRetriever
{
	List<SoftwarePackage> GetSoftwarePackageState(CancellationToken cancellationToken);
}
