using System.Linq;
using System.Threading.Tasks;
using evvoVik.Data;

namespace evvoVik.Bridge;

/// <summary>
/// Pulls website & QR orders from the cloud into the local database.
/// POS prints the KOT; QR waiter orders confirm from the captain app.
/// </summary>
public static class OnlineOrderIngest
{
    /// <summary>
    /// True means the order is stored or deliberately not stored here, so the caller may ACK; false
    /// leaves it parked on the server.
    /// </summary>
    public static bool TryEnqueue(OrderDto order)
    {
        if (order.Items.Count == 0)
            return false;
        // Waiter orders are confirmed from the captain app and are not stored here.
        var channel = PosStore.NormalizeChannel(order.Channel);
        // Empty and "pos" both become "online", so the ChannelEnabled check and key use that
        // channel.
        if (channel is "" or "pos")
            channel = "online"; // unmarked online order
        if (channel == "waiter")
            return true;
        // A disabled channel returns false, so the order stays parked rather than being ACKed and
        // lost.
        if (!PosStore.Current.ChannelEnabled(channel))
            return false;

        var key = IdempotencyKey(order, channel);
        // An order already stored returns true so a repeated ACK can clear it on the server.
        if (AlreadyHave(key))
            return true;

        var payload = ToPayload(order, channel);
        // Checked again after ToPayload, before anything is stored.
        if (payload.Items.Count == 0)
            return false;

        PosStore.Current.CreateLocalOrder(payload, key);
        return true;
    }

    public static async Task PollAsync()
    {
        // Checked before any network call, so a paused intake sends no requests.
        if (!PosStore.Current.OnlineChannels.Accepting)
            return;
        OnlinePendingResponse resp;
        try
        {
            if (!PosStore.Current.CloudSyncEnabled)
                return;
            if (!SqliteStore.Current.HasClaimedRestaurant)
                return;
            // Skip the request when the cloud is unreachable.
            if (!PosStore.Current.IsOnline && !await ApiClient.Current.IsReachableAsync().ConfigureAwait(false))
                return;
            resp = await OrdersBridge.PendingOnlineAsync().ConfigureAwait(false);
        }
        catch (ApiException)
        {
            return;
        }
        catch
        {
            return;
        }
        // Orders are handled one by one; an exception in one neither undoes nor blocks the others.
        foreach (var order in resp.Orders)
        {
            var serverId = order.Id;
            try
            {
                // ACK only after the order is safely stored locally.
                // AlreadyHave() counts as safe too, so a lost ACK
                // response is retried and never leaves the order parked
                // for good on the server.
                if (TryEnqueue(order) && serverId > 0)
                {
                    try { await OrdersBridge.AckOnlinePendingAsync(serverId).ConfigureAwait(false); }
                    catch { /* acked on a later poll */ }
                }
            }
            catch
            {
                // Never let one bad order stop the pull. A row that keeps failing simply stays parked.
            }
        }
    }

    /// <summary>
    /// Missing table number becomes 0 and a non-positive qty becomes 1, e.g. qty 0 becomes 1.
    /// </summary>
    private static CreateOrderPayload ToPayload(OrderDto order, string channel) => new()
    {
        TableId = order.TableId,
        TableNo = order.TableNo ?? 0,
        Channel = channel,
        Type = string.IsNullOrWhiteSpace(order.Type)
            ? (channel == "waiter" ? "dine_in" : "delivery")
            : order.Type,
        OrderNo = order.OrderNo,
        Items = order.Items.ConvertAll(i => new OrderLinePayload
        {
            ItemId = i.ItemId,
            VariantId = i.VariantId,
            VariantName = i.VariantName,
            Name = i.Name,
            Qty = i.Qty > 0 ? i.Qty : 1,
            Note = i.Note,
        }),
    };

    /// <summary>
    /// Prefers the order number, then the server id, then a content fingerprint; each prefix keeps
    /// the kinds apart.
    /// </summary>
    private static string IdempotencyKey(OrderDto order, string channel)
    {
        if (!string.IsNullOrWhiteSpace(order.OrderNo))
            return "online:" + order.OrderNo.Trim();

        if (order.Id > 0)
            return "online-id:" + order.Id;

        // Fallback fingerprint when OrderNo is missing. Stable across duplicate polls.
        var lines = string.Join("|", order.Items
            .OrderBy(i => i.ItemId)
            .ThenBy(i => i.VariantId)
            .Select(i => $"{i.ItemId}:{i.VariantId}:{i.Qty}:{(i.Note ?? "").Trim()}"));
        // Total is formatted to two decimals, e.g. 250 becomes "250.00", so the same amount always
        // yields the same key.
        return $"online-fp:{channel}:{order.TableNo ?? 0}:{(order.OpenedAt ?? "").Trim()}:{order.Total:0.00}:{lines}";
    }

    /// <summary>
    /// A key counts only if its order row still loads, so a key left after the order is gone lets
    /// the order be taken in again.
    /// </summary>
    private static bool AlreadyHave(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;
        var id = SqliteStore.Current.FindIdempotency(key);
        return id is not null && SqliteStore.Current.LoadOrder(id.Value) is not null;
    }
}
