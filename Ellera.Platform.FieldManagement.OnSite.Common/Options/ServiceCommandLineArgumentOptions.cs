/*
 * Defines two optional command-line switches, parsed by the CommandLine library, for development
 * use. They turn off service monitoring and updating, and both default to false.
 */
using CommandLine;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Options;

public class ServiceCommandLineArgumentOptions
{
    [Option(
        "DoNotMonitorServices",
        HelpText = "Turns off monitoring of Windows services.",
        Required = false,
        Default = false,
        Group = "Development"
    )]
    public bool DoNotMonitorServices { get; set; }

    [Option(
        "DoNotUpdate",
        HelpText = "Turns off performing updates and one-time actions.",
        Required = false,
        Default = false,
        Group = "Development"
    )]
    public bool DoNotUpdate { get; set; }
}
