/*
 * Describes one command to run for a report section: its kind, the command and its arguments, the
 * group name it belongs to and an optional separator.
 */
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;
using Light.GuardClauses;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Models;

public class CommandQuery
{
    public string Arguments { get; set; } = default!;
    public string Command { get; set; } = default!;
    public string GroupName { get; set; } = default!;
    public string? Separator { get; set; }
    public CommandQueryType Type { get; set; }

    /// <summary>
    /// Guard clauses throw when arguments, command or groupName is null or empty; separator is the
    /// only value allowed to be null.
    /// </summary>
    public CommandQuery(CommandQueryType commandQueryType, string command, string arguments, string groupName, string? separator = null)
    {
        Arguments = arguments.MustNotBeNullOrEmpty();
        Command = command.MustNotBeNullOrEmpty();
        GroupName = groupName.MustNotBeNullOrEmpty();
        Separator = separator;
        Type = commandQueryType;
    }

    public override string ToString()
    {
        // Separator is left out of this text, so two queries that differ only in separator print
        // the same.
        return $"{nameof(GroupName)} = \"{GroupName}\", {nameof(Type)} = {Type}, {nameof(Command)} = \"{Command}\", {nameof(Arguments)} = \"{Arguments}\"";
    }
}
