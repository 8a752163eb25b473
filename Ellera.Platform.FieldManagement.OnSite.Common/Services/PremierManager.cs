using System;
using System.Runtime.Versioning;
using Light.GuardClauses;
using Microsoft.Win32;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
///     A service from which details of the Premier installation can be retrieved.
/// </summary>
[SupportedOSPlatform("windows")]
public class PremierManager : IPremierManager
{
    private readonly IRegistry _registry;

    /// <summary>
    ///     Initializes a new instance of the <see cref="PremierManager" /> class.
    /// </summary>
    /// <param name="registry">
    ///     An <see cref="IRegistry" /> that allows the Windows Registry to be accessed.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="registry" /> cannot be null.
    /// </exception>
    public PremierManager(IRegistry registry)
    {
        _registry = registry.MustNotBeNull();
    }

    /// <inheritdoc />
    public PremierInstallationType GetPremierInstallationType()
    {
        var lPType = PremierInstallationType.NotInstalled;
        foreach (var lRegistryHive in RegistryCollections.RegistryHives)
        foreach (var lRegistryView in RegistryCollections.RegistryViews)
        {
            lPType = GetPremierInstallationTypeByUserAndBitness(lRegistryHive, lRegistryView);
            if (lPType != PremierInstallationType.NotInstalled)
                return lPType;
        }

        return lPType;
    }

    /// <summary>
    /// The 32-bit view reads the x86 key path and any other view reads the x64 path. A missing key
    /// means not installed.
    /// </summary>
    private PremierInstallationType GetPremierInstallationTypeByUserAndBitness(RegistryHive registryHive, RegistryView registryView)
    {
        using var lRegistryKey = _registry.OpenBaseKey(registryHive, registryView);
        using var lRegistryKeyPrem =
            lRegistryKey.OpenSubKey(registryView == RegistryView.Registry32 ? RegistryKeys.PremSiteX86Path : RegistryKeys.PremSiteX64Path);

        if (lRegistryKeyPrem is null)
            return PremierInstallationType.NotInstalled;

        // The value is trimmed, so " 1 " reads as Client. Any other value, or a missing one,
        // counts as not installed.
        var lInstallType = lRegistryKeyPrem.GetValue(RegistryKeys.PremSiteInstallType)?.ToString()?.Trim();
        return lInstallType switch
               {
                   "0" => PremierInstallationType.Server,
                   "1" => PremierInstallationType.Client,
                   _   => PremierInstallationType.NotInstalled
               };
    }
}
