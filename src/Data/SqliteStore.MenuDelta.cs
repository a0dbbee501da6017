/*
 * Keeps the store's menu in step with a client and edits the menu and stock tables, with each
 * public method taking the `_gate` lock and opening its own connection. The client reports the
 * category and item ids it already holds. MenuDelta sends back every row that is unsynced or
 * missing on the client, plus ids to delete. The client then calls AckMenuSync, which sets
 * captain_sync and removes the consumed drop records. The authoring methods reset captain_sync to
 * 0 or write menu_sync_drops rows, so the next delta carries their changes.
 */
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// A category or item is left out only when both conditions hold: its captain_sync is 1 and the
    /// client listed its id. For example, an item with captain_sync 0 is sent even if the client
    /// already holds it. The result is an anonymous object ready for serialization.
    /// </summary>
    public object MenuDelta(IReadOnlyCollection<int> haveCategories, IReadOnlyCollection<int> haveItems)
    {
        lock (_gate)
        {
            using var c = Open();
            var cats = new HashSet<int>(haveCategories);
            var items = new HashSet<int>(haveItems);
            var items2 = new List<object>();
            var cats2 = new List<object>();
            var legacyMissingItems = new List<int>();
            using (var cmd = c.CreateCommand())
            {
                // Only active categories are sent, ordered by sort_order and then id. The favorite
                // flag is always false here.
                cmd.CommandText = "SELECT id, slug, name, icon, COALESCE(group_name, ''), captain_sync FROM menu_categories WHERE is_active = 1 ORDER BY sort_order, id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var id = r.GetInt32(0);
                    if (r.GetInt32(5) == 1 && cats.Contains(id)) continue;
                    cats2.Add(new { id, slug = r.GetString(1), name = r.GetString(2), icon = r.GetString(3), group = r.GetString(4), fav = false });
                }
            }
            using (var cmd = c.CreateCommand())
            {
                // Inactive items are read as well, because they are turned into deletions further
                // down. The favorite flag comes from the LEFT JOIN on item_favorites for the
                // current outlet only. A missing category yields an empty slug.
                cmd.CommandText = @"SELECT i.id, i.category_id, COALESCE(c.slug, ''), i.name, i.base_price,
       CASE WHEN f.item_id IS NULL THEN 0 ELSE 1 END,
       i.is_active, i.captain_sync
FROM menu_items i
LEFT JOIN menu_categories c ON c.id = i.category_id
LEFT JOIN item_favorites f ON f.item_id = i.id AND f.outlet_id = $o
ORDER BY i.sort_order, i.id";
                cmd.Parameters.AddWithValue("$o", evvoVik.Bridge.AppSettings.OutletId);
                using var r = cmd.ExecuteReader();
                var wantedItems = new List<(int id, int cat, string slug, string name, decimal price, bool fav, bool active)>();
                while (r.Read())
                {
                    var id = r.GetInt32(0);
                    // Column 7 is captain_sync, so a synced item that the client already holds is
                    // skipped.
                    if (r.GetInt32(7) == 1 && items.Contains(id)) continue;
                    wantedItems.Add((id, r.GetInt32(1), r.GetString(2), r.GetString(3), r.GetDecimal(4), r.GetInt32(5) == 1, r.GetInt32(6) == 1));
                }
                // The item rows are buffered into wantedItems first, and the reader is closed
                // before any variant query runs on the same connection.
                r.Close(); // single reader per connection — read variants after
                foreach (var w in wantedItems)
                {
                    // An inactive item is not sent as data. Its id is queued so the client deletes
                    // it instead.
                    if (!w.active) { legacyMissingItems.Add(w.id); continue; }
                    var variants = new List<object>();
                    using (var v = c.CreateCommand())
                    {
                        v.CommandText = "SELECT id, code, name, price FROM item_variants WHERE item_id = $i ORDER BY sort_order, id";
                        v.Parameters.AddWithValue("$i", w.id);
                        using var vr = v.ExecuteReader();
                        while (vr.Read()) variants.Add(new { id = vr.GetInt32(0), code = vr.GetString(1), name = vr.GetString(2), price = vr.GetDecimal(3), soldOut = false });
                    }
                    items2.Add(new { id = w.id, cat = w.cat, slug = w.slug, name = w.name, price = w.price, fav = w.fav, active = w.active, soldOut = false, variants });
                }
            }
            // The item deletions combine recorded drops, ids the client holds that no longer exist
            // locally, and the inactive items. The loop adds each inactive id only once.
            var drops = MenuDropIds(c, "item", items, "menu_items");
            foreach (var id in legacyMissingItems)
                if (!drops.Contains(id)) drops.Add(id);
            return new
            {
                categories = cats2,
                items = items2,
                deleteCategories = MenuDropIds(c, "category", cats, "menu_categories"),
                deleteItems = drops
            };
        }
    }

    /// <summary>
    /// Applies all four updates in one transaction, so either every acknowledgement lands or none
    /// does. Ids of 0 are ignored by the helpers.
    /// </summary>
    public object AckMenuSync(IReadOnlyCollection<int> categoryIds, IReadOnlyCollection<int> itemIds,
        IReadOnlyCollection<int> deleteCategories, IReadOnlyCollection<int> deleteItems)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            MarkMenuSynced(c, "menu_categories", categoryIds);
            MarkMenuSynced(c, "menu_items", itemIds);
            ClearMenuDrops(c, "category", deleteCategories);
            ClearMenuDrops(c, "item", deleteItems);
            tx.Commit();
        }
        return new { ok = true };
    }

    /// <summary>
    /// Builds a map from item id to (captain_sync, fingerprint). The fingerprint covers name,
    /// price, category, active flag and variants. Variants are grouped by item_id in a single query
    /// first, rather than queried once per item.
    /// </summary>
    static Dictionary<int, (int synced, string finger)> ItemSyncState(SqliteConnection db)
    {
        var res = new Dictionary<int, (int, string)>();
        var variants = new Dictionary<int, List<evvoVik.Bridge.MenuVariantDto>>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT item_id, name, price FROM item_variants ORDER BY item_id, sort_order, id";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var item = r.GetInt32(0);
                if (!variants.TryGetValue(item, out var lst)) { lst = new(); variants[item] = lst; }
                lst.Add(new evvoVik.Bridge.MenuVariantDto { Name = r.GetString(1), Price = r.GetDecimal(2) });
            }
        }
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT id, captain_sync, name, base_price, category_id, is_active FROM menu_items";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt32(0);
                // When an item has no variants, vars stays null, and ItemFinger treats that as an
                // empty list.
                variants.TryGetValue(id, out var vars);
                res[id] = (r.GetInt32(1), ItemFinger(r.GetString(2), r.GetDecimal(3), r.GetInt32(4), r.GetInt32(5) == 1, vars));
            }
        }
        return res;
    }

    /// <summary>
    /// Produces name|price|category|active|variants, with every decimal in invariant culture so the
    /// separator is always a dot. Variant parts are sorted ordinally, so their stored order does
    /// not change the result. For example, Tea at 20.5 in category 3, active, with variants
    /// Small:20 and Large:30, gives "Tea|20.5|3|1|Large:30,Small:20".
    /// </summary>
    static string ItemFinger(string name, decimal price, int categoryId, bool active,
        IEnumerable<evvoVik.Bridge.MenuVariantDto>? variants)
    {
        var v = string.Join(",", (variants ?? Array.Empty<evvoVik.Bridge.MenuVariantDto>())
            .Select(x => x.Name + ":" + x.Price.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .OrderBy(x => x, StringComparer.Ordinal));
        return name + "|" + price.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|"
             + categoryId + "|" + (active ? 1 : 0) + "|" + v;
    }

    /// <summary>
    /// Both table and fingerSql are pasted into the SQL text, so they must come from code, not user
    /// input. A NULL fingerprint column becomes an empty string.
    /// </summary>
    static Dictionary<int, (int synced, string finger)> MenuSyncFingers(SqliteConnection db, string table, string fingerSql)
    {
        var res = new Dictionary<int, (int, string)>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id, captain_sync, " + fingerSql + " FROM " + table;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            res[r.GetInt32(0)] = (r.GetInt32(1), r.IsDBNull(2) ? "" : r.GetString(2));
        return res;
    }

    /// <summary>
    /// Records that an entity of the given kind was removed, so a later MenuDelta reports it. Id 0
    /// is never recorded. INSERT OR IGNORE skips a row that would conflict instead of raising an
    /// error.
    /// </summary>
    void NoteMenuDrop(SqliteConnection db, string kind, int id)
    {
        if (id == 0) return;
        Exec(db, "INSERT OR IGNORE INTO menu_sync_drops (kind, entity_id) VALUES ($k,$id)",
            ("$k", kind), ("$id", id));
    }

    /// <summary>
    /// Returns recorded drops of this kind, plus any id in `have` that is absent from the table.
    /// For example, if the client has {4,7} and the table holds {4}, then 7 is returned. Duplicates
    /// collapse in the set, and the list order is not defined.
    /// </summary>
    static List<int> MenuDropIds(SqliteConnection db, string kind, HashSet<int> have, string table)
    {
        var drops = new HashSet<int>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT entity_id FROM menu_sync_drops WHERE kind = $k";
            cmd.Parameters.AddWithValue("$k", kind);
            using var r = cmd.ExecuteReader();
            while (r.Read()) drops.Add(r.GetInt32(0));
        }
        // Ids the client still holds that no longer exist locally are dropped too.
        if (have.Count == 0) return drops.ToList();
        var local = new HashSet<int>();
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT id FROM " + table;
            using var r = cmd.ExecuteReader();
            while (r.Read()) local.Add(r.GetInt32(0));
        }
        foreach (var id in have)
            if (!local.Contains(id)) drops.Add(id);
        return drops.ToList();
    }

    /// <summary>
    /// Sets captain_sync to 1 so MenuDelta stops resending these rows. Repeated ids are handled
    /// once, and id 0 is skipped. The table name is concatenated into the SQL, so callers pass
    /// fixed names.
    /// </summary>
    void MarkMenuSynced(SqliteConnection db, string table, IReadOnlyCollection<int> ids)
    {
        foreach (var id in ids.Distinct())
        {
            if (id == 0) continue;
            Exec(db, "UPDATE " + table + " SET captain_sync = 1 WHERE id = $id", ("$id", id));
        }
    }

    /// <summary>
    /// Removes the acknowledged drop records, so MenuDelta no longer lists them. Repeated ids are
    /// handled once, and id 0 is skipped.
    /// </summary>
    void ClearMenuDrops(SqliteConnection db, string kind, IReadOnlyCollection<int> ids)
    {
        foreach (var id in ids.Distinct())
        {
            if (id == 0) continue;
            Exec(db, "DELETE FROM menu_sync_drops WHERE kind = $k AND entity_id = $id", ("$k", kind), ("$id", id));
        }
    }

    // ---------- menu authoring ----------

    public int? FindVariantId(int itemId, string name)
    {
        // A non-positive item id or a blank name returns null without touching the database.
        if (itemId <= 0 || string.IsNullOrWhiteSpace(name)) return null;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // The name is compared case-insensitively via SQLite's LOWER, after the input is
            // trimmed. When several variants match, only one id is returned.
            cmd.CommandText = "SELECT id FROM item_variants WHERE item_id = $i AND LOWER(name) = LOWER($n) LIMIT 1";
            cmd.Parameters.AddWithValue("$i", itemId);
            cmd.Parameters.AddWithValue("$n", name.Trim());
            var o = cmd.ExecuteScalar();
            if (o == null || o is DBNull) return null;
            var id = Convert.ToInt32(o);
            return id <= 0 ? null : id;
        }
    }

    /// <summary>Next POS item code for this branch.</summary>
    public int NextItemCode()
    {
        // Backfills missing codes before reading the maximum, so the returned code is above every
        // assigned one. For example, if the highest code is 41, the result is 42. The value is not
        // reserved, so two calls without an insert in between return the same number.
        lock (_gate)
        {
            using var db = Open();
            EnsureItemCodes(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(MAX(item_code), 0) FROM menu_items";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) + 1;
        }
    }

    static void EnsureItemCodes(SqliteConnection db)
    {
        // Adds the column with default 0 when it is absent, which leaves every existing row
        // needing a code.
        EnsureColumn(db, "menu_items", "item_code", "INTEGER NOT NULL DEFAULT 0");
        var missing = new List<int>();
        using (var cmd = db.CreateCommand())
        {
            // Rows without a code are numbered in menu order, meaning sort_order and then id.
            cmd.CommandText = "SELECT id FROM menu_items WHERE item_code <= 0 ORDER BY sort_order, id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) missing.Add(r.GetInt32(0));
        }
        if (missing.Count == 0) return;
        var next = 1;
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT COALESCE(MAX(item_code), 0) FROM menu_items";
            next = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) + 1;
        }
        // Codes continue after the current maximum. For example, with a maximum of 10 and missing
        // ids [5,2], item 5 gets 11 and item 2 gets 12. The item_code <= 0 guard keeps the update
        // from overwriting a code that is already set.
        foreach (var id in missing)
        {
            Exec(db, "UPDATE menu_items SET item_code = $c WHERE id = $id AND item_code <= 0", ("$c", next), ("$id", id));
            next++;
        }
    }

    public bool HasMenu()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM menu_items";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
        }
    }

    /// <summary>
    /// Inserts or updates a menu item, replacing its variants and favorite flag.
    /// </summary>
    public void UpsertMenuItem(int id, int categoryId, string name, decimal price,
        IEnumerable<evvoVik.Bridge.MenuVariantDto> variants, bool fav)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // A new item gets sort_order equal to its id and is_active 1. An update keeps
            // sort_order and is_active but resets captain_sync to 0, so the change is resent on
            // the next delta.
            Exec(c, @"INSERT INTO menu_items (id, category_id, name, base_price, sort_order, is_active, captain_sync)
VALUES ($id,$c,$n,$p,$s,1,0)
ON CONFLICT(id) DO UPDATE SET
  name = excluded.name,
  base_price = excluded.base_price,
  category_id = excluded.category_id,
  captain_sync = 0",
                ("$id", id), ("$c", categoryId), ("$n", Req(name, "Item")), ("$p", price), ("$s", id));
            // The variants are fully replaced: the old rows are deleted, then the given list is
            // inserted in order.
            Exec(c, "DELETE FROM item_variants WHERE item_id = $i", ("$i", id));
            int n = 1;
            foreach (var v in variants)
            {
                // A variant with no positive Id gets a fresh local id.
                int vid = v.Id > 0 ? v.Id : NextLocalIdUnlocked(c, "item_variants");
                // The code uses v.Code, or v.Name when Code is null or empty. The "v" + n
                // candidate uses n before the increment in the last argument, because C# evaluates
                // arguments left to right. For example, the second variant gets "v2" and
                // sort_order 2.
                Exec(c, "INSERT INTO item_variants (id, item_id, code, name, price, sort_order) " +
                         "VALUES ($id,$item,$code,$n,$p,$s)",
                    ("$id", vid), ("$item", id),
                    ("$code", Req(string.IsNullOrEmpty(v.Code) ? v.Name : v.Code, "v" + n)),
                    ("$n", Req(v.Name, "Variant")), ("$p", v.Price), ("$s", n++));
            }
            // The favorite flag is stored per outlet and is set to match `fav` within the same
            // transaction.
            if (fav)
                Exec(c, "INSERT OR IGNORE INTO item_favorites (outlet_id, item_id) VALUES ($o,$i)",
                    ("$o", evvoVik.Bridge.AppSettings.OutletId), ("$i", id));
            else
                Exec(c, "DELETE FROM item_favorites WHERE outlet_id = $o AND item_id = $i",
                    ("$o", evvoVik.Bridge.AppSettings.OutletId), ("$i", id));
            // If any step throws, the transaction is disposed without Commit and none of the item,
            // variant or favorite changes persist.
            tx.Commit();
        }
    }

    public int InsertCategory(string name, int menuId = 0, string menuName = "", int kotPrinterId = 0)
    {
        lock (_gate)
        {
            using var c = Open();
            // The new id comes from NextLocalIdUnlocked, which runs under the lock already held
            // here.
            var id = NextLocalIdUnlocked(c, "menu_categories");
            // The slug is the lowercased, trimmed name with spaces turned into underscores, and
            // the id is appended to it. For example, "Hot Drinks" with id 12 becomes
            // "hot_drinks12". Math.Abs keeps the sort key non-negative for any id.
            var slug = name.Trim().ToLowerInvariant().Replace(' ', '_');
            Exec(c, "INSERT INTO menu_categories (id, outlet_id, slug, name, icon, sort_order, is_active, group_name, menu_id, kot_printer_id) VALUES ($id,$o,$slug,$n,'fa-utensils',$s,1,$g,$m,$k)",
                ("$id", id), ("$o", evvoVik.Bridge.AppSettings.OutletId), ("$slug", slug + id), ("$n", name),
                ("$s", Math.Abs(id)), ("$g", menuName.Trim()), ("$m", menuId), ("$k", kotPrinterId));
            return id;
        }
    }

    public void DeleteCategory(int id)
    {
        // Id 0 is ignored.
        if (id == 0) return;
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // A note is written only when the category exists and has a non-empty name.
            var catName = ReadText(c, "SELECT COALESCE(name, '') FROM menu_categories WHERE id = $id", "$id", id);
            if (catName.Length > 0)
                WriteOwnerData(c, "deleted", "Menu", catName, "Category and its items were removed");
            // Drops are recorded before any row is deleted, because the item ids can only be read
            // while the items still exist.
            using (var items = c.CreateCommand())
            {
                items.CommandText = "SELECT id FROM menu_items WHERE category_id = $id"; items.Parameters.AddWithValue("$id", id);
                using var ir = items.ExecuteReader();
                while (ir.Read()) NoteMenuDrop(c, "item", ir.GetInt32(0));
            }
            NoteMenuDrop(c, "category", id);
            // Variants and favorites are deleted before the items, because their subqueries locate
            // the rows through menu_items.category_id.
            Exec(c, "DELETE FROM item_variants WHERE item_id IN (SELECT id FROM menu_items WHERE category_id = $id)", ("$id", id));
            Exec(c, "DELETE FROM item_favorites WHERE item_id IN (SELECT id FROM menu_items WHERE category_id = $id)", ("$id", id));
            Exec(c, "DELETE FROM menu_items WHERE category_id = $id", ("$id", id));
            Exec(c, "DELETE FROM menu_categories WHERE id = $id", ("$id", id));
            tx.Commit();
        }
    }

    /// <summary>
    /// This applies only to the current outlet. Adding a favorite twice leaves one row, because of
    /// INSERT OR IGNORE.
    /// </summary>
    public void ToggleFavorite(int itemId, bool fav)
    {
        lock (_gate)
        {
            using var c = Open();
            if (fav)
                Exec(c, "INSERT OR IGNORE INTO item_favorites (outlet_id, item_id) VALUES ($o,$i)", ("$o", evvoVik.Bridge.AppSettings.OutletId), ("$i", itemId));
            else
                Exec(c, "DELETE FROM item_favorites WHERE outlet_id = $o AND item_id = $i", ("$o", evvoVik.Bridge.AppSettings.OutletId), ("$i", itemId));
        }
    }

    public List<int> FavoriteItemIds()
    {
        lock (_gate)
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            // Ids are collected across all outlets, with duplicates and non-positive ids removed.
            cmd.CommandText = "SELECT DISTINCT item_id FROM item_favorites WHERE item_id > 0";
            var ids = new List<int>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt32(0));
            return ids;
        }
    }

    public void EnsureFavorite(int itemId)
    {
        // Non-positive item ids are ignored. When OutletId is not positive, outlet 1 is used
        // instead.
        if (itemId <= 0) return;
        lock (_gate)
        {
            using var c = Open();
            Exec(c, "INSERT OR IGNORE INTO item_favorites (outlet_id, item_id) VALUES ($o,$i)",
                ("$o", evvoVik.Bridge.AppSettings.OutletId > 0 ? evvoVik.Bridge.AppSettings.OutletId : 1),
                ("$i", itemId));
        }
    }

    /// <summary>
    /// Maps a stock DTO to SQL parameters. A blank Unit becomes "pcs", and null text fields become
    /// empty strings. AutoManage is stored as 1 or 0.
    /// </summary>
    static (string, object)[] StockArgs(int id, evvoVik.Bridge.StockItemDto i) => new[]
    {
        ("$id", (object)id), ("$o", evvoVik.Bridge.AppSettings.OutletId),
        ("$n", i.Name.Trim()), ("$u", string.IsNullOrWhiteSpace(i.Unit) ? "pcs" : i.Unit.Trim()),
        ("$q", i.Qty), ("$m", i.MinQty), ("$cat", (i.Category ?? "").Trim()),
        ("$d", (i.Description ?? "").Trim()), ("$cp", i.CostPrice),
        ("$s", (i.Supplier ?? "").Trim()), ("$mid", i.MenuItemId),
        ("$auto", (object)(i.AutoManage ? 1 : 0))
    };

    // Replaces all stock items; links to menu items are carried over the rewrite.
    public void SaveStock(IEnumerable<evvoVik.Bridge.StockItemDto> items,
                          IEnumerable<evvoVik.Bridge.StockCategoryDto>? categories = null)
    {
        lock (_gate)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            // The menu links are read before the tables are emptied, because deleting the rows
            // would lose them. They are written back after the new rows are inserted.
            var preserved = ReadMenuLinks(c);
            // Stock moves are cleared together with the items.
            Exec(c, "DELETE FROM stock_moves");
            Exec(c, "DELETE FROM stock_items");
            foreach (var i in items)
                Exec(c, "INSERT INTO stock_items (id, outlet_id, name, unit, qty, min_qty, is_active, category, description, cost_price, supplier, menu_item_id, auto_manage) VALUES ($id,$o,$n,$u,$q,$m,1,$cat,$d,$cp,$s,$mid,$auto)", StockArgs(i.Id, i));
            RestoreMenuLinks(c, preserved);
            // When categories is null, the existing stock categories are left as they are.
            if (categories != null)
            {
                // Full replace, same as stock items.
                Exec(c, "DELETE FROM stock_categories");
                MergeStockCategoriesUnlocked(c, categories);
            }
            // Everything from the deletes to the category merge commits together, or none of it
            // does.
            tx.Commit();
        }
    }
}
