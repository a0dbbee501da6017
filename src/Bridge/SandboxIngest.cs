/*
 * Replays demo-sandbox writes queued on the server against the local store and acknowledges each
 * one that applies. A poll fetches the queue only when cloud sync is on and a restaurant is
 * claimed. Each row is dispatched by its op name to a handler that looks up the target local order
 * and calls the matching PosStore operation. A row whose handler returns false is not acknowledged
 * and stays queued for later polls. Successful rows are recorded under a local idempotency key, so
 * a row delivered again after a lost acknowledgement is acknowledged without being applied twice.
 */
using System.Text.Json;
using System.Threading.Tasks;
using evvoVik.Data;

namespace evvoVik.Bridge;

/// <summary>
/// Applies demo-sandbox writes queued on the server to the local database,
/// reusing the POS request shapes, and acknowledges each row once applied.
/// </summary>
public static class SandboxIngest
{
    public static async Task PollAsync()
    {
        SandboxListResponse resp;
        // Any failure in the gating checks or in the fetch ends the poll silently, and the next
        // poll tries again.
        try
        {
            if (!PosStore.Current.CloudSyncEnabled) return;
            if (!SqliteStore.Current.HasClaimedRestaurant) return;
            resp = await ApiClient.Current.GetAsync<SandboxListResponse>("/captain/sandbox").ConfigureAwait(false);
        }
        catch (ApiException) { return; }
        catch { return; }
        foreach (var item in resp.Items)
        {
            // Each row is isolated, so a malformed row can't stop the rows after it.
            try
            {
                if (Apply(item))
                {
                    // A failed acknowledgement is dropped. On the next poll the dedup check
                    // returns true at once, and the acknowledgement is sent again.
                    try { await ApiClient.Current.PostAsync<SandboxPulledResponse>($"/captain/sandbox/{item.Id}/pulled", new { }).ConfigureAwait(false); }
                    catch { /* retried later; dedup prevents double-apply */ }
                }
            }
            catch { /* malformed row: left parked */ }
        }
    }

    private static bool Apply(SandboxItemDto item)
    {
        // Rows with an id of 0 or less skip both the dedup lookup and the recording afterwards.
        var key = "sandbox-row:" + item.Id; // local dedup: a retried claim never applies twice
        // Rows without an id cannot be deduplicated and are applied anyway.
        if (item.Id > 0 && SqliteStore.Current.FindIdempotency(key) is not null) return true;

        var op = (item.Op ?? "").Trim().ToLowerInvariant();
        // A missing or non-object payload becomes a default element with Undefined kind, so the
        // row is rejected.
        var payload = item.Payload.ValueKind == JsonValueKind.Object ? item.Payload : default;
        if (payload.ValueKind != JsonValueKind.Object) return false;

        // Several aliases map to each handler. An unknown op yields false and leaves the row
        // parked.
        var ok = op switch
        {
            "menu.pull" or "menu.replace" or "menu" => ApplyMenuPull(payload),
            "order.create" or "create" => ApplyCreate(payload, item.Idempotency, item.DeviceId),
            "order.add_items" or "add_items" or "add" => ApplyAdd(payload, item.Idempotency, item.DeviceId),
            "order.pay" or "pay" => ApplyPay(payload, item.Idempotency, item.DeviceId),
            "order.print" or "print" => ApplyPrint(payload),
            "order.kot" or "kot" => ApplyKot(payload),
            "order.cancel" or "cancel" => ApplyCancel(payload, item.Idempotency),
            _ => false,
        };
        // The key is recorded only after the handler succeeds, so a failed row can be retried in
        // full.
        if (ok && item.Id > 0) SqliteStore.Current.RememberIdempotency(key, item.Id);
        return ok;
    }

    private static bool ApplyMenuPull(JsonElement payload)
    {
        var menu = JsonSerializer.Deserialize<MenuResponse>(payload, Json);
        if (menu is null) return false;
        PosStore.Current.ReplaceMenuFromServer(menu);
        return true;
    }

    private static bool ApplyCreate(JsonElement payload, string? idem, string? deviceId)
    {
        var body = JsonSerializer.Deserialize<CreateOrderPayload>(payload, Json);
        if (body is null || body.Items.Count == 0) return false;
        // A blank channel or "pos" is recorded as "waiter".
        if (string.IsNullOrWhiteSpace(body.Channel) || body.Channel == "pos") body.Channel = "waiter";
        PosStore.Current.CreateLocalOrder(body, Idem(idem, "sandbox-create"), deviceId);
        return true;
    }

