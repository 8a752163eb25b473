/*
 * Decides whether the Halo client should be removed, and removes it when needed. That happens only
 * on a Client Premier installation, and only when the encrypted subscription key value is absent
 * from the 32-bit view of the local machine registry. Every outcome, including any exception,
 * becomes a boolean. True means nothing had to be done or the uninstaller's exit code was
 * accepted.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("HaloUninstaller")]
[SupportedOSPlatform("windows")]
public class HaloUninstaller : IHaloUninstaller
{
    private readonly IRegistry _registry;
    private readonly IUninstallManager _uninstallManager;
    private readonly IPremierManager _premierManager;
    private readonly ILogger<HaloUninstaller> _logger;

    /// <summary>
    /// Passed to the uninstall manager as the name of the application to remove.
    /// </summary>
    private readonly string _haloApplicationRegistryDisplayName = "Halo Link";
    private readonly string _haloRegistryPath = @"SOFTWARE\WOW6432Node\Halo Connect\Halo Link";
    private readonly string _haloEncryptionKey = "Encrypted Subscription Key";

    public HaloUninstaller(
        IRegistry registry,
        IUninstallManager uninstallManager,
        IPremierManager premierManager,
        ILogger<HaloUninstaller> logger)
    {
        _registry = registry.MustNotBeNull();
        _uninstallManager = uninstallManager.MustNotBeNull();
        _premierManager = premierManager.MustNotBeNull();
        _logger = logger.MustNotBeNull();
    }

    public async Task<bool> UninstallHaloIfRequiredAsync(CancellationToken stoppingToken = default)
    {
        try
        {
            var installationType = _premierManager.GetPremierInstallationType();
            if (installationType is not PremierInstallationType.Client)
            {
                _logger.LogDebug("This is not a client installation of Premier - the Halo Client will not be uninstalled.");
                return true;
            }

            var doesHaloRegistryKeyExist = DoesHaloEncryptionKeyExist();
            if (doesHaloRegistryKeyExist)
            {
                _logger.LogDebug("The Halo Client has successfully registered - it will not be uninstalled.");
                return true;
            }

            _logger.LogDebug("Uninstalling the Halo Client");
            var exitCode = await _uninstallManager.UninstallAsync(_haloApplicationRegistryDisplayName, stoppingToken).ConfigureAwait(false);
            _logger.LogDebug("Halo Client uninstallation completed with exit code {ExitCode}", exitCode);

            // Any exit code other than the three listed returns false.
            switch (exitCode)
            {
                case 0:    // Success
                case 1641: // Possible reboot required
                case 3010: // Reboot required
                    return true;
            }

            return false;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Unable to uninstall the Halo Client");
            return false;
        }
    }

    /// <summary>
    /// A missing subkey makes subKey null, and the ?. then yields null. So an absent key and an
    /// absent value both return false and lead to an uninstall. Both keys are disposed when the
    /// method returns.
    /// </summary>
    private bool DoesHaloEncryptionKeyExist()
    {
        using IRegistryKey baseKey = _registry.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

        using IRegistryKey? subKey = baseKey.OpenSubKey(_haloRegistryPath);
        var value = subKey?.GetValue(_haloEncryptionKey);

        return value is not null;
    }
}
