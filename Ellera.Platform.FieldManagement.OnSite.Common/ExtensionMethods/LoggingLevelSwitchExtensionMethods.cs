using Serilog.Core;
using Serilog.Events;

namespace Ellera.Platform.FieldManagement.OnSite.Common.ExtensionMethods;

/// <summary>
/// Contains extension methods for <see cref="LoggingLevelSwitch"/>.
/// </summary>
public static class LoggingLevelSwitchExtensionMethods
{
    #region Methods

    /// <summary>
    /// Sets the logging level to either verbose or information based on the feature flag.
    /// </summary>
    /// <param name="loggingLevelSwitch">The <see cref="LoggingLevelSwitch"/> instance to modify.</param>
    /// <param name="isVerboseLoggingEnabled">True to set verbose logging, false for information logging.</param>
    public static void SetVerboseLogging(this LoggingLevelSwitch loggingLevelSwitch, bool isVerboseLoggingEnabled)
    {
        // Only these two levels are ever set, so Debug is reachable only through Verbose.
        loggingLevelSwitch.MinimumLevel = isVerboseLoggingEnabled ? LogEventLevel.Verbose : LogEventLevel.Information;
    }

    #endregion
}
