/*
 * Runs a server project from the solution's stubs folder as a separate dotnet process on a free
 * loopback port, and waits until its health endpoint answers. The constructor first walks up from
 * the test binaries to the folder holding FieldController.sln. It then picks a port and passes the
 * root and base URL to the caller's prepare callback, which returns extra command-line arguments.
 * Finally it launches the built DLL of the same build configuration. Dispose kills the whole
 * process tree. CloudStandIn uses this to serve a temporary copy of the FieldManagementApi data,
 * with the fixed address in its JSON files rewritten to the real base URL.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Ellera.Platform.FieldManagement.OnSite.Tests;

/// <summary>
/// A stand-in server of stubs/, built with the solution, run on a free port of 127.0.0.1 with its
/// data and state in a folder of the test's own.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly Process _process;

    public StandInServer(string project, string scheme, Func<string, string, string[]> prepare)
    {
        var root = AppContext.BaseDirectory;
        // Each pass moves one folder up, so the loop ends at the nearest ancestor that holds the
        // solution file.
        while (!File.Exists(Path.Combine(root, "FieldController.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        // Port 0 lets the operating system choose a free port. The number is read while the
        // listener holds it, and the listener is disposed before the server starts, so the server
        // can bind the port.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            BaseUrl = $"{scheme}://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        }

        var arguments = prepare(root, BaseUrl);
        // The parent of the output folder is the build configuration, e.g.
        // ".../bin/Debug/net10.0/" gives "Debug". The trailing separator is trimmed first;
        // otherwise Parent would be net10.0 itself.
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        _process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", project + ".dll"), "--urls", BaseUrl, .. arguments])
        {
            WorkingDirectory = Path.Combine(root, "stubs", project),
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Both streams are collected so a failed start can report everything the server printed.
        var output = new System.Text.StringBuilder();
        _process.OutputDataReceived += (_, line) => output.AppendLine(line.Data);
        _process.ErrorDataReceived += (_, line) => output.AppendLine(line.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Any server certificate is accepted, so an https scheme also passes the health check.
        using var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // The endpoint is polled every 100 ms. Once attempt reaches 100, or the process has
        // exited, the filter no longer matches and the next catch throws with the collected
        // output.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // DatabaseConnector serves its health endpoint under api/v1/. The other projects
                // serve it at the root.
                client.GetAsync(BaseUrl + (project == "DatabaseConnector" ? "api/v1/health" : "health")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 100 && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
            catch (HttpRequestException exception)
            {
                throw new InvalidOperationException($"{project} did not start: {output}", exception);
            }
        }
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        // Passing true also ends any child processes the server started.
        _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>
/// The cloud stand-in, serving a copy of its data whose field configuration points back at it.
/// </summary>
public sealed class CloudStandIn() : IDisposable
{
    /// <summary>
    /// The callback copies the stub data into a fresh temporary folder, so each instance can change
    /// its own data and state.
    /// </summary>
    public StandInServer Server { get; } = new("FieldManagementApi", "http", (root, baseUrl) =>
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs", "FieldManagementApi", "data"), "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(data, Path.GetRelativePath(Path.Combine(root, "stubs", "FieldManagementApi", "data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            if (file.EndsWith(".json"))
            {
                File.WriteAllText(copy, File.ReadAllText(file).Replace("http://127.0.0.1:5080/", baseUrl));
            }
            else
            {
                File.Copy(file, copy);
            }
        }

        // The state folder sits inside the temporary copy, so nothing leaks between runs.
        return ["--DataFolder", data, "--StateFolder", Path.Combine(data, "state")];
    });

    public string ConfigurationUrl => Server.BaseUrl + "downloads/field-configuration-v3.0.json";

    public void Dispose() => Server.Dispose();
}
