using Serilog;
using ILogger = Serilog.ILogger;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
/// Configures the Logger
/// </summary>
public interface ILoggerConfigurator
{
	/// <summary>
	/// Configures the Logger
	/// </summary>
	/// <param name="logFileName">If null uses default log file name</param>
	/// <param name="eventSourceName">If null uses the default event source name</param>
	/// <param name="loggerConfiguration">The base logger configuration to build off of</param>
	/// <param name="stoppingToken">Cancellation token</param>
	Task ConfigureLoggingAsync(string? logFileName, string eventSourceName, LoggerConfiguration loggerConfiguration, CancellationToken stoppingToken);

	/// <summary>
	/// Creates the <see cref="ILogger"/>
	/// </summary>
	/// <param name="stoppingToken">Cancellation Token</param>
	/// <returns><see cref="ILogger"/></returns>
	Task<ILogger> CreateLoggerAsync(CancellationToken stoppingToken);
}
