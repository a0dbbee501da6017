using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.LocalApi;

namespace evvoVik.Connectivity;

/// <summary>
/// LAN mode over Wi-Fi: one laptop is elected the restaurant Admin automatically; other
/// devices are Clients of it. We need no internet and no hotspot — the first laptop powers
/// on and becomes Admin.
///
/// Election is fixed and simple: an undecided device listens briefly for an admin beacon;
/// if no admin shouts it promotes itself by writing `lan_main`, otherwise it becomes a Client.
/// Discovery is one UDP broadcast beacon and one listener; everything after rides the HTTP API.
/// </summary>
public static class LanShare
{
    /// <summary>The UDP port the admin announces itself on.</summary>
    public const int BeaconPort = 8788;

    private static CancellationTokenSource? _cts;

    public static bool IsMain => PosStore.Current.LanMainComputer;

    /// <summary>True while we are a client and have heard the admin's beacon.</summary>
    public static bool HasAdmin { get; private set; }

    /// <summary>The admin this device will use, e.g. <c>http://192.168.43.1:8787</c>.</summary>
    public static string? AdminHost { get; private set; }

    public static void Start()
    {
        Restart();
    }

    /// <summary>Tear down whatever role we had and run the election again from scratch.</summary>
    public static void Restart()
    {
        Stop();
        // Without private mode and a claimed restaurant nothing starts, and the admin state that
        // Stop cleared stays cleared.
        if (!PosStore.Current.PrivateMode || !SqliteStore.Current.HasClaimedRestaurant) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The loop runs in the background. The token stops it only if cancelled before it starts;
        // after that RunAsync checks the token itself.
        _ = Task.Run(() => RunAsync(ct), ct);
    }

    public static void Stop()
    {
        HasAdmin = false;
        AdminHost = null;
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        // An empty lan_main means this device has never decided. Once it holds "1" or "0", this
        // listen is skipped on every later run.
        if (string.IsNullOrWhiteSpace(SqliteStore.Current.GetKv("lan_main")))
        {
            // Never been part of a LAN. Listen first, briefly, before deciding we are the
            // admin — otherwise the second laptop to power on elects itself too and the
            // restaurant has two "main" computers that never see each other.
            var existing = await HearAdminAsync(TimeSpan.FromMilliseconds(1200), ct).ConfigureAwait(false);
            // A stop during the listen returns before lan_main is written, so the device stays
            // undecided and listens again on the next start.
            if (ct.IsCancellationRequested) return;
            SqliteStore.Current.SetKv("lan_main", existing is null ? "1" : "0");
            if (existing is not null) { AdminHost = existing; HasAdmin = true; }
        }

        if (PosStore.Current.LanMainComputer)
        {
            await BeaconAsync(ct).ConfigureAwait(false);
            return;
        }

        // Both loops run together. Pull rounds do nothing until a beacon, or the election, has set
        // AdminHost.
        var hear = HearLoopAsync(ct);
        var pull = PullLoopAsync(ct);
        await Task.WhenAll(hear, pull).ConfigureAwait(false);
    }

    private static async Task BeaconAsync(CancellationToken ct)
    {
        // Sending to the broadcast address needs EnableBroadcast; without it every send fails.
        using var udp = new UdpClient { EnableBroadcast = true };
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Outlet code and API port are read each round, so a change shows in the next
                // beacon.
                var json = JsonSerializer.Serialize(new
                {
                    app = "evvovik",
                    role = "admin",
                    code = PosStore.Current.ResolvedOutletCode(),
                    port = LocalApiHost.Current.Port
                });
                var bytes = Encoding.UTF8.GetBytes(json);
                await udp.SendAsync(bytes, new IPEndPoint(IPAddress.Broadcast, BeaconPort), ct).ConfigureAwait(false);
            }
            catch { /* a beacon that fails to leave keeps the network waiting a bit longer */ }

