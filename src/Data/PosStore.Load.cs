/*
 * Reconciles orders and tables between the local SQLite store and the cloud server, and loads
 * stored data into the in-memory floor, menu and incoming-order lists. Orders the server has
 * accepted go through a fixed sequence: save, reload, keep the section, release any booking,
 * optionally send a kitchen ticket, consume stock, apply to the table, then persist tables.
 * Recovery helpers re-read orders from the server after an ApiException, and AfterCloudCreateAsync
 * carries a local order's paid or cancelled status onto the cloud order created from an outbox
 * row. Incoming and table badge changes run inside OnUi, and menu pulls and imports replace the
 * stored menu before publishing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>
    /// Returns the largest KOT number on the order that is positive and not already recorded
    /// locally for this order, or 0 when none is left. Example: KotNumbers [3, 5, 7] with 5 and 7
    /// stored locally leaves [3], so 3 is returned; a null list yields 0.
    /// </summary>
    private static int FreshServerToken(OrderDto order)
    {
        var stale = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
        var fresh = (order.KotNumbers ?? new List<int>()).Where(n => n > 0 && !stale.Contains(n)).ToList();
        return fresh.Count > 0 ? fresh.Max() : 0;
    }

    /// <summary>
    /// Lines with no kitchen status become "held" before saving. The fresh token is read before
    /// SaveOrder, so it is compared against the KOT numbers stored before this save. Later steps
    /// use the reloaded order, or the input order when the reload returns null.
    /// </summary>
    private OrderDto AcceptServerKitchen(FloorTable table, OrderDto order, bool sendKot = true)
    {
        foreach (var line in order.Items)
            if (string.IsNullOrWhiteSpace(line.KitchenStatus)) line.KitchenStatus = "held";
        if (string.IsNullOrWhiteSpace(order.OpenedAt)) order.OpenedAt = OrderClock.NowStamp();
        ReleaseKitchenBill(order);
        var fresh = FreshServerToken(order);
        SqliteStore.Current.SaveOrder(order);
        var saved = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        KeepSection(saved, table);
        ReleaseBookingForPlacedOrder(saved);
        if (sendKot) SendKotTicket(saved, knownTicketNo: fresh);
        ConsumeMenuStock(saved.Items, "Sale " + saved.OrderNo);
        ApplyOrder(table, saved);
        PersistTables();
        return saved;
    }

    /// <summary>
    /// Unlike AcceptServerKitchen, only the newly added cart lines get a kitchen ticket and stock
    /// deduction. The order counts as printed if the stored order says so, the table keeps a print
    /// image, or the table status is Printed.
    /// </summary>
    private OrderDto AcceptServerItems(FloorTable table, OrderDto order, IEnumerable<CartLine> newLines, bool sendKot = true)
    {
        var stored = table.OrderId is > 0 ? SqliteStore.Current.LoadOrder(table.OrderId.Value) : null;
        bool printed = stored?.Status == "printed" || table.KeepPrintImage || table.Status == TableStatus.Printed;
        if (printed)
        {
            order.Status = "printed";
            // PrintedAt falls back in order: the incoming value, the stored order's, the table's,
            // then the current time.
            if (string.IsNullOrWhiteSpace(order.PrintedAt))
                order.PrintedAt = stored?.PrintedAt
                    ?? (string.IsNullOrWhiteSpace(table.PrintedAt) ? OrderClock.NowStamp() : table.PrintedAt);
        }
        // The stored order may be null here when the table has no positive order id.
        PreserveKitchenStatuses(order, stored);
        // The kitchen bill is released only for orders that are not printed.
        if (!printed) ReleaseKitchenBill(order);

        var fresh = FreshServerToken(order);
        SqliteStore.Current.SaveOrder(order);
        var saved = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        KeepSection(saved, table);
        ReleaseBookingForPlacedOrder(saved);
        var lines = ToOrderLines(newLines);
        // With no converted lines, neither a ticket nor a stock deduction happens.
        if (lines.Count > 0)
        {
            if (sendKot) SendKotTicket(saved, lines, knownTicketNo: fresh);
            ConsumeMenuStock(lines, "Sale " + saved.OrderNo);
        }
        ApplyOrder(table, saved);
        PersistTables();
        return saved;
    }
    /// <summary>
    /// Returns null without a server call for statuses 1 to 499, for a table with neither a
    /// positive id nor a positive number, or for status 0 while not working offline. Otherwise the
    /// server's open order for the table is returned only if it has a positive id and is not paid
    /// or cancelled; any ApiException also yields null.
    /// </summary>
    private async Task<OrderDto?> RecoverOpenOrderAsync(FloorTable table, ApiException ex)
    {
        NoteCloudFailure(ex);
        if (ex.Status is > 0 and < 500) return null;
        if (table.Id <= 0 && table.Number <= 0) return null;
        if (ex.Status == 0 && !WorkingOffline) return null;
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            var open = await OrdersBridge.OpenAsync(table.Id, table.Number).ConfigureAwait(false);
            if (open.Order is { Id: > 0 } o && o.Status is not ("paid" or "cancelled"))
                return open.Order;
        }
        catch (ApiException) { }
        return null;
    }

    /// <summary>
    /// Returns the server's copy of the order when it has a positive id; an ApiException or a
    /// missing order yields null.
    /// </summary>
    private async Task<OrderDto?> ReadServerOrderAsync(int orderId)
    {
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            var revived = await OrdersBridge.GetAsync(orderId).ConfigureAwait(false);
            return revived.Order is { Id: > 0 } ? revived.Order : null;
        }
        catch (ApiException) { return null; }
    }

    /// <summary>
    /// For every new cart line, the recovered order must hold at least the locally committed
    /// quantity of matching items plus that line's quantity, counted as at least 1. Items match on
    /// ItemId and a case-insensitive name. Example: 2 committed, new line qty 1, so the recovered
    /// order needs 3 or more. An empty newLines returns true.
    /// </summary>
    private static bool ServerHasAddedLines(int orderId, OrderDto recovered, IEnumerable<CartLine> newLines)
    {
        var committed = SqliteStore.Current.LoadOrder(orderId);
        foreach (var line in newLines)
        {
            static bool SameLine(OrderLineDto item, CartLine wanted)
                => item.ItemId == wanted.ItemId
                   && string.Equals(item.Name, wanted.Name, StringComparison.OrdinalIgnoreCase);
            var before = committed is null ? 0 : committed.Items.Where(item => SameLine(item, line)).Sum(item => item.Qty);
            var afterQty = recovered.Items.Where(item => SameLine(item, line)).Sum(item => item.Qty);
            if (afterQty < before + Math.Max(1, line.Qty)) return false;
        }
        return true;
    }

    /// <summary>
    /// True only while sync is not paused and both the workspace generation and the resolved outlet
    /// code (ignoring case) still equal the captured values.
    /// </summary>
    private bool SameWorkspace(int gen, string code)
        => !SyncPaused
           && SqliteStore.Current.WorkspaceGeneration == gen
           && string.Equals(ResolvedOutletCode(), code, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null path counts as empty; whitespace and trailing slashes are trimmed, so " /ORDERS/ "
    /// matches but "/orders/5" does not.
    /// </summary>
    private static bool IsOrdersCreate(string path)
        => (path ?? "").Trim().TrimEnd('/').Equals("/orders", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The local order is found by the outbox row's idempotency key and body, falling back to the
    /// cloud id. A found order adopts the cloud id; otherwise the cloud order is saved only if
    /// SaveOrderIfStronger accepts it.
    /// </summary>
    private async Task AfterCloudCreateAsync(OutboxRow row, OrderDto cloud)
    {
        var local = SqliteStore.Current.FindOrderForOutbox(row.Idempotency, row.Body)
                    ?? SqliteStore.Current.LoadOrder(cloud.Id);
        if (local != null) SqliteStore.Current.AdoptCloudOrderId(local.Id, cloud);
        else SqliteStore.Current.SaveOrderIfStronger(cloud);

        var carried = SqliteStore.Current.LoadOrder(cloud.Id) ?? local;
        if (carried != null) RememberWaiterEchoKeys(carried);

        // A closed local status takes priority over the status of the reloaded order.
        var closeStatus = local?.Status is "paid" or "cancelled" ? local.Status : carried?.Status;
        // Nothing more happens unless the order is paid or cancelled and the cloud id is positive.
        if (closeStatus is not ("paid" or "cancelled") || cloud.Id <= 0) return;

        cloud.Status = closeStatus;
        SqliteStore.Current.SaveOrderIfStronger(cloud);
        if (closeStatus == "paid" && carried != null && carried.Status != "paid") carried.Status = "paid";

        var payer = (OrderDto?)carried ?? local;
        if (payer == null) return;
        try
        {
            if (closeStatus == "paid")
            {
                // The most recent recorded payment method is replayed, defaulting to "cash".
                var method = SqliteStore.Current.LatestPaymentMethod(payer.Id) ?? "cash";
                await OrdersBridge.PayAsync(cloud.Id, new PayPayload
                {
                    Payment = method,
                    TableId = payer.TableId ?? cloud.TableId,
                    TableNo = payer.TableNo ?? cloud.TableNo
                }).ConfigureAwait(false);
            }
            else
                await OrdersBridge.CancelAsync(cloud.Id).ConfigureAwait(false);
            // Runs only after the pay or cancel call succeeds, because an ApiException skips it
            // and is swallowed.
            SqliteStore.Current.SettleOpenOrdersOnTable(
                payer.TableId ?? 0, payer.TableNo ?? 0, closeStatus);
        }
        catch (ApiException) { }
    }

    /// <summary>
    /// A blank body becomes an empty object; anything else is parsed into a JsonElement, and
    /// malformed JSON throws.
    /// </summary>
    private static object DeserializeBody(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return new { };
        return JsonSerializer.Deserialize<JsonElement>(body)!;
    }
    /// <summary>
    /// Seeding happens only when seedIfEmpty is set, an outlet code resolves and cloud sync is off.
    /// Demo tables and menu are written when either sections or menu are missing, and stock and
    /// staff are filled only where empty.
    /// </summary>
    private void LoadLocal(bool seedIfEmpty = true)
    {
        var store = SqliteStore.Current;
        var hasOutlet = !string.IsNullOrWhiteSpace(ResolvedOutletCode());
        var seed = seedIfEmpty && hasOutlet && !CloudSyncEnabled;
        if (seed)
        {
            if (!store.HasSections() || !store.HasMenu())
            {
                ApplyDemoSeed();
                SeedStockAndStaff();
            }
        }

        ApplyTables(store.LoadTables());
        ApplyMenu(store.LoadMenu());
        ApplyStock(store.LoadStock());
        ApplyEmployees(store.LoadEmployees());
        ApplyHistory(store.LoadHistory());
        FillIncomingFromDb();
        // If tables or menu are still empty after loading, the demo seed is written again and
        // tables, menu and incoming orders are re-applied; stock and staff are not reseeded here.
        if (seed && (Rooms.Count == 0 || Menu.Count == 0))
        {
            ApplyDemoSeed();
            ApplyTables(store.LoadTables());
            ApplyMenu(store.LoadMenu());
            FillIncomingFromDb();
        }
    }
    /// <summary>
    /// Section ids run from 1 in DemoData order with 8 grid columns, and each table's Id equals its
    /// number. The "all" category is skipped and the rest get DbId 1, 2, 3 in order. Both saves
    /// replace the stored tables and menu.
    /// </summary>
    private void ApplyDemoSeed()
    {
        var tables = new TablesResponse();
        int id = 1;
        foreach (var room in DemoData.Rooms)
        {
            var sec = new TableSectionDto { Id = id, Name = room.Name, GridCols = 8 };
            foreach (var t in room.Tables)
                sec.Tables.Add(new TableDto { Id = t.Number, No = t.Number, Seats = t.Seats, Status = "blank", Amount = 0 });
            tables.Sections.Add(sec);
            id++;
        }
        SqliteStore.Current.SaveTables(tables);

        var menu = new MenuResponse();
        int catId = 1;
        foreach (var c in DemoData.Categories.Where(c => c.Id != "all"))
        {
            menu.Categories.Add(new MenuCategoryDto { Id = c.Id, DbId = catId, Name = c.Name, Icon = c.Icon });
            catId++;
        }
        foreach (var item in DemoData.Menu)
        {
            menu.Items.Add(new MenuItemDto
            {
                Id = item.Id, Cat = item.CategoryId, Name = item.Name, Price = item.Price, Fav = item.IsFavorite,
                Variants = item.Variants.Select(v => new MenuVariantDto { Code = v.Id, Name = v.Name, Price = v.Price }).ToList()
            });
        }
        SqliteStore.Current.SaveMenu(menu);
    }

    /// <summary>
    /// Each list is written only when the stored list is empty; CreatedAt is today's local date in
    /// yyyy-MM-dd form.
    /// </summary>
    private void SeedStockAndStaff()
    {
        if (SqliteStore.Current.LoadStock().Count == 0)
        {
            SqliteStore.Current.SaveStock(new[]
            {
                new StockItemDto { Id = 1, Name = "Paneer", Unit = "kg", Qty = 8m, MinQty = 2m },
                new StockItemDto { Id = 2, Name = "Cooking Oil", Unit = "l", Qty = 12m, MinQty = 3m },
                new StockItemDto { Id = 3, Name = "Flour", Unit = "kg", Qty = 25m, MinQty = 5m },
                new StockItemDto { Id = 4, Name = "Tomatoes", Unit = "kg", Qty = 6.5m, MinQty = 2m },
                new StockItemDto { Id = 5, Name = "Soft Drink Cans", Unit = "pcs", Qty = 48m, MinQty = 12m }
            });
        }
        if (SqliteStore.Current.LoadEmployees().Count == 0)
        {
            SqliteStore.Current.SaveEmployees(new[]
            {
                new EmployeeDto { Id = 1, Name = "Owner", Role = "owner", Active = true, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd") },
                new EmployeeDto { Id = 2, Name = "Cashier", Role = "cashier", Active = true, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd") },
                new EmployeeDto { Id = 3, Name = "Captain", Role = "captain", Active = true, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd") },
                new EmployeeDto { Id = 4, Name = "Kitchen", Role = "kitchen", Active = true, CreatedAt = DateTime.Now.ToString("yyyy-MM-dd") }
            });
        }
    }
    /// <summary>
    /// Rebuilds Rooms from the stored sections, defaulting the grid to 8 columns when the stored
    /// value is not positive.
    /// </summary>
    private void ApplyTables(TablesResponse data)
    {
        Rooms.Clear();
        foreach (var sec in data.Sections)
        {
            var room = new RoomSection { Id = sec.Id, Name = sec.Name, GridCols = sec.GridCols > 0 ? sec.GridCols : 8 };
            foreach (var t in sec.Tables)
            {
                room.Tables.Add(new FloorTable
                {
                    Id = t.Id,
                    Number = t.No,
                    Seats = t.Seats,
                    Zone = sec.Name,
                    OrderId = t.OrderId,
                    Status = t.Status switch
                    {
                        "running" => TableStatus.Running,
                        "printed" => TableStatus.Printed,
                        "hold" => TableStatus.Hold,
                        _ => TableStatus.Blank
                    },
                    Amount = t.Amount,
                    Channel = t.Channel ?? "",
                    OpenedAt = string.IsNullOrWhiteSpace(t.OpenedAt) ? "" : OrderClock.Normalize(t.OpenedAt),
                    PrintedAt = t.PrintedAt ?? "",
                    FrozenElapsed = !string.IsNullOrWhiteSpace(t.Elapsed) ? t.Elapsed
                        : t.Status == "printed" ? OrderClock.Elapsed(t.OpenedAt, null) : "",
                    HasIncoming = t.Status == "pending"
                });
            }
            DedupeRoom(room);
            Rooms.Add(room);
        }
        // Open seats, incoming badges and booked dots are derived from the freshly built Rooms, so
        // they must follow the loop.
        RecallOpenSeats();
        ApplyIncomingBadges();
        RefreshBookedDots();
    }

    /// <summary>
    /// Booked seats are read from the store before switching to the UI thread. Only Blank tables
    /// can show a booked dot.
    /// </summary>
    public void RefreshBookedDots()
    {
        var seats = SqliteStore.Current.BookedTableSeats();
        OnUi(() =>
        {
            var counts = new Dictionary<int, int>();
            foreach (var r0 in Rooms)
            foreach (var x in r0.Tables)
            {
                // Tables without a positive number are left out of the duplicate count.
                if (x.Number <= 0) continue;
                counts[x.Number] = counts.GetValueOrDefault(x.Number) + 1;
            }
            foreach (var room in Rooms)
                foreach (var t in room.Tables)
                {
                    // A number counts as repeated when it appears on more than one table across
                    // all rooms.
                    var repeated = t.Number > 0 && counts.GetValueOrDefault(t.Number) > 1;
                    t.IsBooked = t.Status == TableStatus.Blank && SqliteStore.SeatIsBooked(seats, t.Id, t.Number, repeated);
                }
        });
    }

    /// <summary>
    /// Replaces the whole Incoming list with the pending orders from the store, then recomputes
    /// table badges.
    /// </summary>
    internal void FillIncomingFromDb()
    {
        OnUi(() =>
        {
            Incoming.Clear();
            foreach (var o in SqliteStore.Current.LoadPendingOrders())
                Incoming.Add(o);
            ApplyIncomingBadges();
        });
    }

    /// <summary>
    /// An order with an existing id is replaced at the same position; otherwise it is appended.
    /// </summary>
    internal void UpsertIncoming(OrderDto order)
    {
        OnUi(() =>
        {
            var existing = Incoming.FirstOrDefault(o => o.Id == order.Id);
            if (existing != null) Incoming[Incoming.IndexOf(existing)] = order;
            else Incoming.Add(order);
            ApplyIncomingBadges();
            RaiseChanged();
        });
    }

    internal void RemoveIncoming(int orderId)
    {
        OnUi(() =>
        {
            var existing = Incoming.FirstOrDefault(o => o.Id == orderId);
            if (existing != null) Incoming.Remove(existing);
            ApplyIncomingBadges();
            RaiseChanged();
        });
    }
    /// <summary>
    /// Pending orders are indexed by non-zero TableId and by positive TableNo; when several share a
    /// key, the first in Incoming wins.
    /// </summary>
    private void ApplyIncomingBadges()
    {
        var pendingById = Incoming.Where(o => o.TableId.GetValueOrDefault() != 0)
            .GroupBy(o => o.TableId!.Value)
            .ToDictionary(g => g.Key, g => g.First());
        var pendingByNumber = Incoming.Where(o => o.TableNo.GetValueOrDefault() > 0)
            .GroupBy(o => o.TableNo!.Value)
            .ToDictionary(g => g.Key, g => g.First());
        foreach (var room in Rooms)
        {
            foreach (var table in room.Tables)
            {
                OrderDto? pending = null;
                // A match by table id comes first; the number is tried only when that finds
                // nothing.
                if (table.Id != 0) pendingById.TryGetValue(table.Id, out pending);
                if (pending == null && table.Number > 0 && pendingByNumber.TryGetValue(table.Number, out var byNumber))
                {
                    var orderSection = (byNumber.SectionName ?? "").Trim();
                    var uiSection = (room.Name ?? "").Trim();
                    // When a table number appears on more than one table, the order must name a
                    // matching section (ignoring case and outer spaces) to claim it.
                    var duplicate = Rooms.Sum(r => r.Tables.Count(t => t.Number == table.Number)) > 1;
                    var sectionMatches = orderSection.Length > 0
                                         && string.Equals(orderSection, uiSection, StringComparison.OrdinalIgnoreCase);
                    if (!duplicate || sectionMatches)
                        pending = byNumber;
                }
                // Without a pending order, a Blank table loses its badge, and its channel is
                // cleared when it holds no order.
                if (pending == null)
                {
                    if (table.Status == TableStatus.Blank)
                    {
                        table.HasIncoming = false;
                        if ((table.OrderId ?? 0) == 0) table.Channel = "";
                    }
                    continue;
                }
                // The table holds a non-zero order id that differs from the pending one. If it is
                // also running or printed, the badge still shows but the table's channel, order,
                // amount and start time are kept.
                var differentOrder = table.OrderId is > 0 or < 0 && table.OrderId != pending.Id;
                var busyWithOther = differentOrder
                                    && table.Status is TableStatus.Running or TableStatus.Printed;
                var ch = (pending.Channel ?? "").Trim().ToLowerInvariant();
                // Only these channels are copied onto the table; others leave it unchanged.
                if (ch is "waiter" or "zomato" or "swiggy" or "online" or "dmenu")
                    table.Channel = busyWithOther ? table.Channel : ch;
                table.HasIncoming = true;
                if (!busyWithOther)
                {
                    // Only empty fields are filled from the pending order, so existing values are
                    // never overwritten.
                    if ((table.OrderId ?? 0) == 0) table.OrderId = pending.Id;
                    if (table.Amount == 0) table.Amount = pending.Total;
                    if (string.IsNullOrWhiteSpace(table.OpenedAt))
                        table.OpenedAt = OrderClock.Normalize(pending.OpenedAt);
                }
            }
        }
    }
    /// <summary>
    /// Fails at once while cloud sync is off. Sandbox polling errors are ignored, and any failure
    /// of the server pull falls back to the admin catalog.
    /// </summary>
    public Task PullMenuFromServerAsync() => Task.Run(async () =>
    {
        if (!CloudSyncEnabled) throw new InvalidOperationException(Loc.T("offline"));
        await AuthBridge.EnsureAsync().ConfigureAwait(false);
        try { await SandboxIngest.PollAsync().ConfigureAwait(false); } catch { }
        MenuResponse menu;
        try { menu = await MenuBridge.PullFromServerAsync().ConfigureAwait(false); }
        catch { menu = await MenuBridge.CatalogAsync(admin: true).ConfigureAwait(false); }
        ReplaceMenuFromServer(menu);
    });

    /// <summary>
    /// An ApiException starting with "Server unreachable" marks the store offline and is rethrown
    /// as InvalidOperationException; other errors propagate. After import the admin catalog is
    /// reloaded, and relay publish failures are ignored.
    /// </summary>
    public Task<MenuBridge.ImportResult> ImportMenuFileAsync(string filePath) => Task.Run(async () =>
    {
        if (!CloudSyncEnabled) throw new InvalidOperationException(Loc.T("import_needs_internet"));
        MenuBridge.ImportResult result;
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            result = await MenuBridge.ImportFileAsync(filePath).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Message.StartsWith("Server unreachable", StringComparison.Ordinal))
        {
            SetOnline(false);
            throw new InvalidOperationException(Loc.T("import_needs_internet"));
        }

        var menu = await MenuBridge.CatalogAsync(admin: true).ConfigureAwait(false);
        ReplaceMenuFromServer(menu);
        try { RelayClient.Current.PublishEvent("menu.updated", LocalMenu()); } catch { }
        return result;
    });

    /// <summary>
    /// A null menu is ignored. The running menu is archived before the new one is saved, then
    /// applied on the UI thread and published.
    /// </summary>
    public void ReplaceMenuFromServer(MenuResponse menu)
    {
        if (menu == null) return;
        SqliteStore.Current.ArchiveRunningMenu();
        SqliteStore.Current.SaveMenu(menu);
        OnUi(() => ApplyMenu(menu));
        PublishMenu();
    }
}
