/*
 * Works out and prints kitchen order tickets (KOT) for a table's order, and keeps the per-line
 * record of what the kitchen was sent in step with the saved order. The two Try methods compare
 * the shown cart and stored order against the sent records from ListKotSent, save the cart, print
 * the changed lines, then call ForgetKotSent and RememberKotSent. After that they move printed
 * held lines to "queued". Other public entry points queue, print or reprint held or board lines
 * for an order. A health summary covers sync, relay and local API state. Lines added from the
 * "dmenu" channel are appended to an open order as held lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using evvoVik.Print;

namespace evvoVik.Data
{
    public sealed partial class PosStore
    {
        /// <summary>Waiter (API): queue kitchen for unsent lines — never auto-prints.</summary>
        public void QueueKitchenTicket(int orderId)
        {
            // A disabled KOT feature or an order id of 0 is a silent no-op rather than an error.
            if (!KotEnabled || orderId == 0) return;

            var order = SqliteStore.Current.LoadOrder(orderId)
                        ?? throw new InvalidOperationException(Loc.T("no_open_print"));
            if (order.Status is "paid" or "cancelled")
                throw new InvalidOperationException(Loc.T("no_open_print"));

            // Falls back in three steps: held lines first, then any kitchen lines, then every line
            // on the order. Only an order with no lines at all is rejected.
            var lines = order.Items.Where(IsKitchenHeld).ToList();
            if (lines.Count == 0)
                lines = order.Items.Where(SendsToKitchen).ToList();
            if (lines.Count == 0)
                lines = order.Items.ToList();
            if (lines.Count == 0)
                throw new InvalidOperationException(Loc.T("no_items_on_order"));

            SendKotTicket(order, lines, printSlip: false);
        }

        /// <summary>
        /// When lines already sent to the kitchen were removed or reduced, save the cart and print one small ticket with the changed lines.
        /// The sent-line records are updated only after that print finishes.
        /// </summary>
        public OrderDto? TryPrintKotUpdate(FloorTable table, IReadOnlyList<CartLine> cart, bool printSlip = true)
        {
            // Returns null whenever there is nothing to print. The caller then cannot tell "no
            // changes" from "no open order".
            if ((table.OrderId ?? 0) == 0) return null;
            var current = SqliteStore.Current.LoadOrder(table.OrderId!.Value);
            if (current == null || current.Status is "paid" or "cancelled")
                return null;

            var sentRows = SqliteStore.Current.ListKotSent(current.Id);
            if (sentRows.Count == 0) return null;
            // Keyed by server line id, so the sent records are assumed to hold at most one row per
            // line; ToDictionary throws on a duplicate id.
            var sentById = sentRows.ToDictionary(row => row.ServerLineId, row => row);
            var activeCart = cart.Where(line => line.Qty > 0).ToList();
            var cartLinkedIds = new HashSet<int>(
                activeCart.Where(line => line.ServerLineId != 0).Select(line => line.ServerLineId));

            // Sent kitchen lines still stored on the order but no longer linked from any cart line
            // with a positive quantity count as removed.
            var removedLines = current.Items.Where(line =>
                    sentById.ContainsKey(line.Id)
                    && !cartLinkedIds.Contains(line.Id)
                    && SendsToKitchen(line))
                .ToList();
            // Sent records whose line no longer exists on the stored order at all, and which the
            // cart does not reference either.
            var removedOrphans = sentRows.Where(depRow =>
                    current.Items.All(line => line.Id != depRow.ServerLineId)
                    && !cartLinkedIds.Contains(depRow.ServerLineId))
                .ToList();
            var hasRemovals = removedLines.Count > 0 || removedOrphans.Count > 0;

            var hasUpdates = hasRemovals;
            foreach (var line in activeCart)
            {
                // A throwaway line carrying only ItemId and Name is enough here, so the cart line
                // is tested with SendsToKitchen without converting it fully.
                if (!SendsToKitchen(new OrderLineDto { ItemId = line.ItemId, Name = line.Name })) continue;
                if (line.ServerLineId == 0 || !sentById.ContainsKey(line.ServerLineId)) continue;
                // Only a decrease triggers an update. For example, sent 3 and cart 1 sets
                // hasUpdates, while sent 3 and cart 5 does not, and neither do brand-new unsent
                // lines.
                if (sentById[line.ServerLineId].Qty > line.Qty) hasUpdates = true;
            }
            if (!hasUpdates) return null;

            // The cart is saved only once an update is certain. It is then reloaded so line ids
            // and statuses match storage.
            var saved = SaveShownCart(table, cart);
            saved = SqliteStore.Current.LoadOrder(saved.Id) ?? saved;

            var printLines = new List<OrderLineDto>();
            foreach (var line in removedLines)
            {
                // Removed lines go on the ticket under their stored id and quantity with a
                // single-space name.
                printLines.Add(new OrderLineDto
                {
                    Id = line.Id,
                    ItemId = line.ItemId,
                    Name = " ",
                    Qty = line.Qty
                });
            }
            foreach (var row in removedOrphans)
            {
                printLines.Add(new OrderLineDto { Id = row.ServerLineId, Name = " ", Qty = row.Qty });
            }
            // Saved kitchen lines are printed when they were never sent or when their quantity
            // differs from the sent record.
            foreach (var line in saved.Items)
            {
                if (!SendsToKitchen(line)) continue;
                if (!sentById.TryGetValue(line.Id, out var sentRow))
                {
                    printLines.Add(line);
                    continue;
                }
                if (sentRow.Qty != line.Qty)
                    printLines.Add(line);
            }

            // When nothing is printable, the sent records are left untouched.
            if (printLines.Count == 0) return saved;

            // With printSlip false the ticket is skipped, but the sent records and statuses below
            // are still updated as if it had printed.
            if (printSlip)
            {
                KeepSection(saved, table);
                PrintKotUpdateTickets(saved, printLines);
            }

            // Only entries found in saved.Items pass this filter. The removal entries built above
            // are dropped here and forgotten in the next call instead.
            var changedLines = printLines.Where(line => saved.Items.Contains(line)).ToList();
            SqliteStore.Current.ForgetKotSent(
                saved.Id,
                removedLines.Select(line => line.Id)
                    .Concat(removedOrphans.Select(row => row.ServerLineId))
                    .ToList());
            // Printed new and changed lines are recorded with what the kitchen now holds; the
            // upsert replaces an older record of the same line.
            if (changedLines.Count > 0)
                SqliteStore.Current.RememberKotSent(saved.Id, changedLines);
            var refreshed = SqliteStore.Current.LoadOrder(saved.Id) ?? saved;
            var queuedSave = false;
            var printedIds = new HashSet<int>(printLines.Select(line => line.Id));
            // The order is reloaded after the record changes. Only lines that were on this ticket
            // and are still held move to "queued".
            foreach (var line in refreshed.Items)
            {
                if (!printedIds.Contains(line.Id) || !IsKitchenHeld(line)) continue;
                line.KitchenStatus = "queued";
                queuedSave = true;
            }
            if (queuedSave)
                SqliteStore.Current.SaveOrder(refreshed);
            return SqliteStore.Current.LoadOrder(saved.Id) ?? refreshed;
        }

        /// <summary>After edits: print changed lines new, removed lines as void on the same ticket, no -/+ pair spam.</summary>
        public OrderDto? TryPrintRemovedLinesKot(FloorTable table, IReadOnlyList<CartLine> cart, bool printSlip = true)
        {
            if ((table.OrderId ?? 0) == 0) return null;
            var current = SqliteStore.Current.LoadOrder(table.OrderId!.Value);
            if (current == null || current.Status is "paid" or "cancelled")
                return null;

            var sentRows = SqliteStore.Current.ListKotSent(current.Id);
            if (sentRows.Count == 0) return null;
            // Each id in removedLines passed sentById.ContainsKey, so the TryGetValue lookups
            // below always find a row for them.
            var sentById = sentRows.ToDictionary(row => row.ServerLineId, row => row);
            var activeCart = cart.Where(line => line.Qty > 0).ToList();
            var cartLinkedIds = new HashSet<int>(
                activeCart.Where(line => line.ServerLineId != 0).Select(line => line.ServerLineId));

            var removedLines = current.Items.Where(line =>
                    sentById.ContainsKey(line.Id)
                    && !cartLinkedIds.Contains(line.Id)
                    && SendsToKitchen(line))
                .ToList();
            var removedOrphans = sentRows.Where(depRow =>
                    current.Items.All(line => line.Id != depRow.ServerLineId)
                    && !cartLinkedIds.Contains(depRow.ServerLineId))
                .ToList();
            if (removedLines.Count == 0 && removedOrphans.Count == 0) return null;

            // These are the line ids on the order before saving. Any line that gets its id from
            // SaveShownCart is therefore treated as new further down.
            var survivingIds = new HashSet<int>(
                current.Items.Where(item => item.Id != 0).Select(item => item.Id));
            var saved = SaveShownCart(table, cart);
            saved = SqliteStore.Current.LoadOrder(saved.Id) ?? saved;

            var printLines = new List<OrderLineDto>();
            var seenIds = new HashSet<int>();
            foreach (var line in removedLines)
            {
                // A line id already handled is skipped, so a line prints as void at most once.
                // Lines with id 0 are never deduplicated.
                if (line.Id != 0 && !seenIds.Add(line.Id)) continue;
                sentById.TryGetValue(line.Id, out var sentRow);
                var label = KitchenItemName(line);
                // The name falls back from the kitchen name to the sent record's name, then the
                // line's own name, then "Item". The variant is appended in brackets unless the
                // name already contains it, ignoring case.
                if (string.IsNullOrWhiteSpace(label)) label = sentRow.Name ?? "";
                if (string.IsNullOrWhiteSpace(label)) label = (line.Name ?? "").Trim();
                if (string.IsNullOrWhiteSpace(label)) label = "Item";
                var variant = (line.VariantName ?? "").Trim();
                if (variant.Length > 0 && !label.Contains(variant, StringComparison.OrdinalIgnoreCase))
                    label = label + " (" + variant + ")";
                printLines.Add(new OrderLineDto
                {
                    Id = line.Id,
                    ItemId = line.ItemId,
                    Name = label,
                    Qty = sentRow.Qty > 0 ? sentRow.Qty : line.Qty,
                    KitchenStatus = "void"
                });
            }
            foreach (var row in removedOrphans)
            {
                // Orphans whose id was already voided as a removed line are skipped, so the two
                // sources never double-print.
                if (!seenIds.Add(row.ServerLineId)) continue;
                var label = (row.Name ?? "").Trim();
                if (string.IsNullOrWhiteSpace(label)) label = "Item";
                printLines.Add(new OrderLineDto
                {
                    Id = row.ServerLineId,
                    Name = label,
                    Qty = row.Qty,
                    KitchenStatus = "void"
                });
            }

            var kotLines = new List<OrderLineDto>();
            var queuedUpdatePairLines = new List<OrderLineDto>();
            foreach (var line in saved.Items)
            {
                if (line.Qty <= 0 || !SendsToKitchen(line)) continue;
                // A copy is edited so the saved order's lines keep their own Id and KitchenStatus.
                var copy = CopyLine(line);
                if (string.IsNullOrWhiteSpace(copy.Name)) copy.Name = "Item";
                // When the quantity went down, the old sent quantity is kept as PreviousQty so one
                // line shows the change instead of a void and re-add pair; its new quantity is
                // recorded as sent below.
                if (line.Id != 0 && sentById.TryGetValue(line.Id, out var oldRow) && oldRow.Qty > copy.Qty)
                {
                    copy.PreviousQty = oldRow.Qty;
                    queuedUpdatePairLines.Add(line);
                }
                // Lines missing from the pre-save order print as new with Id 0 and "queued", and
                // their sent record is written below.
                if (line.Id == 0 || !survivingIds.Contains(line.Id))
                {
                    copy.Id = 0;
                    copy.KitchenStatus = "queued";
                    queuedUpdatePairLines.Add(line);
                }
                kotLines.Add(copy);
            }
            // Voided entries follow the live lines, so one combined ticket carries both the
            // changes and the voids.
            kotLines.AddRange(printLines);

            if (kotLines.Count == 0) return saved;

            if (printSlip)
                PrintCombinedUpdateKot(saved, kotLines);
            if (queuedUpdatePairLines.Count > 0)
                SqliteStore.Current.RememberKotSent(saved.Id, queuedUpdatePairLines);
            var queuedSave = false;
            foreach (var line in saved.Items)
            {
                if (!SendsToKitchen(line)) continue;
                // Held lines, and kitchen lines with no status yet, become "queued". Any other
                // existing status is left as it is.
                if (!IsKitchenHeld(line) && !string.IsNullOrWhiteSpace(line.KitchenStatus)) continue;
                line.KitchenStatus = "queued";
                queuedSave = true;
            }
            if (queuedSave)
                SqliteStore.Current.SaveOrder(saved);
            // The voided ids are forgotten last, after RememberKotSent. An id that is both voided
            // and remembered therefore ends with no sent record.
            if (printLines.Count > 0)
            {
                var voidIds = printLines.Select(line => line.Id).ToList();
                SqliteStore.Current.ForgetKotSent(saved.Id, voidIds);
            }
            return SqliteStore.Current.LoadOrder(saved.Id) ?? saved;
        }

        private string PrintKotUpdateTickets(OrderDto order, IReadOnlyList<OrderLineDto> lines)
        {
            string result = "";
            Exception? failed = null;
            // The print runs through OnUi. Any exception there is captured and rethrown here, so
            // the caller gets it on its own thread.
            OnUi(() =>
            {
                try { result = PrintKotUpdateTicketsOnUi(order, lines); }
                catch (Exception ex) { failed = ex; }
            });
            if (failed != null) throw failed;
            return result;
        }

        private string PrintKotUpdateTicketsOnUi(OrderDto order, IReadOnlyList<OrderLineDto> lines)
        {
            if (lines.Count == 0)
                throw new InvalidOperationException(Loc.T("no_items_on_order"));
            Exception? firstError = null;
            var printers = new List<string>();
            // Lines are grouped by KotPrinterIdOf and printed one slice per printer in ascending
            // id order. Each slice copies the order header with only that group's items.
            foreach (var printerGroup in lines.GroupBy(KotPrinterIdOf).OrderBy(group => group.Key))
            {
                var slice = new OrderDto
                {
                    Id = order.Id,
                    OrderNo = order.OrderNo,
                    TableId = order.TableId,
                    TableNo = order.TableNo,
                    SectionName = order.SectionName,
                    Type = order.Type,
                    Channel = order.Channel,
                    OpenedAt = order.OpenedAt,
                    OutletName = order.OutletName,
                    WaiterName = order.WaiterName,
                    CaptainCode = order.CaptainCode,
                    Items = printerGroup.ToList()
                };
                var forcedName = "";
                // Printer id 0 passes an empty forced name. A non-zero id whose printer
                // FindKotPrinter cannot find also ends up with an empty name.
                if (printerGroup.Key != 0)
                    forcedName = FindKotPrinter(printerGroup.Key)?.PrinterName ?? "";
                try
                {
                    var printerName = PrintService.PrintKot(slice, 0, forcedName, updated: true);
                    if (!string.IsNullOrWhiteSpace(printerName) &&
                        !printers.Contains(printerName, StringComparer.OrdinalIgnoreCase))
                        printers.Add(printerName);
                }
                catch (Exception ex)
                {
                    // A failing group does not stop the rest. After every group is tried, the
                    // error from the last failing group is rethrown.
                    firstError = ex;
                }
            }

            if (firstError != null)
                throw firstError;
            // Names are collected without duplicates, ignoring case, and joined with ", ". Getting
            // no name back from any group is reported as no device.
            if (printers.Count == 0)
                throw new InvalidOperationException(Loc.T("print_no_device"));
            return string.Join(", ", printers);
        }

        /// <summary>Waiter (API): print pending kitchen lines.</summary>
        public OrderDto PrintLocalKot(int orderId)
        {
            RequireClaimedRestaurant();
            // With KOT disabled the stored order is returned unchanged, and nothing is printed or
            // published.
            if (!KotEnabled)
                return SqliteStore.Current.LoadOrder(orderId)
                       ?? throw new InvalidOperationException(Loc.T("no_open_print"));
            var order = SqliteStore.Current.LoadOrder(orderId)
                        ?? throw new InvalidOperationException(Loc.T("no_open_print"));
            if (order.Status is "paid" or "cancelled")
                throw new InvalidOperationException(Loc.T("no_open_print"));
            // Orders still in "pending" status are rejected before any lines are looked at.
            if (order.Status == "pending")
                throw new InvalidOperationException(Loc.T("incoming_not_pending"));

            var held = order.Items.Where(IsKitchenHeld).ToList();
            if (held.Count == 0)
                return order;

            // A non-blank result from SendKotTicket counts as printed and raises the printed
            // notification. Either way the tables update is published.
            var drafted = !string.IsNullOrWhiteSpace(SendKotTicket(order, held,
                waitForPrint: true));
            if (drafted)
                AppNotify.Printed(order, true);

            var again = SqliteStore.Current.LoadOrder(orderId) ?? order;
            RelayClient.Current.PublishEvent("tables.updated", LocalTables());
            return again;
        }

        /// <summary>Captain (API): send held kitchen lines to the kitchen.</summary>
        public OrderDto NoteCaptainKot(int orderId)
        {
            // Unlike PrintLocalKot, this does not check KotEnabled or "pending" status. It sends
            // without waiting for the print.
            RequireClaimedRestaurant();
            var order = SqliteStore.Current.LoadOrder(orderId)
                        ?? throw new InvalidOperationException(Loc.T("no_open_print"));
            if (order.Status is "paid" or "cancelled")
                throw new InvalidOperationException(Loc.T("no_open_print"));
            var held = order.Items.Where(IsKitchenHeld).ToList();
            if (held.Count == 0)
                return order;
            SendKotTicket(order, held, waitForPrint: false);
            var again = SqliteStore.Current.LoadOrder(orderId) ?? order;
            RelayClient.Current.PublishEvent("tables.updated", LocalTables());
            return again;
        }

        public string ReprintKitchenTicket(int orderId)
        {
            if (!KotEnabled)
                return "";

            var order = SqliteStore.Current.LoadOrder(orderId)
                        ?? throw new InvalidOperationException(Loc.T("no_open_print"));
            // Held lines take priority. Any held line turns the reprint into a normal
            // PrintLocalKot run that returns "printed".
            if (order.Items.Any(IsKitchenHeld))
            {
                PrintLocalKot(orderId);
                return "printed";
            }
            var lines = order.Items.Where(IsOnKitchenBoard).ToList();
            if (lines.Count == 0)
                lines = order.Items.ToList();
            if (lines.Count == 0)
                throw new InvalidOperationException(Loc.T("no_items_on_order"));

            var ticketNumbers = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
            // The last known ticket number for the order is reused. When the list is empty,
            // LastOrDefault supplies its default.
            var ticketNo = ticketNumbers.LastOrDefault();
            string printed = "";
            Exception? failed = null;
            OnUi(() =>
            {
                try { printed = PrintKotByCategory(order, lines, ticketNo); }
                catch (Exception ex) { failed = ex; }
            });
            if (failed != null) throw failed;
            if (!string.IsNullOrWhiteSpace(printed))
                AppNotify.Printed(order, true);
            // A blank result still reports "printed". Otherwise the printer names are returned.
            return string.IsNullOrWhiteSpace(printed) ? "printed" : printed;
        }

        public object LocalHealth()
        {
            // Sync reads "stuck" when any dead-letter item exists, otherwise "healthy" at zero
            // pending, else "pending". For example, 4 pending with 0 dead-letter gives "pending".
            var pendingCount = SqliteStore.Current.CountPendingOutbox();
            var deadLetterCount = SqliteStore.Current.CountDeadLetterOutbox();
            return new
            {
                api = "healthy",
                printing = "healthy",
                cloud = CloudSyncEnabled ? (IsOnline ? "connected" : "offline") : "local",
                cloudSyncEnabled = CloudSyncEnabled,
                outlet = ResolvedOutletCode(),
                outletName = AppSettings.OutletName,
                cloudBase = AppSettings.NormalizeCloudApiBase(AppSettings.ApiBase),
                sync = deadLetterCount > 0 ? "stuck"
                       : pendingCount == 0 ? "healthy" : "pending",
                pending = pendingCount,
                updatesPending = deadLetterCount,
                version = typeof(PosStore).Assembly.GetName().Version?.ToString(3) ?? "1.2.0",
                localApi = LocalApi.LocalApiHost.Current.IsListening ? "listening" : "stopped",
                relay = new { incoming = Incoming.Count, accepting = OnlineChannels.Accepting,
                              zomato = OnlineChannels.Zomato, swiggy = OnlineChannels.Swiggy,
                              evvovik = OnlineChannels.Evvovik }
            };
        }

        private OrderDto? AppendOpenDmenu(string channel, FloorTable table, CreateOrderPayload body,
            string idempotencyKey, string deviceId)
        {
            // Returns null for any other channel, a missing table or an order id of 0, so the
            // caller handles the request another way.
            if (channel != "dmenu" || table?.OrderId is not int existingId || existingId == 0)
                return null;

            var current = SqliteStore.Current.LoadOrder(existingId);
            // Only "running" or "printed" orders take additions.
            if (current == null || current.Status is not ("running" or "printed"))
                return null;

            return HoldDmenuAdditions(current, body, idempotencyKey);
        }

        private OrderDto HoldDmenuAdditions(OrderDto current, CreateOrderPayload body, string idempotencyKey)
        {
            // A key already seen returns the order it created without adding the items again. If
            // that order no longer loads, the items are added.
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
            {
                var existingId = SqliteStore.Current.FindIdempotency(idempotencyKey);
                if (existingId.HasValue)
                {
                    var existing = SqliteStore.Current.LoadOrder(existingId.Value);
                    if (existing != null) return existing;
                }
            }

            // A printed order is reopened to "running" so the new lines can be added to it.
            if (string.Equals(current.Status, "printed", StringComparison.OrdinalIgnoreCase))
            {
                current.Status = "running";
                UnfreezePrinted(current);
            }

            foreach (var line in ResolvePayloadLines(body.Items))
            {
                if (line.Qty <= 0) continue;
                // Each added line gets id 0 and "held", so it is stored as a new line and waits
                // for a waiter or captain KOT. Lines with quantity 0 or less are dropped.
                line.Id = 0;
                line.KitchenStatus = "held";
                current.Items.Add(line);
            }

            Recalc(current);
            SqliteStore.Current.SaveOrder(current, idempotencyKey);
            var saved = SqliteStore.Current.LoadOrder(current.Id) ?? current;
            KeepCaptainGuest(saved, body.CustomerName, body.CustomerPhone);
            UpsertIncoming(saved);
            SyncTableUi(saved);
            AppNotify.Incoming(saved);
            // Any failure publishing the relay event is swallowed, so the saved order is still
            // returned.
            try { RelayClient.Current.PublishEvent("order.items", new { orderId = saved.Id, status = saved.Status, order = saved }); } catch { }
            return saved;
        }
    }
}