    private static bool ApplyAdd(JsonElement payload, string? idem, string? deviceId)
    {
        var existing = FindOrder(payload);
        if (existing is null) return false;
        var body = JsonSerializer.Deserialize<AddItemsPayload>(payload, Json);
        if (body is null || body.Items.Count == 0) return false;
        PosStore.Current.AddLocalItems(existing.Id, body, Idem(idem, "sandbox-add"), deviceId);
        return true;
    }

    private static bool ApplyPay(JsonElement payload, string? idem, string? deviceId)
    {
        var existing = FindOrder(payload);
        if (existing is null) return false;
        // A still-pending order cannot be paid yet — skip and leave it parked.
        if (existing.Status == "pending") return false;
        var body = JsonSerializer.Deserialize<PayPayload>(payload, Json) ?? new PayPayload();
        // The payment method defaults to "cash" when it is absent or blank.
        if (string.IsNullOrWhiteSpace(body.Payment)) body.Payment = "cash";
        PosStore.Current.PayLocalOrder(existing.Id, body, Idem(idem, "sandbox-pay"), deviceId);
        return true;
    }

    private static bool ApplyPrint(JsonElement payload)
    {
        var existing = FindOrder(payload);
        if (existing is null || existing.Status == "pending") return false;
        // Accepts JSON true or the string "true" in any case. The number 1 or the string "yes"
        // means no KOT.
        var withKot = payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("with_kot", out var kv)
            && (kv.ValueKind == JsonValueKind.True || string.Equals(kv.ToString(), "true", System.StringComparison.OrdinalIgnoreCase));
        PosStore.Current.PrintLocalBill(existing.Id, withKot);
        return true;
    }

    private static bool ApplyKot(JsonElement payload)
    {
        var existing = FindOrder(payload);
        if (existing is null) return false;
        // Unlike print, a KOT for a pending order counts as done, so the row is acknowledged and
        // nothing is printed.
        if (existing.Status == "pending") return true; // nothing printed for a pending order
        PosStore.Current.PrintLocalKot(existing.Id);
        return true;
    }

    private static bool ApplyCancel(JsonElement payload, string? idem)
    {
        var existing = FindOrder(payload);
        if (existing is null) return false;
        PosStore.Current.CancelLocalOrder(existing.Id, Idem(idem, "sandbox-cancel"));
        return true;
    }

    /// <summary>
    /// The local open order a queued write addresses — by order_id when given and still open,
    /// else the table.
    /// </summary>
    private static OrderDto? FindOrder(JsonElement payload)
    {
        // An explicit order_id is used only while that order is running, printed or pending. Order
        // 5 already paid falls through to the table lookup with 5 passed as a hint.
        var (tableId, tableNo) = TableOf(payload);
        var orderId = ReadInt(payload, "order_id");
        if (orderId > 0)
        {
            var hit = PosStore.Current.GetLocalOrder(orderId);
            if (hit is not null && hit.Status is "running" or "printed" or "pending") return hit;
        }
        // Without an open order from order_id and with no table id or number, there is nothing to
        // address.
        if (tableId == 0 && tableNo == 0) return null;
        return PosStore.Current.GetLocalOpenOrder(tableId, tableNo, orderId > 0 ? orderId : null);
    }

    private static (int tableId, int tableNo) TableOf(JsonElement payload)
    {
        var id = ReadInt(payload, "table_id");
        var no = ReadInt(payload, "table_no");
        return (id, no);
    }

    private static int ReadInt(JsonElement payload, string name)
    {
        if (!payload.TryGetProperty(name, out var el)) return 0;
        // Both 3 and "3" read as 3. A value such as 3.5, "x", a missing property or one beyond
        // Int32 reads as 0.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var n)) return n;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out n)) return n;
        return 0;
    }

    /// <summary>
    /// For example, " abc " with prefix "sandbox-pay" gives "sandbox-pay:abc", and a blank key
    /// gives null so no idempotency is applied.
    /// </summary>
    private static string? Idem(string? key, string prefix)
        => string.IsNullOrWhiteSpace(key) ? null : prefix + ":" + key.Trim();

    /// <summary>
    /// Case-insensitive matching lets payload fields bind to the request types whatever their
    /// letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
