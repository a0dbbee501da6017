/*
 * Persists menu-linked stock in SQLite: stock items and their movement log, loose-sale settings,
 * live-item parts, live-combo flags and manual links from menu cards to book stock. Each public
 * method takes the shared `_gate` lock and opens its own connection, and the multi-step writes in
 * MergeStock, MoveStock and SaveMenuStock run inside one transaction. The loose-sale, live and
 * link storage is created on demand before it is used, so these methods also work on a database
 * that lacks it. On a completed sale or void, ApplyLinkedBookStock looks up each line's link,
 * converts the amount into the stock item's unit and records the movement through AddStockMove.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;

namespace evvoVik.Data;

/// <summary>
/// Menu-linked stock: loose sales and stock-tracked items.
/// </summary>
public sealed partial class SqliteStore
{
    /// <summary>
    /// Merges synced stock items, with any categories merged first in the same transaction. Each
    /// item is matched to a local row by id, then by name. A matched row with a negative id is
    /// re-keyed to the incoming positive id when that id is free. Unmatched items are inserted. If
    /// anything throws, the uncommitted transaction is disposed and rolled back.
    /// </summary>
    public void MergeStock(IEnumerable<StockItemDto> items, IEnumerable<StockCategoryDto>? categories = null)
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            if (categories is not null) MergeStockCategoriesUnlocked(db, categories);
            foreach (var item in items)
            {
                // Items that are null or have a blank name are skipped and never create a row.
                if (item is null || string.IsNullOrWhiteSpace(item.Name)) continue;
                var existing = FindStockId(db, item.Id, item.Name);
                if (existing.HasValue)
                {
                    var localId = existing.Value;
                    // FindStockId returns a positive id unchanged when a row with item.Id already
                    // exists, so a negative localId here means the row was matched by name.
                    // Example: incoming Id 17 "Milk" and local row -3 "milk" resolve to -3, and
                    // that row becomes 17 if id 17 is unused.
                    if (localId < 0 && item.Id > 0)
                    {
                        // An empty name disables the name fallback, so this only checks whether
                        // the incoming id is already taken.
                        var freeId = FindStockId(db, item.Id, "");
                        if (!freeId.HasValue)
                        {
                            // Moves are re-pointed before the item id changes so the history keeps
                            // following the same row inside this transaction.
                            Exec(db, "UPDATE stock_moves SET stock_item_id = $new WHERE stock_item_id = $old", ("$new", item.Id), ("$old", localId));
                            Exec(db, "UPDATE stock_items SET id = $new WHERE id = $old", ("$new", item.Id), ("$old", localId));
                            localId = item.Id;
                        }
                    }
                    // A row still on a negative id keeps its own qty, and only rows keyed by a
                    // positive id take the incoming qty. Both branches set is_active = 1, so a
                    // merge revives a deleted row.
                    if (localId < 0)
                        Exec(db, "UPDATE stock_items SET name = $n, unit = $u, min_qty = $m, category = $cat, description = $d, cost_price = $cp, supplier = $s, is_active = 1 WHERE id = $id", StockArgs(localId, item));
                    else
                        Exec(db, "UPDATE stock_items SET name = $n, unit = $u, qty = $q, min_qty = $m, category = $cat, description = $d, cost_price = $cp, supplier = $s, is_active = 1 WHERE id = $id", StockArgs(localId, item));
                }
                else
                {
                    // New rows keep a positive incoming id, and any other id gets a fresh local
                    // id.
                    var localId = item.Id > 0 ? item.Id : NextLocalIdUnlocked(db, "stock_items");
                    Exec(db, "INSERT INTO stock_items (id, outlet_id, name, unit, qty, min_qty, is_active, category, description, cost_price, supplier, menu_item_id, auto_manage) VALUES ($id,$o,$n,$u,$q,$m,1,$cat,$d,$cp,$s,$mid,$auto)", StockArgs(localId, item));
                }
            }
            tx.Commit();
        }
    }

    /// <summary>Resolve to an existing local id. Desktop uses negative ids; sync uses positive ids.</summary>
    private static int? FindStockId(SqliteConnection db, int id, string name)
    {
        // An id of 0 means "no id", so the exact-id lookup runs only for non-zero ids.
        if (id != 0)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM stock_items WHERE id = $id LIMIT 1";
            cmd.Parameters.AddWithValue("$id", id);
            var v = cmd.ExecuteScalar();
            if (v is not null and not DBNull) return Convert.ToInt32(v);
        }
        if (string.IsNullOrWhiteSpace(name)) return null;
        using var byName = db.CreateCommand();
        // The name fallback is case-insensitive on the trimmed name, and the lowest id wins.
        // Example: rows -5 "Tea" and 12 "tea" both match "TEA ", and -5 is returned.
        byName.CommandText = "SELECT id FROM stock_items WHERE LOWER(name) = LOWER($n) ORDER BY id LIMIT 1";
        byName.Parameters.AddWithValue("$n", name.Trim());
        var hit = byName.ExecuteScalar();
        return hit is null or DBNull ? null : Convert.ToInt32(hit);
    }

    public List<StockItemDto> LoadStock()
    {
        lock (_gate)
        {
            using var db = Open();
            // Duplicates are collapsed before the query so the returned list reflects the
            // collapsed rows.
            CollapseDuplicateStock(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id, name, unit, qty, min_qty, category, description, cost_price, supplier, menu_item_id, auto_manage FROM stock_items WHERE is_active = 1 ORDER BY name";
            using var reader = cmd.ExecuteReader();
            var list = new List<StockItemDto>();
            while (reader.Read())
            {
                var q = reader.GetDecimal(3);
                var m = reader.GetDecimal(4);
                // Low is true when qty is at or below min_qty, so qty 2 with min 2 is low.
                // Nullable columns fall back to "", 0 or false.
                list.Add(new StockItemDto { Id = reader.GetInt32(0), Name = reader.GetString(1), Unit = reader.GetString(2), Qty = q, MinQty = m, Low = q <= m, Category = reader.IsDBNull(5) ? "" : reader.GetString(5), Description = reader.IsDBNull(6) ? "" : reader.GetString(6), CostPrice = reader.IsDBNull(7) ? 0m : reader.GetDecimal(7), Supplier = reader.IsDBNull(8) ? "" : reader.GetString(8), MenuItemId = reader.IsDBNull(9) ? 0 : reader.GetInt32(9), AutoManage = !reader.IsDBNull(10) && reader.GetInt32(10) != 0 });
            }
            return list;
        }
    }

    public int InsertStock(StockItemDto item)
    {
        lock (_gate)
        {
            using var db = Open();
            // The id always comes from NextLocalIdUnlocked, and item.Id is ignored.
            var id = NextLocalIdUnlocked(db, "stock_items");
            Exec(db, "INSERT INTO stock_items (id, outlet_id, name, unit, qty, min_qty, is_active, category, description, cost_price, supplier, menu_item_id, auto_manage) VALUES ($id,$o,$n,$u,$q,$m,1,$cat,$d,$cp,$s,$mid,$auto)", StockArgs(id, item));
            return id;
        }
    }

    public void UpdateStock(StockItemDto item)
    {
        lock (_gate)
        {
            using var db = Open();
            // Captures the old "name · category" text before the update so the audit entry can
            // show the previous value.
            var prev = ReadText(db, "SELECT name || ' · ' || COALESCE(category, '') FROM stock_items WHERE id = $id", "$id", item.Id);
            decimal? oldCost = null;
            using (var getCost = db.CreateCommand())
            {
                getCost.CommandText = "SELECT cost_price FROM stock_items WHERE id = $id";
                getCost.Parameters.AddWithValue("$id", item.Id);
                var v = getCost.ExecuteScalar();
                // The old cost is read before the write so the audit gets both the old and the new
                // price. It stays null when the row or its cost is missing.
                if (v is not null and not DBNull) oldCost = Convert.ToDecimal(v);
            }
            // The audit entry is written only when the previous text came back non-empty.
            if (prev.Length > 0)
                WriteOwnerData(db, "edited", "Stock", item.Name, prev, oldCost, item.CostPrice);
            // qty and is_active are not touched here. Quantities change through MoveStock, and
            // deactivation through DeleteStock.
            Exec(db, "UPDATE stock_items SET name = $n, unit = $u, min_qty = $m, category = $cat, description = $d, cost_price = $cp, supplier = $s WHERE id = $id", StockArgs(item.Id, item));
        }
    }

    public void DeleteStock(int id)
    {
        // An id of zero means "no id" and is ignored. Desktop negative ids are deactivated too.
        if (id == 0) return;
        lock (_gate)
        {
            using var db = Open();
            // The name is read before deactivation so the audit entry can name the row.
            var prev = ReadText(db, "SELECT COALESCE(name, '') FROM stock_items WHERE id = $id", "$id", id);
            if (prev.Length > 0)
                WriteOwnerData(db, "deleted", "Stock", prev, "Removed from the POS");
            // Clear the menu link too, so a deactivated row is no longer tied to a menu card.
            Exec(db, "UPDATE stock_items SET is_active = 0, menu_item_id = 0, auto_manage = 0 WHERE id = $id", ("$id", id));
        }
    }

    /// <summary>
    /// Wraps a single movement in a transaction so the qty update and its log row commit together.
    /// </summary>
    public void MoveStock(int id, string type, decimal qty, string? note)
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            MoveStockUnlocked(db, id, type, qty, note);
            tx.Commit();
        }
    }

    private static void MoveStockUnlocked(SqliteConnection db, int id, string type, decimal qty, string? note)
    {
        using var getQty = db.CreateCommand();
        getQty.CommandText = "SELECT qty FROM stock_items WHERE id = $id";
        getQty.Parameters.AddWithValue("$id", id);
        // A missing row reads as 0.
        var cur = Convert.ToDecimal(getQty.ExecuteScalar() ?? 0m);
        // "in" adds and "out" subtracts with a floor of 0. Any other type sets qty absolutely.
        // Example: qty 5 with "out" 8 gives 0, while the log row still stores the requested 8.
        if (type == "in") cur += qty;
        else if (type == "out") cur = Math.Max(0, cur - qty);
        else cur = qty;
        Exec(db, "UPDATE stock_items SET qty = $q WHERE id = $id", ("$q", cur), ("$id", id));
        // The log stores the requested qty and a local ISO-8601 "o" timestamp. A null note is
        // stored as NULL.
        Exec(db, "INSERT INTO stock_moves (stock_item_id, type, qty, note, created_at) VALUES ($i,$t,$q,$n,$c)", ("$i", id), ("$t", type), ("$q", qty), ("$n", (object?)note ?? DBNull.Value), ("$c", DateTime.Now.ToString("o")));
    }

    /// <summary>Saves a menu card’s loose-sale setting: on/off, unit and price.</summary>
    public void SaveLooseSale(int itemId, bool on, string? unit, decimal price)
    {
        // Item id 0 is ignored. Switching the setting off clears the unit but still saves the
        // price, and a negative price is clamped to 0.
        if (itemId == 0) return;
        var u = LooseSale.Norm(unit);
        if (!on) u = "";
        if (price < 0) price = 0;
        lock (_gate)
        {
            using var db = Open();
            // The columns are added on demand so the update works on a database created without
            // them.
            EnsureColumn(db, "menu_items", "loose_on", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(db, "menu_items", "loose_unit", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(db, "menu_items", "loose_price", "REAL NOT NULL DEFAULT 0");
            Exec(db, "UPDATE menu_items SET loose_on = $on, loose_unit = $u, loose_price = $p WHERE id = $id", ("$on", on ? 1 : 0), ("$u", u), ("$p", price), ("$id", itemId));
        }
    }

    /// <summary>Persists the live config for one menu item: on/off plus its named parts,
    /// without duplicates.</summary>
    public void SaveLiveItem(int itemId, bool on, System.Collections.Generic.IReadOnlyList<evvoVik.Models.LivePart> parts)
    {
        if (itemId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureLiveTables(db);
            // Parts are replaced wholesale. All existing parts go first, then the parent row is
            // either removed (off) or upserted (on) and the kept parts are inserted.
            Exec(db, "DELETE FROM menu_live_parts WHERE item_id = $i", ("$i", itemId));
            if (!on)
            {
                Exec(db, "DELETE FROM menu_live_items WHERE item_id = $i", ("$i", itemId));
                return;
            }
            Exec(db, "INSERT OR REPLACE INTO menu_live_items (item_id, live_on) VALUES ($i, 1)", ("$i", itemId));
            var sort = 1;
            // Parts are deduplicated case-insensitively on trimmed names, and the first spelling
            // is kept. sort_order counts only kept parts. Example: ["Rice", " rice", "", "Dal"]
            // stores Rice at 1 and Dal at 2.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in parts)
            {
                var n = (p.Name ?? "").Trim();
                if (n.Length == 0 || !seen.Add(n)) continue;
                // Parts are stored by name only, with part_item_id 0.
                Exec(db, "INSERT INTO menu_live_parts (item_id, part_item_id, part_name, sort_order) VALUES ($i, 0, $n, $s)",
                    ("$i", itemId), ("$n", n), ("$s", sort++));
            }
        }
    }

    public System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>> LoadLiveMap()
    {
        var map = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>>();
        lock (_gate)
        {
            using var db = Open();
            EnsureLiveTables(db);
            // Live parent ids are collected first. Part rows whose item is not live, and blank
            // names, are dropped.
            var onIds = new HashSet<int>();
            using (var o = db.CreateCommand())
            {
                o.CommandText = "SELECT item_id FROM menu_live_items WHERE live_on = 1";
                using var r = o.ExecuteReader();
                while (r.Read()) onIds.Add(r.GetInt32(0));
            }
            using var cmd = db.CreateCommand();
            // sort_order, then insertion id, sets the display order that the lists keep.
            cmd.CommandText = "SELECT item_id, part_name FROM menu_live_parts ORDER BY sort_order, id";
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var itemId = rd.GetInt32(0);
                var name = rd.IsDBNull(1) ? "" : rd.GetString(1).Trim();
                if (!onIds.Contains(itemId) || name.Length == 0) continue;
                if (!map.TryGetValue(itemId, out var list)) { list = new System.Collections.Generic.List<string>(); map[itemId] = list; }
                // Duplicates are filtered again on read, case-insensitively, so repeated stored
                // names appear once.
                if (!list.Any(row => string.Equals(row, name, System.StringComparison.OrdinalIgnoreCase)))
                    list.Add(name);
            }
            // A parent with no text rows still stays live — empty list.
            foreach (var id in onIds)
                if (!map.ContainsKey(id)) map[id] = new System.Collections.Generic.List<string>();
        }
        return map;
    }

    /// <summary>Persists whether this item is a Live Combo parent.</summary>
    public void SaveLiveCombo(int itemId, bool on)
    {
        if (itemId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            // The column is ensured before writing so older databases accept the update.
            EnsureColumn(db, "menu_items", "live_combo", "INTEGER NOT NULL DEFAULT 0");
            Exec(db, "UPDATE menu_items SET live_combo = $on WHERE id = $id", ("$on", on ? 1 : 0), ("$id", itemId));
        }
    }

    public System.Collections.Generic.HashSet<int> LoadLiveComboIds()
    {
        var ids = new System.Collections.Generic.HashSet<int>();
        lock (_gate)
        {
            using var db = Open();
            // The same column check runs before reading, so the query does not fail where
            // live_combo was never added.
            EnsureColumn(db, "menu_items", "live_combo", "INTEGER NOT NULL DEFAULT 0");
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM menu_items WHERE live_combo = 1";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) ids.Add(rd.GetInt32(0));
        }
        return ids;
    }

    private static void EnsureLiveTables(SqliteConnection db)
    {
        Exec(db, @"CREATE TABLE IF NOT EXISTS menu_live_items (
  item_id INTEGER PRIMARY KEY,
  live_on INTEGER NOT NULL DEFAULT 0
)");
        Exec(db, @"CREATE TABLE IF NOT EXISTS menu_live_parts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  item_id INTEGER NOT NULL,
  part_item_id INTEGER NOT NULL DEFAULT 0,
  part_name TEXT NOT NULL DEFAULT '',
  sort_order INTEGER NOT NULL DEFAULT 0
)");
        // CREATE TABLE IF NOT EXISTS does not alter an existing table, so this adds part_name to a
        // menu_live_parts table that exists without it.
        EnsureColumn(db, "menu_live_parts", "part_name", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>Current quantity for a menu card, or null if it is not stock-tracked.</summary>
    public (decimal Qty, bool Auto)? LoadMenuStock(int menuItemId, string name)
    {
        lock (_gate)
        {
            using var db = Open();
            // Match within the tracked set only: by menu link first, then by name ignoring case and spaces.
            using var cmd = db.CreateCommand();
            // Only active rows that are menu-linked or auto-managed qualify. A menu-link match
            // ranks before a name match, and ties go to the lowest id. A $mid of 0 disables the
            // link branch. Names are compared lowercased with spaces removed, so "Cold Coffee"
            // matches "coldcoffee".
            cmd.CommandText = @"SELECT qty, auto_manage FROM stock_items
WHERE is_active = 1 AND (menu_item_id != 0 OR auto_manage = 1)
  AND (
    ($mid != 0 AND menu_item_id = $mid)
    OR REPLACE(LOWER(name), ' ', '') = REPLACE(LOWER($n), ' ', '')
  )
ORDER BY CASE WHEN $mid != 0 AND menu_item_id = $mid THEN 0 ELSE 1 END, id
LIMIT 1";
            cmd.Parameters.AddWithValue("$mid", menuItemId);
            cmd.Parameters.AddWithValue("$n", (name ?? "").Trim());
            using var r = cmd.ExecuteReader();
            // Returns null when no tracked row matches.
            if (!r.Read()) return null;
            return (r.GetDecimal(0), r.GetInt32(1) != 0);
        }
    }

    /// <summary>Adds (or re-points) a menu card onto a stock row and records the starting level.</summary>
    public void SaveMenuStock(int menuItemId, string name, decimal qty, bool track, bool auto)
    {
        var n = (name ?? "").Trim();
        // A blank name does nothing.
        if (n.Length == 0) return;
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            var existing = FindMenuStockId(db, menuItemId, n);
            int id;
            // When tracking is turned off, the row is only unlinked, and its qty and active state
            // stay as they are.
            if (!track)
            {
                if (existing.HasValue)
                    Exec(db, "UPDATE stock_items SET menu_item_id = 0, auto_manage = 0 WHERE id = $id", ("$id", existing.Value));
                tx.Commit();
                return;
            }
            if (existing.HasValue)
            {
                id = existing.Value;
                // The level is set through a logged "set" move before the name and link are
                // re-pointed, and the row is reactivated.
                MoveStockUnlocked(db, id, "set", qty, "Menu stock");
                Exec(db, "UPDATE stock_items SET name = $n, menu_item_id = $m, auto_manage = $a, is_active = 1 WHERE id = $id", ("$n", n), ("$m", menuItemId), ("$a", auto ? 1 : 0), ("$id", id));
                HideDuplicateStock(db, id, menuItemId, n);
            }
            else
            {
                // A new row gets a local id and the "pcs" unit. Its starting level is logged
                // directly because the insert already holds the qty.
                id = NextLocalIdUnlocked(db, "stock_items");
                var item = new StockItemDto { Name = n, Unit = "pcs", Qty = qty, MenuItemId = menuItemId, AutoManage = auto };
                Exec(db, "INSERT INTO stock_items (id, outlet_id, name, unit, qty, min_qty, is_active, category, description, cost_price, supplier, menu_item_id, auto_manage) VALUES ($id,$o,$n,$u,$q,$m,1,$cat,$d,$cp,$s,$mid,$auto)", StockArgs(id, item));
                Exec(db, "INSERT INTO stock_moves (stock_item_id, type, qty, note, created_at) VALUES ($i,$t,$q,$n,$c)", ("$i", id), ("$t", "set"), ("$q", qty), ("$n", "Menu stock"), ("$c", DateTime.Now.ToString("o")));
                // Runs after the row has its final id, name and link, which are passed in.
                HideDuplicateStock(db, id, menuItemId, n);
            }
            tx.Commit();
        }
    }

    /// <summary>Saves a manual link from a menu card to a book stock item, without any typed stock movement.</summary>
    public void SaveMenuStockLink(int menuItemId, string stockName, decimal useQty, string? useUnit)
    {
        if (menuItemId == 0) return;
        var name = (stockName ?? "").Trim();
        // The unit is uppercased, and anything other than GM, KG, ML or L becomes GM. Example: "g"
        // becomes "G", which is not listed, so GM is stored.
        var unit = (useUnit ?? "").Trim().ToUpperInvariant();
        if (unit != "GM" && unit != "KG" && unit != "ML" && unit != "L") unit = "GM";
        lock (_gate)
        {
            using var db = Open();
            EnsureMenuStockLink(db);
            // A blank stock name removes the link for this menu item.
            if (name.Length == 0)
            {
                Exec(db, "DELETE FROM menu_stock_links WHERE menu_item_id = $id", ("$id", menuItemId));
                return;
            }
            // menu_item_id is the primary key, so each menu card has at most one link and saving
            // again overwrites it.
            Exec(db, @"INSERT INTO menu_stock_links (menu_item_id, stock_name, use_qty, use_unit)
VALUES ($id, $n, $q, $u)
ON CONFLICT(menu_item_id) DO UPDATE SET stock_name = $n, use_qty = $q, use_unit = $u",
                ("$id", menuItemId), ("$n", name), ("$q", useQty), ("$u", unit));
        }
    }

    public (string StockName, decimal UseQty, string UseUnit)? LoadMenuStockLink(int menuItemId)
    {
        // Id 0 never has a link.
        if (menuItemId == 0) return null;
        lock (_gate)
        {
            using var db = Open();
            EnsureMenuStockLink(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT stock_name, use_qty, use_unit FROM menu_stock_links WHERE menu_item_id = $id";
            cmd.Parameters.AddWithValue("$id", menuItemId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return (r.GetString(0), r.IsDBNull(1) ? 0m : r.GetDecimal(1), r.IsDBNull(2) ? "" : r.GetString(2));
        }
    }

    public void ApplyLinkedBookStock(IEnumerable<OrderLineDto> lines, bool restore)
    {
        foreach (var line in lines)
        {
            // Each line is handled on its own, and a failure on one line is swallowed so the rest
            // still move.
            try { MoveLinkedBookStock(line, restore); }
            catch { /* Stock links must never stop a completed sale or void. */ }
        }
    }

    private void MoveLinkedBookStock(OrderLineDto line, bool restore)
    {
        // Lines without an item id or with a non-positive qty move nothing.
        if (line.ItemId == 0 || line.Qty <= 0) return;
        var link = LoadMenuStockLink(line.ItemId);
        if (link is null || link.Value.StockName.Length == 0) return;
        // Stock is located by the linked name, and an empty unit means the stock item's unit is
        // unknown.
        var stockUnit = ItemUnit(link.Value.StockName);

        decimal consume;
        string missUnit;
        // A loose-sale quantity on the line takes priority over the link's per-item quantity.
        // Example: loose 250 GM on a line of qty 2 consumes 500 GM before conversion.
        if (line.LooseQty > 0 && !string.IsNullOrWhiteSpace(line.LooseUnit))
        {
            consume = line.LooseQty * line.Qty;
            missUnit = line.LooseUnit;
        }
        else if (link.Value.UseQty > 0)
        {
            consume = link.Value.UseQty * line.Qty;
            missUnit = link.Value.UseUnit;
        }
        else return;

        // When the stock unit is unknown, the sale unit is used, so no conversion happens.
        var fromUnit = stockUnit.Length > 0 ? stockUnit : missUnit;
        var amount = ConvertStockQty(consume, missUnit, fromUnit);
        // Units that cannot be converted give 0, and the line is skipped without recording
        // anything.
        if (amount <= 0) return;
        // Movements are dated with today's date only.
        var creditTime = DateTime.Today.ToString("yyyy-MM-dd");
        // Restoring passes the amount in the first quantity position of AddStockMove, and
        // consuming passes it in the second.
        if (restore)
            AddStockMove(creditTime, link.Value.StockName, amount, 0, 0, "", "sale", fromUnit);
        else
            AddStockMove(creditTime, link.Value.StockName, 0, amount, 0, "", "sale", fromUnit);
    }

    private static decimal ConvertStockQty(decimal amount, string from, string to)
    {
        // "G" is treated as GM. An empty unit or a non-positive amount gives 0, and equal units
        // return the amount unchanged.
        var f = (from ?? "").Trim().ToUpperInvariant();
        var t = (to ?? "").Trim().ToUpperInvariant();
        if (f == "G") f = "GM";
        if (t == "G") t = "GM";
        if (f.Length == 0 || t.Length == 0 || amount <= 0) return 0;
        if (f == t) return amount;
        // Only mass-to-mass and volume-to-volume conversions are done. Anything else, such as GM
        // to ML, returns 0.
        if ((f == "GM" || f == "KG") && (t == "GM" || t == "KG")) return LooseSale.ToUnit(amount, f, t);
        if ((f == "ML" || f == "L") && (t == "ML" || t == "L")) return LooseSale.ToUnit(amount, f, t);
        return 0;
    }

    private static void EnsureMenuStockLink(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        // The menu_item_id primary key is what the ON CONFLICT upsert in SaveMenuStockLink relies
        // on.
        Exec(db, @"CREATE TABLE IF NOT EXISTS menu_stock_links (
  menu_item_id INTEGER PRIMARY KEY,
  stock_name TEXT NOT NULL,
  use_qty REAL NOT NULL DEFAULT 0,
  use_unit TEXT NOT NULL DEFAULT 'GM'
)");
    }
}
