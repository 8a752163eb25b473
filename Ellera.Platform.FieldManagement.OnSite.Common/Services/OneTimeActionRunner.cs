using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using SmartAssembly.Attributes;
using Ellera.Platform.FieldManagement.Models.Enums;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
///     Represents an object that allows one-time executables to be run.
/// </summary>
[ObfuscateTo("OneTimeActionRunner")]
[SupportedOSPlatform("windows")]
public class OneTimeActionRunner : IOneTimeActionRunner
{
    private static readonly string RegistryKeyVersion = "Version";

    private static readonly string RegistryKeyArguments = "Arguments";

    private static readonly string RegistryKeyExecutable = "Executable";

    internal static readonly string RegistryKeyExitCode = "ExitCode";

    private static readonly string RegistryKeyRunDateTime = "DateTimeActionRun";

    private readonly ApplicationContext _applicationContext;

    private readonly IEnvironmentInformationRetriever _environmentInformationRetriever;

    private readonly IFieldMaintenanceManager _fieldMaintenanceManager;

    private readonly ILogger<OneTimeActionRunner> _logger;

    private readonly IProcessFactory _processFactory;

    private readonly IRegistry _registry;

    private readonly ISignatureVerifier _signatureVerifier;

    private readonly TimeProvider _timeProvider;

    /// <summary>
    ///     Initializes a new instance of the <see cref="OneTimeActionRunner" /> class.
    /// </summary>
    /// <param name="applicationContext">
    ///     An <see cref="ApplicationContext" /> containing information about the application hosting the service.
    /// </param>
    /// <param name="environmentInformationRetriever">
    ///     An <see cref="IEnvironmentInformationRetriever" /> that can be used to retrieve information about the
    ///     environment.
    /// </param>
    /// <param name="fieldMaintenanceManager">
    ///     An <see cref="IFieldMaintenanceManager" /> that can be used to get information about the version of ActionMan
    ///     available
    ///     and to download the ActionMan executable in to the proper location.
    /// </param>
    /// <param name="processFactory">
    ///     An <see cref="IProcessFactory" /> used to create the process to run the executable.
    /// </param>
    /// <param name="registry">
    ///     An <see cref="IRegistry" /> that allows the Windows Registry to be accessed.
    /// </param>
    /// <param name="signatureVerifier">
    ///     An <see cref="ISignatureVerifier" /> that can be used to verify the signature of the ActionRunner executable.
    /// </param>
    /// <param name="timeProvider">
    ///     A <see cref="TimeProvider" /> to get the current date / time from.
    /// </param>
    /// <param name="logger">
    ///     An <see cref="ILogger{FieldManagementOneTimeActionRunnerService}" /> object that can be used to log messages.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="applicationContext" />, <paramref name="environmentInformationRetriever" />,
    ///     <paramref name="fieldMaintenanceManager" />, <paramref name="processFactory" />, <paramref name="registry" />,
    ///     <paramref name="signatureVerifier" />, <paramref name="timeProvider" /> or <paramref name="logger" /> cannot be null.
    /// </exception>
    public OneTimeActionRunner(ApplicationContext applicationContext,
        IEnvironmentInformationRetriever environmentInformationRetriever,
        IFieldMaintenanceManager fieldMaintenanceManager,
        IProcessFactory processFactory,
        IRegistry registry,
        ISignatureVerifier signatureVerifier,
        TimeProvider timeProvider,
        ILogger<OneTimeActionRunner> logger)
    {
        _applicationContext = applicationContext.MustNotBeNull();
        _environmentInformationRetriever = environmentInformationRetriever.MustNotBeNull();
        _fieldMaintenanceManager = fieldMaintenanceManager.MustNotBeNull();
        _logger = logger.MustNotBeNull();
        _processFactory = processFactory.MustNotBeNull();
        _registry = registry.MustNotBeNull();
        _signatureVerifier = signatureVerifier.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
    }

    /// <summary>
    /// Both bounds are inclusive: a start equal to now or an end equal to now still allows the run.
    /// A null bound leaves that side open, and the two UTC bounds are compared with the current UTC
    /// time as a DateTime.
    /// </summary>
    private bool AreExecutionTimeRequirementsMet(OneTimeAction oneTimeAction)
    {
        if (oneTimeAction.CannotBeRunBeforeUtc is not null && oneTimeAction.CannotBeRunBeforeUtc > _timeProvider.GetUtcNow().DateTime)
            return false;

        return oneTimeAction.CannotBeRunAfterUtc is null || oneTimeAction.CannotBeRunAfterUtc >= _timeProvider.GetUtcNow().DateTime;
    }

