using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data;

/// <summary>The billing screens' order steps and the table screen's section edits.</summary>
public sealed partial class PosStore
{
    /// <summary>
    /// First kitchen send of a table's cart: opens its order on the cloud, or here and queued
    /// when the cloud is away, then rings the kitchen and draws the stock.
    /// </summary>
    public async Task<OrderDto> SendKitchenAsync(FloorTable table, List<CartLine> lines, string mode, bool sendKot = true)
    {
        var items = ToPayload(lines);
        if (items.Count == 0) throw new InvalidOperationException(Loc.T("add_items_first"));
        var type = string.IsNullOrWhiteSpace(mode) ? "dine_in" : mode.Trim().ToLowerInvariant();
        var body = new CreateOrderPayload
        {
            Type = type,
            TableId = table.Id > 0 ? table.Id : null,
            TableNo = table.Number,
            Items = items,
        };
        try
        {
            if (ServerOrders)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var created = await OrdersBridge.CreateAsync(body, Guid.NewGuid().ToString("N")).ConfigureAwait(false);
                if (created.Order is { Id: > 0 } order)
                {
                    OrderDto accepted = order;
                    OnUi(() => accepted = AcceptServerKitchen(table, order, sendKot));
                    return accepted;
                }
            }
        }
        catch (ApiException ex)
        {
            // A 5xx (or the cloud lost while working offline) may have opened the order all the
            // same: the table's open order is re-read and, when it carries the sent lines, taken
            // in instead of a second bill.
            if (await RecoverOpenOrderAsync(table, ex).ConfigureAwait(false) is { } recovered
                && ServerHasAddedLines(recovered.Id, recovered, lines))
            {
                OrderDto accepted = recovered;
                OnUi(() => accepted = AcceptServerKitchen(table, recovered, sendKot));
                return accepted;
            }
            // As for added items: a rejection, or the cloud lost while not working offline, stops here.
            if (ex.Status is > 0 and < 500 || ex.Status == 0 && !WorkingOffline) throw;
        }

