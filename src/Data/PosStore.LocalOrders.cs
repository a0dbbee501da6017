/*
 * Applies order requests from the local POS, captain and scan paths to this PC's SQLite store: it
 * opens orders, adds items, edits paid bills, drops single lines and reconciles a running KOT
 * against a full desired cart. Create and add first look up the idempotency key and return the
 * already stored order on a repeat. Orders that don't need acceptance are saved together with a
 * queued POST, then get a KOT ticket, a menu stock change and relay events; orders that need
 * acceptance are saved as pending and shown as incoming instead. The three edit routes are gated
 * by MayEditOrder, and CreateLocalOrder hands off to AddLocalItems when the table already holds a
 * captain order.
 */
using System.Printing;
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data;

/// <summary>
/// POS routes executed in this PC's own SQLite — no network hop.
/// Order pushes (waiter / scan) hit the same routes via <see cref="LanServer"/>.
/// </summary>
public sealed partial class PosStore
{
    /// <summary>
    /// Opens table for captain app / scan UI / local POS compose.
    /// Waiter app orders are different: they must not appear in captain clients.
    /// </summary>
    public OrderDto CreateLocalOrder(CreateOrderPayload body, string idempotencyKey, string? deviceId = null)
    {
        RequireClaimedRestaurant();
        // A hold request goes to HoldLocalOrder before the empty-items and idempotency checks, so
        // neither check applies to it here.
        if (string.Equals(body.Status, "hold", StringComparison.OrdinalIgnoreCase))
            return HoldLocalOrder(body, idempotencyKey, deviceId);

        if (body.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("add_items_first"));

        // A retry with a key that is already recorded returns the order saved the first time, so a
        // resent request doesn't open a second order; if that order can't be loaded, the call
        // carries on as a new order.
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            var echo = SqliteStore.Current.FindIdempotency(idempotencyKey);
            if (echo is { } echoId)
            {
                var cached = SqliteStore.Current.LoadOrder(echoId);
                if (cached is not null) return cached;
            }
        }

        FloorTable? table = null;
        // The lookup runs inside OnUi and writes into the captured table local.
        OnUi(() => table = FindFloorTable(body.TableId, body.TableNo));
        var channel = NormalizeChannel(body.Channel);
        // A second lookup scoped to the given section is tried only for dmenu orders with a
        // positive table number and a non-blank section.
        if (table is null && channel == "dmenu" && body.TableNo > 0 && !string.IsNullOrWhiteSpace(body.Section))
            OnUi(() => table = FindFloorTableInSection(body.Section!, body.TableNo));

        // When AppendOpenDmenu returns an order, that order is the result and none of the checks
        // below run.
        var offer = AppendOpenDmenu(channel, table, body, idempotencyKey, deviceId);
        if (offer is not null) return offer;

        if (channel == "dmenu")
        {
            // The matched table's number is used first, falling back to the payload's number; a
            // table that already has a dmenu pending record refuses a second dmenu order.
            var tableNo = table?.Number ?? body.TableNo;
            if (tableNo > 0 && SqliteStore.Current.LoadDmenuPending(tableNo) is not null)
                throw new InvalidOperationException("This table is already booked");
        }

        // A blank or "pos" channel is handled as "waiter" from here on, so POS-composed orders
        // also go through the captain duplicate check below.
        if (string.IsNullOrWhiteSpace(channel) || channel == "pos")
            channel = "waiter";

        // Pickup and parcel are both rewritten to "pickup", and every delivery kind loses its
        // table. Example: Type " Parcel " gives kind "parcel", so kitchenFloor is true, TableId
        // becomes null, TableNo 0 and Type "pickup".
        var kind = (body.Type ?? "").Trim().ToLowerInvariant();
        var kitchenFloor = kind == "pickup" || kind == "parcel";
        var delivery = kitchenFloor || kind == "delivery";
        if (delivery)
        {
            table = null;
            body.TableId = null;
            body.TableNo = 0;
            if (kitchenFloor) body.Type = "pickup";
        }

