using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data;

/// <summary>Hybrid order store: each sale transition tries the server first and, when that fails,
/// applies the change locally and queues the same request.</summary>
public sealed partial class PosStore
{
    // ---- Orders ----

    /// <summary>Add items to a table's open order. Server first; otherwise the lines are merged into the
    /// local order, the request is queued and the kitchen ticket is sent from the incoming rows.</summary>
    public async Task<OrderDto> AddItemsAsync(FloorTable table, IEnumerable<CartLine> newLines, bool sendKot = true)
    {
        var payload = ToPayload(newLines);
        if (payload.Count == 0) throw new InvalidOperationException(Loc.T("no_new_items"));
        // A table with no order id has never been sent to the kitchen, so there is no order for
        // the items to join.
        if (table.OrderId is null || table.OrderId == 0) throw new InvalidOperationException(Loc.T("send_kitchen_first"));
        var first = new AddItemsPayload { Items = payload };
        try
        {
            if (ServerOrders && table.OrderId is > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var edited = await OrdersBridge.AddItemsAsync(table.OrderId.Value, first, Guid.NewGuid().ToString("N")).ConfigureAwait(false);
                if (edited.Order is { Id: > 0 }) return AcceptServerItems(table, edited.Order, newLines, sendKot);
            }
        }
        catch (ApiException ex)
        {
            // On a 5xx the server may still have applied the add; re-reading the order and finding
            // the new lines there avoids adding them twice through the local queue.
            if (ex.Status >= 500 && table.OrderId is > 0
                && await ReadServerOrderAsync(table.OrderId.Value).ConfigureAwait(false) is OrderDto exact
                && ServerHasAddedLines(table.OrderId.Value, exact, newLines))
                return AcceptServerItems(table, exact, newLines, sendKot);
            NoteCloudFailure(ex);
            // A 4xx rejection, or a status-0 failure while not working offline, is rethrown; only
            // 5xx or offline failures fall through to the local path.
            if (ex.Status is > 0 and < 500 || ex.Status == 0 && !WorkingOffline) throw;
        }
        // The local copy is preferred so the merge keeps earlier rows; a fresh running dine-in
        // order is built only when nothing is stored under this id.
        var dto = SqliteStore.Current.LoadOrder(table.OrderId!.Value) ?? LocalOrder(table, "running", newLines, "dine_in");
        // Items added after the bill was printed keep the order in printed state, judged from the
        // stored order, the table's print image flag or its status.
        var kotAfterPrint = dto.Status == "printed" || table.KeepPrintImage || table.Status == TableStatus.Printed;
        if (kotAfterPrint) dto.Status = "printed";
        // Only the rows that are new after merging are returned, so the kitchen ticket and stock
        // draw cover just what was added, not the whole bill.
        var incomingRows = MergeIncomingItems(dto.Items, ToOrderLines(newLines));
        Recalc(dto);
        // A bill that stays printed keeps its kitchen bill state; only running orders release it.
        if (!kotAfterPrint) ReleaseKitchenBill(dto);
        // A pending order is saved without queuing a request or sending a ticket, so nothing here
        // is replayed to the server for it.
        if (dto.Status == "pending")
        {
            SqliteStore.Current.SaveOrder(dto);
            var merged = SqliteStore.Current.LoadOrder(dto.Id) ?? dto;
            UpsertIncoming(merged);
            ApplyOrder(table, merged);
            PersistTables();
            return merged;
        }

        // A ticket number is reserved only when a ticket will be sent; 0 means no ticket, and the
        // same number travels in the queued body and on the printed ticket.
        var ticket = sendKot && incomingRows.Count > 0 && KotEnabled ? SqliteStore.Current.ReserveKotTicket() : 0;
        first.TicketNo = ticket;
        var path = $"/orders/{table.OrderId}/items";
        var body = JsonSerializer.Serialize(first, Json);
        // A fresh idempotency key per queued request lets the server drop a replay it has already
        // applied.
        var key = Guid.NewGuid().ToString("N");
        // The order and its queued request are saved together so the local state and the sync
        // queue cannot drift apart.
        SqliteStore.Current.SaveOrderAndEnqueue(dto, "POST", path, body, key);
        // Reloading picks up what the store did on save (merged rows, ids) before the order is
        // shown and published.
        var updated = SqliteStore.Current.LoadOrder(dto.Id) ?? dto;
        KeepSection(updated, table);
        if (kotAfterPrint)
        {
            updated.Status = "printed";
            // The print time keeps the earliest known stamp: the order's own, then the table's,
            // and only then the current time.
            if (string.IsNullOrWhiteSpace(updated.PrintedAt)) updated.PrintedAt = string.IsNullOrWhiteSpace(table.PrintedAt) ? OrderClock.NowStamp() : table.PrintedAt!;
            SqliteStore.Current.SaveOrder(updated);
            SqliteStore.Current.SetOrderStatus(updated.Id, "printed");
        }
        // Placing items on the order frees any booking held for the table.
        ReleaseBookingForPlacedOrder(updated);
        if (incomingRows.Count > 0)
        {
            // Only the incoming rows ring the kitchen and draw stock.
            if (sendKot) SendKotTicket(updated, incomingRows, false, true, ticket);
            ConsumeMenuStock(incomingRows, "Sale " + updated.OrderNo);
        }
        ApplyOrder(table, updated);
        PersistTables();
        RelayClient.Current.PublishEvent("order.items", new { updated.Id, status = updated.Status, order = updated });
        return updated;
    }

