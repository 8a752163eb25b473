using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using Task = Microsoft.Win32.TaskScheduler.Task;
using SmartAssembly.Attributes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Manages the single maintenance task inside the task folder and re-registers it whenever the
/// assembly version is higher than the version stored on the task.
/// </summary>
[ExcludeFromCodeCoverage(Justification = "Uses actual Windows Task Scheduler. Add tests at later date.")]
[ObfuscateTo("ScheduledTaskManager")]
public class ScheduledTaskManager : IScheduledTaskManager
{
    private readonly IDirectoryRetriever _directoryRetriever;
    private readonly IFileAssistant _fileAssistant;
    private readonly ILogger<ScheduledTaskManager> _logger;

    public string LatestMaintenancePowerShellScriptName => "Latest-ElleraFieldMaint.ps1";
    public string MaintenancePowerShellScript => "ElleraFieldMaint.ps1";
    private readonly string _scheduledTasksFolder = "VelneNo";
    private readonly string _maintenanceScheduledTaskName = "Jallevio Background Maintenance";
    /// <summary>
    /// The task's registration version is the executing assembly version, so installing a newer
    /// build forces the task to be recreated.
    /// </summary>
    private readonly Version _maintenanceScheduledTaskVersion = Assembly.GetExecutingAssembly().GetName().Version!;

    public ScheduledTaskManager(IDirectoryRetriever directoryRetriever, IFileAssistant fileAssistant, ILogger<ScheduledTaskManager> logger)
    {
        _directoryRetriever = directoryRetriever.MustNotBeNull(nameof(directoryRetriever));
        _fileAssistant = fileAssistant.MustNotBeNull(nameof(fileAssistant));
        _logger = logger.MustNotBeNull(nameof(logger));
    }

