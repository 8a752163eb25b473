// Stand-in for the TaskScheduler package (Microsoft.Win32.TaskScheduler, the Windows Task Scheduler)
// off Windows. Folders and registered task definitions live in the JSON file named by the
// FIELD_TASKS_FILE environment variable (default: <temp>/field-tasks.json), a map of folder path to
// a map of task name to its task definition:
//   { "\\VelneNo": { "Jallevio Background Maintenance": { "RegistrationInfo": { "Version": "1.0.0.0", ... },
//       "Settings": { "Enabled": true, ... }, "Triggers": [ { "$type": "Daily", ... } ], "Actions": [ ... ] } } }
// The root folder "\" always exists. Every folder and task read goes to the file, so one process
// sees what another registered. Nothing runs the tasks: a task is Disabled or Ready, never Running.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32.TaskScheduler;

public enum TaskLogonType { None = 0, Password = 1, S4U = 2, InteractiveToken = 3, Group = 4, ServiceAccount = 5, InteractiveTokenOrPassword = 6 }

public enum TaskRunLevel { LUA = 0, Highest = 1 }

public enum TaskCompatibility { AT = 0, V1 = 1, V2 = 2, V2_1 = 3, V2_2 = 4, V2_3 = 5 }

public enum TaskInstancesPolicy { Parallel = 0, Queue = 1, IgnoreNew = 2, StopExisting = 3 }

[Flags]
public enum TaskCreation { Create = 2, Update = 4, CreateOrUpdate = 6 }

public enum TaskState { Unknown = 0, Disabled = 1, Queued = 2, Ready = 3, Running = 4 }

public sealed class TaskService
{
    public static TaskService Instance { get; } = new();

    public TaskFolder RootFolder => new(TaskFolder.RootPath);

    public TaskDefinition NewTask() => new();
}

public sealed class TaskDefinition : IDisposable
{
    public TaskPrincipal Principal { get; set; } = new();
    public TaskRegistrationInfo RegistrationInfo { get; set; } = new();
    public TaskSettings Settings { get; set; } = new();
    public TriggerCollection Triggers { get; set; } = new();
    public ActionCollection Actions { get; set; } = new();

    public void Dispose() { }
}

public sealed class TaskPrincipal
{
    public string? UserId { get; set; }
    public TaskLogonType LogonType { get; set; }
    public TaskRunLevel RunLevel { get; set; }
}

public sealed class TaskRegistrationInfo
{
    public string? Author { get; set; }
    public string? Description { get; set; }
    public string? Source { get; set; }
    public string? URI { get; set; }
    public Version? Version { get; set; }
}

public sealed class TaskSettings
{
    public bool AllowDemandStart { get; set; }
    public bool AllowHardTerminate { get; set; }
    public TaskCompatibility Compatibility { get; set; } = TaskCompatibility.V2;
    public TimeSpan DeleteExpiredTaskAfter { get; set; }
    public bool DisallowStartIfOnBatteries { get; set; }
    public bool Enabled { get; set; } = true;
    public TimeSpan ExecutionTimeLimit { get; set; }
    public bool Hidden { get; set; }
    public IdleSettings IdleSettings { get; set; } = new();
    public TaskInstancesPolicy MultipleInstances { get; set; }
    public ProcessPriorityClass Priority { get; set; } = ProcessPriorityClass.Normal;
    public int RestartCount { get; set; }
    public TimeSpan RestartInterval { get; set; }
    public bool RunOnlyIfIdle { get; set; }
    public bool RunOnlyIfNetworkAvailable { get; set; }
    public bool StartWhenAvailable { get; set; }
    public bool StopIfGoingOnBatteries { get; set; }
    public bool UseUnifiedSchedulingEngine { get; set; }
    public bool WakeToRun { get; set; }
}

public sealed class IdleSettings
{
    public TimeSpan IdleDuration { get; set; }
    public bool RestartOnIdle { get; set; }
    public bool StopOnIdleEnd { get; set; }
    public TimeSpan WaitTimeout { get; set; }
}

[JsonPolymorphic]
[JsonDerivedType(typeof(BootTrigger), "Boot")]
[JsonDerivedType(typeof(DailyTrigger), "Daily")]
public abstract class Trigger : IDisposable
{
    public bool Enabled { get; set; } = true;
    public DateTime EndBoundary { get; set; } = DateTime.MaxValue;
    public TimeSpan ExecutionTimeLimit { get; set; }
    public string? Id { get; set; }
    public DateTime StartBoundary { get; set; }

    public void Dispose() { }
}

