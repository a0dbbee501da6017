/*
 * Handles kitchen order tickets (KOT): it picks which order lines go on a ticket, numbers and
 * records the ticket, prints it split by the kitchen printer tied to each line's menu category,
 * and moves lines from unsent to queued to served. A line's kitchen state lives only in its
 * KitchenStatus string: "held", "pending", blank or null mean not yet sent, "queued", "cooking"
 * and "ready" mean on the kitchen board, and "served" and "nokot" take the line off the board.
 * Changes are saved through SqliteStore.Current and then published with RelayClient so other
 * devices follow. Events from other devices enter through ApplyRemoteEvent and are applied while
 * _peerApply is raised, so SendKotTicket skips republishing while it is nonzero.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>Builds the KOT and sends it to the kitchen printer.
    /// If <paramref name="lines"/> is passed (first order on a new table), sends exactly those lines.</summary>
    public string? SendKotTicket(OrderDto order, IReadOnlyList<OrderLineDto>? lines = null,
        bool throwOnPrintError = false, bool waitForPrint = true, int knownTicketNo = 0, bool printSlip = true)
    {
        // With KOT turned off no ticket is made. Lines still waiting, or with no status, are
        // marked "nokot" so they leave the kitchen board, the order is saved, and null is
        // returned.
        if (!KotEnabled)
        {
            foreach (var line in lines is { Count: > 0 } ? lines : order.Items)
            {
                // Finds the stored order line for a passed line: by Id when both are nonzero, else
                // by the same object, else by the last held line of the same product, else the
                // passed line itself.
                var existing = order.Items.FirstOrDefault(e => e.Id != 0 && line.Id != 0 && e.Id == line.Id)
                              ?? order.Items.FirstOrDefault(e => ReferenceEquals(e, line))
                              ?? order.Items.LastOrDefault(e => SameProduct(e, line) && IsKitchenHeld(e))
                              ?? line;
                // Lines already queued, cooking or served keep their status; only waiting or blank
                // ones become "nokot".
                if (IsKitchenHeld(existing) || string.IsNullOrWhiteSpace(existing.KitchenStatus))
                    existing.KitchenStatus = "nokot";
                // Copies the result back so the caller's list agrees with order.Items.
                line.KitchenStatus = existing.KitchenStatus;
            }

            SqliteStore.Current.SaveOrder(order);
            return null;
        }

        // KOT only covers lines that go to the kitchen.
        foreach (var line in order.Items)
            if (!SendsToKitchen(line)) line.KitchenStatus = "nokot";

        List<OrderLineDto> ticketLines;
        // An explicit but empty list returns null at once, before the order is saved.
        if (lines != null)
        {
            if (lines.Count == 0) return null;
            ticketLines = lines.Where(SendsToKitchen).ToList();
        }
        else
        {
            // By default the ticket holds only kitchen lines not yet sent. If there are none,
            // every line still on the board is resent, so with two queued lines and no held ones
            // the ticket repeats both.
            ticketLines = order.Items.Where(line => SendsToKitchen(line) && IsKitchenHeld(line)).ToList();
            if (ticketLines.Count == 0)
                ticketLines = order.Items.Where(line => SendsToKitchen(line) && IsOnKitchenBoard(line)).ToList();
        }

        if (ticketLines.Count == 0)
        {
            SqliteStore.Current.SaveOrder(order);
            return null;
        }

        // Serialized once here; the same JSON is bound to the ticket and later queued for
        // dispatch, so it carries statuses and Ids as they were before the loop below.
        var linesJson = JsonSerializer.Serialize(ticketLines, Json);

        // A number from the caller wins, then the highest number the order carries that is not yet
        // stored locally. If both are 0, a new ticket row is saved and its number attached to the
        // order.
        int ticketNo = knownTicketNo > 0 ? knownTicketNo : NextUnseenToken(order);
        if (ticketNo > 0)
        {
            SqliteStore.Current.BindKotTicket(ticketNo, order.Id, linesJson);
        }
        else
        {
            ticketNo = SqliteStore.Current.SaveKotTicket(order.Id, linesJson);
            SqliteStore.Current.AttachTicketToPendingOrder(order.Id, order.OrderNo, ticketNo);
        }
        // Reloaded from the store so the order lists the ticket just bound or created.
        order.KotNumbers = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);

        string printedAt = "";
        Exception? error = null;
        if (printSlip)
        {
            // printedAt and error are captured by this local function, so the return value and the
            // error checks below only see what it set by the time the UI call returns.
            void PrintKot()
            {
                try
                {
                    printedAt = PrintKotByCategory(order, ticketLines, ticketNo);
                }
                catch (Exception ex)
                {
                    error = ex;
                    AppGuard.Write(ex);
                }
            }

            if (waitForPrint) OnUi(PrintKot);
            else PostUi(PrintKot);
        }

        // Each ticket line is matched back to its order line (by Id, object, last held or last
        // on-board line of the same product). Unmatched lines are skipped; matched ones take the
        // stored Id and both copies become "queued".
        foreach (var ticket in ticketLines)
        {
            var existing = order.Items.FirstOrDefault(e => e.Id != 0 && ticket.Id != 0 && e.Id == ticket.Id)
                          ?? order.Items.FirstOrDefault(e => ReferenceEquals(e, ticket))
                          ?? order.Items.LastOrDefault(e => SameProduct(e, ticket) && IsKitchenHeld(e))
                          ?? order.Items.LastOrDefault(e => SameProduct(e, ticket) && IsOnKitchenBoard(e));
            if (existing == null) continue;
            if (existing.Id != 0) ticket.Id = existing.Id;
            existing.KitchenStatus = "queued";
            ticket.KitchenStatus = "queued";
        }
        SqliteStore.Current.SaveOrder(order);
        SqliteStore.Current.EnqueueKotDispatch(order.Id, ticketNo, linesJson, order.Channel);
        RaiseChangedSoon();
        // Only publishes when no peer change is being applied, so events received from another
        // device are not echoed back. The order is reloaded so the published snapshot matches what
        // was saved.
        if (_peerApply == 0)
        {
            var pushed = SqliteStore.Current.LoadOrder(order.Id) ?? order;
            try { evvoVik.Connectivity.RelayClient.Current
                .PublishEvent("order.kot", new { id = pushed.Id, status = pushed.Status, order = pushed }); }
            catch { /* low value — ignore */ }
        }

        // A print failure is either rethrown or shown as a notice; printedAt is empty when nothing
        // was printed.
        if (throwOnPrintError && error != null) throw error;
        if (!throwOnPrintError && error != null) AppNotify.Failed(Loc.T("notice_kot_failed"), error.Message);
        return printedAt;
    }

    private string PrintKotByCategory(OrderDto order, IReadOnlyList<OrderLineDto> lines, int ticketNo)
    {
        if (lines.Count == 0) throw new InvalidOperationException(Loc.T("no_items_on_order"));

        Exception? firstError = null;
        var printed = new List<string>();
        // Groups lines by printer id in ascending order, so lines with no category printer (id 0)
        // print first. Each group prints as a copy of the order header holding only that group's
        // items.
        foreach (var group in lines.GroupBy(KotPrinterIdOf).OrderBy(g => g.Key))
        {
            var slice = new OrderDto
            {
                Id = order.Id, OrderNo = order.OrderNo,
                TableId = order.TableId, TableNo = order.TableNo, SectionName = order.SectionName,
                Type = order.Type, Channel = order.Channel, OpenedAt = order.OpenedAt,
                OutletName = order.OutletName, WaiterName = order.WaiterName,
                Items = group.ToList()
            };

            string sticky = "";
            // Group 0 passes an empty printer name and so leaves the choice to PrintService.
            if (group.Key != 0) sticky = FindKotPrinter(group.Key)?.PrinterName ?? "";

            try
            {
                var spooler = evvoVik.Print.PrintService.PrintKot(slice, ticketNo, sticky, false);
                // Spooler names are collected once each, ignoring case, and joined with ", " for
                // the return value.
                if (!string.IsNullOrWhiteSpace(spooler) && !printed.Contains(spooler, StringComparer.OrdinalIgnoreCase))
                    printed.Add(spooler);
            }
            catch (Exception ex)
            {
                // Printing continues with the other groups after a failure; the exception stored
                // last is thrown once all groups have been tried.
                firstError = ex;
            }
        }

        if (firstError != null) throw firstError;
        return string.Join(", ", printed);
    }

    private int KotPrinterIdOf(OrderLineDto line)
    {
        MenuItemModel? item = null;
        // Looks the menu item up by ItemId first, then by name against either BaseName or Name,
        // ignoring case.
        if (line.ItemId != 0)
            item = Menu.FirstOrDefault(i => i.Id == line.ItemId);
        if (item == null && !string.IsNullOrWhiteSpace(line.Name))
            item = Menu.FirstOrDefault(i => i.BaseName.Equals(line.Name, StringComparison.OrdinalIgnoreCase)
                                         || i.Name.Equals(line.Name, StringComparison.OrdinalIgnoreCase));
        if (item == null) return 0;
        // The "all" category is skipped; a category matches by nonzero database id or by its
        // string id. An unknown item or category yields 0.
        var cat = Categories.FirstOrDefault(c => c.Id != "all" &&
            ((item.CategoryDbId != 0 && c.DbId == item.CategoryDbId)
             || (!string.IsNullOrEmpty(item.CategoryId) && c.Id == item.CategoryId)));
        return cat?.KotPrinterId ?? 0;
    }

    /// <summary>Highest ticket number the order carries that is not yet recorded locally; 0 if none.</summary>
    private static int NextUnseenToken(OrderDto order)
    {
        var local = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
        // For example, KotNumbers [3, 5] with 3 already stored locally gives 5; zero and negative
        // numbers are never picked.
        var unseen = (order.KotNumbers ?? new List<int>()).Where(n => n > 0 && !local.Contains(n)).ToList();
        return unseen.Count != 0 ? unseen.Max() : 0;
    }

    internal static bool SendsToKitchen(OrderLineDto line)
        => SqliteStore.Current.MenuSendsKot(line.ItemId, line.Name);

    internal static bool IsKitchenHeld(OrderLineDto line)
    {
        if (!SendsToKitchen(line)) return false;
        // A null status counts as "held", so a new kitchen line is treated as unsent.
        return (line.KitchenStatus ?? "held").Trim().ToLowerInvariant() is "held" or "" or "pending";
    }

    internal static bool IsOnKitchenBoard(OrderLineDto line)
    {
        if (!SendsToKitchen(line)) return false;
        // A null status counts as on the board here; "served" and "nokot" are the states that take
        // a line off it.
        return (line.KitchenStatus ?? "").Trim().ToLowerInvariant()
            is "queued" or "cooking" or "held" or "ready" or "pending" or "";
    }

    /// <summary>Marks one kitchen line as served.</summary>
    public void ServeKitchenItem(int orderId, int itemId)
    {
        // The order is closed to this change once paid or cancelled; unknown order or line ids
        // throw.
        var order = SqliteStore.Current.LoadOrder(orderId) ?? throw new InvalidOperationException("Kitchen ticket not found.");
        if (order.Status is "paid" or "cancelled") throw new InvalidOperationException("This order is already closed.");
        var line = order.Items.FirstOrDefault(i => i.Id == itemId) ?? throw new InvalidOperationException("Item not found on this ticket.");
        line.KitchenStatus = "served";
        SqliteStore.Current.SaveOrder(order);
        var saved = SqliteStore.Current.LoadOrder(orderId) ?? order;
        // When no line is left on the board after the save, the whole ticket is completed instead,
        // which also publishes the updates.
        if (!saved.Items.Any(IsOnKitchenBoard))
        {
            CompleteKitchenTicket(orderId);
            return;
        }

        SyncTableUi(saved);
        try
        {
            evvoVik.Connectivity.RelayClient.Current.PublishEvent("order.items", new { id = saved.Id, status = saved.Status, order = saved });
            evvoVik.Connectivity.RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        }
        catch { /* low value — ignore */ }
    }

    public void CompleteKitchenTicket(int orderId, int dispatchId = 0)
    {
        var seed = SqliteStore.Current.LoadOrder(orderId);
        // Every kitchen order sharing the seed's bill number, ignoring case, is completed together
        // with the given id.
        var orderIds = new HashSet<int> { orderId };
        if (seed != null && !string.IsNullOrWhiteSpace(seed.OrderNo))
        {
            foreach (var o in SqliteStore.Current.LoadKitchenOrders())
                if (string.Equals(o.OrderNo, seed.OrderNo, StringComparison.OrdinalIgnoreCase))
                    orderIds.Add(o.Id);
        }

        foreach (var id in orderIds)
            SqliteStore.Current.MarkKitchenItemsServed(id);

        // A dispatch id also marks that queued dispatch row complete.
        if (dispatchId != 0)
            SqliteStore.Current.CompleteKotDispatch(dispatchId);

        foreach (var id in orderIds)
        {
            var updated = SqliteStore.Current.LoadOrder(id);
            if (updated != null)
            {
                try { evvoVik.Connectivity.RelayClient.Current.PublishEvent("order.items", new { id = updated.Id, status = updated.Status, order = updated }); }
                catch { /* low value — ignore */ }
            }
        }

        try { evvoVik.Connectivity.RelayClient.Current.PublishEvent("tables.updated", LocalTables()); }
        catch { /* low value — ignore */ }

        var order = SqliteStore.Current.LoadOrder(orderId);
        if (order == null) { RaiseChangedSoon(); return; }

        // Only the given order's served lines are reported; lines with no positive Id are sent
        // with a null lineId.
        var served = order.Items
            .Where(i => (i.KitchenStatus ?? "").Trim().Equals("served", StringComparison.OrdinalIgnoreCase))
            .Select(i => new { itemId = i.ItemId, variantId = i.VariantId, note = i.Note, lineId = i.Id > 0 ? (int?)i.Id : null })
            .ToList();
        // When completing a dispatch with nothing served, no kitchen status is queued and only the
        // table view is refreshed.
        if (dispatchId != 0 && served.Count == 0)
        {
            SyncTableUi(order);
            return;
        }

        var xtraJson = served.Count > 0
            ? JsonSerializer.Serialize(new { kitchenStatus = "served", items = served }, Json)
            : JsonSerializer.Serialize(new { kitchenStatus = "served" }, Json);
        SqliteStore.Current.EnqueueKitchenStatus(order.Id, "served", xtraJson);
        SyncTableUi(order);
    }

    private static bool IsKitchenOpen(OrderLineDto line)
        => IsOnKitchenBoard(line);

    private static string KitchenPlaceLabel(OrderDto order)
    {
        // A table number above 0 gives the table label; otherwise the order type is shown.
        if ((order.TableNo ?? 0) > 0) return Loc.TableLabel(order.TableNo);
        return Loc.OrderType(order.Type);
    }

    /// <summary>
    /// Channels are matched trimmed and lower-cased; null or unknown channels fall back to the POS
    /// label.
    /// </summary>
    private static string KitchenChannelLabel(string channel) => (channel ?? "").Trim().ToLowerInvariant() switch
    {
        "waiter" or "captain" or "lan" => Loc.T("captain"),
        "zomato" or "zometo" => "Zomato",
        "swiggy" => "Swiggy",
        "online" => "Evvovik",
        "dmenu" => Loc.T("notice_dmenu"),
        _ => Loc.T("pos_channel")
    };

    /// <summary>Applies a sales or floor event received from another device.</summary>
    public void ApplyRemoteEvent(string operation, JsonElement? payload, string deviceId)
    {
        // Events are dropped until a restaurant is claimed, and also for an empty operation, a
        // non-object payload, or this device's own id.
        if (!SqliteStore.Current.HasClaimedRestaurant) return;
        var op = (operation ?? "").Trim().ToLowerInvariant();
        if (op.Length == 0 || payload is not { ValueKind: JsonValueKind.Object } data) return;
        var mine = SqliteStore.Current.ServerDeviceId;
        if (!string.IsNullOrWhiteSpace(deviceId) && string.Equals(deviceId, mine, StringComparison.OrdinalIgnoreCase))
            return; // our own sale echoed back
        if (op == "tables.updated")
        {
            // Table states are trusted whenever the sender gave a device id.
            ApplyPeerTables(data, trustStatus: !string.IsNullOrWhiteSpace(deviceId));
            return;
        }
        if (!op.StartsWith("order.", StringComparison.Ordinal)) return;

        // The order may sit under an "order" property or be the payload itself; payloads that fail
        // to deserialize are dropped.
        var body = data.TryGetProperty("order", out var nested) && nested.ValueKind == JsonValueKind.Object
            ? nested : data;
        OrderDto? order;
        try { order = JsonSerializer.Deserialize<OrderDto>(body.GetRawText(), Json); }
        catch { return; }
        if (order == null) return;
        if (order.Items.Count == 0 && string.IsNullOrWhiteSpace(order.OrderNo)) return;

        // Orders from channels that need acceptance are queued for accepting rather than merged
        // into local orders.
        if (NeedsAccept(order.Channel))
        {
            if (OnlineOrderIngest.TryEnqueue(order)) RaiseChangedSoon();
            return;
        }

        ApplyPeerOrder(order);
    }

    private void ApplyPeerOrder(OrderDto order)
    {
        // Cloud may hand the same bill under a new internal id — match by bill number.
        if (!string.IsNullOrWhiteSpace(order.OrderNo))
        {
            // A bill number already stored locally overrides the incoming id.
            var existingId = SqliteStore.Current.FindOrderIdByNo(order.OrderNo);
            if (existingId is { } eid)
                order.Id = eid;
        }

        if (order.Id != 0)
        {
            // Same bill id but different printed bill no? Refuse the rename.
            var known = SqliteStore.Current.LoadOrder(order.Id);
            // If the id is known but under a different bill number, the incoming order gets a
            // fresh local id. For example, incoming id 12 with bill "A7" while local order 12
            // holds "A5" is stored as a new order.
            if (known != null && !string.Equals((known.OrderNo ?? "").Trim(), (order.OrderNo ?? "").Trim(),
                    StringComparison.OrdinalIgnoreCase))
                order.Id = SqliteStore.Current.NextLocalId("orders");
        }
        else
        {
            order.Id = SqliteStore.Current.NextLocalId("orders");
        }

        // An update with no lines keeps the locally stored lines; with no stored lines and no bill
        // number it is ignored.
        if (order.Items.Count == 0 && order.Id != 0)
        {
            var on = SqliteStore.Current.LoadOrder(order.Id);
            if (on != null && on.Items.Count > 0) order.Items = on.Items;
            else if (string.IsNullOrWhiteSpace(order.OrderNo)) return;
        }

        SqliteStore.Current.SaveOrder(order);
        var stored = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        // Raised around the table sync so code run from it, such as SendKotTicket, does not
        // republish this peer's order.
        _peerApply++;
        try
        {
            SyncTableUi(stored);
        }
        finally
        {
            _peerApply--;
        }
    }

    /// <summary>Same floor layout across PCs — rename / seats / tables via the tables.updated event.</summary>
    /// <param name="trustStatus">When set, remote table status is always accepted.</param>
    private void ApplyPeerTables(JsonElement data, bool trustStatus)
    {
        TablesResponse? incoming;
        try { incoming = JsonSerializer.Deserialize<TablesResponse>(data.GetRawText(), Json); }
        catch { return; }
        // A payload with no sections changes nothing.
        if (incoming?.Sections == null || incoming.Sections.Count == 0) return;

        OnUi(() =>
        {
            // Both counters are raised for the whole merge and lowered in finally, even when the
            // merge throws.
            _peerApply++;
            _applyingLayout++;
            try
            {
                MergeCloudFloor(incoming);
                foreach (var section in incoming.Sections!)
                {
                    // Sections match by positive id, then by name ignoring case; tables match by
                    // positive id, then by number. Unmatched ones are skipped.
                    var local = Rooms.FirstOrDefault(r => section.Id > 0 && r.Id == section.Id)
                                ?? Rooms.FirstOrDefault(r => string.Equals(r.Name, section.Name, StringComparison.OrdinalIgnoreCase));
                    if (local == null) continue;
                    foreach (var remote in section.Tables)
                    {
                        var match = local.Tables.FirstOrDefault(t => remote.Id > 0 && t.Id == remote.Id)
                                    ?? local.Tables.FirstOrDefault(t => t.Number == remote.No);
                        if (match == null) continue;

                        // Take the remote state when trusted, when the local table is not busy,
                        // or when the remote table shows a running bill.
                        bool localBusy = match.Status is TableStatus.Running or TableStatus.Printed
                                         || (match.OrderId is > 0);
                        bool remoteRunning = remote.Status is "running" or "pending" or "printed";
                        // Remote state wins when trusted, when the local table is idle, or when
                        // the remote table has a running, pending or printed bill.
                        if (trustStatus || !localBusy || remoteRunning)
                        {
                            match.Amount = remote.Amount;
                            match.OpenedAt = remote.OpenedAt ?? "";
                            match.PrintedAt = remote.PrintedAt ?? "";
                            match.FrozenElapsed = remote.Elapsed ?? "";
                            match.Status = remote.Status switch
                            {
                                "running" or "pending" => TableStatus.Running,
                                "printed" => TableStatus.Printed,
                                _ => TableStatus.Blank
                            };
                            // A blank table drops its order link and amount. A remote order id is
                            // taken only when that order exists locally; otherwise the previous
                            // link stays.
                            if (match.Status == TableStatus.Blank)
                            {
                                match.OrderId = null;
                                match.Amount = 0m;
                            }
                            else if (remote.OrderId is { } ro && SqliteStore.Current.LoadOrder(ro) != null)
                                match.OrderId = ro;
                        }
                    }
                }
                PersistTables();
                // The floor is pushed to the cloud without waiting, and only outside private mode
                // with cloud sync on.
                if (!PrivateMode && CloudSyncEnabled) _ = PushFloorNow();
                RaiseChanged();
            }
            catch (Exception ex) { AppGuard.Note(ex); }
            finally { _applyingLayout--; _peerApply--; }
        });
    }
}
