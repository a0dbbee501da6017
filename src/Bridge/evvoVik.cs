/*
 * Sends stock, table and section requests, each as one call on ApiClient.Current, and returns the
 * parsed reply. WaitlistIngest pulls guest waitlist entries from the cloud inbox into the local
 * store and acknowledges each one. After each pull it reports which guest-origin waits are still
 * live. Live reports are merged: only the newest ID list is kept under a lock, and a single drain
 * loop sends lists until none is waiting.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using evvoVik.Data;

namespace evvoVik.Bridge;

public static class StockBridge
{
    public static Task<StockListResponse> ListAsync()
        => ApiClient.Current.GetAsync<StockListResponse>("/stock");
    public static Task<JsonId> CreateAsync(CreateStockPayload body, string? idem = null)
        => ApiClient.Current.PostAsync<JsonId>("/stock", body, idem);
    public static Task<object> UpdateAsync(int id, CreateStockPayload body)
        => ApiClient.Current.PatchAsync<object>($"/stock/{id}", body);
    public static Task<object> MoveAsync(int id, StockMovePayload body)
        => ApiClient.Current.PostAsync<object>($"/stock/{id}/move", body);
    public static Task<object> LinkMenuAsync(int menuItemId, string name, decimal qty, bool track, bool auto)
        => ApiClient.Current.PostAsync<object>("/stock/link",
            new { menuItemId, name, issueQtyPerSale = qty, trackAsInventory = track, markUnavailableWhenOut = auto });
    public static Task<StockCategoryResponse> CreateCategoryAsync(string name)
        => ApiClient.Current.PostAsync<StockCategoryResponse>("/stock/categories", new { name });
    public static Task<object> PurchaseAsync(StockPurchasePayload body, string? idem = null)
        => ApiClient.Current.PostAsync<object>("/stock/purchase", body, idem);
}

/// <summary>
/// Reads the "id" field from create replies.
/// </summary>
public class JsonId { [JsonPropertyName("id")] public int Id { get; set; } }

public static class TablesBridge
{
    public static Task<TablesResponse> ListAsync()
        => ApiClient.Current.GetAsync<TablesResponse>("/tables");
    public static Task<TablesResponse> ReplaceLayoutAsync(object body)
        => ApiClient.Current.PostAsync<TablesResponse>("/tables/layout", body);
    public static Task<System.Text.Json.JsonElement> CreateSectionAsync(CreateSectionPayload body, string? idem = null)
        => ApiClient.Current.PostAsync<System.Text.Json.JsonElement>("/sections", body, idem);
    public static Task<System.Text.Json.JsonElement> UpdateSectionAsync(int id, RenameSectionPayload body)
        => ApiClient.Current.PatchAsync<System.Text.Json.JsonElement>($"/sections/{id}", body);
    public static Task<System.Text.Json.JsonElement> UpdateTableAsync(int id, RenameTablePayload body)
        => ApiClient.Current.PatchAsync<System.Text.Json.JsonElement>($"/tables/{id}", body);
}

/// <summary>
/// Pull cloud-only waitlist rows into local SQLite.
/// </summary>
public static class WaitlistIngest
{
    /// <summary>
    /// Guards _latestIds. _reportQueued is 1 while a drain loop runs. _latestIds holds the newest
    /// unsent list and is null when nothing is pending.
    /// </summary>
    private static readonly object ReportGate = new();
    private static int _reportQueued;
    private static List<string>? _latestIds;

    public static async Task PollAsync()
    {
        GuestWaitlistInboxResponse inbox;
        try
        {
            // If any gate fails or the fetch throws, the poll ends quietly and nothing is written
            // or reported. The reachability probe runs only when IsOnline is false.
            if (!PosStore.Current.CloudSyncEnabled) return;
            if (!SqliteStore.Current.HasClaimedRestaurant) return;
            if (!PosStore.Current.IsOnline && !await ApiClient.Current.IsReachableAsync().ConfigureAwait(false)) return;
            inbox = await ApiClient.Current.GetAsync<GuestWaitlistInboxResponse>("/waitlist/inbox")
                .ConfigureAwait(false);
        }
        catch
        {
            return;
        }

        foreach (var e in inbox.Entries)
        {
            // A non-positive id is skipped because it would form both the fallback client id and
            // the ack URL.
            if (e.Id <= 0) continue;
            // For example, Id 42 with a blank ClientId becomes "web-42". ReportLive sends only IDs
            // with this prefix.
            var cid = string.IsNullOrWhiteSpace(e.ClientId) ? "web-" + e.Id : e.ClientId.Trim();
            try
            {
                // The entry is built as JSON text and parsed so CreateWaitlist gets a JsonElement.
                // Clone keeps that element valid after doc is disposed at the end of this block.
                var json = JsonSerializer.Serialize(new
                {
                    name = e.Name ?? "",
                    mobile = e.Mobile ?? "",
                    party_size = e.PartySize,
                    client_id = cid
                });
                using var doc = JsonDocument.Parse(json);
                PosStore.Current.CreateWaitlist(doc.RootElement.Clone());
                try
                {
                    // The ack is sent only after the local create returns. If the create throws,
                    // the outer catch skips the ack and the entry returns on the next poll.
                    await ApiClient.Current.PostAsync<GuestWaitlistAckResponse>(
                        "/waitlist/inbox/" + e.Id + "/pulled", new { }).ConfigureAwait(false);
                }
                catch { /* retry ack next poll; client_id prevents duplicate */ }
            }
            catch { }
        }

        // Runs after every successful fetch, even when the inbox is empty.
        ReportLive(SqliteStore.Current.LoadWaitlist());
    }

    /// <summary>Tell the cloud which open POS waits are still on this device (guest-origin only).</summary>
    public static void ReportLive(IEnumerable<WaitlistEntryDto> entries)
    {
        // For example, ("LIVE", "web-7"), ("live", "web-7 "), ("done", "web-8") and ("live",
        // "pos-3") give ["web-7"]. The trim happens before Distinct.
        var ids = entries
            .Where(entry =>
                string.Equals(entry.Status, "live", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(entry.ClientId)
                && entry.ClientId.StartsWith("web-", StringComparison.Ordinal))
            .Select(entry => entry.ClientId!.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Overwrites any unsent list, so only the newest is ever sent.
        lock (ReportGate)
            _latestIds = ids;

        // The 0-to-1 swap starts at most one drain. A running drain picks up this list on its next
        // pass.
        if (Interlocked.CompareExchange(ref _reportQueued, 1, 0) == 0)
            _ = DrainReportsAsync();
    }

    private static async Task DrainReportsAsync()
    {
        try
        {
            while (true)
            {
                List<string>? ids;
                lock (ReportGate)
                {
                    // Taking and clearing the list together means each list is sent at most once.
                    ids = _latestIds;
                    _latestIds = null;
                }

                if (ids == null)
                    break;

                await SendLiveAsync(ids).ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            Interlocked.Exchange(ref _reportQueued, 0);
            bool more;
            lock (ReportGate)
                more = _latestIds != null;
            // A ReportLive call that stored a list after the loop saw null, but before the flag
            // reset, saw 1 and started nothing. This recheck restarts the drain for it, and the
            // swap stops a second loop from starting.
            if (more && Interlocked.CompareExchange(ref _reportQueued, 1, 0) == 0)
                _ = DrainReportsAsync();
        }
    }

    private static async Task SendLiveAsync(List<string> ids)
    {
        // If a gate fails here, the list is dropped and not retried until the next ReportLive.
        if (!PosStore.Current.CloudSyncEnabled) return;
        if (!SqliteStore.Current.HasClaimedRestaurant) return;
        if (!PosStore.Current.IsOnline && !await ApiClient.Current.IsReachableAsync().ConfigureAwait(false)) return;
        await ApiClient.Current.PostAsync<JsonElement>("/waitlist/live", new { ids })
            .ConfigureAwait(false);
    }
}
