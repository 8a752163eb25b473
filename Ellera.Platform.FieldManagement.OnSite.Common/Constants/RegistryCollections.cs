using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// Contains collections of registry hives and views for registry access.
/// </summary>
[SupportedOSPlatform("windows")]
public static class RegistryCollections
{
    #region Properties

    /// <summary>
    /// List of registry hives used for machine identification.
    /// </summary>
    public static readonly List<RegistryHive> RegistryHives = new()
    {
        RegistryHive.LocalMachine,
        RegistryHive.CurrentUser,
        RegistryHive.Users,
    };

    /// <summary>
    /// List of registry views included betweeen 32-bit and 64-bit applications.
    /// </summary>
    public static readonly List<RegistryView> RegistryViews = new()
    {
        RegistryView.Registry64,
        RegistryView.Registry32,
    };

    #endregion
}
