/*
 * Builds a JSON device-state report from three kinds of sources: CIM/WMI queries, registry
 * queries, and external commands run either directly or through PowerShell. Every Populate method
 * writes under its group name in one shared JObject. Any exception in a single query is caught and
 * passed to PopulateError, which records the message under an errors node, so later queries still
 * run. Command output is split into text lines and parsed as string arrays, Format-List records or
 * name/value table rows. Values that parse as a Version are expanded into objects, and nested
 * group paths are resolved or created by PopulateGroups and TryGetNestedGroup.
 */
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Models;
using CommandQuery = Ellera.Platform.FieldManagement.OnSite.DeviceState.Models.CommandQuery;
using Light.GuardClauses;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Text;
using ApplicationContext = Ellera.Platform.FieldManagement.OnSite.Common.Models.ApplicationContext;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Services;

[SupportedOSPlatform("windows")]
public abstract class BaseReportManager
{
    protected TimeSpan PingTimeout = TimeSpan.FromSeconds(5);

    protected ApplicationContext ApplicationContext { get; private set; }

    protected IEnvironmentInformationRetriever EnvironmentInformationRetriever { get; private set; }

    protected ILazyConfigurator LazyConfigurator { get; private set; }

    protected ILogger Logger { get; private set; }

    protected IMemoryCache MemoryCache { get; private set; }

    /// <summary>
    /// The PowerShell methods run this executable and put the query's Command after -Command, so
    /// they reject a query whose Command is this executable itself.
    /// </summary>
    private readonly string _powerShell = "powershell.exe";

    protected IProcessFactory ProcessFactory { get; private set; }

    protected IRegistry Registry { get; private set; }

    protected ISettingsManager SettingsManager { get; private set; }

    /// <summary>
    /// Every dependency is checked with MustNotBeNull, which throws for a null argument, so derived
    /// classes can use these properties without null checks.
    /// </summary>
    protected BaseReportManager(ApplicationContext applicationContext, IEnvironmentInformationRetriever environmentInformationRetriever, ILazyConfigurator lazyConfigurator, IMemoryCache memoryCache, IProcessFactory processFactory, IRegistry registry, ISettingsManager settingsManager, ILogger logger)
    {
        ApplicationContext = applicationContext.MustNotBeNull();
        EnvironmentInformationRetriever = environmentInformationRetriever.MustNotBeNull();
        LazyConfigurator = lazyConfigurator.MustNotBeNull();
        MemoryCache = memoryCache.MustNotBeNull();
        ProcessFactory = processFactory.MustNotBeNull();
        Registry = registry.MustNotBeNull();
        SettingsManager = settingsManager.MustNotBeNull();
        Logger = logger.MustNotBeNull();
    }

    protected void PopulateCimQueries(JObject report, IEnumerable<CimQuery> cimQueries)
    {
        foreach (var cimQuery in cimQueries)
        {

            // Each query has its own try block, so a failure only adds an error entry for that
            // group and the loop goes on to the next query.
            try
            {
                var groupArray = new JArray();
                // The array is attached before the query runs, so a failed query leaves an empty
                // array next to its error entry. A group name already in the report makes Add
                // throw, and that is recorded as an error.
                report.Add(cimQuery.GroupName, groupArray);

                var query = new SelectQuery(cimQuery.Query);
                // An empty Scope falls back to the searcher's default scope instead of building a
                // ManagementScope.
                using (var searcher = !string.IsNullOrEmpty(cimQuery.Scope) ? new ManagementObjectSearcher(new ManagementScope(cimQuery.Scope), query) : new ManagementObjectSearcher(query))
                using (var managementObjects = searcher.Get())
                {
                    var result = managementObjects.OfType<ManagementObject>().ToList();
                    // An empty result counts as an error, so the group stays an empty array and
                    // gains an entry under the errors node.
                    if (result == null || result.Count == 0)
                    {
                        throw new ManagementException("Couldn't find management object properties");
                    }

                    // The filter is applied first, then the sort, then the count. For example, a
                    // sort by date followed by a count of 1 keeps only the first object after
                    // sorting.
                    if (cimQuery.FilterFunction != null)
                    {
                        result = cimQuery.FilterFunction(result);
                    }

                    if (cimQuery.SortFunction != null)
                    {
                        result = cimQuery.SortFunction(result);
                    }

                    if (cimQuery.NumberOfResultsToTake.HasValue)
                    {
                        result = result.Take(cimQuery.NumberOfResultsToTake.Value).ToList();
                    }

                    foreach (var cimObject in result)
                    {
                        var node = new JObject();

                        foreach (var property in cimObject.Properties)
                        {
                            // Each property of the object becomes a JSON field, and a null
                            // property value is stored as an explicit JSON null instead of being
                            // left out.
                            node.Add(property.Name, property.Value != null ? JToken.FromObject(property.Value) : null);
                        }

                        groupArray.Add(node);
                    }
                }
            }
            catch (Exception e)
            {
                PopulateError(report, e, cimQuery.GroupName);
            }
        }
    }