public sealed class BootTrigger : Trigger
{
    public TimeSpan Delay { get; set; }
}

public sealed class DailyTrigger : Trigger
{
    public short DaysInterval { get; set; } = 1;
    public TimeSpan RandomDelay { get; set; }
}

public sealed class TriggerCollection : Collection<Trigger>
{
    public TTrigger Add<TTrigger>(TTrigger trigger) where TTrigger : Trigger
    {
        base.Add(trigger);
        return trigger;
    }
}

[JsonPolymorphic]
[JsonDerivedType(typeof(ExecAction), "Exec")]
public abstract class Action : IDisposable
{
    public void Dispose() { }
}

public sealed class ExecAction : Action
{
    public ExecAction() { }

    public ExecAction(string path, string? arguments = null, string? workingDirectory = null)
    {
        Path = path;
        Arguments = arguments;
        WorkingDirectory = workingDirectory;
    }

    public string? Path { get; set; }
    public string? Arguments { get; set; }
    public string? WorkingDirectory { get; set; }
}

public sealed class ActionCollection : Collection<Action>
{
    public TAction Add<TAction>(TAction action) where TAction : Action
    {
        base.Add(action);
        return action;
    }
}

/// <summary>A folder by its path; every member reads or writes the file.</summary>
public sealed class TaskFolder : IDisposable
{
    internal const string RootPath = "\\";

    internal TaskFolder(string path) => Path = path;

    public string Path { get; }

    public string Name => Path == RootPath ? RootPath : Path[(Path.LastIndexOf('\\') + 1)..];

    public TaskFolder? Parent => Path == RootPath ? null : new TaskFolder(ParentPath(Path));

    public TaskFolderCollection SubFolders =>
        new(TaskStore.Read().Keys.Where(path => path != RootPath && ParentPath(path).Equals(Path, StringComparison.OrdinalIgnoreCase))
            .Select(path => new TaskFolder(path)).ToList());

    public TaskCollection Tasks =>
        new(TaskStore.Read().TryGetValue(Path, out var tasks)
            ? tasks.Select(pair => new Task(this, pair.Key, pair.Value)).ToList()
            : throw NotFound(Path));

    /// <summary>The tasks of this folder and of every folder below it.</summary>
    public IEnumerable<Task> AllTasks =>
        TaskStore.Read()
            .Where(folder => folder.Key.Equals(Path, StringComparison.OrdinalIgnoreCase) ||
                             folder.Key.StartsWith(Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            .SelectMany(folder => folder.Value.Select(pair => new Task(new TaskFolder(folder.Key), pair.Key, pair.Value)))
            .ToList();

    public TaskFolder CreateFolder(string subFolderName)
    {
        var path = ChildPath(subFolderName);
        TaskStore.Update(folders =>
        {
            if (!folders.ContainsKey(Path))
                throw NotFound(Path);
            if (!folders.TryAdd(path, new()))
                throw new IOException($"Cannot create a folder when that folder already exists: {path}");
        });
        return new TaskFolder(path);
    }

    /// <summary>As on Windows, a folder that still holds tasks or folders cannot be deleted.</summary>
    public void DeleteFolder(string subFolderName, bool exceptionOnNotExists = true)
    {
        var path = ChildPath(subFolderName);
        TaskStore.Update(folders =>
        {
            if (!folders.TryGetValue(path, out var tasks))
            {
                if (exceptionOnNotExists)
                    throw NotFound(path);
                return;
            }
            if (tasks.Count > 0 || folders.Keys.Any(other => other.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)))
                throw new IOException($"The directory is not empty: {path}");
            folders.Remove(path);
        });
    }

    public void DeleteTask(string name, bool exceptionOnNotExists = true) => TaskStore.Update(folders =>
    {
        var removed = folders.TryGetValue(Path, out var tasks) && tasks.Remove(name);
        if (!removed && exceptionOnNotExists)
            throw NotFound($"{ChildPath(name)}");
    });

    /// <summary>The userId and logonType, when given, become the definition's principal.</summary>
    public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType, string? userId,
        string? password = null, TaskLogonType logonType = TaskLogonType.S4U, string? sddl = null)
    {
        if (userId is not null)
        {
            definition.Principal.UserId = userId;
            definition.Principal.LogonType = logonType;
        }

        TaskStore.Update(folders =>
        {
            if (!folders.TryGetValue(Path, out var tasks))
                throw NotFound(Path);
            var exists = tasks.ContainsKey(path);
            if (exists && !createType.HasFlag(TaskCreation.Update))
                throw new IOException($"Cannot create a task when that task already exists: {ChildPath(path)}");
            if (!exists && !createType.HasFlag(TaskCreation.Create))
                throw NotFound(ChildPath(path));
            tasks[path] = definition;
        });
        return Tasks[path];
    }