            // A beacon goes out every 2 s, so the clients' 8 s listen spans about four beacons.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private static async Task HearLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // A window with no beacon returns null and leaves the last AdminHost and HasAdmin as
            // they were.
            var host = await HearAdminAsync(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            if (!string.IsNullOrWhiteSpace(host))
            {
                AdminHost = host;
                HasAdmin = true;
            }
        }
    }

    /// <summary>Listens for beacons and returns the URL of the first admin of our outlet,
    /// or null if none came in time.</summary>
    private static async Task<string?> HearAdminAsync(TimeSpan wait, CancellationToken ct)
    {
        UdpClient? udp = null;
        try
        {
            udp = new UdpClient();
            // ReuseAddress lets more than one listener on this host bind the beacon port.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, BeaconPort));

            using var waitCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            waitCt.CancelAfter(wait);
            while (!waitCt.IsCancellationRequested)
            {
                // When the wait runs out this throws OperationCanceledException, which the catch
                // below turns into null.
                var result = await udp.ReceiveAsync(waitCt.Token).ConfigureAwait(false);
                // A packet that is not valid JSON ends this listen early with null.
                using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(result.Buffer));
                var root = doc.RootElement;
                var code = root.TryGetProperty("code", out var cProp) ? cProp.GetString() : "";
                var role = root.TryGetProperty("role", out var rProp) ? rProp.GetString() : "";
                // A missing or non-integer port falls back to 8787.
                var port = root.TryGetProperty("port", out var pProp) && pProp.TryGetInt32(out var p) ? p : 8787;
                if (!string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)) continue;
                // An admin of another outlet on the same network.
                if (!string.Equals(code, PosStore.Current.ResolvedOutletCode(), StringComparison.OrdinalIgnoreCase))
                    continue;
                // Our own beacon looping back to us.
                if (MdnsAdvertiser.LanAddresses().Any(ip => ip.Equals(result.RemoteEndPoint.Address))) continue;
                return $"http://{result.RemoteEndPoint.Address}:{port}";
            }
        }
        catch { /* timed out, or the port is busy — both just mean "no admin heard yet" */ }
        finally { udp?.Dispose(); }
        return null;
    }

    /// <summary>
    /// Reading ignores case, so the admin's property casing need not match the DTO names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Shared by all requests. A request that passes 4 s throws, and the pull loop's catch ends
    /// that round.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };

    /// <summary>
    /// -1 means nothing has been applied yet. It is static and not reset by Stop, so after a
    /// restart an unchanged revision is not applied again.
    /// </summary>
    private static long _seenRevision = -1;

    /// <summary>Ids of the orders the admin holds: those an applied snapshot carried, and those adopted from its answers.
    /// They are kept in the store under <c>lan_admin_orders</c>, so that they outlive a restart.</summary>
    private static readonly HashSet<int> AdminOrderIds = new();

    /// <summary>At the start, the admin's order ids an earlier run kept, of those still held here as local-only orders.</summary>
    private static void ReadAdminOrderIds()
    {
        // Only ids still held here as local-only orders are kept. The trimmed list is written back
        // at once.
        var local = SqliteStore.Current.LoadLocalOnlyOrders().Select(o => o.Id).ToHashSet();
        AdminOrderIds.Clear();
        foreach (var id in (SqliteStore.Current.GetKv("lan_admin_orders") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (int.TryParse(id, out var n) && local.Contains(n)) AdminOrderIds.Add(n);
        KeepAdminOrderIds();
    }

    private static void KeepAdminOrderIds() => SqliteStore.Current.SetKv("lan_admin_orders", string.Join(",", AdminOrderIds));

    private static async Task PullLoopAsync(CancellationToken ct)
    {
        // Loaded before the first push, so after a restart orders already taken from the admin are
        // not pushed back.
        ReadAdminOrderIds();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(AdminHost))
                {
                    // Every round, the first one too, sends this device's own orders to the admin
                    // before it pulls, so no snapshot overwrites one the admin has not accepted.
                    await PushLocalOrdersAsync(AdminHost!, ct).ConfigureAwait(false);
                    await PullAsync(AdminHost!, ct).ConfigureAwait(false);
                }
            }
            catch { /* admin momentarily unreachable — keep the last snapshot and try again */ }

            try { await Task.Delay(TimeSpan.FromSeconds(4), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static async Task PullAsync(string admin, CancellationToken ct)
    {
        var code = Uri.EscapeDataString(PosStore.Current.ResolvedOutletCode());
        using var res = await Http.GetAsync(admin + "/api/v1/lan/snapshot?code=" + code, ct).ConfigureAwait(false);
        // A refused snapshot leaves the current data in place.
        if (!res.IsSuccessStatusCode) return;
        var snap = JsonSerializer.Deserialize<LanSnapshotDto>(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false), Json);
        // The same revision carries nothing new.
        if (snap is null || snap.Revision == _seenRevision) return;
        // An order of this device under an id the snapshot carries, that the admin has not accepted
        // (its push was refused, or it was taken after this round's push), moves to a new local id
        // first, and goes to the admin on the next push.
        foreach (var o in snap.Orders)
            if (o.Id < 0 && !AdminOrderIds.Contains(o.Id) && SqliteStore.Current.LoadOrder(o.Id) is not null)
                SqliteStore.Current.AdoptCloudOrderId(o.Id, new OrderDto { Id = SqliteStore.Current.NextLocalId("orders") });
        // Applied only after colliding local orders have moved, so it cannot overwrite them.
        PosStore.Current.ApplyLanSnapshot(snap);
        // Every id the snapshot carries counts as the admin's from now on, so the push skips it.
        foreach (var o in snap.Orders) AdminOrderIds.Add(o.Id);
        KeepAdminOrderIds();
        // Recorded last: if applying throws, the same snapshot is tried again next round.
        _seenRevision = snap.Revision;
    }

    /// <summary>
    /// Orders taken on this device that exist only locally. Each one is replayed through the
    /// admin's order path, tagged <c>lan-order:{id}:{orderNo}</c> as idempotency key so the
    /// admin adds nothing it already has, and retried on every pull for as long as it stays
    /// local-only.
    /// </summary>
    private static async Task PushLocalOrdersAsync(string admin, CancellationToken ct)
    {
        var code = Uri.EscapeDataString(PosStore.Current.ResolvedOutletCode());
        // A queue, so orders moved aside during this push can be added at the end and sent in the
        // same pass.
        var pending = new Queue<OrderDto>(SqliteStore.Current.LoadLocalOnlyOrders());
        while (pending.TryDequeue(out var order))
        {
            // The admin's orders stand under negative ids here too: they are not sent back.
            if (AdminOrderIds.Contains(order.Id)) continue;
            // For example, order -3 numbered A12 gives lan-order:-3:A12.
            var key = $"lan-order:{order.Id}:{order.OrderNo}";
            var body = JsonSerializer.Serialize(new
            {
                ignore_availability = true,
                external_reference = order.OrderNo,
                table_no = order.TableNo ?? 0,
                type = string.IsNullOrWhiteSpace(order.Type) ? "dine_in" : order.Type,
                channel = string.IsNullOrWhiteSpace(order.Channel) ? "pos" : order.Channel,
                status = string.IsNullOrWhiteSpace(order.Status) ? "running" : order.Status,
                opened_at = order.OpenedAt,
                total = order.Total,
                items = order.Items
                    .Where(line => line.Qty > 0)
                    .Select(line => new
                    {
                        name = line.Name,
                        price = line.Price,
                        qty = line.Qty,
                        note = line.Note,
                        variant_name = line.VariantName
                    })
            });
            using var req = new HttpRequestMessage(HttpMethod.Post, admin + "/api/v1/lan/orders?code=" + code)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            req.Headers.TryAddWithoutValidation("Idempotency-Key", key);
            using var res = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // A refused order stays local-only and is tried again on the next round.
            if (!res.IsSuccessStatusCode) continue;
            var accepted = JsonSerializer.Deserialize<OrderDto>(
                await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false), Json);
            // With no id back, the order stays local and is retried.
            if (accepted is null || accepted.Id == 0) continue;
            // The admin's id may be that of another order of this device, not yet sent: that order
            // moves to a new local id first, and goes to the admin in this same push.
            if (accepted.Id < 0 && accepted.Id != order.Id && !AdminOrderIds.Contains(accepted.Id)
                && SqliteStore.Current.LoadOrder(accepted.Id) is not null)
            {
                var moved = SqliteStore.Current.NextLocalId("orders");
                SqliteStore.Current.AdoptCloudOrderId(accepted.Id, new OrderDto { Id = moved });
                pending.Enqueue(SqliteStore.Current.LoadOrder(moved)!);
            }
            // The local order takes the admin's id and content, and its id is recorded so neither
            // push nor snapshot treats it as local again.
            SqliteStore.Current.AdoptCloudOrderId(order.Id, accepted);
            AdminOrderIds.Add(accepted.Id);
            // Saved after every accepted order, so a failure later in the push does not lose ids
            // already accepted.
            KeepAdminOrderIds();
        }
    }
}
