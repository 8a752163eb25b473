/*
 * Contract for building a device-state JSON object, with an optional state type, a cache flag and
 * cancellation.
 */
using Ellera.FieldComponentLibrary.Abstractions.Constants;
using Newtonsoft.Json.Linq;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;

public interface IDeviceStateManager
{
    Task<JObject> GetDeviceStateAsync(DeviceStateType? deviceStateType = null, bool cache = true, CancellationToken stoppingToken = default);
}
