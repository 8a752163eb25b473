using Ellera.Platform.FieldManagement.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// The software packages of this device: the current components of the cached field
/// configuration that are installed here, with their installed versions.
/// </summary>
public class DeviceStateRetriever(IFieldConfigurationCache fieldConfigurationCache, IInstallationManager installationManager)
    : IDeviceStateRetriever
{
    public List<SoftwarePackage> GetSoftwarePackageState(CancellationToken cancellationToken)
    {
        var fieldConfiguration = fieldConfigurationCache.GetCachedFieldConfigurationAsync(cancellationToken).GetAwaiter().GetResult();

        return (fieldConfiguration?.CurrentComponents ?? [])
            .Select(component => (component, installed: installationManager.GetInstalledVersion(component)))
            .Where(pair => pair.installed?.Version is not null)
            .Select(pair => new SoftwarePackage { Code = pair.component.Code, Type = pair.component.Type, Version = pair.installed.Version })
            .ToList();
    }
}
