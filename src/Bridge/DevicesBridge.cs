/*
 * Posts a heartbeat with this installation's server device id and installation id. DeviceName
 * falls back to "POS" when the outlet name is blank, while Name is sent as set, possibly empty.
 */
using System.Threading.Tasks;
using evvoVik.Data;

namespace evvoVik.Bridge;

public static class DevicesBridge
{
    public static Task<HeartbeatResponse> HeartbeatAsync()
    {
        var db = SqliteStore.Current;
        return ApiClient.Current.PostAsync<HeartbeatResponse>("/devices/heartbeat", new HeartbeatPayload
        {
            DeviceId = db.ServerDeviceId,
            DeviceType = "pos",
            DeviceName = string.IsNullOrWhiteSpace(AppSettings.OutletName) ? "POS" : AppSettings.OutletName,
            Name = AppSettings.OutletName,
            InstallationId = db.InstallationId,
        });
    }
}
