/*
 * Takes orders that arrive from outside the till (online channels, customer-scan dmenu orders and
 * captain devices) from arrival through acceptance, rejection or editing, and prints the kitchen
 * tickets that follow captain edits. Each public path loads the order from SqliteStore.Current,
 * changes it and saves it, then updates the incoming list, the table UI and relay events, so the
 * stored order is the state the calls share. Lines marked "held" are those still waiting for
 * acceptance on a running order, and "void" and "queued" mark rows on kitchen slips. Channel
 * strings go through NormalizeChannel before any decision that depends on the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using evvoVik.Print;
using Velopack;

namespace evvoVik.Data;

    public sealed partial class PosStore
    {
    /// <summary>
    /// Prints kitchen tickets after a captain edits an order. Removed lines become void rows, and
    /// kept lines that are absent from previousIds count as new. With no voids and updateKot false,
    /// only the new kitchen lines are printed, as a separate ticket. Otherwise one combined slip
    /// lists every kept line plus the voids, and the sent-line records and kitchen statuses are
    /// then updated.
    /// </summary>
    private void PrintCaptainEditKots(OrderDto saved, IReadOnlyList<OrderLineDto> kept, IReadOnlyList<OrderLineDto> removed, HashSet<int> previousIds, IReadOnlyDictionary<int, int> reducedQty, bool updateKot)
    {
        // With KOT printing off, no ticket is printed and no sent-line record changes.
        if (!KotEnabled)
        {
            return;
        }
        var needsUpdate = new List<OrderLineDto>();
        var removedIds = new HashSet<int>();
        foreach (var line in removed)
        {
            // A removed id that repeats is voided only once. Lines with Id 0 are never added to
            // the set, so they are never treated as duplicates.
            if (line.Id != 0 && !removedIds.Add(line.Id))
            {
                continue;
            }
            // The record of what the kitchen last received for this line, or null; it supplies a
            // fallback name and the voided quantity.
            var sent = SqliteStore.Current.KotSentLine(saved.Id, line.Id);
            // Names fall back in this order: the name without its variant suffix, the sent name,
            // the raw trimmed name, then "Item", so a void row never prints blank.
            var voidName = KitchenItemName(line);
            if (string.IsNullOrWhiteSpace(voidName))
            {
                voidName = sent?.Name ?? "";
            }
            if (string.IsNullOrWhiteSpace(voidName))
            {
                voidName = (line.Name ?? "").Trim();
            }
            if (string.IsNullOrWhiteSpace(voidName))
            {
                voidName = "Item";
            }
            var variant = (line.VariantName ?? "").Trim();
            // The variant is added once. For example, name "Dal" with variant "Full" becomes "Dal
            // (Full)", while a name that already contains "full" in any case stays as it is.
            if (variant.Length > 0 && !voidName.Contains(variant, System.StringComparison.OrdinalIgnoreCase))
            {
                voidName = voidName + " (" + variant + ")";
            }
            // The voided quantity is the one the kitchen last received when that is positive;
            // otherwise it is the line's current quantity.
            needsUpdate.Add(new OrderLineDto
            {
                Id = line.Id,
                ItemId = line.ItemId,
                Name = voidName,
                Qty = sent is { Qty: > 0 } ? sent.Value.Qty : line.Qty,
                KitchenStatus = "void",
            });
        }
        var additions = new List<OrderLineDto>();
        foreach (var line in kept)
        {
            if (!SendsToKitchen(line))
            {
                continue;
            }
            // A line is new when it has no id yet, or when its id was not on the order before the
            // edit.
            if (line.Id == 0 || !previousIds.Contains(line.Id))
            {
                additions.Add(line);
            }
        }

        // Separate KOT: previous ticket unchanged — only new lines.
        if (!updateKot && needsUpdate.Count == 0)
        {
            if (additions.Count > 0)
            {
                SendKotTicket(saved, additions, true, true, 0, true);
            }
            return;
        }

        // The combined slip carries every kept line with a positive quantity, marking new lines
        // and reductions, followed by the void rows.
        var combined = new List<OrderLineDto>();
        var updateNew = new List<OrderLineDto>();
        foreach (var line in kept)
        {
            if (line.Qty <= 0)
            {
                continue;
            }
            var row = CopyLine(line);
            if (string.IsNullOrWhiteSpace(row.Name)) row.Name = "Item";
            // PreviousQty is set only on a reduction. For example, if reducedQty holds 3 and the
            // line now has 2, the row shows 3 as its earlier quantity; an equal or higher count
            // leaves it unset.
            if (line.Id != 0 && reducedQty.TryGetValue(line.Id, out var prevQty) && prevQty > row.Qty)
            {
                row.PreviousQty = prevQty;
            }
            // New rows print with Id 0 and status "queued". The order's own line, not the printed
            // row, goes into updateNew for the sent-line record.
            if (line.Id == 0 || !previousIds.Contains(line.Id))
            {
                row.Id = 0;
                row.KitchenStatus = "queued";
                if (SendsToKitchen(line))
                {
                    updateNew.Add(line);
                }
            }

            combined.Add(row);
        }

        combined.AddRange(needsUpdate);
        if (combined.Count == 0)
        {
            return;
        }

        // PrintCombinedUpdateKot rethrows a print failure, so the sent-line records, queued
        // statuses and save below run only after a successful print.
        PrintCombinedUpdateKot(saved, combined);
        if (updateNew.Count > 0)
        {
            SqliteStore.Current.RememberKotSent(saved.Id, updateNew);
        }

        // Kitchen lines that are held or have no status become "queued"; lines that already carry
        // another status keep it.
        foreach (var line in saved.Items)
        {
            if (!SendsToKitchen(line) ||
                (!IsKitchenHeld(line) && !string.IsNullOrWhiteSpace(line.KitchenStatus)))
            {
                continue;
            }
            line.KitchenStatus = "queued";
        }
        SqliteStore.Current.SaveOrder(saved);
        if (needsUpdate.Count > 0)
        {
            SqliteStore.Current.ForgetKotSent(saved.Id, needsUpdate.Select(line => line.Id).ToList());
        }
    }

    /// <summary>
    /// Strips a trailing " (variant)" suffix, matched without regard to case. For example, "Paneer
    /// Tikka (Half)" with variant "Half" gives "Paneer Tikka". A name without the suffix, or one
    /// that is only the suffix, comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string KitchenItemName(OrderLineDto line)
    {
        var name = (line.Name ?? "").Trim();
        var variant = (line.VariantName ?? "").Trim();
        if (variant.Length == 0)
        {
            return name;
        }

        var suffix = " (" + variant + ")";
        if (name.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase) && name.Length > suffix.Length)
        {
            return name[..^suffix.Length].Trim();
        }

        return name;
    }

    /// <summary>
    /// Prints one update slip on the UI thread, carrying the order's header fields but only the
    /// given lines.
    /// </summary>
    private void PrintCombinedUpdateKot(OrderDto saved, IReadOnlyList<OrderLineDto> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }

        var slip = new OrderDto
        {
            Id = saved.Id,
            OrderNo = saved.OrderNo,
            TableId = saved.TableId,
            TableNo = saved.TableNo,
            SectionName = saved.SectionName,
            Type = saved.Type,
            Channel = saved.Channel,
            OpenedAt = saved.OpenedAt,
            OutletName = saved.OutletName,
            WaiterName = saved.WaiterName,
            CaptainCode = saved.CaptainCode,
            Items = lines.ToList(),
        };
        // Any exception from PrintKot is captured inside the callback and rethrown here after OnUi
        // returns, so the caller can stop its follow-up steps.
        Exception? failed = null;
        OnUi(() =>
        {
            try
            {
                PrintService.PrintKot(slip, 0, null, true);
            }
            catch (Exception ex)
            {
                failed = ex;
            }
        });

        if (failed is not null)
        {
            throw failed;
        }
    }

    /// <summary>
    /// Builds an update slip for a running order from three kinds of line: sent lines whose name or
    /// quantity changed, removed sent lines, and lines with no sent record.
    /// </summary>
    private static List<OrderLineDto> RunningEditSlip(OrderDto saved, IReadOnlyList<OrderLineDto> removed)
    {
        // Lines with no sent record are paired, in order, with removed lines that
        // were sent; any still unpaired are added at the end.
        var changed = new List<OrderLineDto>();
        // Lines of the saved order that have no sent record, held here until they are paired.
        var unknownLines = new Queue<OrderLineDto>();
        foreach (var line in saved.Items)
        {
            var sent = SqliteStore.Current.KotSentLine(saved.Id, line.Id);
            if (sent is null)
            {
                unknownLines.Enqueue(line);
                continue;
            }
            // The current name is rebuilt in the "Name (Variant)" form, then compared with the
            // sent name without regard to case.
            var current = line.Name ?? "";
            if (!string.IsNullOrWhiteSpace(line.VariantName))
            {
                current += " (" + line.VariantName.Trim() + ")";
            }
            // A sent line whose name or quantity changed needs an update KOT.
            if (!string.Equals(sent.Value.Name, current, StringComparison.OrdinalIgnoreCase) ||
                sent.Value.Qty != line.Qty)
            {
                changed.Add(line);
            }
        }
        foreach (var line in removed)
        {
            var sent = SqliteStore.Current.KotSentLine(saved.Id, line.Id);
            if (sent is not null)
            {
                if (unknownLines.Count > 0)
                {
                    var paired = unknownLines.Dequeue();
                    changed.Add(new OrderLineDto
                    {
                        Id = line.Id,
                        ItemId = paired.ItemId,
                        Name = paired.Name,
                        VariantName = paired.VariantName,
                        Qty = paired.Qty,
                        Note = paired.Note,
                        Price = paired.Price,
                    });
                }
                else
                {
                    // With nothing left to pair, the row gets a blank name and the quantity the
                    // kitchen last received.
                    changed.Add(new OrderLineDto { Id = line.Id, ItemId = line.ItemId, Name = " ", Qty = sent.Value.Qty });
                }
            }
        }
        // Unsent lines left over after pairing with the removed sent lines are added at the end,
        // unchanged.
        while (unknownLines.Count > 0)
        {
            changed.Add(unknownLines.Dequeue());
        }
        return changed;
    }

    /// <summary>
    /// Accepts an incoming order. A pending order is set running, its stock is taken and a create
    /// request is queued; a running or printed order has its held lines accepted. In both cases the
    /// order leaves the incoming list and a KOT is sent for the chosen lines when there are any.
    /// </summary>
    public string AcceptIncoming(int orderId)
    {
        var current = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        var acceptingPending = current.Status == "pending";
        if (!(acceptingPending || current.Status is "running" or "printed"))
        {
            throw new InvalidOperationException(Loc.T("incoming_not_pending"));
        }
        // An order with no lines cannot be accepted in either state.
        if (current.Items.Count == 0)
        {
            throw new InvalidOperationException(Loc.T("add_items_first"));
        }
        // Lines feeding this one ticket: the retryable held lines of a running
        // order, or the entire order when it was accepted fresh.
        var kotLines = acceptingPending
            ? new List<OrderLineDto>()
            : current.Items
                .Where(line => string.Equals((line.KitchenStatus ?? "").Trim(), "held", System.StringComparison.OrdinalIgnoreCase))
                .Select(CopyLine)
                .ToList();
        if (acceptingPending)
        {

        // A dmenu order whose table already has another open bill is cancelled with reason
        // table_busy instead of being moved.
        if (IsDmenu(current.Channel) && TableOccupiedByOther(current))
        {
            // A customer scan needs a definite answer, not a waiting pending order.
            CancelDmenu(current, "table_busy");
            throw new InvalidOperationException(Loc.T("table_not_free"));
        }
        if (!IsDmenu(current.Channel))
        {
            // Orders from other channels lose their table when it is busy, so acceptance still
            // goes ahead.
            DetachIfTableBusy(current);
        }
        current.Status = "running";
        // Stock for every line is consumed at acceptance, under the reference "Sale" plus the
        // order number.
        ConsumeMenuStock(current.Items, "Sale " + current.OrderNo, false);
        var payload = JsonSerializer.Serialize(ToCreatePayload(current), Json);
        // The save and the queued POST /orders request go together, with a new random key on each
        // call.
        SqliteStore.Current.SaveOrderAndEnqueue(current, "POST", "/orders", payload, Guid.NewGuid().ToString("N"));
        }
        else
        {
            // For an order that is already running, only held lines of a dmenu order consume stock
            // here.
            SqliteStore.Current.SaveOrder(current);
            if (IsDmenu(current.Channel))
            {
                var heldSale = current.Items.Where(IsKitchenHeld).ToList();
                if (heldSale.Count > 0)
                {
                    ConsumeMenuStock(heldSale, "Sale " + current.OrderNo, false);
                }
            }
        }

        RemoveIncoming(current.Id);
        // The order is reloaded after saving so the ticket is built from the stored lines; the
        // in-memory order is the fallback.
        var openOrder = SqliteStore.Current.LoadOrder(current.Id) ?? current;
        // Ticket lines are the whole order when it was accepted fresh. Otherwise they are the
        // held-line copies taken before saving, or, if there were none, the held lines found after
        // the reload.
        var kotItems = acceptingPending
            ? openOrder.Items
            : kotLines.Count > 0
                ? kotLines
                : openOrder.Items.Where(IsKitchenHeld).ToList();
        string? kotNo = null;
        if (kotItems.Count > 0)
        {
            kotNo = SendKotTicket(openOrder, kotItems, false, true, 0, true);
        }
        SyncTableUi(openOrder);
        return string.IsNullOrWhiteSpace(kotNo) ? null : Loc.T("kot_printed", kotNo);
    }

    /// <summary>
    /// Removes a table from an order when another running or printed order already holds it. For
    /// example, an order for table 5 while table 5 has a running bill ends up with no table, and a
    /// dine_in type becomes delivery. An order with no positive table id or number, or whose table
    /// holds only itself, is left unchanged.
    /// </summary>
    private static void DetachIfTableBusy(OrderDto current)
    {
        if ((current.TableId is null || current.TableId <= 0) && (current.TableNo is null || current.TableNo <= 0))
        {
            return;
        }

        var other = SqliteStore.Current.LoadOpenOrder(current.TableId ?? 0, current.TableNo ?? 0);
        if (other is null || other.Id == current.Id || other.Status is not ("running" or "printed"))
        {
            return;
        }

        current.TableId = null;
        current.TableNo = 0;
        if (string.Equals(current.Type, "dine_in", System.StringComparison.OrdinalIgnoreCase))
        {
            current.Type = "delivery";
        }
    }

    /// True when dmenu table metadata points at a table that already has an open bill.
    private static bool TableOccupiedByOther(OrderDto current)
    {
        // Without a positive table id or number there is no table to clash with.
        if ((current.TableId is null || current.TableId <= 0) && (current.TableNo is null || current.TableNo <= 0))
        {
            return false;
        }
        var other = SqliteStore.Current.LoadOpenOrder(current.TableId ?? 0, current.TableNo ?? 0);
        return other is not null && other.Id != current.Id
            && other.Status is "running" or "printed";
    }

    /// Dmenu orders always end with a visible customer/web state. This covers both
    /// seller cancellation (`rejected`) and auto-cancel races (`table_busy`).
    private void CancelDmenu(OrderDto current, string reason)
    {
        current.Status = "cancelled";
        current.RejectReason = reason;
        // The reject reason is stored under a per-order key. A failure there is ignored, so the
        // save, the removal and the event still happen.
        try { SqliteStore.Current.SetKv("dmenu_reject:" + current.Id, reason); }
        catch { }
        SqliteStore.Current.SaveOrder(current);
        RemoveIncoming(current.Id);
        ClearTableUi(current);
        RelayClient.Current.PublishEvent("order.cancelled", new { current.Id, current.Status, order = current, reason = reason });
    }

    /// Cancel a pending or retryable held-line online order.
    public OrderDto RejectIncoming(int orderId)
    {
        var current = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        // A pending order is cancelled as a whole; a dmenu one goes through CancelDmenu so its
        // reason and event are recorded.
        if (current.Status == "pending")
        {
            if (IsDmenu(current.Channel))
            {
                CancelDmenu(current, "rejected");
                return SqliteStore.Current.LoadOrder(current.Id) ?? current;
            }
            current.Status = "cancelled";
            SqliteStore.Current.SaveOrder(current);
            RemoveIncoming(current.Id);
            ClearTableUi(current);
            return current;
        }
        if (!(current.Status is "running" or "printed"))
        {
            throw new InvalidOperationException(Loc.T("incoming_not_pending"));
        }

        // On a running or printed order only held lines are dropped, and if no lines remain, the
        // whole order is cancelled through CancelLocalOrder.
        current.Items.RemoveAll(IsKitchenHeld);
        Recalc(current);
        if (current.Items.Count == 0)
        {
            return CancelLocalOrder(orderId);
        }

        SqliteStore.Current.SaveOrder(current);
        RemoveIncoming(current.Id);
        SyncTableUi(current);
        return current;
    }

    /// Edit one line on an incoming pending/held-line order before accepting it.
    public void ChangeIncomingQty(int orderId, int lineId, int delta)
    {
        var current = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        if (!(current.Status is "pending" or "running" or "printed"))
        {
            throw new InvalidOperationException(Loc.T("incoming_not_pending"));
        }
        // A zero delta or a line without an id does nothing. Otherwise the change is one unit in
        // the delta's direction, so delta 5 adds 1 and delta -3 removes 1.
        if (delta == 0 || lineId == 0)
        {
            return;
        }
        var step = delta > 0 ? 1 : -1;
        var line = current.Items.FirstOrDefault(item => item.Id == lineId);
        if (line is null)
        {
            return;
        }
        // On an accepted order, an edit aimed at a sent line moves to the last held line with the
        // same item, variant and note, compared trimmed and without regard to case. If there is no
        // such line, the edit is refused.
        if (current.Status != "pending" && !IsKitchenHeld(line))
        {
            line = current.Items.LastOrDefault(item =>
                item.ItemId == line.ItemId
                && item.VariantId.GetValueOrDefault() == line.VariantId.GetValueOrDefault()
                && string.Equals((item.VariantName ?? "").Trim(), (line.VariantName ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)
                && string.Equals((item.Note ?? "").Trim(), (line.Note ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase)
                && IsKitchenHeld(item));
            if (line is null)
            {
                throw new InvalidOperationException(Loc.T("incoming_not_pending"));
            }
        }
        // Going below 1 removes the line rather than leaving a quantity of 0.
        if (step < 0 && line.Qty <= 1)
        {
            current.Items.Remove(line);
        }
        else
        {
            line.Qty += step;
        }
        // A pending order left with no lines is cancelled; a dmenu one is cancelled with reason
        // rejected.
        if (current.Items.Count == 0 && string.Equals(current.Status, "pending", System.StringComparison.OrdinalIgnoreCase))
        {
            if (IsDmenu(current.Channel))
            {
                CancelDmenu(current, "rejected");
                return;
            }
            current.Status = "cancelled";
            SqliteStore.Current.SaveOrder(current);
            RemoveIncoming(current.Id);
            return;
        }
        // Once a running order has no held lines, nothing is left to accept, so after saving it
        // leaves the incoming list.
        var pendingChanges = string.Equals(current.Status, "pending", System.StringComparison.OrdinalIgnoreCase)
            || current.Items.Any(item => string.Equals((item.KitchenStatus ?? "").Trim(), "held", System.StringComparison.OrdinalIgnoreCase));
        StoreIncomingEdit(current);
        if (!pendingChanges)
        {
            RemoveIncoming(current.Id);
        }
    }

    /// <summary>
    /// Adds one unit of an active menu item to an incoming order. Live, live-combo and combo items,
    /// and ids that are unknown or inactive, are skipped silently.
    /// </summary>
    public void AddIncomingMenuItem(int orderId, int itemId)
    {
        var current = SqliteStore.Current.LoadOrder(orderId)
            ?? throw new InvalidOperationException(Loc.T("no_open_save"));
        if (!(current.Status is "pending" or "running" or "printed"))
        {
            throw new InvalidOperationException(Loc.T("incoming_not_pending"));
        }
        var menu = Menu.FirstOrDefault(item => item.Id == itemId && item.IsActive);
        if (menu == null || menu.IsLive || menu.IsLiveCombo || menu.IsCombo)
        {
            return;
        }

        // An existing line is reused only when it has no variant and, on an accepted order, is
        // still held, so lines already sent stay unchanged.
        var line = current.Items.FirstOrDefault(line =>
            line.ItemId == menu.Id
            && line.VariantId.GetValueOrDefault() == 0
            && string.IsNullOrWhiteSpace(line.VariantName)
            && (current.Status == "pending" || IsKitchenHeld(line)));
        if (line != null)
        {
            line.Qty += 1;
        }
        else
        {
            // A new line starts as held, at the menu price, with quantity 1.
            current.Items.Add(new OrderLineDto
            {
                ItemId = menu.Id,
                Name = menu.ShownName,
                Price = menu.Price,
                Qty = 1,
                KitchenStatus = "held",
            });
        }
        StoreIncomingEdit(current);
    }

    /// <summary>
    /// Recalculates and saves the order, then reloads it so the incoming list, the table UI and the
    /// order.items event all see the stored version.
    /// </summary>
    private void StoreIncomingEdit(OrderDto current)
    {
        Recalc(current);
        SqliteStore.Current.SaveOrder(current);
        var updated = SqliteStore.Current.LoadOrder(current.Id) ?? current;
        UpsertIncoming(updated);
        SyncTableUi(updated);
        RelayClient.Current.PublishEvent("order.items", new { updated.Id, updated.Status, order = updated });
    }

        public object ListPendingKot()
        {
            return new { kots = SqliteStore.Current.ListQueuedKot() };
        }

        /// <summary>
        /// Throws when the store returns no ticket for that id.
        /// </summary>
        public object AckKotDispatch(int id)
        {
            return SqliteStore.Current.AckKotDispatch(id) ?? throw new InvalidOperationException("KOT ticket not found.");
        }

    /// <summary>
    /// Trims and lowercases the channel, then maps aliases to one key. For example, " Captain" and
    /// "LAN" both give "waiter"; any other value, such as "dmenu", comes back lowercased.
    /// </summary>
    public static string NormalizeChannel(string? channel)
    {
        var c = (channel ?? "").Trim().ToLowerInvariant();
        return c switch
        {
            "zometo" => "zomato",
            "zomato" => "zomato",
            "swiggy" or "swigy" => "swiggy",
            "renritra" or "online" or "evvovik" or "bb" => "online",
            "waiter" or "captain" or "lan" => "waiter",
            _ => c,
        };
    }

    /// <summary>
    /// Only four normalized keys need acceptance, online and dmenu among them; waiter orders and
    /// unknown channels do not.
    /// </summary>
    public static bool NeedsAccept(string? channel)
    {
        var c = NormalizeChannel(channel);
        return c is "zomato" or "swiggy" or "online" or "dmenu";
    }

    public static bool IsDmenu(string? channel) => NormalizeChannel(channel) == "dmenu";

    /// <summary>
    /// Picks the waiter name in this order: the name stored for the device; then, when the device
    /// is not tied to a worker, the employee from an open QR pairing; then the trimmed payload
    /// name; otherwise null.
    /// </summary>
    internal static string? ResolveWaiterName(string? deviceId, string? fromPayload)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            var byDevice = SqliteStore.Current.WaiterNameForDevice(deviceId);
            if (!string.IsNullOrWhiteSpace(byDevice))
            {
                return byDevice;
            }
        }

        if (!DeviceTiedToWorker(deviceId) && OpenQrWorkerName() is { } openName)
        {
            return openName;
        }

        return string.IsNullOrWhiteSpace(fromPayload) ? null : fromPayload.Trim();
    }

    /// Bind a captain mobile order to the device that sent it (once), so device
    /// name edits and duplicate payload names still resolve the right captain.
    private static string? CaptainCodeFor(string? deviceId, string? fromPayload)
    {
        // Same order of sources as ResolveWaiterName, but a payload code counts only when it is
        // exactly four digits: "0423" is kept, while "423" or "12a4" gives null.
        var fromDevice = SqliteStore.Current.CaptainCodeForDevice(deviceId);
        if (!string.IsNullOrWhiteSpace(fromDevice))
        {
            return fromDevice;
        }

        if (!DeviceTiedToWorker(deviceId) && OpenQrCaptainCode() is { } openCode)
        {
            return openCode;
        }

        var fromPay = (fromPayload ?? "").Trim();
        return fromPay.Length == 4 && fromPay.All(char.IsDigit) ? fromPay : null;
    }

    /// <summary>
    /// The name of the pairing employee, or null when no pairing is set or the name is blank.
    /// </summary>
    private static string? OpenQrWorkerName()
    {
        if (SqliteStore.Current.GetPairingEmployee() is not { } id)
        {
            return null;
        }
        var name = SqliteStore.Current.LoadEmployees()
            .FirstOrDefault(e => e.Id == id)?.Name?.Trim();
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// The pairing employee's captain code, accepted only when it is four digits.
    /// </summary>
    private static string? OpenQrCaptainCode()
    {
        if (SqliteStore.Current.GetPairingEmployee() is not { } id)
        {
            return null;
        }
        var emp = SqliteStore.Current.LoadEmployees()
            .FirstOrDefault(e => e.Id == id);
        var code = (emp?.CaptainCode ?? "").Trim();
        return code.Length == 4 && code.All(char.IsDigit) ? code : null;
    }

    /// Returns text for the order drawer / status display, preferring the captain
    /// userid (4-digit code) over a transient captain name.
    internal static string? OrderCaptainLabel(OrderDto? order)
    {
        // A four-digit code takes priority over the waiter name; with neither, there is no label.
        var code = (order?.CaptainCode ?? "").Trim();
        if (code.Length == 4 && code.All(char.IsDigit))
        {
            return $"{Loc.T("captain")} : {code}";
        }
        return string.IsNullOrWhiteSpace(order?.WaiterName)
            ? null
            : $"{Loc.T("captain")}: {order.WaiterName.Trim()}";
    }

    /// <summary>
    /// Yields up to two notes, the captain label first and then the collected-by note, skipping
    /// either one when it is null.
    /// </summary>
    internal static IEnumerable<string> OrderCaptainNotes(OrderDto? order)
    {
        var taken = OrderCaptainLabel(order);
        if (taken != null)
        {
            yield return taken;
        }
        var collected = OrderCollectedNote(order);
        if (collected != null)
        {
            yield return collected;
        }
    }

    internal static string? OrderCollectedNote(OrderDto? order)
        => string.IsNullOrWhiteSpace(order?.CollectedBy)
            ? null
            : Loc.T("collected_by_captain", order.CollectedBy.Trim());

        /// <summary>
        /// Waiter and dmenu orders are accepted whatever the online switch says. Other channels
        /// need the master Accepting flag and then their own flag, with "online" using Evvovik;
        /// unknown channels are refused.
        /// </summary>
        public bool ChannelEnabled(string? channel)
        {
            var c = NormalizeChannel(channel);
            if (c is "waiter" or "dmenu")
            {
                return true;
            }
            if (!OnlineChannels.Accepting)
            {
                return false;
            }
            return c switch
            {
                "zomato" => OnlineChannels.Zomato,
                "swiggy" => OnlineChannels.Swiggy,
                "online" => OnlineChannels.Evvovik,
                _ => false,
            };
        }
    }
