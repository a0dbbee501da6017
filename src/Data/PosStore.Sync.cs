/*
 * Keeps the till's SQLite cache and the cloud API in step. History and order reads try the cloud
 * when online and fall back to or merge with the local cache, and menu toggles either go to the
 * cloud directly or are queued. A background loop, started by StartOutboxLoop and stopped through
 * the shared cancellation source, authenticates and polls the ingest sources. It sends queued menu
 * rows first, pushes a throttled snapshot, then drains the rest of the outbox with jittered
 * backoff. A counted pause flag, a snapshot semaphore and workspace-generation checks coordinate
 * these steps so that results from one workspace are never acknowledged in another.
 */
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using System.Linq;
using System.Text.Json;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>
    /// Cloud page when reachable; falls back to the local cache when offline or on failure.
    /// </summary>
    public async Task<HistoryPage> RefreshHistoryPageAsync(
        string? status, string? from, string? to, string? q, int page, int size = 15)
    {
        // Page is clamped to at least 1, and size becomes 15 when below 1 or is capped at 80: page
        // -3 with size 200 gives page 1, size 80, and size 0 gives 15.
        page = Math.Max(1, page);
        size = size < 1 ? 15 : Math.Min(80, size);
        // Private mode skips the cloud even when online, so those tills only ever read the local
        // cache here.
        if (IsOnline && !PrivateMode)
        {
            try
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var res = await OrdersBridge.HistoryAsync(status, from, to, q, false, page, size).ConfigureAwait(false);
                // The cloud orders go through the local store's FillRoundOff before they are
                // mapped to rows.
                SqliteStore.Current.FillRoundOff(res.Orders);
                // The cloud summary may be null, in which case every total on the page defaults to
                // zero.
                var cs = res.Summary;
                return new HistoryPage
                {
                    Rows = res.Orders.Select(ToHistory).ToList(),
                    Total = res.Total,
                    Paid = cs?.Paid ?? 0,
                    Amount = cs?.Amount ?? 0m,
                    Cash = cs?.Cash ?? 0m,
                    Upi = cs?.Upi ?? 0m,
                    Bank = cs?.Bank ?? 0m
                };
            }
            catch (ApiException) { SetOnline(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* cache fallback below */ }
        }
        // Reached when offline, in private mode, or after any cloud failure other than
        // cancellation; an ApiException also marks the store offline first, while cancellation
        // propagates to the caller.
        var local = SqliteStore.Current.PageHistory(status, from, to, q, page, size);
        return new HistoryPage
        {
            Rows = local.Orders.Select(ToHistory).ToList(),
            Total = local.Total,
            Paid = local.Paid,
            Amount = local.Amount,
            Cash = local.Cash,
            Upi = local.Upi,
            Bank = local.Bank
        };
    }

    /// <summary>Local history page scoped by separate captains.</summary>
    public HistoryPage SplitHistoryPage(string? status, string? from, string? to, string? q,
        int page, int size, IReadOnlyList<SeparateCaptain>? hide, SeparateCaptain? only)
    {
        // Uses the same clamping as RefreshHistoryPageAsync but never contacts the cloud; the hide
        // and only captain filters are applied by the local query.
        page = Math.Max(1, page);
        size = size < 1 ? 15 : Math.Min(80, size);
        var local = SqliteStore.Current.PageSplitHistory(status, from, to, q, page, size, hide, only);
        return new HistoryPage
        {
            Rows = local.Orders.Select(ToHistory).ToList(),
            Total = local.Total,
            Paid = local.Paid,
            Amount = local.Amount,
            Cash = local.Cash,
            Upi = local.Upi,
            Bank = local.Bank
        };
    }

    /// <summary>Local history merged with the in-memory history list.</summary>
    public List<OrderHistoryRow> MergedHistory() =>
        MergeHistory(QueryHistory(), History.ToList());

    /// <summary>
    /// Pulls the cloud's order history into the local cache for reports.
    /// </summary>
    public async Task RefreshReportHistoryAsync()
    {
        // Unlike the paged refresh, this ignores PrivateMode and only checks connectivity; offline
        // it returns without touching the cache.
        if (!IsOnline)
            return;
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            // Page and size are passed as 0 here rather than the clamped values used by the paged
            // query.
            var res = await OrdersBridge.HistoryAsync(null, null, null, null, false, 0, 0).ConfigureAwait(false);
            // Failures are swallowed below, so the cache keeps whatever it held before; an
            // ApiException also flips the store offline.
            SqliteStore.Current.RememberCloudHistory(res.Orders);
        }
        catch (ApiException) { SetOnline(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    /// <summary>Read-through cache: your till, plus the cloud's when reachable (offline-safe).</summary>
    public async Task<List<OrderHistoryRow>> RefreshHistoryAsync(string? status, string? from, string? to, string? q)
    {
        // Status is deliberately left out of the local query and applied at the end, so local and
        // cloud rows are filtered the same way after merging.
        var local = QueryHistory(null, from, to, q);
        try
        {
            if (IsOnline)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var res = await OrdersBridge.HistoryAsync(null, from, to, q, false, 0, 0).ConfigureAwait(false);
                local = MergeHistory(local, res.Orders.Select(ToHistory).ToList());
            }
        }
        catch (ApiException) { SetOnline(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        // The filter is case-insensitive: status "paid" keeps rows marked "Paid" or "PAID", and a
        // blank status keeps every row.
        if (!string.IsNullOrWhiteSpace(status))
            local = local.Where(r => string.Equals(r.Status, status, StringComparison.OrdinalIgnoreCase)).ToList();
        return local;
    }

    /// <summary>
    /// A purely local read with no network call.
    /// </summary>
    public OrderDto? GetOrder(int id) => SqliteStore.Current.LoadOrder(id);

    public async Task<OrderDto?> GetOrderAsync(int id)
    {
        try
        {
            // Only ApiException is caught here, so other failures propagate to the caller instead
            // of falling back to the cache.
            if (IsOnline)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var res = await OrdersBridge.GetAsync(id).ConfigureAwait(false);
                if (res.Order != null)
                {
                    // Keep the local waiter / collector attribution when the cloud omits it.
                    var local = SqliteStore.Current.LoadOrder(id);
                    if (local != null)
                    {
                        if (string.IsNullOrWhiteSpace(res.Order.WaiterName)) res.Order.WaiterName = local.WaiterName;
                        if (string.IsNullOrWhiteSpace(res.Order.CollectedBy)) res.Order.CollectedBy = local.CollectedBy;
                    }
                    // The cloud copy is offered to the cache, then reloaded; the cached copy wins
                    // whenever its status rank is at least the cloud's, so a tie returns the local
                    // row.
                    SqliteStore.Current.SaveOrderIfStronger(res.Order);
                    var best = SqliteStore.Current.LoadOrder(id) ?? local;
                    if (best != null && StatusRank(best.Status) >= StatusRank(res.Order.Status))
                        return best;
                    return res.Order;
                }
            }
        }
        catch (ApiException) { SetOnline(false); }
        // Used when offline, when the cloud has no such order, or after an ApiException.
        return GetOrder(id);
    }

    /// <summary>
    /// Sets every menu item active or inactive locally, then updates the cloud directly
    /// or queues one PATCH per item when that is not possible.
    /// </summary>
    public async Task SetAllItemsActiveAsync(bool active)
    {
        // Items are flipped in memory before any network call, so the UI reflects the change even
        // if every cloud request fails.
        var items = Menu.ToList();
        foreach (var m in items)
            m.IsActive = active;
        try
        {
            // The direct path needs both WaitForCloud and connectivity; items with Id 0 or less
            // are left out of the parallel updates.
            if (WaitForCloud && IsOnline)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await Task.WhenAll(items.Where(i => i.Id > 0).Select(i => MenuBridge.UpdateItemAsync(
                    i.Id,
                    new UpdateItemPayload { Name = i.Name, Price = i.Price, Active = active, Live = true })))
                    .ConfigureAwait(false);
                PersistMenu();
                return;
            }
        }
        catch (ApiException) { SetOnline(false); }
        // Runs when the direct path is not taken or an ApiException ends it; each item gets its
        // own queued PATCH carrying the new active flag.
        foreach (var m in items)
            Enqueue("PATCH", $"/menu/items/{m.Id}",
                new UpdateItemPayload { Name = m.Name, Price = m.Price, Active = active, Live = true });
        PersistMenu();
    }

    #region Outbox drain

    /// <summary>
    /// Cancelling the previous token first means a restart stops the earlier loop at its next
    /// cancellation check, so the loops do not pile up.
    /// </summary>
    private void StartOutboxLoop()
    {
        _outboxCts?.Cancel();
        _outboxCts = new CancellationTokenSource();
        var ct = _outboxCts.Token;
        Task.Run(() => DrainLoopAsync(ct), ct);
    }

    /// <summary>
    /// Exceptions from Cancel are swallowed so shutdown code can call this at any point.
    /// </summary>
    public void StopBackgroundWork()
    {
        try
        {
            _outboxCts?.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// _syncPause is a counter, so nested pauses hold sync off until every matching resume has run.
    /// </summary>
    private bool SyncPaused => Volatile.Read(ref _syncPause) > 0;

    private void PauseCloudSync() => Interlocked.Increment(ref _syncPause);

    /// <summary>
    /// An unmatched resume would drive the counter to -1; resetting it to 0 stops that negative
    /// value from cancelling out the next pause.
    /// </summary>
    private void ResumeCloudSync()
    {
        if (Interlocked.Decrement(ref _syncPause) < 0)
            Interlocked.Exchange(ref _syncPause, 0);
    }

    private async Task DrainLoopAsync(CancellationToken ct)
    {
        // Index into OutboxBackoffSeconds; it grows after each drain that leaves rows pending and
        // resets when the outbox is empty.
        var delayIndex = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Sync disabled, no claimed restaurant or a pause marks the till offline and
                // rechecks every 5 s.
                if (!CloudSyncEnabled || !SqliteStore.Current.HasClaimedRestaurant || SyncPaused)
                {
                    SetOnline(false);
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    continue;
                }
                try
                {
                    await AuthBridge.EnsureAsync().ConfigureAwait(false);
                    // Rechecked after the awaited auth call because the state may have changed
                    // meanwhile; the loop's top check then supplies the 5 s wait.
                    if (!SqliteStore.Current.HasClaimedRestaurant || SyncPaused)
                    {
                        SetOnline(false);
                        continue;
                    }
                    // The fresh API token is copied into the local store before the till is marked
                    // online.
                    SqliteStore.Current.SetToken(ApiClient.Current.Token);
                    SetOnline(true);
                    // Private mode only polls the waitlist every 8 s and never drains the outbox
                    // or pushes snapshots.
                    if (PrivateMode)
                    {
                        try { await WaitlistIngest.PollAsync().ConfigureAwait(false); } catch { }
                        await Task.Delay(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
                        continue;
                    }
                    // Any failure in the menu send or the snapshot push lands in the catch below,
                    // which marks the till offline and waits 5 s.
                    await SendQueuedMenuFirstAsync().ConfigureAwait(false);
                    await PushSnapshotAsync(false).ConfigureAwait(false);
                }
                catch
                {
                    SetOnline(false);
                    await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    continue;
                }
                // Counted before the polls so that rows the ingest calls add are picked up on the
                // next pass.
                var pendingBefore = SqliteStore.Current.CountPendingOutbox();
                // Polls run at most once every 2 s; heartbeat and order ingest are polled only
                // while the relay is disconnected, but the waitlist is always polled, and each
                // poll's errors are swallowed on their own.
                if (DateTime.UtcNow - _lastOnlinePoll > TimeSpan.FromSeconds(2))
                {
                    _lastOnlinePoll = DateTime.UtcNow;
                    if (!RelayClient.Current.IsConnected)
                    {
                        try { await DevicesBridge.HeartbeatAsync().ConfigureAwait(false); } catch { }
                        try { await SandboxIngest.PollAsync().ConfigureAwait(false); } catch { }
                        try { await OnlineOrderIngest.PollAsync().ConfigureAwait(false); } catch { }
                    }
                    try { await WaitlistIngest.PollAsync().ConfigureAwait(false); } catch { }
                }
                // With nothing queued, the loop idles 2 s and resets the backoff.
                if (pendingBefore == 0)
                {
                    delayIndex = 0;
                    await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                    continue;
                }
                // When a drain empties the outbox, listeners are notified and the loop repeats at
                // once without waiting.
                await DrainOutboxAsync().ConfigureAwait(false);
                if (SqliteStore.Current.CountPendingOutbox() == 0)
                {
                    delayIndex = 0;
                    RaiseChangedSoon();
                    continue;
                }
                // The index is capped at the last table entry, and jitter scales the wait by 0.8
                // to 1.2: an entry of 10 s with jitter 1.1 waits 11 s.
                var wait = OutboxBackoffSeconds[Math.Min(delayIndex, OutboxBackoffSeconds.Length - 1)];
                delayIndex++;
                var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
                await Task.Delay(TimeSpan.FromSeconds(wait * jitter), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The loop exits only when its own token was cancelled; any other error waits 5 s
                // and loops again.
                break;
            }
            catch
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Sends queued menu changes ahead of everything else in the outbox.</summary>
    private async Task SendQueuedMenuFirstAsync()
    {
        if (!SqliteStore.Current.HasClaimedRestaurant || SyncPaused)
            return;
        // The generation and outlet code are captured once, and the loop stops as soon as either
        // changes, so a row sent for one workspace is never acknowledged or failed in another.
        var gen = SqliteStore.Current.WorkspaceGeneration;
        var code = ResolvedOutletCode();
        // At most 20 menu rows per pass, so a large menu backlog cannot hold up the rest of the
        // outbox indefinitely.
        for (int n = 0; n < 20; n++)
        {
            if (!SameWorkspace(gen, code))
                return;
            var row = NextQueuedMenuRow();
            if (row == null)
                return;
            try
            {
                var path = row.Path;
                var body = SanitizeOutboxBody(path, row.Body);
                // The method is matched case-insensitively; an unrecognised method stops the batch
                // and leaves that row queued.
                if (string.Equals(row.Method, "POST", StringComparison.OrdinalIgnoreCase))
                    await ApiClient.Current.PostAsync<JsonElement>(path, DeserializeBody(body), row.Idempotency).ConfigureAwait(false);
                else if (string.Equals(row.Method, "PATCH", StringComparison.OrdinalIgnoreCase))
                    await ApiClient.Current.PatchAsync<JsonElement>(path, DeserializeBody(body)).ConfigureAwait(false);
                else if (string.Equals(row.Method, "DELETE", StringComparison.OrdinalIgnoreCase))
                    await ApiClient.Current.DeleteAsync<JsonElement>(path).ConfigureAwait(false);
                else
                    break;
                if (!SameWorkspace(gen, code))
                    break;
                SqliteStore.Current.AckOutbox(row.Id);
            }
            catch (ApiException apiEx) when (apiEx.Status == 409)
            {
                if (!SameWorkspace(gen, code))
                    break;
                // A 409 conflict counts as delivered.
                SqliteStore.Current.AckOutbox(row.Id);
            }
            catch (ApiException apiEx) when (apiEx.Status >= 400 && apiEx.Status < 500 && apiEx.Status != 401)
            {
                if (!SameWorkspace(gen, code))
                    break;
                // Other client errors except 401 are dead-lettered at once, with no attempt cap as
                // in the general drain.
                SqliteStore.Current.DeadLetterOutbox(row.Id);
            }
            catch
            {
                if (!SameWorkspace(gen, code))
                    break;
                // Anything else, including 401, fails the row and rethrows so the drain loop marks
                // the till offline and waits 5 s.
                SqliteStore.Current.FailOutbox(row.Id);
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the first row in PeekOutbox order whose path is "/menu" or starts with "/menu/"; a
    /// null path is treated as empty.
    /// </summary>
    private OutboxRow? NextQueuedMenuRow()
    {
        foreach (var row in SqliteStore.Current.PeekOutbox())
        {
            var path = row.Path ?? "";
            if (path.StartsWith("/menu/", StringComparison.OrdinalIgnoreCase)
                || string.Equals(path, "/menu", StringComparison.OrdinalIgnoreCase))
                return row;
        }
        return null;
    }

    private async Task PushSnapshotAsync(bool force)
    {
        if (PrivateMode || !CloudSyncEnabled || !SqliteStore.Current.HasClaimedRestaurant || SyncPaused)
            return;
        if (!force && !SnapshotDue())
            return;
        // A forced push waits up to 25 s for the gate, while a routine push gives up immediately
        // if another push holds it.
        if (!await _snapshotGate.WaitAsync(force ? TimeSpan.FromSeconds(25) : TimeSpan.Zero).ConfigureAwait(false))
            return;
        try
        {
            // Checked again after taking the gate, because a concurrent push may have just sent a
            // snapshot.
            if (!force && !SnapshotDue())
                return;
            // Stamped before sending, so a failed post still waits out the interval; the sent
            // revision fields are updated only on success, which keeps the 20 s interval in force
            // until a push gets through.
            _lastSnapshot = DateTime.UtcNow;
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            await ApiClient.Current.PostAsync<JsonElement>("/sync/snapshot", BuildSnapshot(), null).ConfigureAwait(false);
            _sentCatalogRev = SqliteStore.Current.CatalogRevision;
            _sentDirectView = DirectOrderView;
        }
        catch (ApiException)
        {
        }
        finally
        {
            _snapshotGate.Release();
        }
    }

    /// <summary>Every 20 s after a catalog or view change, otherwise every 3 minutes.</summary>
    private bool SnapshotDue()
    {
        // For example, a changed catalog 25 s after the last push is due, while an unchanged one 2
        // minutes after is not.
        var since = DateTime.UtcNow - _lastSnapshot;
        var changed = SqliteStore.Current.CatalogRevision != _sentCatalogRev || DirectOrderView != _sentDirectView;
        return since >= (changed ? TimeSpan.FromSeconds(20) : TimeSpan.FromMinutes(3));
    }

    private object BuildSnapshot()
    {
        // A private snapshot carries only the mode flags; the online one always sends an empty
        // orders array.
        if (PrivateMode)
            return new { mode = "private", is_private = true };
        var store = SqliteStore.Current;
        return new
        {
            mode = "online",
            is_private = false,
            menu = store.LoadMenu(),
            orders = Array.Empty<OrderDto>(),
            stock = store.LoadStock(),
            employees = store.LoadEmployees(),
            settings = new { order_view = DirectOrderView ? "direct" : "floor" }
        };
    }

    /// <summary>
    /// Builds an import payload for a local order: a missing type, channel or status falls back to
    /// defaults, a table id of 0 or less becomes null, lines with zero or negative quantity are
    /// dropped, and the latest recorded payment method wins over the order's own.
    /// </summary>
    private CreateOrderPayload OrderSyncPayload(OrderDto order)
    {
        return new CreateOrderPayload
        {
            Import = true,
            OrderNo = order.OrderNo,
            TableId = order.TableId is > 0 ? order.TableId : null,
            TableNo = order.TableNo ?? 0,
            Type = string.IsNullOrWhiteSpace(order.Type) ? "dine_in" : order.Type,
            Channel = string.IsNullOrWhiteSpace(order.Channel) ? "pos" : order.Channel,
            Status = string.IsNullOrWhiteSpace(order.Status) ? "running" : order.Status,
            OpenedAt = order.OpenedAt,
            ExternalId = SyncExternalId(order),
            Payment = SqliteStore.Current.LatestPaymentMethod(order.Id) ?? order.PaymentMethod,
            Total = order.Total,
            Items = order.Items.Where(line => line.Qty > 0).Select(line => new OrderLinePayload
            {
                ItemId = line.ItemId > 0 ? line.ItemId : 0,
                VariantId = line.VariantId is > 0 ? line.VariantId : null,
                VariantName = line.VariantName,
                Qty = line.Qty,
                Note = line.Note,
                Name = line.Name,
                Price = line.Price
            }).ToList()
        };
    }

    private void EnqueueUnsyncedLocalOrders()
    {
        if (PrivateMode || !CloudSyncEnabled || !SqliteStore.Current.HasClaimedRestaurant)
            return;
        foreach (var order in SqliteStore.Current.LoadLocalOnlyOrders())
        {
            // The key doubles as the outbox idempotency key, so each local-only order is queued at
            // most once however often this runs.
            var key = "sync-order:" + order.Id;
            if (SqliteStore.Current.OutboxKnows(key))
                continue;
            var body = OrderSyncPayload(order);
            SqliteStore.Current.Enqueue("POST", "/orders", JsonSerializer.Serialize(body, Json), key);
        }
    }

    /// <summary>
    /// Stable id so the cloud dedupes direct POSTs if the till retries them. Bounded to 64 characters.
    /// </summary>
    private static string SyncExternalId(OrderDto order)
    {
        // For an order with Id 12 and total 250 the value starts "pos:12:" and ends ":250.00";
        // anything beyond 64 characters is cut off.
        var raw = $"pos:{order.Id}:{order.OrderNo}:{order.OpenedAt}:{order.Total:0.00}";
        return raw.Length <= 64 ? raw : raw[..64];
    }

    private async Task DrainOutboxAsync()
    {
        if (!SqliteStore.Current.HasClaimedRestaurant || SyncPaused)
            return;
        // Same workspace guard and 20-row cap as the menu pass.
        var gen = SqliteStore.Current.WorkspaceGeneration;
        var code = ResolvedOutletCode();
        var dead = false;
        for (int n = 0; n < 20; n++)
        {
            if (!SameWorkspace(gen, code))
                return;
            var row = NextOutboxRow();
            if (row == null)
                break;
            try
            {
                var path = row.Path;
                var body = SanitizeOutboxBody(path, row.Body);
                // Order creates are the only rows whose response is read; the created order goes
                // to AfterCloudCreateAsync before the row is acknowledged.
                if (row.Method == "POST" && IsOrdersCreate(path))
                {
                    var res = await ApiClient.Current.PostAsync<OrderResponse>(
                        path, DeserializeBody(body), row.Idempotency).ConfigureAwait(false);
                    if (!SameWorkspace(gen, code))
                        return;
                    if (res.Order != null)
                        await AfterCloudCreateAsync(row, res.Order).ConfigureAwait(false);
                }
                else if (row.Method == "POST")
                    await ApiClient.Current.PostAsync<JsonElement>(path, DeserializeBody(body), row.Idempotency).ConfigureAwait(false);
                else if (row.Method == "PATCH")
                    await ApiClient.Current.PatchAsync<JsonElement>(path, DeserializeBody(body)).ConfigureAwait(false);
                else if (row.Method == "DELETE")
                    await ApiClient.Current.DeleteAsync<JsonElement>(path).ConfigureAwait(false);
                if (!SameWorkspace(gen, code))
                    return;
                SqliteStore.Current.AckOutbox(row.Id);
            }
            catch (ApiException apiEx) when (apiEx.Status == 409)
            {
                // Conflict: the cloud already holds this row, so treat it as delivered.
                if (!SameWorkspace(gen, code))
                    return;
                SqliteStore.Current.AckOutbox(row.Id);
            }
            catch (ApiException apiEx) when (apiEx.Status == 404 && TryOrderPathId(row.Path, out var gone) && gone > 0)
            {
                // The order this update targets no longer exists — ack instead of
                // redelivering a guaranteed 404 forever.
                if (!SameWorkspace(gen, code))
                    return;
                SqliteStore.Current.AckOutbox(row.Id);
            }
            catch (ApiException apiEx) when (apiEx.Status >= 400 && apiEx.Status < 500 && apiEx.Status != 401)
            {
                if (!SameWorkspace(gen, code))
                    return;
                // Order creates and order updates keep retrying; anything else is
                // dead-lettered after a few attempts.
                if (ShouldRetryClientError(row, apiEx))
                {
                    // A retryable row is failed and the batch stops, so later rows wait behind it
                    // until the next backoff pass.
                    SqliteStore.Current.FailOutbox(row.Id);
                    break;
                }
                SqliteStore.Current.DeadLetterOutbox(row.Id);
                dead = true;
            }
            catch
            {
                if (!SameWorkspace(gen, code))
                    return;
                // Network and server errors, and 401, fail the row and end the batch; the loop
                // then backs off.
                SqliteStore.Current.FailOutbox(row.Id);
                break;
            }
        }
        // The UI gets one refresh and notice per batch, however many rows were dead-lettered.
        if (dead)
            OnUi(() =>
            {
                RaiseChanged();
                AppNotify.Failed(Loc.T("notice_sync_failed"), Loc.T("notice_sync_failed_detail"));
            });
    }

    /// <summary>
    /// Picks the next row to send: rows not aimed at /orders/{id} or aimed at a positive id go as
    /// they are. Rows aimed at an id of 0 or less are held back while any order create is still
    /// queued, then redirected to the matching local order's id or acknowledged and dropped when
    /// none is found.
    /// </summary>
    private OutboxRow? NextOutboxRow()
    {
        var pending = SqliteStore.Current.PeekOutbox();
        var hasCreate = pending.Any(r => r.Method == "POST" && IsOrdersCreate(r.Path));
        foreach (var row in pending)
        {
            if (!TryOrderPathId(row.Path, out var id) || id > 0)
                return row;
            if (hasCreate)
                continue;
            var local = SqliteStore.Current.FindOrderForOutbox(row.Idempotency, row.Body);
            if (local is { Id: > 0 })
            {
                // Only the id segment is replaced: "/orders/-3/items" with a local order Id 57
                // becomes "/orders/57/items", and the rewrite is stored before the copy is
                // returned.
                var path = "/orders/" + local.Id + row.Path[("/orders/" + id).Length..];
                SqliteStore.Current.RewriteOutboxPath(row.Id, path);
                return new OutboxRow
                {
                    Id = row.Id,
                    Method = row.Method,
                    Path = path,
                    Body = row.Body,
                    Idempotency = row.Idempotency,
                    Status = row.Status,
                    AttemptCount = row.AttemptCount
                };
            }
            SqliteStore.Current.AckOutbox(row.Id);
        }
        return null;
    }

    private static bool ShouldRetryClientError(OutboxRow row, ApiException ex)
    {
        // Order creates and updates to an order id keep retrying on client errors other than
        // 400/422 with no cap; other rows get up to seven attempts before dead-lettering.
        if ((IsOrdersCreate(row.Path) || TryOrderPathId(row.Path, out _)) && ex.Status != 400 && ex.Status != 422)
            return true;
        // An order create or order update that gets 400 or 422 falls to this cap like any other
        // row: AttemptCount 6 returns true, 7 returns false and the row is dead-lettered.
        return row.AttemptCount < 7;
    }

    private static bool TryOrderPathId(string path, out int orderId)
    {
        orderId = 0;
        // Trailing slashes are trimmed first, so "/orders/" becomes "/orders" and is rejected,
        // while "/orders/42/items" yields 42 and "/orders/abc" fails the parse.
        var p = (path ?? "").Trim().TrimEnd('/');
        if (!p.StartsWith("/orders/", StringComparison.OrdinalIgnoreCase))
            return false;
        var tail = p["/orders/".Length..];
        var slash = tail.IndexOf('/');
        return int.TryParse(slash < 0 ? tail : tail[..slash], out orderId);
    }

    /// <summary>
    /// Drop non-positive table_id / variant_id values before sending.
    /// </summary>
    private string SanitizeOutboxBody(string path, string body)
    {
        // A blank body, a body that is not a JSON object or one that fails to parse is returned
        // unchanged.
        if (string.IsNullOrWhiteSpace(body))
            return body;
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(body) is not System.Text.Json.Nodes.JsonObject root)
                return body;
            // Only values readable as int are checked: table_id 0 or -2 is removed and 5 is kept.
            if (root["table_id"] is System.Text.Json.Nodes.JsonValue tid && tid.TryGetValue<int>(out var t) && t <= 0)
                root.Remove("table_id");
            if (root["items"] is System.Text.Json.Nodes.JsonArray items)
                foreach (var line in items.OfType<System.Text.Json.Nodes.JsonObject>())
                    if (line["variant_id"] is System.Text.Json.Nodes.JsonValue vid && vid.TryGetValue<int>(out var v) && v <= 0)
                        line.Remove("variant_id");
            return root.ToJsonString();
        }
        catch
        {
            return body;
        }
    }

    /// <summary>
    /// Applies the same rule to a typed payload; ids that are already null stay null.
    /// </summary>
    private static void SanitizeCreatePayload(CreateOrderPayload body)
    {
        if (body.TableId is <= 0)
            body.TableId = null;
        foreach (var line in body.Items)
            if (line.VariantId is <= 0)
                line.VariantId = null;
    }

    private void NoteCloudFailure(ApiException ex)
    {
        // Only status 0 marks the till offline; every other status leaves the online state as it
        // is.
        if (ex.Status == 0)
            SetOnline(false);
    }

    #endregion
}
