/*
 * Declares the three kinds of command query that CommandQuery stores in Type.
 */
namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

public enum CommandQueryType
{
    Executable,
    PowerShellList,
    PowerShellTable
}
