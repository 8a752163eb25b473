/*
 * Uninstalls a Windows installer bundle and MSI-registered applications, and forcibly removes the
 * leftovers of a field management service. Bundle and application uninstalls first look up an
 * entry in the Windows uninstall registry by exact display name. For the bundle, the entry gives a
 * cached installer, which is run with uninstall switches. For an application, the entry's subkey
 * name is the product GUID, which is passed to msiexec. "Nuking" a service only proceeds when its
 * application is no longer registered; it then stops and deletes the service, deletes its program
 * folder, and removes installer component keys pointing into that folder, stopping at the first
 * failing step. Every external program runs through RunProcessAsync, which bounds it with a
 * timeout, logs its output, and writes a per-run log file named from the component, session id and
 * local time.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <inheritdoc cref="IUninstallManager" />
[SupportedOSPlatform("windows")]
public class UninstallManager : IUninstallManager
{
    /// <summary>
    ///     An accessor for special directories.
    /// </summary>
    private readonly IDirectoryRetriever _directoryRetriever;

    /// <summary>
    ///     An accessor for the file system.
    /// </summary>
    private readonly IFileSystem _fileSystemAccessor;

    /// <summary>
    ///     Logs anything uninstall-related.
    /// </summary>
    private readonly ILogger<UninstallManager> _logger;

    /// <summary>
    ///     A handle to msiexec.exe.
    /// </summary>
    private readonly IFileInfo _msiExec;

    /// <summary>
    ///     A factory for processes.
    /// </summary>
    private readonly IProcessFactory _processFactory;

    /// <summary>
    ///     An accessor for the registry.
    /// </summary>
    private readonly IRegistry _registryAccessor;

    /// <summary>
    ///     A handle to sc.exe
    /// </summary>
    private readonly IFileInfo _serviceControlManager;

    /// <summary>
    ///     Wraps the Windows <see cref="ServiceProcess" /> namespace, making things testable
    /// </summary>
    private readonly IServiceProviderWrapper _serviceProviderWrapper;

    /// <summary>
    ///     Checks and manages settings.
    /// </summary>
    private readonly ISettingsManager _settingsManager;

    /// <summary>
    ///     Provides information about the current time.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    ///     Initializes a new instance of the <see cref="UninstallManager" /> class.
    /// </summary>
    /// <param name="directoryRetriever">An accessor for special directories.</param>
    /// <param name="fileSystemAccessor">An accessor for the file system.</param>
    /// <param name="processFactory">A factory for processes.</param>
    /// <param name="registryAccessor">An accessor for the registry.</param>
    /// <param name="serviceProviderWrapper">Wraps the Windows <see cref="ServiceProcess" /> namespace, making things testable.</param>
    /// <param name="settingsManager">Checks and manages settings.</param>
    /// <param name="timeProvider">Provides information about the current time.</param>
    /// <param name="logger">Logs anything uninstall-related.</param>
    public UninstallManager(
        IDirectoryRetriever directoryRetriever,
        IFileSystem fileSystemAccessor,
        IProcessFactory processFactory,
        IRegistry registryAccessor,
        IServiceProviderWrapper serviceProviderWrapper,
        ISettingsManager settingsManager,
        TimeProvider timeProvider,
        ILogger<UninstallManager> logger
    )
    {
        // Each dependency is checked up front, so a null argument throws here instead of failing
        // later during an uninstall.
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _processFactory = processFactory.MustNotBeNull();
        _registryAccessor = registryAccessor.MustNotBeNull();
        _serviceProviderWrapper = serviceProviderWrapper.MustNotBeNull();
        _settingsManager = settingsManager.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();

        // Both tool paths are resolved once, from the system special folder, so every later run
        // uses the same msiexec.exe and sc.exe in that directory.
        var systemDirectory = _directoryRetriever.GetSpecialDirectory(Environment.SpecialFolder.System);
        _msiExec = _fileSystemAccessor.FileInfo.New(_fileSystemAccessor.Path.Combine(systemDirectory.FullName, "msiexec.exe"));
        _serviceControlManager = _fileSystemAccessor.FileInfo.New(_fileSystemAccessor.Path.Combine(systemDirectory.FullName, "sc.exe"));
    }

    /// <summary>
    ///     Looks for the <see cref="RegistryKeys.BundleCachePath" /> value under the
    ///     <see cref="RegistryKeys.UninstallX86" /> key.
    /// </summary>
    /// <param name="displayName">The display name of the bundle.</param>
    /// <returns>The path to the bundle cache directory, or <see langword="null" /> if it cannot be found.</returns>
    private IFileInfo? GetBundleCachePath(string displayName)
    {
        // The base key is always HKLM in the 64-bit view; the 32-bit entries are reached through
        // the UninstallX86 subkey path itself, opened read-only.
        using var rootKey = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var uninstallKey = rootKey.OpenSubKey(Constants.RegistryKeys.UninstallX86, false);

        if (uninstallKey == null)
        {
            // The full path for x86 (HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{GUID})
            // does not exist.
            return null;
        }

        // Subkeys are scanned in the order the registry returns them, and the first entry whose
        // display name matches ends the search.
        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
        {
            using var subKey = uninstallKey.OpenSubKey(subKeyName, false);

            if (subKey == null)
            {
                continue;
            }

            var applicationDisplayName = subKey.GetValue(Constants.RegistryKeys.UninstallDisplayName) as string;

            // Entries without a string display name are skipped; the comparison with != is ordinal
            // and case-sensitive, so "App" does not match "app".
            if (string.IsNullOrEmpty(applicationDisplayName) || applicationDisplayName != displayName)
            {
                continue;
            }

            var cachePath = subKey.GetValue(Constants.RegistryKeys.BundleCachePath) as string;

            // When the first matching entry has no string cache path value, null is returned at
            // once; later entries with the same display name are not examined.
            return cachePath != null ? _fileSystemAccessor.FileInfo.New(cachePath) : null;
        }

        return null;
    }

    /// <summary>
    ///     Crafts a temporary file path for the uninstall log.
    /// </summary>
    /// <param name="componentName">The component the file is for.</param>
    /// <returns>An <see cref="IFileInfo" /> object.</returns>
    private IFileInfo GetTemporaryLogFile(string componentName)
    {
        // An empty component name throws, because the name is the only component-specific part of
        // the log file name.
        componentName.MustNotBeNullOrEmpty();

        // The template receives the component name, session id and local time as format arguments
        // 0, 1 and 2, and the result is placed in the logs directory. The file itself is not
        // created here; the uninstaller writes it.
        return _fileSystemAccessor.FileInfo.New(
            _fileSystemAccessor.Path.Combine(
                _directoryRetriever.GetLogsDirectory()
                    .FullName,
                string.Format(
                    Constants.Installation.UninstallLogFileTemplate,
                    componentName,
                    _settingsManager.GetSessionId(),
                    _timeProvider.GetLocalNow()
                )
            )
        );
    }

    /// <summary>
    ///     Finds an Application's uninstall key by <paramref name="displayName" />.
    /// </summary>
    /// <param name="displayName">The name of the Application to search for.</param>
    /// <param name="registryHive">The hive to search in. The default is <see cref="RegistryHive.LocalMachine" />.</param>
    /// <param name="registryView">The registry view. The default is <see cref="RegistryView.Registry64" />.</param>
    /// <param name="uninstallRegistrySubKey">The uninstall registry key. Default is <see cref="RegistryKeys.UninstallX64" />.</param>
    /// <returns>The key value as a <see cref="Guid"/>, or <see langword="null" /> if the key could not be found or parsed.</returns>
    private Guid? GetUninstallKey(
        string displayName,
        RegistryHive registryHive = RegistryHive.LocalMachine,
        RegistryView registryView = RegistryView.Registry64,
        string? uninstallRegistrySubKey = null
    )
    {
        displayName.MustNotBeNullOrEmpty();

        using var rootKey = _registryAccessor.OpenBaseKey(registryHive, registryView);
        // A null subkey argument falls back to UninstallX64, so a call with only a display name
        // searches the 64-bit uninstall key of HKLM in the 64-bit view.
        using var uninstallKey = rootKey.OpenSubKey(uninstallRegistrySubKey ?? Constants.RegistryKeys.UninstallX64, false);

        if (uninstallKey == null)
        {
            return null;
        }

        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
        {
            using var subKey = uninstallKey.OpenSubKey(subKeyName, false);

            if (subKey == null)
            {
                continue;
            }

            var applicationDisplayName = subKey.GetValue(Constants.RegistryKeys.UninstallDisplayName) as string;

            // Same matching rule as the bundle lookup: missing or empty names are skipped, and the
            // comparison is exact and case-sensitive.
            if (string.IsNullOrEmpty(applicationDisplayName) || applicationDisplayName != displayName)
            {
                continue;
            }

            // The product code is the subkey name, not a value inside it. If the first matching
            // entry's name is not a GUID, null is returned and the remaining subkeys are not
            // searched.
            return Guid.TryParse(subKeyName, out var key) ? key : null;
        }

        return null;
    }

    /// <summary>
    ///     Logs standard out and error of a <paramref name="process" />.
    /// </summary>
    /// <param name="process">The <see cref="IProcess" />.</param>
    /// <param name="data">Data read from standard out or error.</param>
    /// <param name="error">True if error; false if standard out.</param>
    private void LogProcessData(IProcess? process, string? data, bool error = false)
    {
        // Null or empty lines are dropped, so blank output lines and end-of-stream notifications
        // do not create empty log entries.
        if (string.IsNullOrEmpty(data))
        {
            return;
        }

        // The sender is cast to IProcess. When the cast yields null, the shorter message is logged
        // without process id or file name. Standard error goes to Error level, standard output to
        // Debug.
        if (process != null)
        {
            _logger.Log(
                error ? LogLevel.Error : LogLevel.Debug,
                "Process [{id}] \"{file}\" {data}",
                process.Id,
                process.StartInfo.FileName,
                data
            );
        }
        else
        {
            _logger.Log(
                error ? LogLevel.Error : LogLevel.Debug,
                "Process {data}",
                data
            );
        }
    }

    /// <summary>
    ///     Runs an external process.
    /// </summary>
    /// <param name="file">The executable to run.</param>
    /// <param name="arguments">Command line arguments to pass to the <paramref name="file" />.</param>
    /// <param name="stoppingToken">Used to cancel the external process if triggered.</param>
    /// <returns>The process exit code.</returns>
    private async Task<int> RunProcessAsync(
        IFileInfo file,
        string arguments = "",
        CancellationToken stoppingToken = default
    )
    {
        // The process is created before the try block, so the finally block always has an instance
        // to dispose, whether setup, start or waiting fails.
        IProcess process = _processFactory.CreateNew();

        try
        {
            // Event raising is switched on so the process can signal its exit and its output lines
            // through the handlers attached below.
            process.EnableRaisingEvents = true;

            // Redirected output requires UseShellExecute to be false, and both streams are decoded
            // as UTF-8. The working directory is the executable's own folder, so a cached bundle
            // runs beside its payload.
            process.StartInfo = new ProcessStartInfo
            {
                Arguments = arguments,
                CreateNoWindow = true,
                ErrorDialog = false,
                FileName = file.FullName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = file.DirectoryName
            };

            _logger.LogDebug(
                "Starting process \"{file}\" with arguments \"{arguments}\"",
                process.StartInfo.FileName,
                process.StartInfo.Arguments
            );

            // Handlers are attached before the process starts, so no early output lines are missed
            // once asynchronous reading begins.
            process.ErrorDataReceived += (sender, args) =>
            {
                LogProcessData(sender as IProcess, args.Data, true);
            };
            process.OutputDataReceived += (sender, args) =>
            {
                LogProcessData(sender as IProcess, args.Data);
            };

            // The timeout countdown starts when this source is created, so the limit covers
            // starting the process as well as waiting for it. The linked token fires on whichever
            // comes first: the caller's stopping token or the timeout.
            using var timeoutCancellation = new CancellationTokenSource(Constants.Installation.UninstallTimeout);
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, timeoutCancellation.Token);
            await process.StartAsync(linkedCancellation.Token)
                .ConfigureAwait(false);
            // Asynchronous line reading can only begin after the process has started. Both streams
            // are drained continuously, so a process writing a lot of output does not block on a
            // full pipe.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // SuppressThrowing turns cancellation or timeout into a normal return instead of an
            // OperationCanceledException, so control always reaches the HasExited check below.
            await process.WaitForExitAsync(linkedCancellation.Token)
                .ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            if (!process.HasExited)
            {
                // If the uninstall timed out or was cancelled, the process will not have exited.
                // Once killed it is waited for, so that its exit code can be read; the wait is
                // bounded, so it does not also wait for a pipe that another process still holds.
                process.Kill();
                process.WaitForExit((int)Constants.Installation.UninstallTimeout.TotalMilliseconds);
                _logger.LogWarning(
                    "Process \"{file}\" with arguments \"{arguments}\" killed as it exceeded timeout of {timeout}. Exit code [{code}]",
                    process.StartInfo.FileName,
                    process.StartInfo.Arguments,
                    Constants.Installation.UninstallTimeout,
                    process.ExitCode
                );
            }
            else
            {
                _logger.LogDebug(
                    "Process \"{file}\" with arguments \"{arguments}\" exited with exit code [{code}]",
                    process.StartInfo.FileName,
                    process.StartInfo.Arguments,
                    process.ExitCode
                );
            }

            // The exit code is returned for both outcomes. A killed process yields whatever code
            // the kill left, which the callers then treat like any other non-success code.
            return process.ExitCode;
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <inheritdoc />
    public async Task UninstallBundleAsync(CancellationToken stoppingToken = default)
    {
        // Every exception is caught and logged, so the method never throws. It returns no status,
        // so callers cannot tell a failed uninstall from one that succeeded.
        try
        {
            // A null result covers three cases: no uninstall key, no entry with the bundle's
            // display name, and an entry with no cache path value.
            var pathToBundleInstaller = GetBundleCachePath(Constants.Installation.BundleName);

            if (pathToBundleInstaller == null)
            {
                _logger.LogDebug(
                    "Bundle \"{bundle}\" is not installed.",
                    Constants.Installation.BundleName
                );

                return;
            }

            // The registry can still point at a cached installer that has been deleted. That case
            // is logged and treated as nothing to do, not as an error.
            if (!pathToBundleInstaller.Exists)
            {
                _logger.LogDebug(
                    "Bundle \"{bundle}\" cache path \"{cachePath}\" does not exist.",
                    Constants.Installation.BundleName,
                    pathToBundleInstaller.FullName
                );

                return;
            }

            _logger.LogDebug(
                "Uninstalling bundle \"{bundle}\" with cache path \"{cachePath}\".",
                Constants.Installation.BundleName,
                pathToBundleInstaller.FullName
            );

            // Spaces are removed from the bundle name before it goes into the log file name; for
            // example, "Field Bundle" becomes "FieldBundle".
            var logFile = GetTemporaryLogFile(
                Constants.Installation.BundleName.Replace(" ", string.Empty)
            );

            _logger.LogDebug(
                "Redirecting uninstall logs for \"{bundle}\" to \"{file}\".",
                Constants.Installation.BundleName,
                logFile.FullName
            );

            // The cached bundle executable is itself the uninstaller. The log path is wrapped in
            // quotes, so a path containing spaces still reaches it as a single argument.
            var result = await RunProcessAsync(
                pathToBundleInstaller,
                "/uninstall /quiet /norestart /log \"" + logFile.FullName + "\"",
                stoppingToken
            )
                .ConfigureAwait(false);

            // 1641 - Reboot required to complete operation, and is being initiated.
            // 3010 - Reboot required to complete operation.
            var rebootRequired = result is 1641 or 3010;

            if (rebootRequired)
            {
                _logger.LogDebug("A reboot may be required.");
            }

            // Exit code 0 and the two reboot codes are logged as success. Any other code,
            // including the code of a process killed on timeout, is logged as an error.
            switch (result)
            {
                case 0:
                // The discard pattern with a guard matches any value while rebootRequired is true,
                // so 1641 and 3010 share the success branch with 0.
                case var _ when rebootRequired:
                    _logger.LogInformation(
                        "Uninstall for bundle \"{bundle}\" succeeded with exit code [{code}].",
                        Constants.Installation.BundleName,
                        result
                    );

                    break;
                default:
                    _logger.LogError(
                        "Uninstall for bundle \"{bundle}\" failed with exit code [{code}].",
                        Constants.Installation.BundleName,
                        result
                    );

                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uninstalling bundle \"{bundle}\": {error}", Constants.Installation.BundleName, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<int> UninstallAsync(string applicationRegistryDisplayName, CancellationToken stoppingToken = default)
    {
        // Every combination of registry hive and view is searched, so an application registered in
        // either the 32-bit or the 64-bit uninstall key is found.
        var foundKey = TryFindApplicationKeyInRegistry(applicationRegistryDisplayName);

        if (!foundKey.HasValue)
        {
            _logger.LogDebug(
                "Application {application} is not installed.",
                applicationRegistryDisplayName
            );

            // Returning 0 when nothing is installed gives callers the same code as a successful
            // uninstall.
            return 0;
        }

        // The display name is kept for log messages, while the space-free copy names the log file,
        // as with the bundle.
        return await UninstallAppOrFeatureAsync(foundKey.Value, applicationRegistryDisplayName, applicationRegistryDisplayName.Replace(" ", string.Empty), stoppingToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Hives form the outer loop and views the inner loop, so the first hive in
    /// RegistryCollections.RegistryHives is fully searched before the next hive is tried. The first
    /// hit returns at once.
    /// </summary>
    private Guid? TryFindApplicationKeyInRegistry(string applicationName)
    {
        Guid? foundKey = null;

        foreach (var registryHive in RegistryCollections.RegistryHives)
        {
            foreach (var registryView in RegistryCollections.RegistryViews)
            {
                // Each view is paired with its own uninstall path: the 64-bit view with
                // UninstallX64, and any other view with UninstallX86.
                var keyToQuery = registryView == RegistryView.Registry64 ? RegistryKeys.UninstallX64 : RegistryKeys.UninstallX86;
                foundKey = GetUninstallKey(applicationName, registryHive, registryView, keyToQuery);

                if (foundKey.HasValue)
                {
                    return foundKey;
                }
            }
        }

        // This line is only reached after every combination missed, so foundKey is null here.
        return foundKey;
    }

    /// <summary>
    ///     Runs the uninstaller based on the <paramref name="uninstallKey" />
    /// </summary>
    /// <param name="uninstallKey">The MSI GUID.</param>
    /// <param name="displayName">The display name of the application/feature</param>
    /// <param name="logFileName">File name used in temporary log files if needed. Defaults to <paramref name="displayName" />.</param>
    /// <param name="stoppingToken">Used to cancel the uninstall process when needed.</param>
    /// <returns>The result of the uninstallation.</returns>
    private async Task<int> UninstallAppOrFeatureAsync(
        Guid uninstallKey,
        string displayName,
        string? logFileName = null,
        CancellationToken stoppingToken = default
    )
    {
        _logger.LogDebug(
            "Uninstalling \"{appDisplayName}\" with key {key}.",
            displayName,
            uninstallKey
        );

        // A null log file name falls back to the display name; UninstallAsync always passes a
        // space-free copy.
        var logFile = GetTemporaryLogFile(logFileName ?? displayName);

        _logger.LogDebug(
            "Redirecting uninstall logs for \"{appDisplayName}\" to \"{file}\".",
            displayName,
            logFile.FullName
        );

        // The "B" format writes the GUID in braces, for example /X{…}, the form msiexec expects
        // for a product code. /L*+ logs all messages except verbose and appends to an existing
        // file rather than overwriting it.
        var result = await RunProcessAsync(
            _msiExec,
            $"/X{uninstallKey:B} /quiet /norestart /L*+ \"{logFile.FullName}\"",
            stoppingToken
        )
            .ConfigureAwait(false);

        // 1641 - Reboot required to complete operation, and is being initiated.
        // 3010 - Reboot required to complete operation.
        var rebootRequired = result is 1641 or 3010;

        if (rebootRequired)
        {
            _logger.LogDebug("A reboot may be required.");
        }

        // Both branches return the raw exit code; only the log level differs. Callers must treat
        // 1641 and 3010 as success themselves.
        switch (result)
        {
            case 0:
            case var _ when rebootRequired:
                _logger.LogInformation(
                    "Uninstall for \"{appDisplayName}\" succeeded with exit code [{code}].",
                    displayName,
                    result
                );

                return result;

            default:
                _logger.LogError(
                    "Uninstall for \"{appDisplayName}\" failed with exit code [{code}].",
                    displayName,
                    result
                );

                return result;
        }
    }

    /// <inheritdoc />
    public async Task<bool> NukeServiceAsync(string serviceName, CancellationToken stoppingToken = default)
    {
        // Validation failures and refusals are thrown inside the try, so they are logged and
        // turned into a false result instead of reaching the caller.
        try
        {
            serviceName.MustNotBeNullOrEmpty();

            // Only service names equal to a Code in ApplicationContext.FieldManagementServices are
            // accepted; any other name throws ArgumentOutOfRangeException, with the list of valid
            // codes in the message.
            var applicationContext = ApplicationContext.FieldManagementServices.FirstOrDefault(c => c.Code == serviceName);

            if (applicationContext == null)
            {
                var availableServiceNames = string.Join(", ", ApplicationContext.FieldManagementServices.Select(cs => cs.Code));
                throw new ArgumentOutOfRangeException(
                    nameof(serviceName),
                    "Nuking services only supports the following service names: " + availableServiceNames + "."
                );
            }

            _logger.LogWarning("Nuking {service} service", serviceName);

            // The installed check searches by the context's Name, which is used as the uninstall
            // display name, not by the service code.
            var foundKey = TryFindApplicationKeyInRegistry(applicationContext.Name);

            if (foundKey.HasValue)
            {
                // A nuke is refused while the product is still registered, so these forced steps
                // only clean up what a normal uninstall left behind.
                throw new InvalidOperationException(
                    "The \"" + applicationContext.Name + "\" application is still installed. Attempt to uninstall first before nuking."
                );
            }

            // The service is stopped and removed from the service control manager before its
            // folder is deleted, so a running service is no longer executing from the files about
            // to be removed.
            var result = await NukeServiceRegistrationAsync(serviceName, stoppingToken)
                .ConfigureAwait(false);

            // The FieldController code maps to the controller binary directory. Every other
            // accepted code maps to the recovery agent directory.
            var programFolder = applicationContext.Code == ApplicationContext.FieldController.Code
                ? _directoryRetriever.GetFieldControllerBinaryDirectory()
                : _directoryRetriever.GetFieldRecoveryAgentBinaryDirectory();

            // The && operator skips later steps once one fails. For example, if sc.exe returns a
            // non-zero code, the folder and the installer registry keys are left untouched.
            result = result && NukeProgramFolder(serviceName, programFolder);
            result = result && NukeInstallerRegistry(serviceName, programFolder);

            _logger.Log(
                result
                    ? LogLevel.Information
                    : LogLevel.Warning,
                "Nuking {service}: Success = {success}",
                serviceName,
                result
            );

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nuking {service}: An error occurred while nuking the service", serviceName);

            return false;
        }
    }

    private bool NukeInstallerRegistry(string serviceName, IDirectoryInfo programFolder)
    {
        try
        {
            serviceName.MustNotBeNullOrEmpty();
            programFolder.MustNotBeNull();

            _logger.LogInformation(
                "Nuking {service}: Removing orphaned installer registry keys with values matching \"{path}\"",
                serviceName,
                programFolder
            );

            // The components key is opened writable in the 64-bit view of HKLM. OpenSubKey returns
            // null when the key is absent, which counts as a failed step.
            using var rootKey = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var componentsKey = rootKey.OpenSubKey(Constants.RegistryKeys.InstallerComponentsX64, true);

            if (componentsKey == null)
            {
                _logger.LogWarning(
                    "Nuking {service}: Could not access installer components registry key: \"{key}\"",
                    serviceName,
                    Constants.RegistryKeys.InstallerComponentsX64
                );

                return false;
            }

            // subKeyCount counts deletion attempts, successCount counts deletions that did not
            // throw, and result becomes false after any failed attempt.
            var successCount = 0;
            var subKeyCount = 0;
            var result = true;
            // The prefix ends with a separator, so a sibling folder whose name begins with the
            // program folder's name does not match.
            var programFolderPrefix = _fileSystemAccessor.Path.TrimEndingDirectorySeparator(programFolder.FullName) + _fileSystemAccessor.Path.DirectorySeparatorChar;

            // Each component subkey is opened writable and all of its values are examined, since
            // any one value pointing into the program folder marks the whole component for
            // removal.
            foreach (var componentName in componentsKey.GetSubKeyNames())
            {
                using var componentSubKey = componentsKey.OpenSubKey(componentName, true);

                if (componentSubKey == null)
                {
                    continue;
                }

                foreach (var valueName in componentSubKey.GetValueNames())
                {
                    // Non-string values, empty strings and paths outside the program folder are
                    // skipped; the prefix check uses the default culture-sensitive StartsWith on
                    // the full folder path and its separator.
                    if (componentSubKey.GetValue(valueName) is not string componentValue ||
                        string.IsNullOrEmpty(componentValue) ||
                        !componentValue.StartsWith(programFolderPrefix))
                    {
                        continue;
                    }

                    _logger.LogTrace(
                        "Nuking {service}: Removing \"{key}\"",
                        serviceName,
                        componentSubKey.Name
                    );

                    // If a deletion throws, the loop moves on to the component's next value;
                    // another matching value retries the deletion and adds another attempt to the
                    // count.
                    subKeyCount++;

                    try
                    {
                        // The whole component subkey tree is deleted from its parent. Passing
                        // false means a subkey that has already gone raises no error.
                        componentsKey.DeleteSubKeyTree(componentName, false);
                        successCount++;
                        // After a successful deletion, the remaining values of the removed
                        // component are not examined.
                        break;
                    }
                    catch (Exception ex)
                    {
                        result = false;

                        _logger.LogTrace(
                            ex,
                            "Nuking {service}: An error occurred while removing registry key \"{key}\"",
                            serviceName,
                            componentSubKey.Name
                        );
                    }
                }
            }

            // The summary is logged at Warning level when any attempt failed. When nothing
            // matched, it reads "0 of 0" at Information level, and the method still returns true.
            _logger.Log(
                successCount == subKeyCount
                    ? LogLevel.Information
                    : LogLevel.Warning,
                "Nuking {service}: Removed {successCount} of {totalCount} orphaned installer registry keys",
                serviceName,
                successCount,
                subKeyCount
            );

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nuking {service}: An error occurred while removing orphaned installer registry keys", serviceName);

            return false;
        }
    }

    private bool NukeProgramFolder(string serviceName, IDirectoryInfo programFolder)
    {
        try
        {
            serviceName.MustNotBeNullOrEmpty();
            programFolder.MustNotBeNull();

            // A missing folder counts as success, so repeating a nuke after a partial run does not
            // fail at this step.
            if (!programFolder.Exists)
            {
                _logger.LogInformation(
                    "Nuking {service}: Service directory \"{directory}\" does not exist",
                    serviceName,
                    programFolder
                );

                return true;
            }

            _logger.LogInformation(
                "Nuking {service}: Deleting service directory \"{directory}\"",
                serviceName,
                programFolder
            );

            // The recursive delete removes the folder with all its files and subfolders.
            programFolder.Delete(true);
            // Exists is cached by the directory object from its earlier check, so it must be
            // refreshed before being read again.
            programFolder.Refresh();

            _logger.LogInformation(
                "Nuking {service}: Deleted service directory \"{directory}\" success = {success}",
                serviceName,
                programFolder,
                !programFolder.Exists
            );

            // Success is judged by re-checking that the folder is gone, not only by Delete
            // returning without an exception.
            return !programFolder.Exists;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nuking {service}: An error occurred while removing program files folder", serviceName);

            return false;
        }
    }

    private async Task<bool> NukeServiceRegistrationAsync(string serviceName, CancellationToken stoppingToken = default)
    {
        try
        {
            serviceName.MustNotBeNullOrEmpty();

            // A null result means no service with this name is registered, which counts as
            // success; later steps then still run.
            var service = _serviceProviderWrapper.GetService(serviceName);

            if (service == null)
            {
                _logger.LogInformation(
                    "Nuking {service}: Service is not configured in the service control manager",
                    serviceName
                );
                return true;
            }

            var status = _serviceProviderWrapper.GetServiceStatus(service);

            _logger.LogInformation(
                "Nuking {service}: Service is configured in the service control manager and is {status}",
                serviceName,
                status
            );

            // Any status other than Stopped, including paused or pending states, leads to a stop
            // request.
            if (status != ServiceControllerStatus.Stopped)
            {
                _logger.LogInformation(
                    "Nuking {service}: Attempting to stop service",
                    serviceName
                );

                _serviceProviderWrapper.StopService(service);
                // The wait for the Stopped status is limited to 30 seconds, and the service is
                // refreshed afterwards so the logged status is current rather than cached.
                _serviceProviderWrapper.WaitForServiceStatus(service, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                _serviceProviderWrapper.RefreshService(service);

                _logger.LogInformation(
                    "Nuking {service}: Service status is {status}",
                    serviceName,
                    _serviceProviderWrapper.GetServiceStatus(service)
                );
            }

            _logger.LogInformation(
                "Nuking {service}: Deleting service in the service control manager",
                serviceName
            );

            // The service name is added directly to the sc.exe command line. The run uses the same
            // timeout and cancellation handling as the uninstalls.
            var result = await RunProcessAsync(_serviceControlManager, "delete " + serviceName, stoppingToken)
                .ConfigureAwait(false);

            _logger.Log(
                result == 0
                    ? LogLevel.Information
                    : LogLevel.Warning,
                "Nuking {service}: Delete service command returned exit code {exitCode}",
                serviceName,
                result
            );

            // Expected results: 0 (SUCCESS)
            return result == 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nuking {service}: An error occurred while removing service registration", serviceName);

            return false;
        }
    }
}
