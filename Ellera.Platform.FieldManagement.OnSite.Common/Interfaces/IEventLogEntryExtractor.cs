/*
 * Contract for collecting recent event log entries as strings, limited by time period and source
 * prefix.
 */
using System;
using System.Collections.Generic;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

[DoNotObfuscateType]
public interface IEventLogEntryExtractor
{
    List<string> ExtractEventLogs(TimeSpan period, string eventSourceFilterPrefix);
}
