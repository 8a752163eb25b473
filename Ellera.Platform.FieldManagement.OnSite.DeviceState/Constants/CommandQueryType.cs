/*
 * Lists the kinds of command query: one executable form and three PowerShell output shapes.
 */
namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;

public enum CommandQueryType
{
    Executable,
    PowerShellFormattedList,
    PowerShellSimpleList,
    PowerShellTable
}