    /// <summary>
    ///     Creates a new scheduled task in Windows Task Scheduler which will verify the VelneNo Field Management
    ///     components are installed and running.
    /// </summary>
    /// <param name="folder">
    ///     The folder to create the scheduled task in. Created using
    ///     <see cref="EnsureTaskFolderExists"/>
    /// </param>
    private Task CreateFieldMaintenanceTask(TaskFolder folder)
    {
        // The task is only registered if the script exists now, because the action runs that
        // script by name from the maintenance scripts directory.
        IFileInfo script = _fileAssistant.GetMaintenanceScript(MaintenancePowerShellScript);
        if (!script.Exists)
            throw new FileNotFoundException($"The maintenance PowerShell script file does not exist. Cannot create \"{_maintenanceScheduledTaskName}\" scheduled task.", script.FullName);

        using TaskDefinition task = TaskService.Instance.NewTask();

        // Runs as Local System at the highest level without a stored password; registration uses
        // the same account and logon type below.
        task.Principal.UserId = "SYSTEM";
        task.Principal.LogonType = TaskLogonType.ServiceAccount;
        task.Principal.RunLevel = TaskRunLevel.Highest;

        task.RegistrationInfo.Author = Constants.Installation.BestPracticeSoftwarePtyLtd;
        task.RegistrationInfo.Description =
            $"The {_maintenanceScheduledTaskName} scheduled task verifies the VelneNo Field Management components are installed and running.";
        task.RegistrationInfo.Source = Constants.Installation.BestPracticeSoftwarePtyLtd;
        task.RegistrationInfo.URI = "https://velnenosoftware.example/";
        task.RegistrationInfo.Version = _maintenanceScheduledTaskVersion;

        task.Settings.AllowDemandStart = true;
        task.Settings.AllowHardTerminate = true;
        task.Settings.Compatibility = TaskCompatibility.V2_2;
        task.Settings.DeleteExpiredTaskAfter = TimeSpan.FromMinutes(1);
        task.Settings.DisallowStartIfOnBatteries = false;
        task.Settings.Enabled = true;
        task.Settings.ExecutionTimeLimit = TimeSpan.FromHours(2);
        task.Settings.Hidden = false;
        task.Settings.IdleSettings.IdleDuration = TimeSpan.FromMinutes(20);
        task.Settings.IdleSettings.RestartOnIdle = false;
        task.Settings.IdleSettings.StopOnIdleEnd = false;
        task.Settings.IdleSettings.WaitTimeout = TimeSpan.FromMinutes(10);
        // StopExisting means a new start ends a run still in progress instead of queueing behind
        // it.
        task.Settings.MultipleInstances = TaskInstancesPolicy.StopExisting;
        task.Settings.Priority = ProcessPriorityClass.Normal;
        // A failed run is retried up to 4 times, 30 minutes apart.
        task.Settings.RestartCount = 4;
        task.Settings.RestartInterval = TimeSpan.FromMinutes(30);
        task.Settings.RunOnlyIfIdle = false;
        task.Settings.RunOnlyIfNetworkAvailable = true;
        task.Settings.StartWhenAvailable = true;
        task.Settings.StopIfGoingOnBatteries = false;
        task.Settings.UseUnifiedSchedulingEngine = true;
        task.Settings.WakeToRun = false;

        using BootTrigger bootTrigger = task.Triggers.Add(new BootTrigger
        {
            Delay = TimeSpan.FromMinutes(10),
            Enabled = true,
            ExecutionTimeLimit = TimeSpan.FromHours(2),
            Id = "BpBackgroundMaintenanceBootTrigger"
        });
        // Trigger between 9pm and 7am
        using DailyTrigger dailyTrigger = task.Triggers.Add(new DailyTrigger
        {
            DaysInterval = 1,
            Enabled = true,
            EndBoundary = new DateTime(9997, 12, 31),
            ExecutionTimeLimit = TimeSpan.FromHours(2),
            Id = "BpBackgroundMaintenanceDailyTrigger",
            StartBoundary = DateTime.Today + TimeSpan.FromHours(21),
            RandomDelay = TimeSpan.FromHours(10)
        });

        // The PowerShell command first promotes the "latest" script over the current one if it
        // exists, then runs the script only when its Authenticode status is Valid and the signer
        // CN matches. Otherwise it exits 1. The relative paths resolve against the working
        // directory given to the action.
        string arguments =
            "-ExecutionPolicy RemoteSigned " +
            "-Command " +
            // This is done as one line for the security reasons.
            // This ensures the 'latest' file hasn't been manipulated by malware.
            // ReSharper disable HeuristicUnreachableCode
            // ReSharper disable StringLiteralTypo
            $"\"" +
            $"& {{ " +
            $"try {{ " +
            $"if (Test-Path \\\"{LatestMaintenancePowerShellScriptName}\\\" -PathType Leaf) {{ " +
            $"Copy-Item -Path \\\"{LatestMaintenancePowerShellScriptName}\\\" -Destination \\\"{script.Name}\\\" -Force; " +
            $"Remove-Item -Path \\\"{LatestMaintenancePowerShellScriptName}\\\" -Force; " +
            $"}} " +
            $"$signature = Get-AuthenticodeSignature -FilePath \\\"{script.Name}\\\"; " +
            $"$signingCertificate = $signature.SignerCertificate; " +
            $"$signer = $signingCertificate.Subject -replace \\\"(CN=)(.*?),.*\\\",'$2';  " +
            $"if (($signature.Status -eq \\\"Valid\\\") -and ($signer -eq \\\"VelneNo Software Pty Ltd\\\")) " +
            $"{{ " +
            $".\\\\{script.Name}; " +
            $"exit 0; " +
            $"}} " +
            $"else {{ " +
            $"exit 1; " +
            $"}} " +
            $"}} " +
            $"catch {{ " +
            $"exit 1; " +
            $"}} " +
            $"}}" +
            $"\"";
        // ReSharper restore StringLiteralTypo
        // ReSharper restore HeuristicUnreachableCode
        using ExecAction action = task.Actions.Add(
            new ExecAction(
                "PowerShell",
                arguments,
                _directoryRetriever.GetMaintenanceScriptsDirectory().FullName));

        // CreateOrUpdate replaces a task of the same name, so this is also the path used when the
        // task needs upgrading.
        Task result = folder.RegisterTaskDefinition(
            _maintenanceScheduledTaskName,
            task,
            TaskCreation.CreateOrUpdate,
            "SYSTEM", // UserId - Local System
            null, // Password = null
            TaskLogonType.ServiceAccount);

        _logger.LogInformation(
            "Created new scheduled task \"{task}\" v{version} in folder \"{folder}\". Next run time is {runtime}.",
            result.Name, task.RegistrationInfo.Version, result.Folder.Path, result.NextRunTime);

        return result;
    }

    /// <summary>
    ///     Deletes the "BP Background Maintenance" scheduled task
    /// </summary>
    public void DeleteFieldMaintenanceTask()
    {
        using TaskFolder? folder = GetTaskFolder();
        if (folder is null)
            return;

        using Task? task = GetFieldMaintenanceTask();
        if (task is null)
            return;
        // The running instance is stopped first so the delete does not leave an orphaned run.
        task.Stop();

        _logger.LogDebug("Deleting scheduled task \"{task}\" in folder \"{folder}\".", task.Name, folder.Path);
        folder.DeleteTask(task.Name, false);
    }

    /// <summary>
    ///     Deletes the task folder created by this framework for Scheduled Tasks
    /// </summary>
    public void DeleteTaskFolder()
    {
        using TaskFolder? folder = GetTaskFolder();
        if (folder is null)
            return;

        // Every task in the folder is removed before the folder, because a folder that still holds
        // tasks cannot be deleted.
        IList<Task> tasks = GetTasks();
        foreach (Task task in tasks)
        {
            _logger.LogDebug("Deleting scheduled task \"{task}\" in folder \"{folder}\".", task.Name, task.Folder.Path);
            folder.DeleteTask(task.Name, false);
        }

        _logger.LogDebug("Deleting scheduled task folder \"{folder}\".", folder.Path);
        folder.Parent.DeleteFolder(folder.Name, false);
    }

