/*
 * Keeps the shared API client holding a valid session token. A login posts outlet code, PIN and
 * device identity, then puts the token on the client, caches the cashier name and relay token
 * locally, applies the outlet registration and starts the relay client. EnsureAsync
 * re-authenticates when no token is held. When a token is held, it revalidates through /auth/me at
 * most every five minutes and re-authenticates on 401 or 403. Re-authentication tries PIN login
 * first and then falls back to connecting by restaurant code alone.
 */
using System;
using System.Threading.Tasks;
using evvoVik.Connectivity;
using evvoVik.Data;

namespace evvoVik.Bridge;

public static class AuthBridge
{
    public static async Task<LoginResponse> LoginAsync()
    {
        var client = ApiClient.Current;
        var db = SqliteStore.Current;
        var login = await client.PostAsync<LoginResponse>("/auth/login", new
        {
            outlet_code = AppSettings.OutletCode,
            pin = AppSettings.Pin,
            device_type = AppSettings.DeviceType,
            device_id = db.ServerDeviceId,
            device_name = string.IsNullOrWhiteSpace(AppSettings.OutletName) ? "POS" : AppSettings.OutletName,
            installation_id = db.InstallationId,
        }).ConfigureAwait(false);
        client.Token = login.Token;
        if (!string.IsNullOrWhiteSpace(login.User?.Name))
            SqliteStore.Current.SetKv("cashier_name", login.User.Name.Trim());
        SqliteStore.Current.SetRelayToken(login.RelayToken);
        PosStore.Current.ApplyOutletRegistration(login.Outlet);
        RelayClient.Current.Start();
        return login;
    }

    /// <summary>
    /// MinValue makes the first EnsureAsync that already holds a token always call /auth/me.
    /// </summary>
    private static DateTime _checkedAt = DateTime.MinValue;

    public static async Task EnsureAsync()
    {
        if (string.IsNullOrEmpty(ApiClient.Current.Token))
        {
            await RefreshTokenAsync().ConfigureAwait(false);
            _checkedAt = DateTime.UtcNow;
            return;
        }
        // The token is only a session handle; `/auth/me` confirms the account still exists
        // at most every five minutes.
        if (DateTime.UtcNow - _checkedAt < TimeSpan.FromMinutes(5)) return;
        try
        {
            var me = await ApiClient.Current.GetAsync<LoginResponse>("/auth/me").ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(me.User?.Name))
                SqliteStore.Current.SetKv("cashier_name", me.User.Name.Trim());
            // The owner-access toggles travel on `/auth/me` — applying them here is what lets a
            // change made in the web app reach a running kiosk without the cashier logging out.
            if (me.Outlet is { } outlet) PosStore.Current.ApplyBillEdit(outlet.BillEdit);
            SqliteStore.Current.SetRelayToken(me.RelayToken);
            _checkedAt = DateTime.UtcNow;
        }
        catch (ApiException ex) when (ex.Status is 401 or 403)
        {
            await RefreshTokenAsync().ConfigureAwait(false);
            _checkedAt = DateTime.UtcNow;
        }
    }

    private static async Task RefreshTokenAsync()
    {
        // A blank PIN skips the login request and goes straight to the code-only connect.
        if (!string.IsNullOrWhiteSpace(AppSettings.Pin))
        {
            try
            {
                await LoginAsync().ConfigureAwait(false);
                return;
            }
            catch (ApiException)
            {
                // PIN rotated or removed by admin — use trusted-device connect.
            }
        }

        await ConnectWithoutPinAsync().ConfigureAwait(false);
    }

    /// <summary>Trusted POS device: restaurant code only (no staff PIN).</summary>
    private static async Task ConnectWithoutPinAsync()
    {
        // This fails with status 0 before any request is made, so a device with no restaurant code
        // can't re-authenticate.
        if (string.IsNullOrWhiteSpace(AppSettings.OutletCode))
            throw new ApiException("Restaurant code missing", 0);

        var client = ApiClient.Current;
        var db = SqliteStore.Current;
        // Unlike LoginAsync, the device type is fixed to "pos" here rather than read from
        // AppSettings.DeviceType.
        var res = await client.PostAsync<ConnectResponse>("/outlets/connect", new
        {
            outlet_code = AppSettings.OutletCode,
            device_type = "pos",
            device_id = db.ServerDeviceId,
            device_name = string.IsNullOrWhiteSpace(AppSettings.OutletName) ? "POS" : AppSettings.OutletName,
            installation_id = db.InstallationId,
        }).ConfigureAwait(false);

        client.Token = res.Token;
        if (!string.IsNullOrWhiteSpace(res.User?.Name))
            db.SetKv("cashier_name", res.User.Name.Trim());
        db.SetToken(res.Token);
        db.SetRelayToken(res.RelayToken);
        PosStore.Current.ApplyOutletRegistration(res.Outlet);
        RelayClient.Current.Start();
    }
}
