/*
 * Keeps the floor plan in step with orders, the local SQLite store, relay peers and the cloud, and
 * also merges per-PC printer settings and loads the online channel flags. Order state reaches a
 * table through FindFloorTable, then ApplyOrder or ClearOrder. Each change is saved by
 * PersistTables, which writes SQLite and, unless suppressed, publishes "tables.updated" on the
 * relay. CommitFloor can start PushFloorNow. The server's reply and any incoming layout both pass
 * through MergeCloudFloor, which updates Rooms in place. Both merge paths raise _applyingLayout
 * around their OnUi call, and CommitFloor only pushes while that counter is zero.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using evvoVik.Print;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>
    /// Local printer values win over incoming ones. Names fall back to the "printer_name" and
    /// "kot_printer_name" key-value entries when the saved settings are blank.
    /// </summary>
    void MergeIncomingSettings(OutletSettingsDto incoming)
    {
        var local = SqliteStore.Current.LoadSettings();
        var printer = (local.PrinterName ?? "").Trim();
        if (printer.Length == 0)
            printer = (SqliteStore.Current.GetKv("printer_name") ?? "").Trim();
        var kot = (local.KotPrinterName ?? "").Trim();
        if (kot.Length == 0)
            kot = (SqliteStore.Current.GetKv("kot_printer_name") ?? "").Trim();
        // Both names are replaced unconditionally, so a blank local value blanks whatever name
        // came in.
        incoming.PrinterName = printer;
        incoming.KotPrinterName = kot;
        // These four fields keep the incoming value only when the local one is blank or
        // whitespace.
        if (!string.IsNullOrWhiteSpace(local.PrintType)) incoming.PrintType = local.PrintType;
        if (!string.IsNullOrWhiteSpace(local.PageSize)) incoming.PageSize = local.PageSize;
        if (!string.IsNullOrWhiteSpace(local.Orientation)) incoming.Orientation = local.Orientation;
        if (!string.IsNullOrWhiteSpace(local.ThermalWidth)) incoming.ThermalWidth = local.ThermalWidth;
    }

    /// <summary>Make sure Settings shows the printer found on this PC, for the receipt size.</summary>
    void EnsureLocalPrinter()
    {
        // The suggestion is only used below when the current name is blank, so a configured
        // printer is never replaced.
        var suggested = Print.IsThermal
            ? PrintService.SuggestedThermal(Print.PrinterName)
            : PrintService.SuggestedPaper(Print.PrinterName);
        var kot = PrintService.SuggestedThermal(Print.KotPrinterName);
        if (string.IsNullOrWhiteSpace(Print.PrinterName) && !string.IsNullOrWhiteSpace(suggested))
            Print.PrinterName = suggested;
        if (string.IsNullOrWhiteSpace(Print.KotPrinterName) && !string.IsNullOrWhiteSpace(kot))
            Print.KotPrinterName = kot;
        // With no receipt or KOT printer known, nothing is written to SQLite.
        if (string.IsNullOrWhiteSpace(Print.PrinterName) && string.IsNullOrWhiteSpace(Print.KotPrinterName))
            return;
        var dto = new OutletSettingsDto
        {
            OutletId = AppSettings.OutletId,
            OutletName = Print.OutletName,
            OutletPhone = Print.OutletPhone,
            PrintType = Print.PrintType,
            PageSize = Print.PageSize,
            Orientation = Print.Orientation,
            ThermalWidth = Print.ThermalWidth,
            PrinterName = Print.PrinterName,
            KotPrinterName = Print.KotPrinterName
        };
        // Writes the merged settings, with the outlet id from AppSettings, so the names found here
        // survive a restart.
        SqliteStore.Current.SaveSettings(dto);
        RememberPrinterNames(Print.PrinterName, Print.KotPrinterName);
    }

    /// <summary>
    /// Case-insensitive substring match, so "EPSON TM-T82" becomes "epson tm-t82" and matches on
    /// "epson". A null name throws.
    /// </summary>
    static bool LooksLikeThermalPrinter(string name)
    {
        var n = name.ToLowerInvariant();
        return new[]
        {
            "thermal", "receipt", "pos", "epson", "tm-", "star", "tsp",
            "tvs", "tvse", "rongta", "xprinter", "80mm", "58mm"
        }.Any(n.Contains);
    }

    void LoadOnlineChannels()
    {
        // The stored value is a JSON object with optional boolean keys. Each key that is present
        // sets one flag, and a missing key leaves its flag as it was.
        var value = SqliteStore.Current.GetKv("online_channels");
        if (string.IsNullOrWhiteSpace(value)) return;
        // A parse error or a non-boolean value lands in the empty catch. Flags set before the
        // failing key keep their new values.
        try
        {
            using var doc = JsonDocument.Parse(value);
            var root = doc.RootElement;
            if (root.TryGetProperty("accepting", out var a)) OnlineChannels.Accepting = a.GetBoolean();
            if (root.TryGetProperty("zomato", out var z)) OnlineChannels.Zomato = z.GetBoolean();
            if (root.TryGetProperty("swiggy", out var s)) OnlineChannels.Swiggy = s.GetBoolean();
            if (root.TryGetProperty("evvovik", out var b)) OnlineChannels.Evvovik = b.GetBoolean();
        }
        catch { }
    }

    /// <summary>
    /// Example: the last room holds tables 1 to 12, so the new section starts at 13. A missing or
    /// empty last room, or a result below 1, gives 1.
    /// </summary>
    int SectionStartNumber(bool continueFromAbove)
    {
        if (!continueFromAbove) return 1;
        var last = Rooms.LastOrDefault();
        if (last == null || last.Tables.Count == 0) return 1;
        var after = last.Tables.Max(t => t.Number) + 1;
        return after < 1 ? 1 : after;
    }

    /// <summary>
    /// Builds the section in memory only. Saving and announcing it are left to the caller.
    /// </summary>
    void AddLocalSection(string name, int count, int cols, int start)
    {
        if (start < 1) start = 1;
        var nextId = SqliteStore.Current.NextLocalId("tables");
        var section = new RoomSection
        {
            Id = SqliteStore.Current.NextLocalId("sections"),
            Name = name,
            GridCols = cols > 0 ? cols : 8
        };
        // Ids count down from the next local id. With nextId -4, start 10 and count 3, this gives
        // tables 10, 11 and 12 with ids -4, -5 and -6. A count of 0 adds an empty section.
        for (var i = 0; i < count; i++)
            section.Tables.Add(new FloorTable
            {
                // local-only tables get negative ids until they sync up
                Id = nextId - i,
                Number = start + i,
                Seats = 4,
                Zone = name
            });
        Rooms.Add(section);
    }

    // ---- holds -------------------------------------------------

    /// <summary>
    /// Put a table on hold.
    /// </summary>
    public void MarkHeld(int orderId, FloorTable table)
    {
        // Paid or cancelled orders are left alone. The status compare here is exact, while
        // ResumeHeld ignores case.
        var order = SqliteStore.Current.LoadOrder(orderId);
        if (order == null || order.Status is "paid" or "cancelled") return;

        order.Status = "hold";
        // The stored status changes before the UI work is queued. The floor table comes from the
        // order itself, with the passed table as the fallback.
        SqliteStore.Current.SetOrderStatus(order.Id, "hold");
        OnUi(() =>
        {
            var floor = FindFloorTable(order) ?? table;
            ApplyOrder(floor, order);
            PersistTables();
            RaiseChanged();
        });
    }

    /// <summary>
    /// Bring a held table back to running.
    /// </summary>
    public void ResumeHeld(int orderId, FloorTable table)
    {
        // Only an order whose status is "hold", in any case, can be resumed.
        var order = SqliteStore.Current.LoadOrder(orderId);
        if (order == null || !string.Equals(order.Status, "hold", StringComparison.OrdinalIgnoreCase)) return;
        order.Status = "running";
        SqliteStore.Current.SetOrderStatus(order.Id, "running");
        // Unlike MarkHeld, this runs on the calling thread rather than through OnUi.
        var floor = FindFloorTable(order);
        if (floor != null)
        {
            ApplyOrder(floor, order);
            PersistTables();
        }
        else if (table.Number > 0 || table.Id > 0)
        {
            ApplyOrder(table, order);
            PersistTables();
        }
        // The passed table is only used as a fallback when it has a positive number or id.
        // Otherwise nothing is updated and only the change notice is raised.
        RaiseChangedSoon();
    }

    void ReleaseHeldTable(OrderDto order, FloorTable table)
    {
        // Clears the table that holds the order id. The passed table is also cleared when it is a
        // different object still pointing at this order. Then everything is saved once.
        var floor = FindFloorTable(order, occupiedOnly: true);
        if (floor != null) ClearOrder(floor);
        if (!ReferenceEquals(table, floor) && table.OrderId == order.Id)
            ClearOrder(table);
        PersistTables();
    }

    FloorTable? FindFloorTable(OrderDto order, bool occupiedOnly = false)
    {
        // Occupied-only mode looks up by OrderId and ignores the order's table id and number.
        if (occupiedOnly)
        {
            foreach (var room in Rooms)
                foreach (var table in room.Tables)
                    if (table.OrderId == order.Id) return table;
            return null;
        }

        // A non-zero TableId is final: if no table has that id, the result is null with no
        // fallback to the number.
        if (order.TableId is { } tableId && tableId != 0)
        {
            foreach (var room in Rooms)
                foreach (var table in room.Tables)
                    if (table.Id == tableId) return table;
            return null;
        }

        // Matching by number only succeeds when the number is unique across all rooms. Table 5 in
        // both "Hall" and "Garden" gives null.
        if (order.TableNo is not { } no || no <= 0) return null;

        FloorTable? unique = null;
        foreach (var room in Rooms)
            foreach (var table in room.Tables)
            {
                if (table.Number != no) continue;
                if (unique != null)
                    return null;
                unique = table;
            }
        return unique;
    }

    void ApplyOrder(FloorTable table, OrderDto order)
    {
        // A pending "dmenu" order is not shown on a table. The table is cleared only if it
        // currently holds that order.
        var channel = (order.Channel ?? "").Trim().ToLowerInvariant();
        if (channel == "dmenu" && string.Equals(order.Status, "pending", StringComparison.OrdinalIgnoreCase))
        {
            if (table.OrderId == order.Id) ClearOrder(table);
            return;
        }

        // Any channel outside this list is stored as an empty string.
        table.Channel = channel is "waiter" or "zomato" or "swiggy" or "online" or "dmenu" ? channel : "";
        // The incoming marker is set for pending orders or when any item is kitchen-held.
        table.HasIncoming = order.Status == "pending" || order.Items.Any(IsKitchenHeld);
        // Resets the table like ClearOrder does, except that KeepPrintImage is left as it was.
        if (order.Status is "paid" or "cancelled")
        {
            table.OrderId = null;
            table.Amount = 0;
            table.Channel = "";
            table.HasIncoming = false;
            table.OpenedAt = "";
            table.PrintedAt = "";
            table.FrozenElapsed = "";
            table.Status = TableStatus.Blank;
            table.NotifyAmount();
            return;
        }

        table.OrderId = order.Id;
        // Total wins when positive. Total 0 with Subtotal 250 shows 250.
        table.Amount = order.Total > 0 ? order.Total : order.Subtotal;
        table.OpenedAt = OrderClock.Normalize(order.OpenedAt);
        table.PrintedAt = string.IsNullOrWhiteSpace(order.PrintedAt) ? "" : OrderClock.Normalize(order.PrintedAt);
        // An elapsed value stored on the order wins. Otherwise a printed order's timer is frozen
        // at opened-to-printed, and other orders get an empty value.
        table.FrozenElapsed = !string.IsNullOrWhiteSpace(order.Elapsed)
            ? order.Elapsed
            : order.Status == "printed" ? OrderClock.Elapsed(table.OpenedAt, table.PrintedAt) : "";
        // The status compare is exact. "pending" and any unknown status both show as Running.
        table.Status = order.Status switch
        {
            "printed" => TableStatus.Printed,
            "hold" => TableStatus.Hold,
            "pending" => TableStatus.Running,
            _ => TableStatus.Running
        };
        table.NotifyAmount();
    }

    void ClearOrder(FloorTable table)
    {
        // Also drops KeepPrintImage, which the paid/cancelled branch of ApplyOrder leaves alone.
        table.KeepPrintImage = false;
        table.Status = TableStatus.Blank;
        table.Amount = 0;
        table.OrderId = null;
        table.Channel = "";
        table.HasIncoming = false;
        table.OpenedAt = "";
        table.PrintedAt = "";
        table.FrozenElapsed = "";
        table.NotifyAmount();
    }

    static void FreezePrinted(OrderDto order)
    {
        order.OpenedAt = OrderClock.Normalize(order.OpenedAt);
        // Stamps the print time as now and stores the elapsed time, so ApplyOrder shows a stopped
        // timer from then on.
        order.PrintedAt = OrderClock.NowStamp();
        order.Elapsed = OrderClock.Elapsed(order.OpenedAt, order.PrintedAt);
    }

    static void UnfreezePrinted(OrderDto order)
    {
        // Clears both values, so the order's printed time is no longer recorded.
        order.PrintedAt = null;
        order.Elapsed = "";
    }

    void CommitFloor()
    {
        try
        {
        // The push decision is taken before saving. Layouts being applied, private mode or
        // disabled cloud sync all skip the push.
        var push = _applyingLayout == 0 && !PrivateMode && CloudSyncEnabled;
        PersistTables();
        RaiseChanged();
            // Fire-and-forget, so failures inside PushFloorNow are handled there and not by this
            // catch.
            if (push) _ = PushFloorNow();
        }
        catch (Exception ex) { AppGuard.Note(ex); }
    }

    /// <summary>
    /// Sends layout only, with no order state. Non-positive local ids go out as 0, and missing
    /// column and seat counts default to 8 and 4.
    /// </summary>
    object FloorLayoutBody() => new
    {
        sections = Rooms.Select(r => new
        {
            id = r.Id > 0 ? r.Id : 0,
            name = r.Name,
            gridCols = r.GridCols > 0 ? r.GridCols : 8,
            tables = r.Tables.Select(t => new
            {
                id = t.Id > 0 ? t.Id : 0,
                no = t.Number,
                seats = t.Seats > 0 ? t.Seats : 4
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Makes up to three attempts, 400 ms apart. A final ApiException marks the store offline, and
    /// any other final error gives up silently. On success the server's layout is merged on the UI
    /// thread.
    /// </summary>
    async Task PushFloorNow()
    {
        SqliteStore.Current.DropQueuedFloorWrites();
        var body = FloorLayoutBody();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                // The server's reply, not the body that was sent, is what gets merged. This lets
                // server-assigned ids replace local ones.
                var saved = await TablesBridge.ReplaceLayoutAsync(body).ConfigureAwait(false);
                _applyingLayout++;
                try
                {
                    OnUi(() =>
                    {
                        try
                        {
                            MergeCloudFloor(saved);
                            PersistTables();
                            RaiseChanged();
                        }
                        catch (Exception ex) { AppGuard.Note(ex); }
                    });
                }
                finally
                {
                    _applyingLayout--;
                }

                break;
            }
            catch (ApiException) when (attempt < 2)
            {
                await Task.Delay(400).ConfigureAwait(false);
            }
            catch (ApiException)
            {
                SetOnline(false);
            }
            catch (Exception) when (attempt < 2)
            {
                await Task.Delay(400).ConfigureAwait(false);
            }
            catch (Exception)
            {
                break;
            }
        }
    }

    public object ApplyCloudLayout(JsonElement? payload)
    {
        // A non-object payload, unreadable JSON or a missing Sections list leaves the floor
        // untouched. The current local tables are returned either way.
        if (payload is not { ValueKind: JsonValueKind.Object } root) return LocalTables();
        TablesResponse? incoming;
        try
        {
            incoming = JsonSerializer.Deserialize<TablesResponse>(root.GetRawText(), Json);
        }
        catch
        {
            return LocalTables();
        }

        if (incoming?.Sections == null) return LocalTables();

        _applyingLayout++;
        try
        {
            OnUi(() =>
            {
                try
                {
                    MergeCloudFloor(incoming);
                    PersistTables();
                    RaiseChanged();
                }
                catch (Exception ex) { AppGuard.Note(ex); }
            });
        }
        finally
        {
            _applyingLayout--;
        }

        return LocalTables();
    }

    /// <summary>
    /// Update sections/tables in place instead of rebuilding Rooms.
    /// </summary>
    void MergeCloudFloor(TablesResponse cloud)
    {
        // Each cloud section claims at most one room. usedRooms stops two sections from landing on
        // the same room, and the room's id and name are then overwritten with the cloud values.
        var usedRooms = new HashSet<RoomSection>();
        foreach (var section in cloud.Sections)
        {
            // Match the same section by id, then by name.
            var room = Rooms.FirstOrDefault(r => !usedRooms.Contains(r) && section.Id > 0 && r.Id == section.Id)
                       ?? Rooms.FirstOrDefault(r => !usedRooms.Contains(r) && string.Equals(r.Name, section.Name, StringComparison.OrdinalIgnoreCase))
                        // only adopt a leftover room when it is clearly the same room: it must hold
                        // exactly the same table numbers, otherwise keep them apart.
                       ?? SoleSectionByNumbers(usedRooms, section);
            // An unmatched section becomes a new room. Its Id is set just below from the cloud
            // section.
            if (room == null)
            {
                room = new RoomSection
                {
                    Name = section.Name,
                    GridCols = section.GridCols > 0 ? section.GridCols : 8
                };
                Rooms.Add(room);
            }

            usedRooms.Add(room);
            room.Id = section.Id;
            room.Name = section.Name;
            if (section.GridCols > 0) room.GridCols = section.GridCols;

            var usedTables = new HashSet<FloorTable>();
            // Tables are matched by cloud id first, then by an unclaimed table with the same
            // number. A last fallback can reuse an already claimed table with that number, which
            // DedupeRoom tidies afterwards.
            foreach (var remote in section.Tables)
            {
                var table = room.Tables.FirstOrDefault(x => !usedTables.Contains(x) && remote.Id > 0 && x.Id == remote.Id)
                            ?? room.Tables.FirstOrDefault(x => !usedTables.Contains(x) && x.Number == remote.No)
                            ?? room.Tables.FirstOrDefault(x => remote.No > 0 && x.Number == remote.No);

                if (table == null)
                {
                    table = new FloorTable
                    {
                        Number = remote.No,
                        Seats = remote.Seats > 0 ? remote.Seats : 4,
                        Zone = section.Name
                    };
                    room.Tables.Add(table);
                }

                usedTables.Add(table);
                // Takes the cloud id when no other table has it, and retargets stored data from
                // the old id. A table with id -3 matched to free cloud id 42 gives
                // RetargetTable(-3, 42).
                if (remote.Id > 0 && !FloorTableIdUsed(remote.Id, table))
                {
                    if (table.Id != remote.Id)
                        SqliteStore.Current.RetargetTable(table.Id, remote.Id);
                    table.Id = remote.Id;
                }
                else if (table.Id == 0 || FloorTableIdUsed(table.Id, table))
                {
                    // the cloud didn't identify it (or pointed the same id at another table) — give
                    // this table its own id so it doesn't collide.
                    table.Id = NextFreeFloorTableId();
                }

                table.Number = remote.No;
                if (remote.Seats > 0) table.Seats = remote.Seats;
                table.Zone = section.Name;
            }

            // Drop local tables the cloud no longer has, but only if nothing is on them.
            foreach (var extra in room.Tables.Where(x => !usedTables.Contains(x)).ToList())
                if (extra.Status == TableStatus.Blank && !(extra.OrderId is > 0))
                    room.Tables.Remove(extra);

            // Removes blank duplicates left by the number fallback above.
            room.RefreshCount();
            DedupeRoom(room);
        }

        // Rooms the cloud no longer lists are removed only when every table is blank with no
        // order.
        foreach (var room in Rooms.Where(r => !usedRooms.Contains(r)).ToList())
            if (!room.Tables.Any(t => t.Status != TableStatus.Blank || t.OrderId is > 0))
                Rooms.Remove(room);

        RefreshBookedDots();
    }

    bool FloorTableIdUsed(int id, FloorTable except)
    {
        // Zero counts as used, so a table is never left with id 0.
        if (id == 0) return true;
        foreach (var r in Rooms)
            foreach (var t in r.Tables)
                if (!ReferenceEquals(t, except) && t.Id == id) return true;
        return false;
    }

    /// <summary>Pick a table id that no other table uses (local ones are negative).</summary>
    int NextFreeFloorTableId()
    {
        // Starts from the next local id and moves below every non-zero id at or under it. The
        // result never equals any existing non-zero id. Start -3 with ids 7, -3 and -5 gives -4,
        // then -6.
        var id = SqliteStore.Current.NextLocalId("tables");
        foreach (var r in Rooms)
            foreach (var t in r.Tables)
                if (t.Id != 0 && t.Id <= id) id = t.Id - 1;
        return id;
    }

    static void DedupeRoom(RoomSection room)
    {
        // Keeps the first table seen for each number. Later copies and numbers below 1 are removed
        // only when blank with no order, so an occupied duplicate stays.
        var seen = new HashSet<int>();
        foreach (var t in room.Tables.ToList())
        {
            if (t.Number < 1)
            {
                if (t.Status == TableStatus.Blank && t.OrderId is null or 0) room.Tables.Remove(t);
                continue;
            }

            if (!seen.Add(t.Number) && t.Status == TableStatus.Blank && t.OrderId is null or 0)
                room.Tables.Remove(t);
        }

        room.RefreshCount();
    }

    /// <summary>
    /// Returns a room only when exactly one unclaimed room qualifies. Two candidates give null,
    /// which keeps ambiguous rooms apart.
    /// </summary>
    RoomSection? SoleSectionByNumbers(HashSet<RoomSection> used, TableSectionDto section)
    {
        RoomSection? match = null;
        foreach (var room in Rooms)
        {
            if (used.Contains(room) || !SameTableNumbers(room, section)) continue;
            if (match != null) return null;
            match = room;
        }
        return match;
    }

    static bool SameTableNumbers(RoomSection room, TableSectionDto section)
    {
        // Compares the distinct positive numbers as sorted sets, so local {1,2,2,3} matches remote
        // {3,1,2}. A room with no numbered tables never matches.
        var localNos = room.Tables.Select(t => t.Number).Where(n => n > 0).Distinct().OrderBy(n => n).ToArray();
        var remoteNos = section.Tables.Select(t => t.No).Where(n => n > 0).Distinct().OrderBy(n => n).ToArray();
        return localNos.Length > 0 && localNos.SequenceEqual(remoteNos);
    }

    TablesResponse BuildTablesDto()
    {
        // A full snapshot that includes order state and keeps negative local ids, unlike
        // FloorLayoutBody.
        return new TablesResponse
        {
            Sections = Rooms.Select(r => new TableSectionDto
            {
                Id = r.Id,
                Name = r.Name,
                GridCols = r.GridCols > 0 ? r.GridCols : 8,
                Tables = r.Tables.Select(t => new TableDto
                {
                    Id = t.Id,
                    No = t.Number,
                    Seats = t.Seats,
                    Status = t.Status switch
                    {
                        TableStatus.Running => "running",
                        TableStatus.Printed => "printed",
                        TableStatus.Hold => "hold",
                        _ => "blank"
                    },
                    Amount = t.Amount,
                    OrderId = t.OrderId,
                    OpenedAt = t.OpenedAt ?? "",
                    PrintedAt = t.PrintedAt ?? "",
                    Elapsed = t.FrozenElapsed ?? ""
                }).ToList()
            }).ToList()
        };
    }

    void PersistTables(bool announce = true)
    {
        // Always saved to SQLite. Publishing is skipped while a peer update is being applied or
        // when announce is false, which stops echoes between peers. Relay errors are ignored.
        var body = BuildTablesDto();
        SqliteStore.Current.SaveTables(body);
        if (_peerApply > 0 || !announce) return;
        try { RelayClient.Current.PublishEvent("tables.updated", body); } catch { }
    }

}
