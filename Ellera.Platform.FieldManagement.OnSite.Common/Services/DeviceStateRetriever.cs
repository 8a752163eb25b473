using Ellera.Platform.FieldManagement.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// The software packages of this device: the current components of the cached field
/// configuration that are installed here, with their installed versions.
/// </summary>
[ObfuscateTo("DeviceStateRetriever")]
public class DeviceStateRetriever(IFieldConfigurationCache fieldConfigurationCache, IInstallationManager installationManager)
    : IDeviceStateRetriever
{
    private readonly IFieldConfigurationCache _fieldConfigurationCache = fieldConfigurationCache.MustNotBeNull();
    private readonly IInstallationManager _installationManager = installationManager.MustNotBeNull();

    /// <summary>
    /// Blocks the calling thread on the asynchronous cache read. A null configuration gives an
    /// empty list, and components with no installed version are left out.
    /// </summary>
    public List<SoftwarePackage> GetSoftwarePackageState(CancellationToken cancellationToken)
    {
        var fieldConfiguration = _fieldConfigurationCache.GetCachedFieldConfigurationAsync(cancellationToken).GetAwaiter().GetResult();

        return (fieldConfiguration?.CurrentComponents ?? [])
            .Select(component => (component, installed: _installationManager.GetInstalledVersion(component)))
            .Where(pair => pair.installed?.Version is not null)
            .Select(pair => new SoftwarePackage { Code = pair.component.Code, Type = pair.component.Type, Version = pair.installed.Version })
            .ToList();
    }
}
