/*
 * Bundles a command with its arguments, group name, kind and optional separator, and renders them
 * as a quoted one-line summary.
 */
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Light.GuardClauses;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models
{
    public class CommandQuery
    {
        public string Arguments { get; set; }
        public string Command { get; set; }
        public string GroupName { get; set; }
        public string Separator { get; set; }
        public CommandQueryType Type { get; set; }

        public CommandQuery(CommandQueryType commandQueryType, string command, string arguments, string groupName, string separator = null)
        {
            // Only separator may be null, since the guard throws on null or empty arguments,
            // command and group name; the public setters skip this check.
            Arguments = arguments.MustNotBeNullOrEmpty();
            Command = command.MustNotBeNullOrEmpty();
            GroupName = groupName.MustNotBeNullOrEmpty();
            Separator = separator;
            Type = commandQueryType;
        }
        public override string ToString()
        {
            // Separator is left out of the summary.
            return $"GroupName = \"{GroupName}\", Type = {Type}, Command = \"{Command}\", Arguments = \"{Arguments}\"";
        }
    }
}
