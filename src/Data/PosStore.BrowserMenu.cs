/*
 * Moves, holds and places waiter orders on floor tables, and applies browser menu edits to the
 * in-memory menu. Table lookups and changes to the Rooms, Menu, Categories and MenuGroups
 * collections run inside OnUi, while most SQLite reads and writes happen outside it. After a
 * change, the code saves tables or menu with PersistTables or PersistMenu, and table changes also
 * call RaiseChanged; relay events are then published, and publish failures are ignored.
 * FindFloorTable is the shared resolver: it matches the stable id first, or a table number only
 * when that number is unique across rooms. The browser menu entry points wrap their *Ui
 * counterparts in OnUi and return an anonymous result object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;
using QRCoder;

namespace evvoVik.Data;

/// <summary>Observable POS data, populated from SQLite and persisted back on changes.</summary>
public sealed partial class PosStore
{
    /// <summary>
    /// Both tables are resolved in one UI pass. The move is rejected when the source is missing,
    /// the destination is missing, both are the same table, or the destination is busy.
    /// </summary>
    public OrderDto MoveLocalOrder(int fromTableId, int fromTableNo, int toTableId, int toTableNo)
    {
        RequireClaimedRestaurant();
        FloorTable? source = null, dest = null;
        OnUi(() =>
        {
            source = FindFloorTable(fromTableId, fromTableNo);
            dest = FindFloorTable(toTableId, toTableNo);
        });
        if (source is null) throw new InvalidOperationException("Table not found.");
        if (dest is null) throw new InvalidOperationException("Choose an empty table.");
        if (source.Id == dest.Id && source.Number == dest.Number)
            throw new InvalidOperationException("Choose a different table.");
        // A table that looks free on the floor is still rejected when SQLite holds an open order
        // for it with status running, printed, pending or hold.
        if (dest.Status is TableStatus.Hold or TableStatus.Running || dest.OrderId is > 0)
            throw new InvalidOperationException("That table is not empty.");
        var destOrder = SqliteStore.Current.LoadOpenOrder(dest.Id, dest.Number);
        if (destOrder is not null && destOrder.Status is "running" or "printed" or "pending" or "hold")
            throw new InvalidOperationException("That table is not empty.");

        // A non-zero OrderId on the source table is used to load the order directly; otherwise the
        // open order is looked up by the table's id and number.
        var order = source.OrderId is not (null or 0)
            ? SqliteStore.Current.LoadOrder(source.OrderId.Value)
            : SqliteStore.Current.LoadOpenOrder(source.Id, source.Number);
        if (order is null || order.Status is "paid" or "cancelled")
            throw new InvalidOperationException("This table has no order to move.");

        var destTableId = dest.Id != 0 ? dest.Id : 0;
        SqliteStore.Current.MoveOrderTable(order.Id, destTableId, dest.Number);
        // A table id of 0 is kept as null on the DTO, matching how new orders store a missing
        // table id.
        order.TableId = destTableId == 0 ? null : destTableId;
        order.TableNo = dest.Number;

        // The source is cleared before the destination is filled, and both are saved in the same
        // UI pass, so the floor never shows the order on two tables.
        OnUi(() =>
        {
            ClearOrder(source);
            ApplyOrder(dest, order);
            PersistTables();
            RaiseChanged();
        });

        // The move is already stored in SQLite, so a relay failure does not undo it or reach the
        // caller.
        try
        {
            RelayClient.Current.PublishEvent("tables.updated", LocalTables());
            RelayClient.Current.PublishEvent("order.updated", new { order.Id, order.Status, order });
        }
        catch { /* non-fatal */ }
        return order;
    }

    /// <summary>
    /// Merges incoming lines into the table's open order, or starts a new order when none is open,
    /// and always leaves it with status "hold".
    /// </summary>
    OrderDto HoldLocalOrder(CreateOrderPayload body, string? idempotencyKey, string? deviceId)
    {
        FloorTable? table = null;
        OnUi(() => table = FindFloorTable(body.TableId, body.TableNo));

        // When no floor table resolves, the payload's table id (0 when null) and number are used
        // for the SQLite lookup.
        var order = table is null
            ? SqliteStore.Current.LoadOpenOrder(body.TableId.GetValueOrDefault(), body.TableNo)
            : SqliteStore.Current.LoadOpenOrder(table.Id, table.Number);

        // A table whose only order is paid, cancelled or absent needs at least one line; an empty
        // payload fails here instead of creating an empty order.
        if ((order is null || order.Status is "paid" or "cancelled") && body.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("add_items_first"));

        if (order is not null && order.Status is not ("paid" or "cancelled"))
        {
            if (body.Items.Count > 0)
                MergeIncomingItems(order.Items, ResolvePayloadLines(body.Items));
            order.Status = "hold";
            // The waiter name is replaced only when a non-blank name resolves, and a captain code,
            // once set, is never overwritten.
            var waiterOnUpdate = ResolveWaiterName(deviceId, body.WaiterName);
            if (!string.IsNullOrWhiteSpace(waiterOnUpdate))
                order.WaiterName = waiterOnUpdate;
            if (string.IsNullOrWhiteSpace(order.CaptainCode))
                order.CaptainCode = CaptainCodeFor(deviceId, body.CaptainCode);
            Recalc(order);
        }
        else
        {
            var lines = ResolvePayloadLines(body.Items);
            // The table id comes from the resolved table when its id is non-zero, else from a
            // non-zero payload id, else it is null.
            order = new OrderDto
            {
                Id = SqliteStore.Current.NextLocalId("orders"),
                TableId = table is { Id: not 0 } ? table.Id : body.TableId is not (null or 0) ? body.TableId : null,
                TableNo = table?.Number ?? body.TableNo,
                Status = "hold",
                Type = string.IsNullOrWhiteSpace(body.Type) ? "dine_in" : body.Type,
                Channel = "waiter",
                OrderNo = SqliteStore.Current.NextOrderNo(),
                OpenedAt = OrderClock.NowStamp(),
                OutletName = AppSettings.OutletName,
                OutletPhone = AppSettings.OutletPhone,
                WaiterName = ResolveWaiterName(deviceId, body.WaiterName),
                CaptainCode = CaptainCodeFor(deviceId, body.CaptainCode),
                Items = lines,
            };
            Recalc(order);
        }

        // Status is set to hold both in SQLite and in memory after saving. The order is then
        // reloaded from SQLite, falling back to the in-memory copy when the load returns null.
        SqliteStore.Current.SaveOrder(order, idempotencyKey);
        SqliteStore.Current.SetOrderStatus(order.Id, "hold");
        order.Status = "hold";
        var held = SqliteStore.Current.LoadOrder(order.Id) ?? order;
        held.Status = "hold";
        KeepCaptainGuest(held, body.CustomerName, body.CustomerPhone);
        StampCaptainOffer(held, body.OfferId);
        SyncTableUi(held);
        try { RelayClient.Current.PublishEvent("tables.updated", LocalTables()); } catch { /* non-fatal */ }
        // The order is loaded again after the guest and offer stamps so the caller gets whatever
        // those steps stored.
        return SqliteStore.Current.LoadOrder(held.Id) ?? held;
    }

    /// <summary>
    /// Booking work runs first. Then every table already carrying this order id is refreshed, and
    /// the id or number lookup is used only when no table carries it yet.
    /// </summary>
    void SyncTableUi(OrderDto order)
    {
        StampBookedGuest(order);
        ReleaseBookingForPlacedOrder(order);
        OnUi(() =>
        {
            var targets = TablesWithOrder(order.Id);
            if (targets.Count == 0)
            {
                var fallback = FindFloorTable(order.TableId, order.TableNo ?? 0);
                if (fallback is not null) targets.Add(fallback);
            }

            foreach (var t in targets)
                ApplyOrder(t, order);
            PersistTables();
            RaiseChanged();
        });
    }

    /// <summary>Tables that already carry this order, keyed by id — never by raw number alone.</summary>
    List<FloorTable> TablesWithOrder(int orderId)
    {
        var list = new List<FloorTable>();
        // An id of 0 returns early so unsaved orders never match tables whose OrderId is 0.
        if (orderId == 0) return list;
        foreach (var room in Rooms)
            foreach (var t in room.Tables)
                if (t.OrderId == orderId)
                    list.Add(t);
        return list;
    }

    /// <summary>
    /// Tables are saved and listeners notified even when no table matches, so callers need not
    /// check the lookup.
    /// </summary>
    void ClearTableUi(OrderDto order)
    {
        OnUi(() =>
        {
            var table = FindFloorTable(order.TableId, order.TableNo ?? 0);
            if (table is not null) ClearOrder(table);
            PersistTables();
            RaiseChanged();
        });
    }

    /// <summary>Find a table in one named section.</summary>
    FloorTable? FindFloorTableInSection(string? section, int tableNo)
    {
        // Section names are compared trimmed and case-insensitive, and every room with that name
        // is scanned.
        if (tableNo <= 0 || string.IsNullOrWhiteSpace(section)) return null;
        FloorTable? sameRoom = null;
        foreach (var room in Rooms)
        {
            if (!string.Equals(room.Name?.Trim(), section.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var t in room.Tables)
                if (t.Number == tableNo)
                {
                    // The same number twice in matching rooms returns null rather than picking
                    // one.
                    if (sameRoom is not null) return null;
                    sameRoom = t;
                }
        }
        return sameRoom;
    }

    /// <summary>Resolve the table a waiter tapped: prefer the stable table id; only fall back to the
    /// printed number when that number is unique across rooms (numbers restart per room).</summary>
    FloorTable? FindFloorTable(int? tableId, int tableNo)
    {
        // A non-zero id is matched by id alone. An unknown id returns null and never falls back to
        // the number.
        if (tableId is not (null or 0))
        {
            foreach (var room in Rooms)
                foreach (var t in room.Tables)
                    if (t.Id == tableId.Value)
                        return t;
            return null;
        }
        if (tableNo <= 0) return null;
        FloorTable? match = null;
        foreach (var room in Rooms)
            foreach (var t in room.Tables)
                if (t.Number == tableNo)
                {
                    // For example, table 3 in two rooms yields null, while a table 7 found in only
                    // one room is returned.
                    if (match is not null) return null;
                    match = t;
                }
        return match;
    }

    /// <summary>
    /// Builds held kitchen lines from payload items, taking names and prices from the stored menu
    /// snapshot.
    /// </summary>
    List<OrderLineDto> ResolvePayloadLines(IEnumerable<OrderLinePayload> items)
    {
        var snapshot = SqliteStore.Current.LoadMenu();
        var menu = snapshot.Items;
        // When the SQLite menu is empty, the in-memory Menu is copied into DTOs. Variant codes
        // that are not numeric get id 0 but keep their code.
        if (menu.Count == 0)
            OnUi(() => menu = Menu.Select(m => new MenuItemDto
            {
                Id = m.Id, Name = m.Name, Price = m.Price, Cat = m.CategoryId,
                CategoryId = m.CategoryDbId, Active = m.IsActive, Fav = m.IsFavorite,
                Variants = m.Variants.Select(v => new MenuVariantDto
                {
                    Id = int.TryParse(v.Id, out var vid) ? vid : 0,
                    Code = v.Id,
                    Name = v.Name, Price = v.Price,
                }).ToList(),
            }).ToList());

        var lines = new List<OrderLineDto>();
        foreach (var it in items)
        {
            // Lines with zero or negative quantity are dropped without error.
            if (it.Qty <= 0) continue;

            // A positive ItemId is tried first. If it finds nothing, the name is matched
            // case-insensitive against Name, or the English entry of Names when Name is null.
            var found = (it.ItemId > 0 ? menu.FirstOrDefault(m => m.Id == it.ItemId) : null)
                ?? (string.IsNullOrWhiteSpace(it.Name) ? null : menu.FirstOrDefault(m =>
                    string.Equals(m.Name ?? Str(m.Names, "en"), it.Name, StringComparison.OrdinalIgnoreCase)));

            // Unknown items are kept as free lines priced from the payload, or 0. Only a line with
            // no price, no name and no positive id is rejected; for example, {ItemId 0, Name
            // "Chai", Price null} becomes "Chai" at 0.
            if (found is null)
            {
                var fallbackName = string.IsNullOrWhiteSpace(it.Name) ? $"Item {it.ItemId}" : it.Name.Trim();
                if (it.Price is null && string.IsNullOrWhiteSpace(it.Name) && it.ItemId <= 0)
                    throw new InvalidOperationException($"Unknown menu item: {fallbackName}");
                lines.Add(new OrderLineDto
                {
                    ItemId = it.ItemId,
                    VariantId = it.VariantId,
                    Name = fallbackName,
                    VariantName = it.VariantName,
                    Price = it.Price ?? 0m,
                    Qty = it.Qty,
                    Note = it.Note ?? "",
                    KitchenStatus = "held",
                });
                continue;
            }

            MenuVariantDto? variant = null;
            // The variant is matched by non-zero id first, then by name case-insensitive.
            if (it.VariantId is int vid && vid != 0)
                variant = found.Variants.FirstOrDefault(v => v.Id == vid);
            if (variant is null && !string.IsNullOrWhiteSpace(it.VariantName))
                variant = found.Variants.FirstOrDefault(v => string.Equals(v.Name, it.VariantName, StringComparison.OrdinalIgnoreCase));

            // For matched items the payload price is ignored: the price is the variant's, else the
            // item's. The payload's VariantId is kept when the matched variant has no positive id.
            lines.Add(new OrderLineDto
            {
                ItemId = found.Id,
                VariantId = variant?.Id > 0 ? variant.Id : it.VariantId,
                Name = found.Name,
                VariantName = variant?.Name ?? it.VariantName,
                Price = variant?.Price ?? found.Price,
                Qty = it.Qty,
                Note = it.Note ?? "",
                KitchenStatus = "held",
            });
        }
        // Reached when every item was skipped for quantity, so a payload of only zero-quantity
        // lines fails here.
        if (lines.Count == 0)
            throw new InvalidOperationException(Loc.T("add_items_first"));
        return lines;
    }

    /// <summary>
    /// The *Ui methods touch UI-bound collections, so they run through OnUi. A null result is
    /// returned as an empty object.
    /// </summary>
    public object? ApplyBrowserMenuItem(JsonElement? payload, int id = 0)
    {
        object? result = null;
        OnUi(() => result = ApplyBrowserMenuItemUi(payload, id));
        return result ?? new { };
    }

    public object? ApplyBrowserMenuCategory(JsonElement? payload)
    {
        object? result = null;
        OnUi(() => result = ApplyBrowserMenuCategoryUi(payload));
        return result ?? new { };
    }

    public object? ApplyBrowserMenuGroup(JsonElement? payload)
    {
        object? result = null;
        OnUi(() => result = ApplyBrowserMenuGroupUi(payload));
        return result ?? new { };
    }

    public object ApplyBrowserMenuImport(JsonElement? payload)
    {
        // Each rejection happens before ReplaceMenuFromServer, so a bad file leaves the current
        // menu unchanged.
        if (!payload.HasValue || payload.Value.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("No menu items found in this file. The current menu was not changed.");
        var root = JsonSerializer.Deserialize<MenuResponse>(payload.Value, Json)
            ?? throw new InvalidOperationException("No menu items found in this file. The current menu was not changed.");
        if (root.Items is null || root.Items.Count == 0)
            throw new InvalidOperationException("No menu items found in this file. The current menu was not changed.");
        ReplaceMenuFromServer(root);
        // When the payload has no positive "added" count, the number of imported items is reported
        // instead.
        var added = ReadInt(payload, "added");
        if (added <= 0) added = root.Items.Count;
        return new { added, updated = ReadInt(payload, "updated"), skipped = ReadInt(payload, "skipped"), total = ReadInt(payload, "total"), menus = root.Menus?.Count ?? 0, groups = root.Menus?.Count ?? 0, categories = root.Categories.Count, imported = true, image = new { items = 0, attempted = 0, failed = 0 }, source = "pos" };
    }

    public object? DeleteBrowserMenuItem(int id)
    {
        object? result = null;
        OnUi(() =>
        {
            var item = Menu.FirstOrDefault(i => i.Id == id) ?? throw new InvalidOperationException("Item not found");
            // The price is logged with at most two decimals, so 120.50 is recorded as "₹120.5".
            SqliteStore.Current.KeepOwnerData("deleted", "Menu", item.Name, "₹" + item.Price.ToString("0.##"));
            // The item is marked inactive before removal, so any other holder of this model sees
            // it as inactive.
            item.IsActive = false;
            Menu.Remove(item);
            PersistMenu();
            result = new { id, deleted = true };
        });
        return result ?? new { ok = true };
    }

    public object? DeleteBrowserMenuCategory(int id)
    {
        object? result = null;
        OnUi(() =>
        {
            // The "all" category is excluded so it can never be deleted.
            var cat = Categories.FirstOrDefault(c => c.Id != "all" && c.DbId == id) ?? throw new InvalidOperationException("Category not found");
            SqliteStore.Current.KeepOwnerData("deleted", "Menu", cat.Name, "Category removed");
            // The loop runs backwards so RemoveAt does not shift indices still to be visited.
            // Items matching either the database id or the string id are removed.
            for (var i = Menu.Count - 1; i >= 0; i--)
            {
                var item = Menu[i];
                if (item.CategoryDbId == cat.DbId || item.CategoryId == cat.Id) Menu.RemoveAt(i);
            }
            Categories.Remove(cat);
            PersistMenu();
            result = new { id, deleted = true };
        });
        return result ?? new { ok = true };
    }

    public object? DeleteBrowserMenuGroup(int id)
    {
        object? result = null;
        OnUi(() =>
        {
            var group = MenuGroups.FirstOrDefault(m => m.Id == id) ?? throw new InvalidOperationException("Menu not found");
            SqliteStore.Current.KeepOwnerData("deleted", "Menu", group.Name, "Menu removed");
            // Category ids are collected before the categories are removed, so items can still be
            // matched to them in the next loop.
            var categoryIds = Categories.Where(c => c.Id != "all" && c.MenuId == id).Select(c => (c.Id, c.DbId)).ToList();
            for (var i = Menu.Count - 1; i >= 0; i--)
            {
                var item = Menu[i];
                if (categoryIds.Any(c => c.DbId == item.CategoryDbId || c.Id == item.CategoryId)) Menu.RemoveAt(i);
            }
            for (var i = Categories.Count - 1; i >= 0; i--)
            {
                var cat = Categories[i];
                if (cat.Id != "all" && cat.MenuId == id) Categories.RemoveAt(i);
            }
            MenuGroups.Remove(group);
            PersistMenu();
            result = new { id, deleted = true };
        });
        return result ?? new { ok = true };
    }

    object? ApplyBrowserMenuItemUi(JsonElement? payload, int id)
    {
        // An id of zero or less in the argument falls back to the payload's "id"; an id that
        // matches no item leads to creating a new one.
        if (id <= 0) id = ReadInt(payload, "id");
        // toggle_fav only flips the favorite flag, ignoring every other field in the payload.
        if (ReadFlag(payload, "toggle_fav"))
        {
            var fav = Menu.FirstOrDefault(i => i.Id == id) ?? throw new InvalidOperationException("Item not found");
            fav.IsFavorite = !fav.IsFavorite;
            RememberFavorite(fav.Id, fav.IsFavorite);
            PersistMenu();
            return new { id = fav.Id, favorite = fav.IsFavorite };
        }
        var names = ReadNames(payload);
        var name = FirstName(names, ReadString(payload, "name"));
        var categoryId = ReadInt(payload, "category_id");

        var existing = id > 0 ? Menu.FirstOrDefault(i => i.Id == id) : null;
        if (existing is null && name.Length == 0) throw new InvalidOperationException("Item name is required.");
        if (existing is null && categoryId <= 0) throw new InvalidOperationException("Category is required.");
        // An explicit category_id wins; otherwise an existing item keeps its current category. On
        // update, an unknown category_id leaves category null, so the item's category fields stay
        // as they are.
        var category = categoryId > 0 ? Categories.FirstOrDefault(c => c.Id != "all" && c.DbId == categoryId)
            : existing is not null ? Categories.FirstOrDefault(c => c.Id != "all" && (c.DbId == existing.CategoryDbId || c.Id == existing.CategoryId))
            : null;
        if (existing is null && category is null) throw new InvalidOperationException("Category is required.");

        var price = ReadDecimal(payload, "price");
        var variants = ReadVariants(payload);
        var hasActive = HasProperty(payload, "active");
        // Items are active by default when "active" is absent. When it is present, it counts as
        // true for a true flag or the number 1.
        var isActive = !hasActive || ReadFlag(payload, "active") || ReadInt(payload, "active") == 1;
        if (existing is null)
        {
            id = SqliteStore.Current.NextLocalId("menu_items");
            existing = new MenuItemModel
            {
                Id = id,
                Code = SqliteStore.Current.NextItemCode(),
                CategoryId = category?.Id ?? "",
                CategoryDbId = category?.DbId ?? categoryId,
                CategoryName = category?.Name ?? "",
                Name = name,
                Names = names,
                Price = price,
                IsActive = isActive,
                LangMode = category?.LangMode ?? "auto",
                Variants = variants,
            };
            Menu.Add(existing);
        }
        else
        {
            // The audit entry gets the old price and the price that will apply, written before any
            // field changes.
            var oldPrice = existing.Price;
            var newPrice = HasProperty(payload, "price") ? price : existing.Price;
            SqliteStore.Current.KeepOwnerData("edited", "Menu", existing.Name, "", oldPrice, newPrice);
            // A new name replaces Name and, when given, Names. Without a name, a names set alone
            // can still replace Names.
            if (name.Length > 0) { existing.Name = name; existing.Names = names ?? existing.Names; }
            else if (names is not null) existing.Names = names;
            if (HasProperty(payload, "price")) existing.Price = price;
            if (category is not null) { existing.CategoryId = category.Id; existing.CategoryDbId = category.DbId; existing.CategoryName = category.Name; existing.LangMode = category.LangMode; }
            if (HasProperty(payload, "variants")) existing.Variants = variants;
            if (hasActive) existing.IsActive = isActive;
            if (HasProperty(payload, "fav")) { existing.IsFavorite = ReadFlag(payload, "fav"); RememberFavorite(existing.Id, existing.IsFavorite); }
            existing.RefreshLang();
        }
        // Combo is read after creation so a new item's just-assigned id is passed to ReadCombo.
        if (HasProperty(payload, "combo")) existing.Combo = ReadCombo(payload, existing.Id);
        PersistMenu();
        // The response echoes the stored fields plus the presented item, built after PersistMenu.
        var item = PresentItem(existing);
        return new {
            id = existing.Id, name = existing.BaseName, name_i18n = existing.Names, price = existing.Price,
            category_id = existing.CategoryDbId,
            variants = existing.Variants.Select(v => new { id = v.Id, name = v.Name, name_i18n = v.Names, price = v.Price }).ToList(),
            active = existing.IsActive, favorite = existing.IsFavorite, item,
        };
    }
}