        var needsAccept = NeedsAccept(channel);
        // Waiter and dmenu are exempt from the channel switch; any other channel that needs
        // acceptance is refused while ChannelEnabled returns false for it.
        if (needsAccept && channel != "waiter" && channel != "dmenu" && !ChannelEnabled(channel))
            throw new InvalidOperationException(Loc.T("online_channel_off"));

        if (channel == "waiter" && !delivery)
        {
            // The matched table's id and number are preferred for both lookups; without a match
            // the payload's values are used, with a null table id passed as 0.
            var captainDup = table is null
                ? SqliteStore.Current.LoadOpenOrder(body.TableId ?? 0, body.TableNo)
                : SqliteStore.Current.LoadOpenOrder(table.Id, table.Number);
            var recentCaptain = table is null
                ? SqliteStore.Current.LoadPendingOrder(body.TableId ?? 0, body.TableNo)
                : SqliteStore.Current.LoadPendingOrder(table.Id, table.Number);
            var open = captainDup is not null
                && captainDup.Status is "running" or "printed";
            // An open order that is running or printed wins; otherwise the pending order is used,
            // falling back to the open order in any other status.
            var dup = open ? captainDup : recentCaptain ?? captainDup;
            if (dup is not null)
            {
                KeepCaptainGuest(dup, body.CustomerName, body.CustomerPhone);
                StampCaptainOffer(dup, body.OfferId);
                // When the request is a cloud echo of this order or repeats its exact lines,
                // nothing is added: a held order is reopened as running, any other only triggers a
                // change notice, and the existing order comes back unchanged.
                if (IsWaiterCloudEcho(dup, body) || SameItemLines(dup, body.Items))
                {
                    if (string.Equals(dup.Status, "hold", StringComparison.OrdinalIgnoreCase))
                    {
                        dup.Status = "running";
                        SqliteStore.Current.SetOrderStatus(dup.Id, "running");
                        SyncTableUi(dup);
                    }
                    else
                        RaiseChangedSoon();
                    return dup;
                }

                // Different lines are appended to the table's existing order with the same key and
                // device, so a table keeps a single tab instead of a second order.
                return AddLocalItems(dup.Id, new AddItemsPayload
                {
                    Items = body.Items,
                    WaiterName = body.WaiterName,
                    CustomerName = body.CustomerName,
                    CustomerPhone = body.CustomerPhone,
                }, idempotencyKey, deviceId);
            }
        }

        // Payload lines are resolved once here, before the order is built.
        var lines = ResolvePayloadLines(body.Items);
        // With no type given: table number 0 or an online channel gives "delivery", anything else
        // "dine_in". Example: swiggy with TableNo 4 gives delivery; waiter with TableNo 4 gives
        // dine_in.
        var wantType = string.IsNullOrWhiteSpace(body.Type)
            ? (body.TableNo == 0 || channel is "zomato" or "swiggy" or "online" ? "delivery" : "dine_in")
            : body.Type;
        // An explicit dine_in from an online channel with no table number is also turned into
        // delivery.
        if ((channel == "zomato" || channel == "swiggy" || channel == "online")
            && wantType == "dine_in" && body.TableNo == 0)
            wantType = "delivery";

        if (needsAccept && channel != "dmenu")
        {
            // Only channels that need acceptance reach this check, and dmenu is excluded; a
            // running or printed tab on the target table detaches the new order from that table.
            var tabDup = table is null
                ? SqliteStore.Current.LoadOpenOrder(body.TableId ?? 0, body.TableNo)
                : SqliteStore.Current.LoadOpenOrder(table.Id, table.Number);
            if (tabDup is not null && tabDup.Status is "running" or "printed")
            {
                // Online orders cannot merge into an open KOT tab.
                table = null;
                body.TableId = null;
                body.TableNo = 0;
                if (string.Equals(wantType, "dine_in", StringComparison.OrdinalIgnoreCase))
                    wantType = "delivery";
            }
        }