    /// <summary>Print (save invoice): cloud first, else enqueue and report status printed.</summary>
    public async Task<OrderDto> PrintAsync(FloorTable table, IEnumerable<CartLine>? lines = null, PayPayload? charges = null, bool persist = true)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_print"));
        charges ??= new PayPayload();
        if (persist)
        {
            try
            {
                if (ServerOrders && table.OrderId is > 0)
                {
                    await AuthBridge.EnsureAsync().ConfigureAwait(false);
                    var previous = SqliteStore.Current.LoadOrder(table.OrderId.Value);
                    var res = await OrdersBridge.PrintAsync(table.OrderId.Value, charges).ConfigureAwait(false);
                    if (res.Order is not null)
                    {
                        // The server reply may lack the kitchen statuses seen locally, so they are
                        // carried over from the stored order read before the call.
                        PreserveKitchenStatuses(res.Order, previous);
                        if (lines is not null) ApplyCartToOrder(res.Order, lines);
                        // The cart lines replace the reply's rows; the print-time charges still win.
                        ApplyCharges(res.Order, charges);
                        Recalc(res.Order);
                        // Freezing happens after the recalculation so the printed totals are the
                        // final ones.
                        FreezePrinted(res.Order);
                        res.Order.Status = "printed";
                        SqliteStore.Current.SaveOrder(res.Order);
                        // Table and UI state change on the UI thread because the awaits above run
                        // with ConfigureAwait(false).
                        OnUi(() => { ApplyOrder(table, res.Order); PersistTables(); RaiseChanged(); });
                        AppNotify.Printed(res.Order);
                        RelayClient.Current.PublishEvent("order.printed", new { res.Order.Id, status = res.Order.Status, order = res.Order });
                        return res.Order;
                    }
                }
            }
            catch (ApiException ex) { NoteCloudFailure(ex); if (!WorkingOffline) throw; }
        }
        // With no stored order a stub is built; it is only a preview when persist is false.
        var ord = SqliteStore.Current.LoadOrder(table.OrderId.Value) ?? new OrderDto
        {
            Id = table.OrderId.Value,
            Status = persist ? "printed" : "running",
            TableId = table.Id,
        };
        if (lines is not null) ApplyCartToOrder(ord, lines);
        ApplyCharges(ord, charges);
        Recalc(ord);
        // A preview applies cart and charges in memory only: nothing is saved, queued or
        // published.
        if (!persist) return ord;
        ord.Status = "printed";
        FreezePrinted(ord);
        var key = Guid.NewGuid().ToString("N");
        SqliteStore.Current.SaveOrderAndEnqueue(ord, "POST", $"/orders/{table.OrderId}/print",
            JsonSerializer.Serialize(charges, Json), key);
        OnUi(() => { ApplyOrder(table, ord); PersistTables(); RaiseChanged(); });
        AppNotify.Printed(ord);
        RelayClient.Current.PublishEvent("order.printed", new { ord.Id, status = ord.Status, order = ord });
        return ord;
    }

    /// <summary>Save an edited open cart into the local order and recompute its totals.</summary>
    public OrderDto WriteEditedCart(FloorTable table, IReadOnlyList<CartLine> lines)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_save"));
        var dto = SqliteStore.Current.LoadOrder(table.OrderId.Value) ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        ApplyCartToOrder(dto, lines);
        Recalc(dto);
        SqliteStore.Current.SaveOrder(dto);
        OnUi(() => { ApplyOrder(table, dto); PersistTables(); RaiseChanged(); });
        return dto;
    }

    /// <summary>Store a table cart after a local-edit save. Exactly the rows on screen are kept, so<br/>
    /// saving an empty screen clears the bill's lines.</summary>
    public OrderDto StoreEditedLines(FloorTable table, IReadOnlyList<CartLine> lines)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_save"));
        var dto = SqliteStore.Current.LoadOrder(table.OrderId.Value) ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        // Rows with zero or negative quantity are treated as removed from the screen.
        var shown = lines.Where(l => l.Qty > 0).ToList();
        if (shown.Count == 0)
        {
            // An empty screen empties the bill; ApplyCartToOrder is not used for this case.
            dto.Items = [];
            Recalc(dto);
        }
        else ApplyCartToOrder(dto, shown);
        SqliteStore.Current.SaveOrder(dto);
        OnUi(() => { ApplyOrder(table, dto); PersistTables(); RaiseChanged(); });
        return dto;
    }

    /// <summary>Replace the order's rows with the shown cart, keeping the ids, names, prices and<br/>
    /// kitchen statuses of matching earlier rows.</summary>
    public OrderDto SaveShownCart(FloorTable table, IReadOnlyList<CartLine> lines)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_save"));
        var order = SqliteStore.Current.LoadOrder(table.OrderId.Value) ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        var previous = order.Items.ToList();
        order.Items = lines.Where(l => l.Qty > 0).Select(line =>
        {
            // A line is matched to its earlier row only through its server line id; id 0 means a
            // new row.
            var prior = line.ServerLineId == 0 ? null : previous.FirstOrDefault(p => p.Id == line.ServerLineId);
            return new OrderLineDto
            {
                Id = prior?.Id ?? 0,
                ItemId = line.ItemId,
                VariantId = ResolveVariantId(line),
                Name = string.IsNullOrWhiteSpace(line.Name) ? prior?.Name ?? "" : line.Name,
                VariantName = line.VariantName,
                Price = line.Price > 0 ? line.Price : prior?.Price ?? line.Price,
                Qty = line.Qty,
                Note = line.Note ?? "",
                KitchenStatus = string.IsNullOrWhiteSpace(prior?.KitchenStatus) ? "held" : prior.KitchenStatus,
                LooseQty = line.LooseQty,
                LooseUnit = line.LooseUnit,
                LooseRate = line.LooseRate,
            };
        }).ToList();
        Recalc(order);
        ReleaseKitchenBill(order);
        SqliteStore.Current.ReplaceOrderLines(order);
        OnUi(() => { ApplyOrder(table, order); PersistTables(); RaiseChanged(); });
        return order;
    }

    /// <summary>Remove a wrongly opened bill from this store without recording its sale. Gated by<br/>
    /// bill editing; the delete is recorded as deleted owner data.</summary>
    public void DeleteLocalOrder(int orderId)
    {
        // Id 0 or bill editing turned off makes this a silent no-op.
        if (orderId == 0 || !BillEditEnabled) return;
        var order = SqliteStore.Current.LoadOrder(orderId);
        // The audit record is written before the delete, while the order can still be read.
        if (order is not null) SqliteStore.Current.KeepOwnerData("deleted", "Orders",
            string.IsNullOrWhiteSpace(order.OrderNo) ? "Bill " + order.Id : order.OrderNo,
            "₹" + order.Total.ToString("0.##") + " · table " + (order.TableNo ?? 0));
        SqliteStore.Current.MarkOrderDeleted(orderId);
        OnUi(() => { if (order is not null && FindFloorTable(order, true) is { } table) ClearOrder(table); PersistTables(); RaiseChanged(); });
    }

    /// <summary>Cut a saved order's round-off to a non-negative amount rounded to paise.</summary>
    public void CutSavedRoundOff(int orderId, decimal roundOff)
        => SqliteStore.Current.CutRoundOff(orderId, Math.Round(Math.Max(0m, roundOff), 2));

    /// <summary>Back to running: cloud first, else reopen locally and enqueue the reopen.</summary>
    public async Task<OrderDto> ReopenAsync(FloorTable table)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_print"));
        try
        {
            if (ServerOrders && table.OrderId is > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var res = await OrdersBridge.ReopenAsync(table.OrderId.Value).ConfigureAwait(false);
                if (res.Order is not null)
                {
                    UnfreezePrinted(res.Order);
                    res.Order.Status = "running";
                    SqliteStore.Current.SaveOrder(res.Order);
                    // Status is set again after saving and written explicitly so the stored row
                    // ends as running whatever the save kept.
                    res.Order.Status = "running";
                    SqliteStore.Current.SetOrderStatus(res.Order.Id, "running");
                    OnUi(() => { ApplyOrder(table, res.Order); PersistTables(); });
                    RelayClient.Current.PublishEvent("order.items", new { res.Order.Id, status = res.Order.Status, order = res.Order });
                    return res.Order;
                }
            }
        }
        catch (ApiException ex) { NoteCloudFailure(ex); if (!WorkingOffline) throw; }
        var r = SqliteStore.Current.LoadOrder(table.OrderId.Value) ?? new OrderDto { Id = table.OrderId.Value, Status = "running", TableId = table.Id };
        r.Status = "running";
        UnfreezePrinted(r);
        var key = Guid.NewGuid().ToString("N");
        // The reopen request carries an empty JSON object as its body.
        SqliteStore.Current.SaveOrderAndEnqueue(r, "POST", $"/orders/{table.OrderId}/reopen", JsonSerializer.Serialize(new { }, Json), key);
        r.Status = "running";
        SqliteStore.Current.SetOrderStatus(r.Id, "running");
        OnUi(() => { ApplyOrder(table, r); PersistTables(); });
        var opened = SqliteStore.Current.LoadOrder(r.Id) ?? r;
        RelayClient.Current.PublishEvent("order.items", new { opened.Id, status = opened.Status, order = opened });
        // The in-memory order is returned while the reloaded copy is what gets published.
        return r;
    }

    /// <summary>Pay & close. Cloud first; a failed/offline pay is applied locally and queued<br/>
    /// so the desktop totals and history match once the queue syncs.</summary>
    public async Task PayAsync(FloorTable table, PayPayload payload)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_save"));
        if (string.IsNullOrWhiteSpace(payload.Payment)) payload.Payment = "cash";
        payload.TableId ??= table.Id > 0 ? table.Id : null;
        payload.TableNo ??= table.Number > 0 ? table.Number : null;
        var orderId = table.OrderId.Value;

        var current = SqliteStore.Current.LoadOrder(orderId);
        if (current is not null)
        {
            current.Elapsed = OrderClock.Elapsed(current.OpenedAt, null);
            // The lines' own subtotal is the fallback when the recalculated total drops to zero.
            var ownSub = current.Items.Sum(i => i.Price * i.Qty);
            ApplyCharges(current, payload); // the POS may compute charges at settle time
            Recalc(current);
            // Never settle a bill with lines at 0: if the recalc lost the subtotal, restore it from the lines.
            if (current.Total <= 0 && ownSub > 0)
            {
                // Discounts are the likely cause of a zero total, so they are cleared before
                // recalculating; the raw subtotal is used only if the total is still zero.
                current.DiscountPct = 0;
                current.DiscountAmt = 0;
                Recalc(current);
                if (current.Total <= 0) current.Total = ownSub;
            }
            // A paid order is never overwritten here.
            if (current.Status != "paid" && current.Total > 0) SqliteStore.Current.SaveOrder(current);
        }

        var amount = current?.Total ?? 0;
        // Never ring ₹0: fall back to the table's amount.
        if (amount <= 0 && table.Amount > 0) amount = table.Amount;
        if (current is not null && amount > 0 && current.Total != amount)
        {
            current.Total = amount;
            if (current.Subtotal <= 0) current.Subtotal = amount;
            if (current.Status != "paid") SqliteStore.Current.SaveOrder(current);
        }

        // Round-off is capped at the final bill.
        var roundOff = Math.Round(Math.Max(0m, payload.RoundOff), 2);
        // Example: amount 450, round-off 0.40 collects 449.60; a round-off of 500 is cut to 450,
        // collecting 0.
        if (amount > 0 && roundOff > amount) roundOff = amount;
        var collected = amount - roundOff;
        if (current is not null) current.RoundOff = roundOff;

        // Never record a payment again for a bill that is already paid.
        var alreadyPaid = current?.Status == "paid";
        var cloudPaid = false;
        // Queued replays for this order are dropped before paying so an older add or print cannot
        // replay after the pay.
        SqliteStore.Current.DropPendingOrderReplay(orderId, current?.OrderNo);
        // Server-owned bills try the server first; a failure still queues locally.
        var serverFirst = ServerOrders;
        try
        {
            if (serverFirst)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                cloudPaid = await TryPayCloudAsync(orderId, table.Id, table.Number, payload).ConfigureAwait(false);
            }
        }
        catch (ApiException ex) { NoteCloudFailure(ex); if (serverFirst && !WorkingOffline) throw; }
        if (!alreadyPaid)
        {
            if (cloudPaid)
            {
                // After a server pay only the local payment row is written; nothing is queued,
                // since the server already holds it.
                SqliteStore.Current.AddPayment(orderId, payload.Payment, collected, roundOff);
                // Close any other open order on the same table.
                SqliteStore.Current.SettleOpenOrdersOnTable(table.Id, table.Number, "paid");
            }
            else SqliteStore.Current.PayOrderAndEnqueue(orderId, payload.Payment, collected,
                $"/orders/{orderId}/pay", JsonSerializer.Serialize(payload, Json), Guid.NewGuid().ToString("N"), null, roundOff);
        }
        // The table is cleared even for an already paid bill, so a stale table is freed.
        OnUi(() => { RemoveIncoming(orderId); ClearOrder(table); PersistTables(); RaiseChanged(); });
        if (!alreadyPaid)
        {
            var settled = SqliteStore.Current.LoadOrder(orderId);
            if (settled is not null) RelayClient.Current.PublishEvent("order.paid", new { settled.Id, status = settled.Status, order = settled });
        }
        // When no local order exists a stub with the table number, amount and method stands in for
        // the billing notice.
        if (!alreadyPaid) AppNotify.Billed(current ?? new OrderDto { TableNo = table.Number, Total = amount, PaymentMethod = payload.Payment }, payload.Payment);
    }

    /// <summary>One combined settle by split amounts. Replaces any earlier split payments, then<br/>
    /// clears the table and publishes the paid order.</summary>
    public void SettleSplit(FloorTable table, decimal cash, decimal upi, decimal card)
    {
        if (table.OrderId is null or 0) throw new InvalidOperationException(Loc.T("no_open_save"));
        var orderId = table.OrderId.Value;
        // Passing true settles the order; ReplaceSplitAmounts passes false to keep it open.
        SqliteStore.Current.ReplaceSplitPayments(orderId, cash, upi, card, true);
        OnUi(() => { RemoveIncoming(orderId); ClearOrder(table); PersistTables(); RaiseChanged(); });
        if (SqliteStore.Current.LoadOrder(orderId) is not { } settled) return;
        // Publishing failures are swallowed so the settle, already stored, is not reported as
        // failed.
        try { RelayClient.Current.PublishEvent("order.paid", new { settled.Id, status = settled.Status, order = settled }); }
        catch { }
    }

    /// <summary>Edited split amounts while the bill stays open.</summary>
    public void ReplaceSplitAmounts(int orderId, decimal cash, decimal upi, decimal card)
    {
        if (orderId == 0) return;
        SqliteStore.Current.ReplaceSplitPayments(orderId, cash, upi, card, false);
    }

    /// <summary>Cancel — drop the bill. Cloud first, else cancel locally and enqueue the cancel.</summary>
    public async Task CancelAsync(FloorTable table)
    {
        if (table.OrderId is null or 0) return;
        var cancelled = SqliteStore.Current.LoadOrder(table.OrderId!.Value);
        try
        {
            if (ServerOrders && table.OrderId is > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var cloudId = table.OrderId!.Value;
                await OrdersBridge.CancelAsync(cloudId).ConfigureAwait(false);
                // Stock drawn for the sale is returned before the order is cancelled by either path.
                RestoreSaleStock(cloudId);
                // Pending transitions of this order are dropped before it is cancelled, so no later
                // add/print/pay replays against a cancelled bill.
                SqliteStore.Current.DropPendingOrderReplay(cloudId, cancelled?.OrderNo);
                // After the server cancel, the local order and any other open order on the table
                // are closed as cancelled.
                SqliteStore.Current.CancelOrder(cloudId);
                SqliteStore.Current.SettleOpenOrdersOnTable(table.Id, table.Number, "cancelled");
                OnUi(() => { ClearOrder(table); PersistTables(); });
                PublishCancelled(cloudId);
                return;
            }
        }
        catch (ApiException ex) { NoteCloudFailure(ex); if (!WorkingOffline) throw; }
        var oid = table.OrderId!.Value;
        RestoreSaleStock(oid);
        SqliteStore.Current.DropPendingOrderReplay(oid, cancelled?.OrderNo);
        var key = Guid.NewGuid().ToString("N");
        SqliteStore.Current.CancelOrderAndEnqueue(oid, $"/orders/{oid}/cancel", JsonSerializer.Serialize(new { }, Json), key);
        OnUi(() => { ClearOrder(table); PersistTables(); });
        PublishCancelled(oid);
    }

    /// <summary>Tells followers the bill is gone by publishing 'order.cancelled' for the stored order.</summary>
    private static void PublishCancelled(int orderId)
    {
        var cancelled = SqliteStore.Current.LoadOrder(orderId);
        if (cancelled is null) return;
        try { RelayClient.Current.PublishEvent("order.cancelled", new { cancelled.Id, status = "cancelled", order = cancelled }); }
        catch { }
    }

    // ---- Menu ----

    /// <summary>Item master edit — PATCH /menu/items/{id}, queued offline by the same pipeline.</summary>
    public async Task UpdateItemAsync(MenuItemModel item)
    {
        var itemName = string.IsNullOrWhiteSpace(item.Name) ? item.BaseName : item.Name;
        // The edit is logged with the stored base price and the new price before any server call.
        SqliteStore.Current.KeepOwnerData("edited", "Menu", itemName, "", SqliteStore.Current.ItemBasePrice(item.Id), item.Price);
        var body = new UpdateItemPayload
        {
            Name = string.IsNullOrWhiteSpace(item.BaseName) ? item.Name : item.BaseName,
            Names = item.Names,
            Price = item.Price,
            CategoryId = item.CategoryDbId > 0 ? item.CategoryDbId : null,
            Active = item.IsActive,
            ItemCode = item.Code,
            Live = true,
            LooseOn = item.LooseOn,
            LooseUnit = item.LooseUnit ?? "",
            LoosePrice = item.LoosePrice,
            Variants = item.Variants.Select(v => new MenuVariantDto { Name = v.Name, Names = v.Names, Price = v.Price, Code = v.Id }).ToList(),
        };
        try
        {
            // Items with id 0 or lower, and local-only or offline stores, always go through the
            // queue.
            if (IsOnline && !LocalOnly && item.Id > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.UpdateItemAsync(item.Id, body).ConfigureAwait(false);
                PersistMenu();
                return;
            }
        }
        catch (ApiException ex) when (ex.Status is <= 0 or >= 500) { /* fall through to the queue */ }
        Enqueue("PATCH", $"/menu/items/{item.Id}", body);
        PersistMenu();
    }

    /// <summary>Code-uniqueness swap: the item that held the wanted code takes the old one, or a free one.</summary>
    public void ExchangeMenuCode(MenuItemModel item, int wanted)
    {
        if (wanted <= 0 || item.Code == wanted) return;
        var holder = Menu.FirstOrDefault(row => row.Id != item.Id && row.Code == wanted);
        if (holder is not null)
        {
            var oldCode = item.Code;
            // An item with no code gives the holder a free code instead of 0, so the holder never
            // loses its code.
            holder.Code = oldCode > 0 ? oldCode : FreeMenuCode(wanted);
        }
        item.Code = wanted;
        PersistMenu();
    }
}