    /// <summary>
    /// Queries run one after another, each awaited before the next starts. A type that no case
    /// handles is skipped without any entry in the report.
    /// </summary>
    protected async Task PopulateCommandsAsync(List<CommandQuery> commandQueries, JObject report, CancellationToken stoppingToken)
    {
        foreach (var commandQuery in commandQueries)
        {
            switch (commandQuery.Type)
            {
                case CommandQueryType.Executable:
                    await PopulateExecutableCommandAsync(report, commandQuery, stoppingToken).ConfigureAwait(false);
                    break;

                case CommandQueryType.PowerShellFormattedList:
                    await PopulatePowerShellListCommandAsync(report, commandQuery, stoppingToken).ConfigureAwait(false);
                    break;

                case CommandQueryType.PowerShellSimpleList:
                    await PopulatePowerShellSimpleListCommandAsync(report, commandQuery, stoppingToken).ConfigureAwait(false);
                    break;

                case CommandQueryType.PowerShellTable:
                    await PopulatePowerShellTableCommandAsync(report, commandQuery, stoppingToken).ConfigureAwait(false);
                    break;
            }
        }
    }

    /// <summary>
    /// The error key joins the group names with underscores, so "Software" and "Office" become
    /// "Software_Office". The errors node is created the first time it is needed, and later
    /// messages for the same key are appended to its array.
    /// </summary>
    protected void PopulateError(JObject report, Exception exception, params string[] groupNames)
    {
        var errorName = string.Join('_', groupNames);

        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace(exception, "An error occurred while processing the \"{group}\" group", errorName);
        }

        var errorsNode = report[DeviceStateGroupNames.Errors];
        if (errorsNode == null)
        {
            errorsNode = new JObject();
            report[DeviceStateGroupNames.Errors] = errorsNode;
        }