        // The store assigns the local id; the order starts pending when acceptance is needed,
        // otherwise running.
        var dto = new OrderDto
        {
            Id = SqliteStore.Current.NextLocalId("orders"),
            TableId = table?.Id is { } tid and not 0 ? tid : body.TableId is not 0 ? body.TableId : null,
            TableNo = table?.Number ?? body.TableNo,
            Status = needsAccept ? "pending" : "running",
            Type = wantType,
            Channel = channel,
            OrderNo = !string.IsNullOrWhiteSpace(body.OrderNo) ? body.OrderNo.Trim() : SqliteStore.Current.NextOrderNo(),
            OpenedAt = OrderClock.NowStamp(),
            OutletName = AppSettings.OutletName,
            OutletPhone = AppSettings.OutletPhone,
            WaiterName = ResolveWaiterName(deviceId, body.WaiterName),
            CaptainCode = CaptainCodeFor(deviceId, body.CaptainCode),
            Items = lines,
        };
        // The payload is stamped with the resolved captain code, order number and status before
        // serializing, so the queued JSON carries the values assigned here.
        if (!string.IsNullOrWhiteSpace(dto.CaptainCode)) body.CaptainCode = dto.CaptainCode;
        Recalc(dto);
        body.OrderNo = dto.OrderNo;
        body.Status = dto.Status;

        var json = JsonSerializer.Serialize(body, Json);
        // Without a client key a random 32-character GUID is used as the stored key; the original
        // key argument is still passed separately to the enqueue call.
        var key = string.IsNullOrWhiteSpace(idempotencyKey)
            ? Guid.NewGuid().ToString("N")
            : idempotencyKey;

        // Pending orders are saved without a queued request, KOT or stock change; the reloaded
        // copy is added to the incoming list, synced to the table view and announced.
        if (needsAccept)
        {
            SqliteStore.Current.SaveOrder(dto, key);
            var stored = SqliteStore.Current.LoadOrder(dto.Id) ?? dto;
            KeepCaptainGuest(stored, body.CustomerName, body.CustomerPhone);
            StampCaptainOffer(stored, body.OfferId);
            UpsertIncoming(stored);
            SyncTableUi(stored);
            AppNotify.Incoming(stored);
            return stored;
        }

        // Saving and queuing the POST to /orders happen in one store call; the KOT then prints for
        // every item of the reloaded order and stock is deducted with reason "Sale " plus the
        // order number.
        SqliteStore.Current.SaveOrderAndEnqueue(dto, "POST", "/orders", json, key, idempotencyKey);
        RememberWaiterEchoKeys(dto);
        KeepCaptainGuest(dto, body.CustomerName, body.CustomerPhone);
        StampCaptainOffer(dto, body.OfferId);