    /// <summary>
    /// A null minimum or maximum leaves that side unchecked, so an action with neither bound runs
    /// on any Windows version.
    /// </summary>
    private bool AreOperatingSystemRequirementsMet(Version? minimumWindowsVersion, Version? maximumWindowsVersion)
    {
        return (minimumWindowsVersion is null || minimumWindowsVersion <= _environmentInformationRetriever.OperatingSystem.Version) &&
               (maximumWindowsVersion is null || maximumWindowsVersion >= _environmentInformationRetriever.OperatingSystem.Version);
    }

    /// <summary>
    /// Keeps the configuration's order and filters out actions already run, outside their OS or
    /// time limits, or meant for another service. An empty Actions list gives an empty result.
    /// </summary>
    internal IList<OneTimeAction> CalculateOneTimeActionsToRun(FieldConfiguration fieldConfiguration)
    {
        fieldConfiguration.MustNotBeNull();

        var actions = new List<OneTimeAction>();

        foreach (var action in fieldConfiguration.Actions)
            if (CanOneTimeActionBeRun(action))
                actions.Add(action);

        return actions;
    }

    /// <summary>
    /// The registry check comes first, so an action already recorded as run is rejected before the
    /// version, time and service checks.
    /// </summary>
    private bool CanOneTimeActionBeRun(OneTimeAction oneTimeAction)
    {
        return !HasOneTimeActionAlreadyBeenRun(oneTimeAction.Id) &&
               AreOperatingSystemRequirementsMet(oneTimeAction.MinimumWindowsVersion, oneTimeAction.MaximumWindowsVersion) &&
               AreExecutionTimeRequirementsMet(oneTimeAction) && IsCompatibleService(oneTimeAction);
    }

    /// <summary>
    /// An action counts as run only when its registry subkey has a non-blank ExitCode. The pre-run
    /// write stores an empty ExitCode, so a run that never got its exit code recorded is still due
    /// next time.
    /// </summary>
    private bool HasOneTimeActionAlreadyBeenRun(int key)
    {
        using var actionRunnerRegistryKey = OpenOneTimeActionsLogKey(false);

        // Get all one time actions.
        var oneTimeActions = actionRunnerRegistryKey.GetSubKeyNames();

        if (oneTimeActions.Length == 0)
            return false;

        // Check if the one-time action has an entry in the registry.
        if (!oneTimeActions.Contains(key.ToString()))
            return false;

        // The subkey can vanish between listing and opening. A null key then reads as not run.
        using var oneTimeActionRegistryKey = actionRunnerRegistryKey.OpenSubKey(key.ToString());

        return oneTimeActionRegistryKey?.GetValue(RegistryKeyExitCode) is not null &&
               !string.IsNullOrWhiteSpace(oneTimeActionRegistryKey.GetValue(RegistryKeyExitCode)?.ToString());
    }

    /// <summary>
    /// An unknown launcher value never matches, so the action is never run by any service.
    /// </summary>
    private bool IsCompatibleService(OneTimeAction oneTimeAction)
    {
        return oneTimeAction.ToBeRunBy switch
               {
                   ActionManLauncher.AnyService   => true,
                   ActionManLauncher.FieldService => _applicationContext.Code == ApplicationContext.FieldController.Code,
                   ActionManLauncher.FieldRecoveryAgentAndService => _applicationContext.Code ==
                                                                     ApplicationContext.FieldRecoveryAgent.Code,
                   _ => false
               };
    }

    /// <summary>
    /// The view follows the OS bitness, so a 32-bit process on 64-bit Windows still uses the 64-bit
    /// log. The log key is created when missing. A key made that way is writable even when
    /// read-only access was requested.
    /// </summary>
    private IRegistryKey OpenOneTimeActionsLogKey(bool allowWriting)
    {
        var registryView = _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

        using var localMachineRegistryKey = _registry.OpenBaseKey(RegistryHive.LocalMachine, registryView);

        return localMachineRegistryKey.OpenSubKey(RegistryKeys.OneTimeActionsLog, allowWriting) ??
               localMachineRegistryKey.CreateSubKey(RegistryKeys.OneTimeActionsLog);
    }

