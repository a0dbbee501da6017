/*
 * Pays, cancels and voids lines of orders kept in the local SQLite store, and builds the kitchen
 * display cards from queued KOT dispatches and open order lines. Every change first goes through
 * SqliteStore.Current: it loads the order, edits it, saves it and queues the server call. Only
 * then are events published through RelayClient. Idempotency records in the same store let a
 * repeated pay or cancel return the stored order, and let a waiter order coming back from the
 * cloud be recognised. Kitchen tickets from dispatches and from unsent open lines are merged so
 * each order shows as a single card.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using evvoVik.Bridge;
using evvoVik.Models;
using evvoVik.Connectivity;
using QRCoder;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>
    /// Compares the two sides as multisets of positive-quantity lines keyed by LineOrderKey. Two
    /// identical existing lines give a count of 2, so an incoming single copy does not match. An
    /// incoming list with no positive lines never matches.
    /// </summary>
    private static bool SameItemLines(OrderDto existing, IEnumerable<OrderLinePayload> incoming)
    {
        var have = existing.Items
            .Where(line => line.Qty > 0)
            .GroupBy(line => LineOrderKey(line.ItemId, line.Name, line.Qty, line.Note))
            .ToDictionary(group => group.Key, group => group.Count());
        var want = incoming
            .Where(line => line.Qty > 0)
            .GroupBy(line => LineOrderKey(line.ItemId, line.Name, line.Qty, line.Note))
            .ToDictionary(group => group.Key, group => group.Count());
        if (want.Count == 0 || want.Count != have.Count)
            return false;
        return want.All(pair => have.TryGetValue(pair.Key, out var count) && count == pair.Value);
    }

    private static bool IsWaiterCloudEcho(OrderDto existing, CreateOrderPayload body)
    {
        // Order numbers are compared trimmed and ignoring case, so " a12" and "A12" count as the
        // same order.
        if (!string.IsNullOrWhiteSpace(body.OrderNo)
            && !string.IsNullOrWhiteSpace(existing.OrderNo)
            && string.Equals(body.OrderNo.Trim(), existing.OrderNo.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        // Otherwise the "online:" key written by RememberWaiterEchoKeys must point back at this
        // very order id.
        if (!string.IsNullOrWhiteSpace(body.OrderNo)
            && SqliteStore.Current.FindIdempotency("online:" + body.OrderNo.Trim()) is { } echoedId
            && echoedId == existing.Id)
            return true;
        return false;
    }

    /// <summary>
    /// Stores up to two keys, both pointing at the order id. The "online:" key is skipped for a
    /// blank OrderNo, and the "online-id:" key is skipped unless Id is positive.
    /// </summary>
    internal static void RememberWaiterEchoKeys(OrderDto order)
    {
        if (!string.IsNullOrWhiteSpace(order.OrderNo))
            SqliteStore.Current.RememberIdempotency("online:" + order.OrderNo.Trim(), order.Id);
        if (order.Id > 0)
            SqliteStore.Current.RememberIdempotency("online-id:" + order.Id, order.Id);
    }

    /// <summary>
    /// Table and variant ids that are zero or negative become null, and a missing TableNo becomes
    /// 0. The payload is always marked accepted and running.
    /// </summary>
    private static CreateOrderPayload ToCreatePayload(OrderDto order) => new()
    {
        TableId = order.TableId is > 0 ? order.TableId : null,
        TableNo = order.TableNo ?? 0,
        Channel = NormalizeChannel(order.Channel),
        Type = order.Type,
        OrderNo = order.OrderNo,
        Accepted = true,
        Status = "running",
        Items = order.Items.Select(i => new OrderLinePayload
        {
            ItemId = i.ItemId,
            VariantId = i.VariantId is > 0 ? i.VariantId : null,
            VariantName = i.VariantName,
            Name = i.Name,
            Qty = i.Qty,
            Note = i.Note,
        }).ToList(),
    };

    private static decimal SavedPrintedTax(OrderDto order)
        => order.TaxPct > 0m ? order.TaxPct : 0m;

    public OrderDto PayLocalOrder(int orderId, PayPayload payload, string? idempotencyKey, string? deviceId = null)
    {
        RequireClaimedRestaurant();
        // A repeated call with a recorded key returns the stored order, without applying charges
        // again.
        if (!string.IsNullOrWhiteSpace(idempotencyKey)
            && SqliteStore.Current.FindIdempotency(idempotencyKey) is { } paidId
            && SqliteStore.Current.LoadOrder(paidId) is { } alreadyPaid)
            return alreadyPaid;
        var order = SqliteStore.Current.LoadOrder(orderId) ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        // Paying an already paid order returns it as it is, while a cancelled order cannot be
        // paid.
        if (order.Status == "paid")
            return order;
        if (order.Status == "cancelled")
            throw new InvalidOperationException(Loc.T("no_open_save"));

        if (string.IsNullOrWhiteSpace(payload.Payment))
            payload.Payment = "cash";
        // Tax is chosen only when the payload has none and KeepTaxPct is false. A printed bill
        // keeps its saved tax, which can be 0. Any other bill uses its own positive tax, or
        // OpenBillTaxPct when it has none.
        if (payload.TaxPct <= 0m && !payload.KeepTaxPct)
            payload.TaxPct = order.Status == "printed"
                ? SavedPrintedTax(order)
                : order.TaxPct > 0m
                    ? order.TaxPct
                    : OpenBillTaxPct(order);

        // Charges go in before Recalc so the Total saved and enqueued below includes them.
        ApplyCharges(order, payload);
        Recalc(order);
        order.Status = "paid";
        // The waiter fills WaiterName only when it is empty, but always becomes CollectedBy.
        var waiter = ResolveWaiterName(deviceId, payload.WaiterName);
        if (!string.IsNullOrWhiteSpace(waiter))
        {
            if (string.IsNullOrWhiteSpace(order.WaiterName))
                order.WaiterName = waiter;
            order.CollectedBy = waiter;
        }
        order.Elapsed = OrderClock.Elapsed(order.OpenedAt, null);
        SqliteStore.Current.SaveOrder(order);
        SqliteStore.Current.CloseKitchenCards(orderId);
        var rawPaid = JsonSerializer.Serialize(payload, Json);
        // Without a caller key, a fresh 32-character GUID is used for the queue entry. The
        // caller's possibly null key is still passed separately.
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? Guid.NewGuid().ToString("N") : idempotencyKey;
        SqliteStore.Current.PayOrderAndEnqueue(orderId, payload.Payment, order.Total,
            $"/orders/{orderId}/pay", rawPaid, key, idempotencyKey, 0);

        // Status, method and the waiter fields are reapplied to the reloaded row, so the returned
        // order carries them whatever the reload holds.
        var paidOrder = SqliteStore.Current.LoadOrder(orderId) ?? order;
        paidOrder.Status = "paid";
        paidOrder.PaymentMethod = payload.Payment;
        if (!string.IsNullOrWhiteSpace(order.CollectedBy))
            paidOrder.CollectedBy = order.CollectedBy;
        if (!string.IsNullOrWhiteSpace(order.WaiterName))
            paidOrder.WaiterName = order.WaiterName;
        RemoveIncoming(orderId);
        ClearTableUi(paidOrder);
        AppNotify.Billed(paidOrder, payload.Payment);
        RelayClient.Current.PublishEvent("order.paid", new { id = paidOrder.Id, status = "paid", order = paidOrder });
        RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        return paidOrder;
    }

    public OrderDto CancelLocalOrder(int orderId, string? idempotencyKey = null)
    {
        RequireClaimedRestaurant();
        if (!string.IsNullOrWhiteSpace(idempotencyKey)
            && SqliteStore.Current.FindIdempotency(idempotencyKey) is { } cancelledId
            && SqliteStore.Current.LoadOrder(cancelledId) is { } cancelled)
            return cancelled;
        var order = SqliteStore.Current.LoadOrder(orderId) ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        // Cancelling a cancelled order returns it unchanged; a paid order cannot be cancelled.
        if (order.Status == "cancelled")
            return order;
        if (order.Status == "paid")
            throw new InvalidOperationException(Loc.T("no_open_save"));
        // Keeps an owner record labelled "Bill <id>" when there is no order number. For example, a
        // total of 120.5 at table 4 gives "₹120.5 · table 4".
        SqliteStore.Current.KeepOwnerData("deleted", "Orders", string.IsNullOrWhiteSpace(order.OrderNo) ? "Bill " + order.Id : order.OrderNo,
            "₹" + order.Total.ToString("0.##") + " · table " + (order.TableNo ?? 0));
        // Sold stock is returned before the cancel is queued and the kitchen cards are closed.
        RestoreSaleStock(orderId);
        var rawCancel = JsonSerializer.Serialize(new { }, Json);
        var key = string.IsNullOrWhiteSpace(idempotencyKey) ? Guid.NewGuid().ToString("N") : idempotencyKey;
        SqliteStore.Current.CancelOrderAndEnqueue(orderId, $"/orders/{orderId}/cancel", rawCancel, key, idempotencyKey);
        SqliteStore.Current.CloseKitchenCards(orderId);
        order.Status = "cancelled";
        ClearTableUi(order);
        RelayClient.Current.PublishEvent("order.cancelled", new { id = order.Id, status = "cancelled", order });
        RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        return order;
    }
    public List<KitchenTicketVm> LoadKitchenTickets()
    {
        // With the kitchen display off, no cards are built at all.
        if (!KitchenDisplay)
            return [];

        var orders = SqliteStore.Current.LoadOpenOrders();
        // Dispatches whose order is no longer open are dropped.
        var liveIds = orders.Select(order => order.Id).ToHashSet();
        var tickets = OneCardPerOrder(TicketsFromDispatch(SqliteStore.Current.ListQueuedKot())
            .Where(ticket => liveIds.Contains(ticket.OrderId))
            .ToList());
        var withTickets = tickets.Select(ticket => ticket.OrderId).ToHashSet();

        // Open orders without a dispatched card get one from their kitchen-open lines, with
        // dispatch id 0.
        foreach (var order in orders)
        {
            if (withTickets.Contains(order.Id)) continue;
            var open = order.Items.Where(IsKitchenOpen).ToList();
            if (open.Count == 0) continue;
            var ticket = KitchenTicket(order, open, 0, order.OpenedAt);
            if (ticket is not null) tickets.Add(ticket);
        }
        // Merged again because a fallback card can share an OrderNo with a dispatched card.
        return OneCardPerOrder(tickets);
    }

    /// <summary>
    /// The first ticket seen for a card is kept with its fields, such as DispatchId. Items of later
    /// matching tickets are appended to its list unless an equal item is already there.
    /// </summary>
    private static List<KitchenTicketVm> OneCardPerOrder(List<KitchenTicketVm> tickets)
    {
        var combined = new List<KitchenTicketVm>();
        foreach (var ticket in tickets)
        {
            var existing = combined.FirstOrDefault(card => SameKitchenCard(card, ticket));
            if (existing is null)
            {
                combined.Add(ticket);
                continue;
            }
            foreach (var item in ticket.Items)
            {
                if (!existing.Items.Any(have => SameKitchenItem(have, item)))
                    existing.Items.Add(item);
            }
        }
        return combined;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so cards match on a shared nonzero OrderId or on an equal
    /// non-blank OrderNo label, ignoring case.
    /// </summary>
    private static bool SameKitchenCard(KitchenTicketVm left, KitchenTicketVm right)
        => left.OrderId != 0 && left.OrderId == right.OrderId
           || (!string.IsNullOrWhiteSpace(left.OrderNo)
               && string.Equals(left.OrderNo, right.OrderNo, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Items match on a shared nonzero Id. Failing that, they match on name ignoring case plus
    /// exact Qty text and note, with a null note treated as empty.
    /// </summary>
    private static bool SameKitchenItem(KitchenItemVm left, KitchenItemVm right)
        => left.Id != 0 && left.Id == right.Id
           || (string.Equals(left.Name, right.Name, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.Qty, right.Qty, StringComparison.Ordinal)
               && string.Equals(left.Note ?? "", right.Note ?? "", StringComparison.Ordinal));

    private List<KitchenTicketVm> TicketsFromDispatch(List<KotDispatchDto> dispatches)
    {
        var result = new List<KitchenTicketVm>();
        foreach (var dispatch in dispatches)
        {
            var order = SqliteStore.Current.LoadOrder(dispatch.OrderId);
            // Missing, paid and cancelled orders produce no card.
            if (order is null or { Status: "paid" or "cancelled" })
                continue;
            var lines = ParseKotLines(dispatch.ItemsJson);
            // An empty or unreadable ItemsJson falls back to the order's kitchen-open lines.
            if (lines.Count == 0)
                lines = order.Items.Where(IsKitchenOpen).ToList();
            if (lines.Count == 0)
                continue;
            var ticket = KitchenTicket(order, lines, dispatch.Id, order.OpenedAt);
            if (ticket is not null) result.Add(ticket);
        }
        return result;
    }

    private KitchenTicketVm? KitchenTicket(OrderDto order, List<OrderLineDto> lines, int dispatchId, string elapsedFrom)
    {
        // Only lines that go to the kitchen stay, and with none left there is no ticket.
        lines = lines.Where(SendsToKitchen).ToList();
        if (lines.Count == 0)
            return null;
        var ticket = new KitchenTicketVm
        {
            OrderId = order.Id,
            DispatchId = dispatchId,
            OrderNo = Loc.T("order_no_label", OrderNumbers.Series(order.OrderNo)),
            Place = KitchenPlaceLabel(order),
            Channel = !string.IsNullOrWhiteSpace(order.WaiterName)
                ? order.WaiterName!
                : KitchenChannelLabel(order.Channel),
            OpenedAt = OrderClock.Normalize(elapsedFrom ?? order.OpenedAt),
            PrintedAt = string.IsNullOrWhiteSpace(order.PrintedAt) ? "" : OrderClock.Normalize(order.PrintedAt),
            FrozenElapsed = order.Elapsed ?? "",
            Total = Loc.T("incoming_total", lines.Sum(i => i.Price * i.Qty).ToString("0")),
            Items = lines.Select(i =>
            {
                    // The live line is found by matching nonzero id, then as the last open line of
                    // the same product, then as the dispatched line itself. Only its Id is used;
                    // quantity, name and note come from the dispatched line.
                    var live = order.Items.FirstOrDefault(existing => existing.Id != 0 && i.Id != 0 && existing.Id == i.Id)
                        ?? order.Items.LastOrDefault(existing => SameProduct(existing, i) && IsKitchenOpen(existing))
                        ?? i;
                    return new KitchenItemVm
                    {
                        Id       = live.Id,
                        OrderId  = order.Id,
                        Qty      = i.LooseQty > 0m && !string.IsNullOrWhiteSpace(i.LooseUnit)
                            ? LooseSale.Format(i.LooseQty, i.LooseUnit)
                            : "×" + i.Qty,
                        Name     = string.IsNullOrWhiteSpace(i.VariantName) ? i.Name : i.Name + " · " + i.VariantName,
                        Note     = i.Note ?? "",
                    };
            }).ToList(),
        };
        return ticket;
    }

    private static List<OrderLineDto> ParseKotLines(string json)
    {
        // Blank or malformed JSON yields an empty list, so TicketsFromDispatch can fall back to
        // the order's lines.
        if (string.IsNullOrWhiteSpace(json))
            return [];
        try
        {
            return JsonSerializer.Deserialize<List<OrderLineDto>>(json, Json) ?? [];
        }
        catch
        {
            return [];
        }
    }

    // ─────────────────── Kitchen ticket line edits ───────────────────

    /// <summary>Remove one line from an open order and push the change to clients.</summary>
    public void VoidKitchenItem(int orderId, int itemId)
    {
        var row = SqliteStore.Current.LoadOrder(orderId) ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        // Unknown orders and closed orders throw, while an unknown itemId returns silently.
        if (row.Status is "paid" or "cancelled")
            throw new InvalidOperationException(Loc.T("no_open_save"));
        var line = row.Items.FirstOrDefault(i => i.Id == itemId);
        if (line == null) return;

        row.Items.Remove(line);
        Recalc(row);

        // Voiding the last line cancels the whole order through CancelLocalOrder, which saves and
        // publishes on its own. The return skips the save below.
        if (row.Items.Count == 0)
        {
            CancelLocalOrder(orderId, null);
            return;
        }

        // Stock is adjusted only for running or printed orders.
        if (row.Status is "running" or "printed")
            ConsumeMenuStock([line], "Void " + row.OrderNo, true);
        SqliteStore.Current.SaveOrder(row);
        SyncTableUi(row);

        // The order is reloaded so the published event carries the stored state.
        var saved = SqliteStore.Current.LoadOrder(orderId) ?? row;
        // Publishing failures are ignored, and the saved change stays.
        try
        {
            RelayClient.Current.PublishEvent("order.items", new { id = saved.Id, status = saved.Status, order = saved });
            RelayClient.Current.PublishEvent("tables.updated", LocalTables());
        }
        catch { }
    }
}