        // If no array exists yet under this key, or the existing value is not an array, a new
        // one-element array replaces it.
        if (errorsNode[errorName] is not JArray errorArray)
        {
            errorsNode[errorName] = JArray.FromObject(new[] { exception.Message });
        }
        else
        {
            errorArray.Add(exception.Message);
        }
    }

    /// <summary>
    /// The command runs as given, with blank lines removed, and its trimmed output lines are stored
    /// as a string array under the group name.
    /// </summary>
    protected async Task PopulateExecutableCommandAsync(JObject report, CommandQuery commandQuery, CancellationToken stoppingToken)
    {
        try
        {
            commandQuery.Type.MustBe(CommandQueryType.Executable, nameof(commandQuery));
            var result = await RunCommandAsync(report, commandQuery.Command, commandQuery.Arguments, commandQuery.GroupName, commandQuery.Separator, stoppingToken: stoppingToken).ConfigureAwait(false);
            report.Add(commandQuery.GroupName, JArray.FromObject(result));
        }
        catch (Exception ex)
        {
            PopulateError(report, ex, commandQuery.GroupName);
        }
    }

    /// <summary>
    /// Walks the names from the report root, reusing existing children and creating missing ones.
    /// For ["A","B"] on an empty report it yields {"A":{"B":{}}} and returns the inner object.
    /// </summary>
    protected static JObject PopulateGroups(JObject report, params string[] groupNames)
    {
        var result = report;

        foreach (var groupName in groupNames)
        {
            if (result[groupName] != null)
            {
                result = result[groupName] as JObject;
            }
            else
            {
                var newGroup = new JObject();
                result.Add(groupName, newGroup);
                result = newGroup;
            }
        }

        return result;
    }

    /// <summary>
    /// Parses Format-List output: each block of "Name : Value" lines separated by a blank line
    /// becomes one object in the group array.
    /// </summary>
    protected async Task PopulatePowerShellListCommandAsync(JObject report, CommandQuery commandQuery, CancellationToken stoppingToken)
    {
        try
        {
            commandQuery.Type.MustBe(CommandQueryType.PowerShellFormattedList, nameof(commandQuery));
            commandQuery.Command.MustNotBe(_powerShell, nameof(commandQuery));
            // The arguments must include Format-List, because the parsing below relies on its
            // blank-line separated record layout.
            commandQuery.Arguments.MustContain("Format-List", nameof(commandQuery));
            // Blank lines are kept, because they mark where one record ends and the next begins.
            var result = await RunCommandAsync(report, _powerShell, $"-Command {commandQuery.Command} {commandQuery.Arguments}".Trim(), commandQuery.GroupName, commandQuery.Separator, removeEmptyEntries: false, stoppingToken: stoppingToken).ConfigureAwait(false);

            var groupArray = new JArray();
            report.Add(commandQuery.GroupName, groupArray);

            JObject? groupNode = null;
            // Parsing starts at the second line, which skips the blank line that PowerShell prints
            // before the first record.
            for (var i = 1; i < result.Length; i++)
            {
                // A blank line closes the current record. A blank line with no open record falls
                // through, splits into nothing, and is skipped.
                if (string.IsNullOrEmpty(result[i]) && groupNode != null)
                {
                    groupArray.Add(groupNode);
                    groupNode = null;
                }

                // Removes the escape character and the ANSI colour and reset codes that PowerShell
                // can wrap around property names, then splits the name from the value at the
                // colon.
                var properties = result[i].Replace("\x1b", string.Empty).Replace("[32;1m", string.Empty).Replace("[0m", string.Empty).Split(':', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (properties.Length == 0)
                {
                    continue;
                }

                // A record object is only created when a non-empty line arrives, and it is only
                // added to the array once a later blank line closes it.
                groupNode ??= new JObject();
                if (properties.Length == 1)
                {
                    groupNode.Add(properties[0], null);
                }
                else
                {
                    // A value such as "10.0.19045" parses as a Version and becomes {Major:10,
                    // Minor:0, Build:19045, Revision:-1, ...}; any other value is stored as plain
                    // text.
                    groupNode.Add(properties[0], Version.TryParse(properties[1], out var version) ? PopulateVersion(version) : properties[1]);
                }
            }
        }
        catch (Exception e)
        {
            PopulateError(report, e, commandQuery.GroupName);
        }
    }

    /// <summary>
    /// Blank lines are kept here as well, so every output line, empty ones included, becomes one
    /// string element of the group array.
    /// </summary>
    protected async Task PopulatePowerShellSimpleListCommandAsync(JObject report, CommandQuery commandQuery, CancellationToken stoppingToken)
    {
        try
        {
            commandQuery.Type.MustBe(CommandQueryType.PowerShellSimpleList, nameof(commandQuery));
            commandQuery.Command.MustNotBe(_powerShell, nameof(commandQuery));
            var result = await RunCommandAsync(report, _powerShell, $"-Command {commandQuery.Command} {commandQuery.Arguments}".Trim(), commandQuery.GroupName, commandQuery.Separator, removeEmptyEntries: false, stoppingToken: stoppingToken).ConfigureAwait(false);

            report.Add(commandQuery.GroupName, new JArray(result));
        }
        catch (Exception e)
        {
            PopulateError(report, e, commandQuery.GroupName);
        }
    }

    /// <summary>
    /// Parses header-less Format-Table output into name/value fields of a single group object.
    /// </summary>
    protected async Task PopulatePowerShellTableCommandAsync(JObject report, CommandQuery commandQuery, CancellationToken stoppingToken)
    {
        try
        {
            commandQuery.Type.MustBe(CommandQueryType.PowerShellTable, nameof(commandQuery));
            commandQuery.Command.MustNotBe(_powerShell, nameof(commandQuery));
            commandQuery.Arguments.MustContain("Format-Table -HideTableHeaders", nameof(commandQuery));
            // The group is created or reused before the command runs. A name already present in
            // that group makes Add throw, and the exception is recorded as an error.
            var group = PopulateGroups(report, commandQuery.GroupName);

            var result = await RunCommandAsync(report, _powerShell, $"-Command {commandQuery.Command} {commandQuery.Arguments}".Trim(), commandQuery.GroupName, commandQuery.Separator, removeEmptyEntries: false, stoppingToken: stoppingToken).ConfigureAwait(false);
            // The first output line, which PowerShell leaves blank, is skipped, and so are the other
            // empty lines. In each remaining line the first word is the name
            // and the second word is the value. Further words are dropped, and a line with only
            // one word stores a null value.
            for (var i = 1; i < result.Length; i++)
            {
                var properties = result[i].Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

                switch (properties.Length)
                {
                    case 0:
                        continue;

                    case 1:
                        group.Add(properties[0], null);
                        break;

                    default:
                        group.Add(properties[0], Version.TryParse(properties[1], out var version) ? PopulateVersion(version) : properties[1]);
                        break;
                }
            }
        }
        catch (Exception e)
        {
            PopulateError(report, e, commandQuery.GroupName);
        }
    }

    /// <summary>
    /// Applies the same three flags to every query. Each query catches its own errors, so one
    /// failing key path does not stop the others.
    /// </summary>
    protected void PopulateRegistryQueries(JObject report, IEnumerable<RegistryQuery> registryQueries, bool throwWhenNotFound = true, bool addEntryWhenNull = true, bool addGroupIfEmpty = true)
    {
        foreach (var registryQuery in registryQueries)
        {
            PopulateRegistryQuery(report, registryQuery, throwWhenNotFound, addEntryWhenNull, addGroupIfEmpty);
        }
    }

    protected void PopulateRegistryQuery(JObject report, RegistryQuery registryQuery, bool throwWhenNotFound = true, bool addEntryWhenNull = true, bool addGroupIfEmpty = true)
    {
        try
        {
            // If the group already exists, values are written straight into it. Otherwise they go
            // into a new object that AddGroupToReport attaches afterwards.
            var regKeyNode = TryGetNestedGroup(report, registryQuery.GroupNames) ?? new JObject();

            using (var rootKey = Registry.OpenBaseKey(registryQuery.RegistryHive, registryQuery.RegistryView))
            using (var subKey = rootKey.OpenSubKey(registryQuery.Path))
            {
                foreach (var keyName in registryQuery.KeyNames)
                {
                    // When the subkey is missing, every value is null. The names are still added
                    // as nulls unless addEntryWhenNull is false.
                    var keyValue = subKey?.GetValue(keyName);
                    if (keyValue == null && !addEntryWhenNull)
                    {
                        continue;
                    }
                    regKeyNode.Add(keyName, keyValue != null ? JToken.FromObject(keyValue) : null);
                }

                // The group is attached before the missing-key check, so a missing key still
                // leaves its null entries in the report and also adds an error entry.
                AddGroupToReport(report, regKeyNode, addGroupIfEmpty, registryQuery.GroupNames);
                if (subKey == null && throwWhenNotFound)
                {
                    throw new ApplicationException("Couldn't find registry entry");
                }
            }
        }
        catch (Exception ex)
        {
            PopulateError(report, ex, registryQuery.GroupNames);
        }
    }

    /// <summary>
    /// For a two-part version such as "1.2", Build and Revision are -1, and so are MajorRevision
    /// and MinorRevision, which are taken from Revision.
    /// </summary>
    protected static JObject PopulateVersion(Version version)
    {
        return new JObject
        {
            { "Major", version.Major },
            { "Minor", version.Minor },
            { "Build", version.Build },
            { "Revision", version.Revision },
            { "MajorRevision", version.MajorRevision },
            { "MinorRevision", version.MinorRevision },
        };
    }

    /// <summary>
    /// Runs a process with redirected UTF-8 output and splits that output into trimmed lines. Each
    /// non-empty stderr line is recorded as a separate error under groupName, while the stdout
    /// lines are still returned.
    /// </summary>
    protected async Task<string[]> RunCommandAsync(JObject report, string command, string arguments, string groupName, string? separator = null, bool removeEmptyEntries = true, CancellationToken stoppingToken = default)
    {
        using var process = ProcessFactory.CreateNew();
        process.EnableRaisingEvents = true;
        process.StartInfo = new ProcessStartInfo
        {
            Arguments = arguments,
            CreateNoWindow = true,
            ErrorDialog = false,
            FileName = command,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // A 30-second limit is linked with the caller's token, so either one cancels the start,
        // the reads and the wait. The cancellation exception reaches the calling Populate method,
        // which records it as an error.
        using var timeoutCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, timeoutCancellation.Token);
        if (Logger.IsEnabled(LogLevel.Trace))
        {
            Logger.LogTrace("Running command: {command} {arguments}", process.StartInfo.FileName, process.StartInfo.Arguments);
        }

        await process.StartAsync(linkedCancellation.Token).ConfigureAwait(false);

        // Both streams are read at once, so a command that fills one pipe is not left blocked
        // while the other is read. A command still running when the reads or the wait throw is
        // killed.
        string standardOutput;
        string standardError;
        try
        {
            var standardErrorTask = process.StandardError.ReadToEndAsync(linkedCancellation.Token);
            standardOutput = await process.StandardOutput.ReadToEndAsync(linkedCancellation.Token).ConfigureAwait(false);
            standardError = await standardErrorTask.ConfigureAwait(false);

            await process.WaitForExitAsync(linkedCancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }

        // Lines are split on the query's separator, or on the environment's newline when none is
        // given. When removeEmptyEntries is false, blank lines stay in the array for the list
        // parsers to use.
        var results = standardOutput.Split(separator ?? EnvironmentInformationRetriever.NewLine, removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries : StringSplitOptions.TrimEntries);

        var errors = standardError.Split(separator ?? EnvironmentInformationRetriever.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (errors != null && errors.Length != 0)
        {
            foreach (var error in errors)
            {
                if (string.IsNullOrEmpty(error))
                {
                    continue;
                }

                PopulateError(report, new ApplicationException(error), groupName);
            }
        }

        return results;
    }

    /// <summary>
    /// Attaches groupToAdd at the path given by groupNames and creates the path only when needed.
    /// An empty group is skipped when the path is absent and addGroupIfEmpty is false.
    /// </summary>
    private static void AddGroupToReport(JObject report, JObject groupToAdd, bool addGroupIfEmpty, params string[] groupNames)
    {
        var parentNode = TryGetNestedGroup(report, groupNames);
        if (parentNode == null)
        {
            if (!addGroupIfEmpty && !groupToAdd.Properties().Any())
            {
                return;
            }

            parentNode = PopulateGroups(report, groupNames);
        }

        // Merging copies the group's fields into the target, and arrays present on both sides are
        // combined as a union instead of being replaced.
        parentNode.Merge(groupToAdd, new JsonMergeSettings
        {
            MergeArrayHandling = MergeArrayHandling.Union
        });
    }

    /// <summary>
    /// Joins the names into a path with a leading slash before each name and resolves it with
    /// SelectToken. No names, or a result that is not an object, gives null.
    /// </summary>
    private static JObject? TryGetNestedGroup(JObject report, params string[] groupNames)
    {
        var combined = string.Empty;

        foreach (var groupName in groupNames)
        {
            combined += "/" + groupName;
        }

        return string.IsNullOrEmpty(combined) ? null : report.SelectToken(combined) as JObject;
    }
}