    private async Task<int> RunActionAsync(IFileInfo executable, string arguments, TimeSpan timeout, CancellationToken stoppingToken)
    {
        using var process = _processFactory.CreateNew();

        process.EnableRaisingEvents = true;

        process.StartInfo = new ProcessStartInfo
                            {
                                Arguments = arguments,
                                CreateNoWindow = true,
                                ErrorDialog = false,
                                FileName = executable.FullName,
                                RedirectStandardOutput = false,
                                RedirectStandardError = false,
                                UseShellExecute = false,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                WorkingDirectory = executable.DirectoryName
                            };

        _logger.LogDebug("Running \"{file}\" with arguments \"{arguments}\".", executable.FullName, process.StartInfo.Arguments);
        _logger.LogDebug("Refer to \"{file}\" log file for log output.", executable.Name);

        // The timeout and the service stop token are linked, so whichever fires first cancels the
        // start or the wait.
        using var timeoutCancellation = new CancellationTokenSource(timeout);
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, timeoutCancellation.Token);

        await process.StartAsync(linkedCancellation.Token).ConfigureAwait(false);

        await process.WaitForExitAsync(linkedCancellation.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        // On cancellation the wait returns with the process still running: it is killed, and the
        // cancellation goes on to the caller, so no exit code is recorded.
        if (!process.HasExited)
        {
            _logger.LogWarning("\"{executable}\" launched with arguments \"{arguments}\" timed out.", executable.FullName, arguments);
            process.Kill();
            linkedCancellation.Token.ThrowIfCancellationRequested();
        }

        _logger.Log(process.ExitCode == 0 ? LogLevel.Debug : LogLevel.Error,
                    "\"{file}\" launched with arguments \"{arguments}\" exited with exit code [{exitCode}].",
                    executable.FullName, arguments, process.ExitCode);

        return process.ExitCode;
    }

    internal async Task RunOneTimeActionAsync(OneTimeAction oneTimeAction, IFileInfo executable, Version version, CancellationToken stoppingToken)
    {
        oneTimeAction.MustNotBeNull();
        executable.MustNotBeNull();
        version.MustNotBeNull();

        // A named system semaphore makes the lock hold across processes, keyed per action id. For
        // example, action 42 uses "FieldManagementOneTimeAction_42".
        using var oneTimeActionSemaphore = new Semaphore(1, 1, $"FieldManagementOneTimeAction_{oneTimeAction.Id}", out var hasOwnership);

        oneTimeActionSemaphore.WaitOne();

        // Only the process that created the semaphore runs the action. A later process first waits
        // for the owner to release, then releases it in turn and returns without running.
        if (!hasOwnership)
        {
            _logger.LogDebug("Not running one-time action [{id}] as it is being executed by another process.", oneTimeAction.Id);
            oneTimeActionSemaphore.Release();
            return;
        }

        _logger.LogDebug("Running one-time action [{id}].", oneTimeAction.Id);

        // Checked again after taking the lock, since another process may have run the action after
        // this list was worked out.
        if (!CanOneTimeActionBeRun(oneTimeAction))
        {
            _logger.LogDebug("An attempt was made to run one-time action [{id}] but it has already been run or cannot be run.", oneTimeAction.Id);
            oneTimeActionSemaphore.Release();
            return;
        }

        try
        {
            // Writing before the run records the attempt with a blank ExitCode. A crash or timeout
            // therefore leaves the action due again.
            WritePreActionRunRegistryValues(oneTimeAction, executable, version);

            // With no timeout set, the limit is 5 minutes, so 300 seconds.
            var exitCode = await RunActionAsync(executable, oneTimeAction.Arguments,
                                                TimeSpan.FromSeconds(oneTimeAction.TimeoutSeconds ?? TimeSpan.FromMinutes(5).TotalSeconds),
                                                stoppingToken).ConfigureAwait(false);

            WritePostActionRunRegistryValues(oneTimeAction, exitCode);
        }
        catch (Exception exception) when (exception is OperationCanceledException or TaskCanceledException)
        {
            _logger.LogError(exception, "Timeout occurred while running one-time action [{id}] with \"{executable}\" launched with arguments \"{arguments}\".",
                             oneTimeAction.Id, executable.FullName, oneTimeAction.Arguments);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred while running one-time action [{id}] with \"{executable}\" launched with arguments \"{arguments}\".",
                             oneTimeAction.Id, executable.FullName, oneTimeAction.Arguments);
        }
        finally
        {
            // Only the owner gets this far; a later process released the semaphore above.
            if (hasOwnership)
                oneTimeActionSemaphore.Release();
        }