        SyncTableUi(dto);
        var full = SqliteStore.Current.LoadOrder(dto.Id) ?? dto;
        SendKotTicket(full);
        ConsumeMenuStock(full.Items, "Sale " + full.OrderNo);
        AppNotify.CaptainOrder(full);
        // The order event and the refreshed table list are published to relay clients after the
        // local work is done.
        RelayClient.Current.PublishEvent("order.created", new { id = full.Id, status = full.Status, order = full });
        RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        return full;
    }

    public OrderDto AddLocalItems(int orderId, AddItemsPayload body, string idempotencyKey, string? deviceId = null)
    {
        // Uses the same rules as CreateLocalOrder: empty items are refused and a known idempotency
        // key returns the stored order.
        RequireClaimedRestaurant();
        if (body.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("no_new_items"));

        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            var echo = SqliteStore.Current.FindIdempotency(idempotencyKey);
            if (echo is { } echoId)
            {
                var cached = SqliteStore.Current.LoadOrder(echoId);
                if (cached is not null) return cached;
            }
        }

        // A missing order, or one that is paid or cancelled, can't take new items.
        var order = SqliteStore.Current.LoadOrder(orderId)
                    ?? throw new InvalidOperationException(Loc.T("send_kitchen_first"));
        if (order.Status is "paid" or "cancelled")
            throw new InvalidOperationException(Loc.T("no_open_print"));

        // A held order is reopened as running before any items change.
        var wasHold = string.Equals(order.Status, "hold", StringComparison.OrdinalIgnoreCase);
        if (wasHold)
            order.Status = "running";

        // Added items after a bill print need a fresh print.
        if (order.Status == "printed")
        {
            order.Status = "running";
            UnfreezePrinted(order);
        }

        List<OrderLineDto> newLines;
        // A held order's lines are replaced by the payload rather than merged, and every line with
        // a positive quantity counts as new; otherwise MergeIncomingItems folds the payload into
        // the existing lines and its result is treated as the new lines.
        if (wasHold)
        {
            order.Items = ResolvePayloadLines(body.Items);
            newLines = order.Items.Where(line => line.Qty > 0).ToList();
        }
        else
            newLines = MergeIncomingItems(order.Items, ResolvePayloadLines(body.Items));
        var waiter = ResolveWaiterName(deviceId, body.WaiterName);
        // The waiter name is overwritten only by a non-blank resolved name, and a captain code is
        // only set when the order has none, so the first code stays on the order.
        if (!string.IsNullOrWhiteSpace(waiter)) order.WaiterName = waiter;
        if (string.IsNullOrWhiteSpace(order.CaptainCode))
            order.CaptainCode = CaptainCodeFor(deviceId, body.CaptainCode);
        Recalc(order);

        // A pending order is saved without a queued request, KOT or stock change; the notice still
        // carries the count of new lines.
        if (order.Status == "pending")
        {
            SqliteStore.Current.SaveOrder(order, idempotencyKey);
            var pending = SqliteStore.Current.LoadOrder(order.Id) ?? order;
            KeepCaptainGuest(pending, body.CustomerName, body.CustomerPhone);
            StampCaptainOffer(pending, body.OfferId);
            UpsertIncoming(pending);
            SyncTableUi(pending);
            AppNotify.CaptainItems(pending, newLines.Count, deviceId);
            return pending;
        }

        var json = JsonSerializer.Serialize(body, Json);
        var key = string.IsNullOrWhiteSpace(idempotencyKey)
            ? Guid.NewGuid().ToString("N")
            : idempotencyKey;

        // Only the added items are queued, as a POST to this order's items route with the payload
        // JSON.
        SqliteStore.Current.SaveOrderAndEnqueue(
            order, "POST", $"/orders/{orderId}/items", json, key, idempotencyKey);
        RememberWaiterEchoKeys(order);

        var dto = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        KeepCaptainGuest(dto, body.CustomerName, body.CustomerPhone);
        StampCaptainOffer(dto, body.OfferId);
        // The order is taken off the incoming list, and only the new lines get a KOT ticket and a
        // stock deduction; with none, both steps are skipped.
        RemoveIncoming(dto.Id);
        if (newLines.Count > 0)
        {
            SendKotTicket(dto, newLines);
            ConsumeMenuStock(newLines, "Sale " + dto.OrderNo);
        }
        SyncTableUi(dto);
        AppNotify.CaptainItems(dto, newLines.Count, deviceId);
        RelayClient.Current.PublishEvent("order.items", new { id = dto.Id, status = dto.Status, order = dto });
        RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        return dto;
    }

    static bool MayEditOrder(string? deviceId, string? captainCode = null, string? waiterName = null)
    {
        // A device paired to an employee settles the answer on its own; the captain code and
        // waiter name are not checked then.
        if (DeviceTiedToWorker(deviceId))
            return SqliteStore.Current.EmployeeCanEditOrder(deviceId);

        // Captain app: from app login first, then hand-held device pairing.
        if (EditSwitchForCaptain(CaptainCodeFor(deviceId, captainCode), waiterName) is { } captainFlag)
            return captainFlag;
        // Without a captain decision the hand-held pairing employee's right is used, and with none
        // of these the edit is refused.
        if (SqliteStore.Current.GetPairingEmployee() is { } employeeId)
            return SqliteStore.Current.EmployeeEditOrder(employeeId);

        return false;
    }

    /// <summary>
    /// Returns null when no employee can be identified, which lets MayEditOrder try the next source
    /// instead of denying.
    /// </summary>
    static bool? EditSwitchForCaptain(string? captainCode, string? waiterName)
    {
        var all = SqliteStore.Current.LoadEmployees();
        var code = (captainCode ?? "").Trim();
        // Only an exact four-digit code after trimming is looked up, with an ordinal comparison.
        // Example: " 0412 " becomes "0412" and matches an employee whose stored code trims to
        // "0412".
        if (code.Length == 4 && code.All(char.IsDigit))
        {
            var person = all.FirstOrDefault(p =>
                string.Equals((p.CaptainCode ?? "").Trim(), code, StringComparison.Ordinal));
            if (person is not null)
                return SqliteStore.Current.EmployeeEditOrder(person.Id);
        }

        var name = (waiterName ?? "").Trim();
        if (name.Length == 0)
            return null;

        var named = all
            .Where(p => string.Equals((p.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The name fallback is case-insensitive and applies only when exactly one employee has
        // that name; two employees with the same name give null.
        if (named.Count != 1)
            return null;

        return SqliteStore.Current.EmployeeEditOrder(named[0].Id);
    }

    static bool DeviceTiedToWorker(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;
        // True only for a non-blank device id that matches a paired device (ignoring case) whose
        // employee id is neither null nor 0.
        return SqliteStore.Current.ListPairedDevices().Any(d =>
            string.Equals(d.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
            && d.EmployeeId is not (null or 0));
    }

    /// <summary>Edit size / rates (allowed per employee rights).</summary>
    public OrderDto EditLocalItems(int orderId, AddItemsPayload body, string idempotencyKey, string deviceId)
    {
        if (!MayEditOrder(deviceId, body.CaptainCode, body.WaiterName))
            throw new InvalidOperationException("Edit order is off for this worker.");

        var order = SqliteStore.Current.LoadOrder(orderId)
                    ?? throw new InvalidOperationException(Loc.T("send_kitchen_first"));
        // An order that isn't paid goes to AddLocalItems, so on an open order this route merges
        // and sends items like an add.
        if (!string.Equals(order.Status, "paid", StringComparison.OrdinalIgnoreCase))
            return AddLocalItems(orderId, body, idempotencyKey, deviceId);

        // Editing a paid bill needs the restaurant's bill-edit switch and at least one item.
        if (!BillEditEnabled)
            throw new InvalidOperationException("Bill edit is off for this restaurant.");
        if (body.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("no_new_items"));

        MergeIncomingItems(order.Items, ResolvePayloadLines(body.Items));
        // Lines left as "held" become "queued"; the paid bill is then saved without a queued
        // request, KOT, stock change or relay event.
        foreach (var line in order.Items)
        {
            if (string.Equals(line.KitchenStatus, "held", StringComparison.OrdinalIgnoreCase))
                line.KitchenStatus = "queued";
        }

        Recalc(order);
        SqliteStore.Current.SaveOrder(order);
        return SqliteStore.Current.LoadOrder(order.Id) ?? order;
    }

    /// <summary>Remove one line from a table order (running or paid).</summary>
    public OrderDto DropLocalLine(int orderId, int lineId, string? deviceId, string? captainCode = null, string? waiterName = null)
    {
        if (!MayEditOrder(deviceId, captainCode, waiterName))
            throw new InvalidOperationException("Edit order is off for this worker.");

        var order = SqliteStore.Current.LoadOrder(orderId)
                    ?? throw new InvalidOperationException(Loc.T("send_kitchen_first"));
        // Cancelled orders refuse the drop; paid orders are allowed only with bill edit switched
        // on.
        if (string.Equals(order.Status, "cancelled", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Loc.T("no_open_print"));

        if (string.Equals(order.Status, "paid", StringComparison.OrdinalIgnoreCase)
            && !BillEditEnabled)
            throw new InvalidOperationException("Bill edit is off for this restaurant.");

        // The line is matched by its line id, not by menu item id; an unknown id raises an error
        // before anything changes.
        var line = order.Items.FirstOrDefault(item => item.Id == lineId)
                   ?? throw new InvalidOperationException("Item not found on this order.");
        order.Items.Remove(line);
        // The removed line's full quantity goes back to stock under a "Void" reason.
        ConsumeMenuStock(new[] { line }, "Void " + order.OrderNo, true);
        Recalc(order);
        SqliteStore.Current.SaveOrder(order);

        var updated = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        // Table sync and events run only when the order isn't paid; a failed publish is ignored so
        // the saved result is still returned.
        if (!string.Equals(updated.Status, "paid", StringComparison.OrdinalIgnoreCase))
        {
            SyncTableUi(updated);
            try
            {
                RelayClient.Current.PublishEvent(
                    "order.items",
                    new { id = updated.Id, status = updated.Status, order = updated });
                RelayClient.Current.PublishEvent("tables.updated", LocalTables());
            }
            catch
            {
            }
        }

        return updated;
    }

    /// <summary>Edit items on a sent (running) KOT — up/down/change like Counter Bills.</summary>
    public OrderDto ApplyRunningEdit(int orderId, AddItemsPayload body, string deviceId)
    {
        if (!MayEditOrder(deviceId, body.CaptainCode, body.WaiterName))
            throw new InvalidOperationException("Edit order is off for this worker.");

        var order = SqliteStore.Current.LoadOrder(orderId)
                    ?? throw new InvalidOperationException(Loc.T("send_kitchen_first"));
        if (order.Status is "paid" or "cancelled")
            throw new InvalidOperationException(Loc.T("no_open_print"));

        // Zero-quantity cart lines are removed first, so setting a line to 0 leaves its existing
        // line unmatched and it is dropped further down.
        var lines = body.Items.Where(item => item.Qty > 0).ToList();
        var desired = ResolvePayloadLines(lines);
        // Ids are copied by position, which treats the resolved lines as aligned with the filtered
        // cart; only the shorter list's length is copied.
        for (var i = 0; i < desired.Count && i < lines.Count; i++)
            desired[i].Id = lines[i].Id;

        var used = new HashSet<int>();
        var next = new List<OrderLineDto>();
        var dropped = new List<OrderLineDto>();
        var cancelledIds = new List<int>();
        var kotAdjust = new Dictionary<int, int>();
        var heldLineIds = new List<int>();
        // A snapshot of the line ids saved before this edit, passed to the KOT print step.
        var postedIds = new HashSet<int>(order.Items.Where(item => item.Id != 0).Select(item => item.Id));

        foreach (var line in desired)
        {
            OrderLineDto? existing = null;
            if (line.Id != 0)
                existing = order.Items.FirstOrDefault(item => item.Id == line.Id && used.Add(item.Id));

            // A cart line without an id claims a saved line with the same item and a compatible
            // variant (either side 0, or equal) only when exactly one unused line qualifies; two
            // such lines leave it unmatched.
            if (existing is null && line.Id == 0 && line.ItemId != 0)
            {
                var cartVariant = line.VariantId ?? 0;
                var candidates = order.Items.Where(item =>
                        item.Id != 0
                        && !used.Contains(item.Id)
                        && item.ItemId == line.ItemId
                        && (cartVariant == 0 || (item.VariantId ?? 0) == 0 || cartVariant == (item.VariantId ?? 0)))
                    .ToList();
                if (candidates.Count == 1)
                {
                    existing = candidates[0];
                    used.Add(existing.Id);
                }
            }

            // Unmatched cart lines are new: the id is reset to 0 and the kitchen status set to
            // "held".
            if (existing is null)
            {
                line.Id = 0;
                line.KitchenStatus = "held";
                next.Add(line);
                continue;
            }

            // Only the increase is deducted from stock. Example: 2 to 5 deducts 3 under "Sale".
            if (line.Qty > existing.Qty)
            {
                heldLineIds.Add(existing.Id);
                ConsumeMenuStock(new[]
                {
                    new OrderLineDto
                    {
                        ItemId = existing.ItemId,
                        Name = existing.Name,
                        Qty = line.Qty - existing.Qty,
                        LooseQty = existing.LooseQty,
                        LooseUnit = existing.LooseUnit,
                    },
                }, "Sale " + order.OrderNo, false);
            }
            else if (line.Qty < existing.Qty)
            {
                if (existing.Id != 0)
                    kotAdjust[existing.Id] = existing.Qty;
                cancelledIds.Add(existing.Id);
                ConsumeMenuStock(new[]
                {
                    new OrderLineDto
                    {
                        ItemId = existing.ItemId,
                        Name = existing.Name,
                        Qty = existing.Qty - line.Qty,
                        LooseQty = existing.LooseQty,
                        LooseUnit = existing.LooseUnit,
                    },
                }, "Void " + order.OrderNo, true);
            }

            // The saved line keeps its other fields and takes the cart's quantity and note, with a
            // null note stored as empty.
            existing.Qty = line.Qty;
            existing.Note = line.Note ?? "";
            next.Add(existing);
        }

        // Saved lines never matched, and any without an id, are copied into dropped for the KOT
        // print and their full quantity goes back to stock.
        foreach (var old in order.Items)
        {
            if (old.Id == 0 || !used.Contains(old.Id))
            {
                dropped.Add(new OrderLineDto
                {
                    Id = old.Id,
                    ItemId = old.ItemId,
                    Name = old.Name,
                    VariantName = old.VariantName,
                    Qty = old.Qty,
                    Note = old.Note,
                    Price = old.Price,
                    KitchenStatus = old.KitchenStatus,
                });
                ConsumeMenuStock(new[] { old }, "Void " + order.OrderNo, true);
            }
        }

        // New lines are deducted in full, since none of their quantity was counted before.
        var newLines = next.Where(line => line.Id == 0).ToList();
        if (newLines.Count > 0)
            ConsumeMenuStock(newLines, "Sale " + order.OrderNo);

        order.Items = next;
        Recalc(order);
        SqliteStore.Current.SaveOrder(order);
        var bumpChit = next.Count > 0;
        // When the cart ends up empty, the store's items for the order are cleared explicitly
        // after the save.
        if (!bumpChit && order.Items.Count == 0)
            SqliteStore.Current.ClearOrderItems(order.Id);

        var saved = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        // The print step receives the reloaded order together with the in-memory lines, dropped
        // copies, earlier ids and old quantities, plus the client's UpdateKot flag.
        PrintCaptainEditKots(saved, next, dropped, postedIds, kotAdjust, body.UpdateKot);

        // The order is loaded again after printing, so the table sync and events use the stored
        // state after that step; a failed publish is ignored.
        saved = SqliteStore.Current.LoadOrder(saved.Id) ?? saved;
        SyncTableUi(saved);
        try
        {
            RelayClient.Current.PublishEvent(
                "order.items",
                new { id = saved.Id, status = saved.Status, order = saved });
            RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        }
        catch
        {
        }
        return saved;
    }
}
