/*
 * Reads critical, error and warning entries from the Windows Application and System event logs
 * within a recent time window and returns each entry as XML. ExtractEventLogs builds one query per
 * log through GenerateSearchQuery, and ExtractEvents reads each query's records into one shared
 * list, keeping only those whose provider name starts with the prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[DoNotObfuscateType]
public class EventLogEntryExtractor : IEventLogEntryExtractor
{
    private readonly ILogger<EventLogEntryExtractor> _logger;
    /// <summary>
    /// Gives the current time that ends each query window.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public EventLogEntryExtractor(ILogger<EventLogEntryExtractor> logger, TimeProvider timeProvider)
    {
        _logger = logger.MustNotBeNull();
        _timeProvider = timeProvider.MustNotBeNull();
    }

    public List<string> ExtractEventLogs(TimeSpan period, string eventSourceFilterPrefix)
    {
        List<string> eventList = new List<string>();

        try
        {
            // Application entries come before System entries, each group newest first; if the
            // Application read throws, System is not read.
            ExtractEvents(GenerateSearchQuery("Application", period), eventList, eventSourceFilterPrefix);
            ExtractEvents(GenerateSearchQuery("System", period), eventList, eventSourceFilterPrefix);
        }
        catch (Exception exp)
        {
            // A failure ends extraction, but entries already gathered are still returned, so
            // callers may get a partial list instead of an exception.
            _logger.LogError(exp, "Failed to read errors from the event logs");
        }

        return eventList;
    }

    private static void ExtractEvents(EventLogQuery query, ICollection<string> eventList, string eventSourceFilterPrefix)
    {
        using (var logReader = new EventLogReader(query))
        {
            EventRecord entry = null;
            // The loop stops when ReadEvent returns null; finally disposes every record even if
            // ToXml throws.
            do
            {
                try
                {
                    entry = logReader.ReadEvent();
                    if (entry != null)
                    {
                        // A null or whitespace prefix keeps every entry; otherwise the match is
                        // case-sensitive.
                        if (string.IsNullOrWhiteSpace(eventSourceFilterPrefix) || entry.ProviderName.StartsWith(eventSourceFilterPrefix))
                        {
                            eventList.Add(entry.ToXml());
                        }
                    }
                }
                finally
                {
                    entry?.Dispose();
                }

            } while (entry != null);
        }
    }

    private EventLogQuery GenerateSearchQuery(string logSource, TimeSpan period)
    {
        // A single time snapshot sets both bounds: a two-hour period at 10:00 UTC gives 08:00 to
        // 10:00, written in UTC round-trip format.
        var now = _timeProvider.GetUtcNow().LocalDateTime;
        var periodStart = now.Subtract(period);
        // Level<4 keeps critical (1), error (2) and warning (3) and drops information (4) and
        // verbose (5); level 0 also passes.
        var query = $"*[System/Level<4 and " +
                    $"  System/TimeCreated/@SystemTime >= '{periodStart.ToUniversalTime():o}' and " +
                    $"  System/TimeCreated/@SystemTime <= '{now.ToUniversalTime():o}']";

        // ReverseDirection makes ReadEvent yield newest records first.
        return new EventLogQuery(logSource, PathType.LogName, query) { ReverseDirection = true, };
    }
}
