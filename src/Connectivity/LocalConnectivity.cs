using evvoVik.Data;
using evvoVik.LocalApi;

namespace evvoVik.Connectivity;

/// <summary>
/// Brings LAN and Relay up on local startup and tears both down on shutdown.
/// Call this once an outlet is claimed — at app launch when one is already configured,
/// and again at claim time otherwise.
/// </summary>
public static class LocalConnectivity
{
    /// <summary>Starts the local HTTP API, then announces it via mDNS and opens the relay path.</summary>
    public static async Task StartAsync()
    {
        // The API is started before anything announces it.
        await LocalApiHost.Current.StartAsync().ConfigureAwait(false);
        var store = SqliteStore.Current;
        AllowLanPort(store.LanPort);
        MdnsAdvertiser.Current.Start(store.LanPort, store.InstallationId);
        RelayClient.Current.Start();
        LanShare.Start();
    }

    /// <summary>Opens the LAN port in Windows Firewall so a phone or second laptop on the same Wi-Fi can actually reach this server.</summary>
    private static void AllowLanPort(int port)
    {
        // Ports outside 1–65535 get no rule.
        if (port <= 0 || port >= 65536) return;
        try
        {
            // The rule name carries the port, so each port has its own rule.
            var rule = $"name=\"Evvovik POS {port}\" dir=in action=allow protocol=TCP localport={port} profile=any";
            var psi = new System.Diagnostics.ProcessStartInfo("netsh",
                "advfirewall firewall add rule " + rule)
            {
                CreateNoWindow = true, UseShellExecute = false
            };
            using var p = System.Diagnostics.Process.Start(psi);
            // Waits at most 2 s, so a slow netsh does not hold up startup.
            p?.WaitForExit(2000);
        }
        catch { /* non-Windows host, or firewall access denied — LAN peers may not reach this server */ }
    }

    /// <summary>Stops LAN sharing, the relay and the mDNS advertiser while nobody is logged in; the local API keeps running.</summary>
    public static void PauseForLogout()
    {
        try { LanShare.Stop(); } catch { }
        try { RelayClient.Current.Stop(); } catch { }
        try { MdnsAdvertiser.Current.Stop(); } catch { }
    }

    /// <summary>Brings back what <see cref="PauseForLogout"/> stopped, once an outlet is claimed.</summary>
    public static void ResumeAfterLogin()
    {
        // Same order as StartAsync, without starting the API, which PauseForLogout left running.
        if (!SqliteStore.Current.HasClaimedRestaurant) return;
        var store = SqliteStore.Current;
        AllowLanPort(store.LanPort);
        MdnsAdvertiser.Current.Start(store.LanPort, store.InstallationId);
        RelayClient.Current.Start();
        LanShare.Start();
    }

    /// <summary>Stops LAN sharing, the relay outbound loop, the mDNS advertiser and the local API server, best-effort.</summary>
    public static void Stop()
    {
        // Each step has its own try, so one failure does not skip the rest.
        try { LanShare.Stop(); } catch { }
        try { RelayClient.Current.Stop(); } catch { }
        try { MdnsAdvertiser.Current.Stop(); } catch { }
        try { evvoVik.Data.PosStore.Current.StopBackgroundWork(); } catch { }
        // Waits at most 2 s for the API to stop; after that Stop returns anyway.
        try { Task.Run(async () => await LocalApiHost.Current.StopAsync().ConfigureAwait(false)).Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
