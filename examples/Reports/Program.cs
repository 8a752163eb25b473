using Ellera.FieldComponentLibrary.Abstractions.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.FieldController;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The Field Controller's own registrations, with the stand-ins that StandIns__RegistryFile and
// StandIns__SpecialFoldersRoot name (stubs/start.sh exports both).
var builder = Host.CreateDefaultBuilder(args).UseContentRoot(AppContext.BaseDirectory);
builder.AddStandardLogging(ApplicationContext.FieldController, CancellationToken.None);
builder.ConfigureServices((context, services) => services.AddFieldController(context.Configuration, new ServiceCommandLineArgumentOptions()));
using var host = builder.Build();

// The program's own first job, the field configuration download: the diagnostic report's API check
// takes its base URL from it.
await host.Services.GetRequiredService<IFieldConfigurationManager>().DownloadAsync(CancellationToken.None);

var deviceStates = host.Services.GetRequiredService<IDeviceStateManager>();
var diagnosticReports = host.Services.GetRequiredService<IDiagnosticReportManager>();
var quick = await deviceStates.GetDeviceStateAsync(DeviceStateType.Quick);
Console.WriteLine($"Quick device state:\n{quick}");
Console.WriteLine($"Advanced device state:\n{await deviceStates.GetDeviceStateAsync(DeviceStateType.Advanced)}");
var report = await diagnosticReports.GetDiagnosticReportAsync();
Console.WriteLine($"Diagnostic report:\n{report}");

// Within the cache duration (DeviceStateCacheDuration, DiagnosticReportCacheDuration) a second call
// returns the report already built.
Console.WriteLine($"Second calls return the cached reports: Quick {ReferenceEquals(quick, await deviceStates.GetDeviceStateAsync(DeviceStateType.Quick))}, " +
                  $"diagnostic {ReferenceEquals(report, await diagnosticReports.GetDiagnosticReportAsync())}");