    /// <summary>
    ///     Ensures the "BP Background Maintenance" scheduled task exists in Windows Task Scheduler. If it doesn't exist it will
    ///     be created.
    /// </summary>
    public Task? EnsureFieldMaintenanceTaskExists()
    {
        TaskFolder folder;
        Task? maintenanceTask = null;

        try
        {
            // EnsureTaskFolderExists calls GetTaskFolder and if it returns null creates the task folder.
            folder = EnsureTaskFolderExists();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Cannot register scheduled task \"{task}\" as folder \"{folder}\" could not be accessed or created.",
                _maintenanceScheduledTaskName, _scheduledTasksFolder);
            return null;
        }

        // The folder came from EnsureTaskFolderExists and is owned here, so it is released on every
        // path, a failed creation too. The returned task is left to the caller.
        using var ownedFolder = folder;

        // A failed lookup counts as "task absent" and leads to creating the task, not to an error.
        try
        {
            maintenanceTask = folder.Tasks[_maintenanceScheduledTaskName];
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Scheduled task \"{task}\" does not exist or cannot be accessed in folder \"{folder}\".",
                _maintenanceScheduledTaskName, folder);
        }

        // Equal or higher stored versions are left alone, so a downgraded install does not replace
        // a task registered by a newer build.
        if (maintenanceTask is not null && maintenanceTask.Definition.RegistrationInfo.Version >= _maintenanceScheduledTaskVersion)
        {
            _logger.LogDebug("Scheduled task \"{task}\" v{version} exists in folder \"{folder}\". Next run time is {runtime}.",
                maintenanceTask.Name, maintenanceTask.Definition.RegistrationInfo.Version, maintenanceTask.Folder.Path, maintenanceTask.NextRunTime);
        }
        else if (maintenanceTask is not null && maintenanceTask.Definition.RegistrationInfo.Version < _maintenanceScheduledTaskVersion)
        {
            _logger.LogDebug("Scheduled task \"{task}\" v{currentVersion} exists in folder \"{folder}\". Updating to v{newVersion}.",
                maintenanceTask.Name, maintenanceTask.Definition.RegistrationInfo.Version, maintenanceTask.Folder.Path, _maintenanceScheduledTaskVersion);
            // New task version needed, so delete the old task and create a new task with the new version
            DeleteFieldMaintenanceTask();
            maintenanceTask.Dispose();
            maintenanceTask = CreateFieldMaintenanceTask(folder);
        }
        else
        {
            maintenanceTask = CreateFieldMaintenanceTask(folder);
        }

        return maintenanceTask;
    }

    /// <summary>
    ///     Ensures the folder (See <see cref="_scheduledTasksFolder"/> field) exists in the Windows Task Scheduler .
    /// </summary>
    /// <returns>The created/existing folder.</returns>
    public TaskFolder EnsureTaskFolderExists()
    {
        using TaskFolder root = TaskService.Instance.RootFolder;
        // Returns null both when the folder is absent and when it cannot be read. In the second
        // case CreateFolder may then throw, and callers catch that.
        TaskFolder? folder = GetTaskFolder();
        if (folder is not null)
        {
            _logger.LogDebug("Scheduled task folder \"{folder}\" exists.", folder.Path);
            return folder;
        }

        folder = root.CreateFolder(_scheduledTasksFolder);
        _logger.LogDebug("Created scheduled task folder \"{folder}\".", folder.Path);

        return folder;
    }

    /// <summary>
    ///     Gets the "BP Background Maintenance" task from the Windows Task Scheduler
    /// </summary>
    /// <returns>The "BP Background Maintenance" task, or <c>null</c> if it doesn't exist.</returns>
    public Task? GetFieldMaintenanceTask()
    {
        Task? maintenanceTask = null;
        try
        {
            using TaskFolder? folder = GetTaskFolder();
            if (folder is null)
                return null;
            maintenanceTask = folder.Tasks[_maintenanceScheduledTaskName];
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Scheduled task \"{task}\" does not exist or cannot be accessed.", _maintenanceScheduledTaskName);
        }

        return maintenanceTask;
    }

    /// <summary>
    ///     Gets the folder (See <see cref="_scheduledTasksFolder"/> field) from the Windows Task Scheduler
    /// </summary>
    /// <returns>The folder, or <c>null</c> if it doesn't exist.</returns>
    private TaskFolder? GetTaskFolder()
    {
        using TaskFolder root = TaskService.Instance.RootFolder;
        TaskFolder? folder = null;
        try
        {
            // The indexer throws for a missing folder, so the exception is logged at debug as the
            // normal not-found path.
            folder = root.SubFolders[_scheduledTasksFolder];
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Scheduled task folder \"{folder}\" does not exist or cannot be accessed.", _scheduledTasksFolder);
        }

        return folder;
    }

    /// <summary>
    ///     Gets all the tasks from the Windows Task Scheduler
    /// </summary>
    /// <returns>The list of tasks; Empty list if there are none.</returns>
    public IList<Task> GetTasks()
    {
        using TaskFolder? folder = GetTaskFolder();
        return folder is null
            ? new List<Task>()
            : folder.AllTasks.ToList();
    }
}