        _logger.LogDebug("Finished running one-time action [{id}].", oneTimeAction.Id);
    }

    /// <inheritdoc />
    public async Task RunOneTimeActionsAsync(FieldConfiguration fieldConfiguration, CancellationToken stoppingToken)
    {
        try
        {
            // An ActionMan component is preferred, with ActionRunner as the fallback. With neither
            // present, nothing is run or downloaded.
            var configuration = fieldConfiguration.CurrentComponents.FirstOrDefault(component => component.Code == ApplicationContext.ActionMan.Code) ??
                                fieldConfiguration.CurrentComponents.FirstOrDefault(component => component.Code == ApplicationContext.ActionRunner.Code);

            if (configuration is null)
                return;

            var oneTimeActionsToRun = CalculateOneTimeActionsToRun(fieldConfiguration);

            // If no one-time actions need to be run then we are done as the actionMan executable does not need to be downloaded.
            if (!oneTimeActionsToRun.Any())
                return;

            var executable = await _fieldMaintenanceManager.DownloadActionManAsync(stoppingToken).ConfigureAwait(false);

            // Check that the signature of the ActionMan download executable is valid, if not
            // there may have been an issue downloading the executable so we do not want to run
            // one-time actions.
            if (!_signatureVerifier.IsSignatureValid(executable, true, true, configuration.ExpectedThumbprint))
                throw new ApplicationException(
                    $"The {configuration.Name} ({configuration.Code}) version {configuration.Version} executable \"{executable.FullName}\" could not have its signature verified so not starting the process.");

            // Loop through all one-time actions and run.
            // Once the service is stopping, no further action is started.
            foreach (var oneTimeAction in oneTimeActionsToRun.OrderBy(oneTimeAction => oneTimeAction.Id).TakeWhile(_ => !stoppingToken.IsCancellationRequested))
                try
                {
                    // A component with no version is recorded as "0.0".
                    await RunOneTimeActionAsync(oneTimeAction, executable, configuration.Version ?? new Version(0, 0), stoppingToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Failed to run one-time action [{id}] with arguments \"{arguments}\".", oneTimeAction.Id, oneTimeAction.Arguments);
                }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to run one-time actions.");
        }
    }

    private void WritePostActionRunRegistryValues(OneTimeAction oneTimeAction, int exitCode)
    {
        using var oneTimeActionsRegistryKey = OpenOneTimeActionsLogKey(true);

        using var oneTimeActionRegistryKey = oneTimeActionsRegistryKey.OpenSubKey(oneTimeAction.Id.ToString(), true);

        // The exit code is stored as a string, since the run check looks for a non-blank string
        // value. The write is skipped if the action's subkey is gone.
        oneTimeActionRegistryKey?.SetValue(RegistryKeyExitCode, exitCode, RegistryValueKind.String);
    }

    private void WritePreActionRunRegistryValues(OneTimeAction oneTimeAction, IFileInfo executable, Version version)
    {
        using var oneTimeActionsRegistryKey = OpenOneTimeActionsLogKey(true);

        var oneTimeActions = oneTimeActionsRegistryKey.GetSubKeyNames();
        using var oneTimeActionRegistryKey = oneTimeActions.Length > 0 && oneTimeActions.Contains(oneTimeAction.Id.ToString())
                                                 ? oneTimeActionsRegistryKey.OpenSubKey(oneTimeAction.Id.ToString(), true)
                                                 : oneTimeActionsRegistryKey.CreateSubKey(oneTimeAction.Id.ToString());

        // The "s" format gives a sortable, culture-independent timestamp such as
        // 2024-01-31T13:45:00.
        oneTimeActionRegistryKey?.SetValue(RegistryKeyRunDateTime, _timeProvider.GetUtcNow().ToString("s", CultureInfo.InvariantCulture),
                                           RegistryValueKind.String);
        oneTimeActionRegistryKey?.SetValue(RegistryKeyVersion, version.ToString(), RegistryValueKind.String);
        oneTimeActionRegistryKey?.SetValue(RegistryKeyArguments, oneTimeAction.Arguments, RegistryValueKind.String);
        oneTimeActionRegistryKey?.SetValue(RegistryKeyExecutable, executable.Name, RegistryValueKind.String);

        // Default to empty string for exit code
        oneTimeActionRegistryKey?.SetValue(RegistryKeyExitCode, "", RegistryValueKind.String);
    }
}
