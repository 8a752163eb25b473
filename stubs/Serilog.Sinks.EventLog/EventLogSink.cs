// Stand-in for the Serilog.Sinks.EventLog package, which no registry here serves: WriteTo.EventLog
// as LoggerConfigurator calls it, handing each event on to System.Diagnostics.EventLog (Windows only;
// elsewhere the write throws and Serilog's own sink error handling records it).
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public static class EventLogLoggerConfigurationExtensions
{
    public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
        string logName = "Application", bool manageEventSource = false,
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum) =>
        sinkConfiguration.Sink(new EventLogSink(source, logName, manageEventSource), restrictedToMinimumLevel);
}

public sealed class EventLogSink(string source, string logName, bool manageEventSource) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
#pragma warning disable CA1416
        if (manageEventSource && !EventLog.SourceExists(source))
        {
            EventLog.CreateEventSource(source, logName);
        }

        var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
            : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information;
        EventLog.WriteEntry(source, logEvent.RenderMessage() + (logEvent.Exception is null ? "" : Environment.NewLine + logEvent.Exception), type);
#pragma warning restore CA1416
    }
}