        var local = LocalOrder(table, "running", lines, type);
        var ticket = sendKot && KotEnabled ? SqliteStore.Current.ReserveKotTicket() : 0;
        body.OrderNo = local.OrderNo;
        body.OpenedAt = local.OpenedAt;
        body.TicketNo = ticket;
        SqliteStore.Current.SaveOrderAndEnqueue(local, "POST", "/orders", JsonSerializer.Serialize(body, Json), Guid.NewGuid().ToString("N"));
        var saved = SqliteStore.Current.LoadOrder(local.Id) ?? local;
        KeepSection(saved, table);
        ReleaseBookingForPlacedOrder(saved);
        if (sendKot) SendKotTicket(saved, saved.Items, false, true, ticket);
        ConsumeMenuStock(saved.Items, "Sale " + saved.OrderNo);
        OnUi(() => { ApplyOrder(table, saved); PersistTables(); RaiseChanged(); });
        RelayClient.Current.PublishEvent("order.created", new { saved.Id, status = saved.Status, order = saved });
        return saved;
    }

    /// <summary>A printed bill that was edited stays printed, and its table keeps the print image.</summary>
    public void KeepPrintedOrder(FloorTable table)
    {
        table.KeepPrintImage = true;
        if (table.OrderId is not int orderId || orderId == 0) return;
        var order = SqliteStore.Current.LoadOrder(orderId);
        if (order == null || order.Status is "paid" or "cancelled") return;
        if (order.Status != "printed")
        {
            SqliteStore.Current.SetOrderStatus(orderId, "printed");
            order.Status = "printed";
        }
        OnUi(() => { ApplyOrder(table, order); PersistTables(); RaiseChanged(); });
    }

    /// <summary>
    /// The table's open order: the cloud's copy is taken in first when bills live there, then the
    /// local store answers.
    /// </summary>
    public async Task<OrderDto?> LoadOpenOrderAsync(FloorTable table)
    {
        if (ServerOrders && (table.Id > 0 || table.Number > 0))
        {
            try
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var open = await OrdersBridge.OpenAsync(table.Id, table.Number).ConfigureAwait(false);
                if (open.Order is { Id: > 0 } order && order.Status is not ("paid" or "cancelled"))
                {
                    PreserveKitchenStatuses(order, SqliteStore.Current.LoadOrder(order.Id));
                    SqliteStore.Current.SaveOrderIfStronger(order);
                }
            }
            catch (ApiException ex) { NoteCloudFailure(ex); }
        }
        return GetLocalOpenOrder(table.Id, table.Number, table.OrderId);
    }

    /// <summary>A to-go screen always starts fresh: unpaid parcels left open are cancelled.</summary>
    public void DiscardOpenParcels()
    {
        SqliteStore.Current.CancelOpenParcelOrders();
        RaiseChangedSoon();
    }

    /// <summary>
    /// Private Mode on this PC: the restaurant's latest data replaces the local copy, then the
    /// mode is switched on. Failures carry a Loc key as their message.
    /// </summary>
    public async Task TakePrivateModeAsync(string outlet)
    {
        TakeoverResponse res;
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            res = await ApiClient.Current.PostAsync<TakeoverResponse>("/private-mode/takeover",
                new { outlet_code = outlet }).ConfigureAwait(false);
            await DownloadCloudIntoPosAsync(replaceMenuWhenEmpty: true, replaceFromCloud: true, claimFloors: true)
                .ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Status == 0)
        {
            throw new InvalidOperationException("offline");
        }
        SqliteStore.Current.SaveCustomers(res.Customers);
        OnUi(() =>
        {
            ReloadFromLocalDb();
            SetPrivateMode(true);
        });
    }

    // ===== sections and tables ===================================================

    /// <summary>Adds a section of <paramref name="count"/> tables, numbered from 1 or on from the last section's highest number.</summary>
    public Task AddSectionAsync(string name, int count, int cols, bool continueNumbers)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException(Loc.T("enter_section_name"));
        OnUi(() =>
        {
            AddLocalSection(name, count, cols, SectionStartNumber(continueNumbers));
            CommitFloor();
        });
        return Task.CompletedTask;
    }

    public Task RenameSectionAsync(RoomSection room, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new InvalidOperationException(Loc.T("enter_section_name"));
        OnUi(() =>
        {
            room.Name = name;
            foreach (var table in room.Tables) table.Zone = name;
            CommitFloor();
        });
        return Task.CompletedTask;
    }

    public void AddSectionTable(RoomSection room, int number)
    {
        if (number < 1 || room.Tables.Any(t => t.Number == number))
            throw new InvalidOperationException(Loc.T("table_number_invalid"));
        OnUi(() =>
        {
            room.Tables.Add(new FloorTable { Id = SqliteStore.Current.NextLocalId("tables"), Number = number, Seats = 4, Zone = room.Name });
            CommitFloor();
        });
    }

    /// <summary>A table carrying an open bill stays.</summary>
    public void RemoveSectionTable(RoomSection room, FloorTable table)
    {
        if (table.OrderId is not (null or 0)) throw new InvalidOperationException(Loc.T("table_has_order"));
        OnUi(() =>
        {
            room.Tables.Remove(table);
            CommitFloor();
        });
    }

    /// <summary>A section with an open bill on any of its tables stays.</summary>
    public void RemoveSection(RoomSection room)
    {
        if (room.Tables.Any(t => t.OrderId is not (null or 0))) throw new InvalidOperationException(Loc.T("table_has_order"));
        OnUi(() =>
        {
            Rooms.Remove(room);
            CommitFloor();
        });
    }

    /// <summary>Gives a table a new number in its section; its orders follow the number.</summary>
    public Task RenameTableAsync(FloorTable table, int number)
    {
        var room = Rooms.FirstOrDefault(r => r.Tables.Contains(table));
        if (number < 1 || room != null && room.Tables.Any(t => t != table && t.Number == number))
            throw new InvalidOperationException(Loc.T("table_number_invalid"));
        OnUi(() =>
        {
            table.Number = number;
            SqliteStore.Current.SyncOrderTableNo(table.Id, number);
            CommitFloor();
        });
        return Task.CompletedTask;
    }
}