    public void Dispose() { }

    public override string ToString() => Path;

    internal void SetEnabled(string name, bool enabled) => TaskStore.Update(folders =>
    {
        if (!folders.TryGetValue(Path, out var tasks) || !tasks.TryGetValue(name, out var definition))
            throw NotFound(ChildPath(name));
        definition.Settings.Enabled = enabled;
    });

    private string ChildPath(string name) => Path == RootPath ? RootPath + name : Path + "\\" + name;

    private static string ParentPath(string path)
    {
        var index = path.LastIndexOf('\\');
        return index <= 0 ? RootPath : path[..index];
    }

    private static FileNotFoundException NotFound(string path) => new($"The system cannot find the file specified: {path}", path);
}

public sealed class TaskFolderCollection
{
    private readonly IReadOnlyList<TaskFolder> _folders;

    internal TaskFolderCollection(IReadOnlyList<TaskFolder> folders) => _folders = folders;

    /// <summary>Throws ArgumentException when there is no such folder.</summary>
    public TaskFolder this[string name] =>
        _folders.FirstOrDefault(folder => folder.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"No folder named \"{name}\".", nameof(name));
}

public sealed class TaskCollection
{
    private readonly IReadOnlyList<Task> _tasks;

    internal TaskCollection(IReadOnlyList<Task> tasks) => _tasks = tasks;

    /// <summary>Throws ArgumentOutOfRangeException when there is no such task.</summary>
    public Task this[string name] =>
        _tasks.FirstOrDefault(task => task.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentOutOfRangeException(nameof(name), name, "No task of that name.");
}

/// <summary>A registered task, read from the file when it was fetched.</summary>
public sealed class Task : IDisposable
{
    internal Task(TaskFolder folder, string name, TaskDefinition definition)
    {
        Folder = folder;
        Name = name;
        Definition = definition;
    }

    public TaskDefinition Definition { get; }

    public TaskFolder Folder { get; }

    public string Name { get; }

    /// <summary>Setting it writes the file.</summary>
    public bool Enabled
    {
        get => Definition.Settings.Enabled;
        set
        {
            Folder.SetEnabled(Name, value);
            Definition.Settings.Enabled = value;
        }
    }

    public TaskState State => Enabled ? TaskState.Ready : TaskState.Disabled;

    /// <summary>The next daily trigger time after now, or DateTime.MinValue when there is none.</summary>
    public DateTime NextRunTime
    {
        get
        {
            if (!Enabled)
                return DateTime.MinValue;
            var now = DateTime.Now;
            return Definition.Triggers.OfType<DailyTrigger>()
                .Where(trigger => trigger.Enabled && trigger.DaysInterval > 0)
                .Select(trigger =>
                {
                    var next = trigger.StartBoundary;
                    if (next <= now)
                        next = next.AddDays(Math.Ceiling((now - next).TotalDays / trigger.DaysInterval) * trigger.DaysInterval);
                    return next <= trigger.EndBoundary ? next : DateTime.MinValue;
                })
                .Where(next => next != DateTime.MinValue)
                .DefaultIfEmpty(DateTime.MinValue)
                .Min();
        }
    }

    /// <summary>Nothing runs here, so there is nothing to stop.</summary>
    public void Stop() { }

    public void Dispose() { }
}

internal static class TaskStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private static string FilePath =>
        Environment.GetEnvironmentVariable("FIELD_TASKS_FILE") is { Length: > 0 } path
            ? path
            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "field-tasks.json");

    /// <summary>Folder paths and task names match case-insensitively, as on Windows.</summary>
    public static Dictionary<string, Dictionary<string, TaskDefinition>> Read()
    {
        var path = FilePath;
        var stored = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, TaskDefinition>>>(File.ReadAllText(path), Options)
            : null;
        var folders = new Dictionary<string, Dictionary<string, TaskDefinition>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, tasks) in stored ?? new())
            folders[folder] = new Dictionary<string, TaskDefinition>(tasks, StringComparer.OrdinalIgnoreCase);
        folders.TryAdd(TaskFolder.RootPath, new(StringComparer.OrdinalIgnoreCase));
        return folders;
    }

    public static void Update(Action<Dictionary<string, Dictionary<string, TaskDefinition>>> change)
    {
        var folders = Read();
        change(folders);
        var path = FilePath;
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(folders, Options));
        File.Move(temp, path, overwrite: true);
    }
}
