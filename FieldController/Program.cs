using CommandLine;
using Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Options;
using Ellera.Platform.FieldManagement.OnSite.FieldController;
using Microsoft.Extensions.Hosting;

var parsed = new Parser(settings => settings.HelpWriter = Console.Error)
    .ParseArguments<ServiceCommandLineArgumentOptions>(args);
if (parsed is NotParsed<ServiceCommandLineArgumentOptions> notParsed)
    return notParsed.Errors.IsHelp() || notParsed.Errors.IsVersion() ? 0 : 1;
var options = parsed.Value;

using var stopping = new CancellationTokenSource();
var builder = Host.CreateDefaultBuilder().UseContentRoot(AppContext.BaseDirectory).UseWindowsService();
builder.AddStandardLogging(ApplicationContext.FieldController, stopping.Token);
builder.ConfigureServices((context, services) => services.AddFieldController(context.Configuration, options));
await builder.Build().RunAsync();
return 0;
