using Serilog.Core;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Adds this device's settings to each log event
/// </summary>
public interface ISettingsEnricher : ILogEventEnricher;
