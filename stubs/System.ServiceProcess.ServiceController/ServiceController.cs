// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager) off
// Windows. The services and their states live in the JSON file named by the FIELD_SERVICES_FILE
// environment variable (default: <temp>/field-services.json), a map of service name to
//   { "status": "Stopped" | "Running" | ..., "startable": true }
// ("startable" defaults to true; a missing file means no services). Start and Stop write the new
// state to the file; Status is read from the file on first use and cached until Refresh, as the
// real controller caches it.
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public class TimeoutException : Exception
{
    public TimeoutException() : base("Time out has expired and the operation has not been completed.") { }
}

public class ServiceController : Component
{
    private ServiceControllerStatus? _status;

    public ServiceController(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        ServiceName = name;
    }

    public string ServiceName { get; }

    public ServiceControllerStatus Status => _status ??= Find().Status;

    public static ServiceController[] GetServices() =>
        ServiceStore.Read()
            .Select(pair => new ServiceController(pair.Key) { _status = pair.Value.Status })
            .ToArray();

    public void Refresh() => _status = null;

    /// <summary>Stopped becomes Running; the cached Status is unchanged until Refresh.</summary>
    public void Start() => Change(entry =>
    {
        if (!entry.Startable)
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.",
                new Win32Exception(1053, "The service did not respond to the start or control request in a timely fashion."));
        if (entry.Status != ServiceControllerStatus.Stopped)
            throw new InvalidOperationException($"Cannot start service {ServiceName} on computer '.'.",
                new Win32Exception(1056, "An instance of the service is already running."));
        entry.Status = ServiceControllerStatus.Running;
    });

    /// <summary>Any state but Stopped becomes Stopped; the cached Status is unchanged until Refresh.</summary>
    public void Stop() => Change(entry =>
    {
        if (entry.Status == ServiceControllerStatus.Stopped)
            throw new InvalidOperationException($"Cannot stop {ServiceName} service on computer '.'.",
                new Win32Exception(1062, "The service has not been started."));
        entry.Status = ServiceControllerStatus.Stopped;
    });

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var start = DateTime.UtcNow;
        Refresh();
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow - start > timeout)
                throw new TimeoutException();
            Thread.Sleep(250);
            Refresh();
        }
    }

    private ServiceStore.Entry Find() =>
        ServiceStore.Read().TryGetValue(ServiceName, out var entry) ? entry : throw NotFound();

    private void Change(Action<ServiceStore.Entry> change) => ServiceStore.Update(services =>
    {
        change(services.TryGetValue(ServiceName, out var entry) ? entry : throw NotFound());
    });

    private InvalidOperationException NotFound() =>
        new($"Service {ServiceName} was not found on computer '.'.",
            new Win32Exception(1060, "The specified service does not exist as an installed service."));
}

internal static class ServiceStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    internal sealed class Entry
    {
        public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Stopped;
        public bool Startable { get; set; } = true;
    }

    private static string FilePath =>
        Environment.GetEnvironmentVariable("FIELD_SERVICES_FILE") is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetTempPath(), "field-services.json");

    /// <summary>Service names match case-insensitively, as on Windows.</summary>
    public static Dictionary<string, Entry> Read()
    {
        var path = FilePath;
        var services = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), Options)
            : null;
        return new Dictionary<string, Entry>(services ?? new(), StringComparer.OrdinalIgnoreCase);
    }

    public static void Update(Action<Dictionary<string, Entry>> change)
    {
        var services = Read();
        change(services);
        var path = FilePath;
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(services, Options));
        File.Move(temp, path, overwrite: true);
    }
}
