/*
 * Merges a menu payload (categories, items, variants and per-outlet favorites) into SQLite, reads
 * it back as a MenuResponse, keeps combo-part links, and stores numbered JSON snapshots of the
 * menu. Every public method takes the shared _gate lock and opens its own connection. MergeMenu
 * writes categories before items so that the database ids it assigns can be used to resolve item
 * categories in the same pass. LoadMenu rebuilds the response from the tables and adds combo parts
 * to it. ArchiveRunningMenu serializes LoadMenu's result into menu_versions, which
 * ListMenuVersions and LoadMenuVersion read back.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    // ---------------------------------------------------------------------------
    // Menu writes (MERGE semantics — never wipe sales-linked rows)
    // ---------------------------------------------------------------------------
    public void MergeMenu(MenuResponse data)
    {
        lock (_gate)
        {
            using var db = Open();
            // All category, item, variant and favorite writes, plus the item-code and
            // sync-revision steps, share this transaction; if anything throws before Commit,
            // disposing the transaction discards the partial merge.
            using var tx = db.BeginTransaction();

            foreach (var c in data.Categories)
            {
                // Blank names and the pseudo-category "all" (in any letter case) are never stored.
                if (string.IsNullOrWhiteSpace(c.Name) ||
                    c.Name.Equals("all", StringComparison.OrdinalIgnoreCase))
                    continue;

                // The lookup tries the positive DbId first, then a case-insensitive match on the
                // trimmed name, so a renamed category with a known id is updated rather than
                // duplicated.
                var existingId = FindCategoryId(db, c.DbId, c.Name);
                if (existingId.HasValue)
                {
                    var id = existingId.Value;
                    // group_name is only overwritten when the payload carries a non-blank menu
                    // name; an empty $g keeps the stored group.
                    Exec(db, @"UPDATE menu_categories
SET name = $n, icon = $icon, is_active = 1, captain_sync = 0,
    group_name = CASE WHEN $g != '' THEN $g ELSE group_name END,
    kot_printer_id = $k
WHERE id = $id",
                        ("$n", c.Name.Trim()),
                        ("$icon", string.IsNullOrEmpty(c.Icon) ? "fa-utensils" : c.Icon),
                        ("$g", (c.MenuName ?? "").Trim()),
                        ("$k", c.KotPrinterId),
                        ("$id", id));
                    // Writing the resolved id back into the DTO lets the item loop below find it
                    // through item.Cat, which is why categories must be merged first.
                    c.DbId = id;
                }
                else
                {
                    // A positive DbId from the payload is reused as the row id; otherwise a fresh
                    // id is taken from NextLocalIdUnlocked.
                    var nid = c.DbId > 0 ? c.DbId : NextLocalIdUnlocked(db, "menu_categories");
                    Exec(db, @"INSERT INTO menu_categories (id, outlet_id, slug, name, icon, sort_order, is_active, names_json, group_name, kot_printer_id)
VALUES ($id,$o,$slug,$n,$icon,$s,1,$names,$g,$k)",
                        ("$id", nid),
                        ("$o", AppSettings.OutletId),
                        ("$slug", string.IsNullOrEmpty(c.Id) ? "cat" + nid : c.Id),
                        ("$n", c.Name.Trim()),
                        ("$icon", string.IsNullOrEmpty(c.Icon) ? "fa-utensils" : c.Icon),
                        ("$s", Math.Abs(nid)),
                        ("$names", NamesJson(c.Names)),
                        ("$g", (c.MenuName ?? "").Trim()),
                        ("$k", c.KotPrinterId));
                    c.DbId = nid;
                }
            }

            foreach (var item in data.Items)
            {
                if (string.IsNullOrWhiteSpace(item.Name)) continue;

                // A zero CategoryId falls back to the category whose slug equals item.Cat, using
                // the DbId assigned above; no match leaves 0.
                var catId = item.CategoryId;
                if (catId == 0)
                {
                    catId = data.Categories.Find(c => c.Id == item.Cat)?.DbId ?? 0;
                }

                // Resolution goes by positive item id first, then by name within the category (see
                // FindMenuItemId).
                var existingItemId = FindMenuItemId(db, item.Id, item.Name, catId);
                if (existingItemId.HasValue)
                {
                    var id = existingItemId.Value;
                    // With no category from the payload, the row's current category_id is read so
                    // the update keeps it.
                    if (catId == 0)
                    {
                        using var qc = db.CreateCommand();
                        qc.CommandText = "SELECT category_id FROM menu_items WHERE id = $id";
                        qc.Parameters.AddWithValue("$id", id);
                        catId = Convert.ToInt32(qc.ExecuteScalar() ?? 0);
                    }

                    // The CASE guard means a category id of 0 or less never replaces the stored
                    // category.
                    Exec(db, @"UPDATE menu_items
SET name = $n, base_price = $p, is_active = $a,
    category_id = CASE WHEN $c > 0 THEN $c ELSE category_id END,
    captain_sync = 0
WHERE id = $id",
                        ("$n", item.Name.Trim()),
                        ("$p", item.Price),
                        ("$a", item.Active != false ? 1 : 0),
                        ("$c", catId),
                        ("$id", id));

                    // An empty variant list leaves the stored variants untouched on update,
                    // whereas a non-empty list replaces them all.
                    if (item.Variants.Count > 0)
                        ReplaceVariants(db, id, item.Variants);

                    // favorite is per-outlet
                    if (item.Fav)
                        Exec(db, "INSERT OR IGNORE INTO item_favorites (outlet_id, item_id) VALUES ($o,$i)",
                            ("$o", AppSettings.OutletId), ("$i", id));
                    else
                        Exec(db, "DELETE FROM item_favorites WHERE outlet_id = $o AND item_id = $i",
                            ("$o", AppSettings.OutletId), ("$i", id));
                }
                else
                {
                    // New items with no resolvable category are put in the first payload category;
                    // if that also has no id the item is not inserted at all.
                    if (catId == 0 && data.Categories.Count > 0)
                        catId = data.Categories[0].DbId;
                    if (catId == 0) continue;

                    // Positive payload ids are reused as row ids, otherwise a local id is
                    // generated; sort_order again uses the absolute value.
                    var nid = item.Id > 0 ? item.Id : NextLocalIdUnlocked(db, "menu_items");
                    Exec(db, @"INSERT INTO menu_items (id, category_id, name, base_price, sort_order, is_active, names_json)
VALUES ($id,$c,$n,$p,$s,$a,$names)",
                        ("$id", nid),
                        ("$c", catId),
                        ("$n", item.Name.Trim()),
                        ("$p", item.Price),
                        ("$s", Math.Abs(nid)),
                        ("$a", item.Active != false ? 1 : 0),
                        ("$names", NamesJson(item.Names)));
                    // For a new row this inserts the variants and writes their final ids back into
                    // the DTOs.
                    ReplaceVariants(db, nid, item.Variants);
                    // A new item only ever adds a favorite; there is no row yet to delete.
                    if (item.Fav)
                        Exec(db, "INSERT OR IGNORE INTO item_favorites (outlet_id, item_id) VALUES ($o,$i)",
                            ("$o", AppSettings.OutletId), ("$i", nid));
                }
            }

            // Both calls run inside the transaction, so item codes and the revision bump commit
            // together with the merged rows.
            EnsureItemCodes(db);
            BumpSyncRevision(db);
            tx.Commit();
        }
    }

    /// <summary>
    /// Returns the row id for a category, checking the exact id first when it is positive and then
    /// the lowest id whose name matches case-insensitively after trimming; null when neither finds
    /// a row.
    /// </summary>
    private static int? FindCategoryId(SqliteConnection db, int id, string name)
    {
        if (id > 0)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM menu_categories WHERE id = $id LIMIT 1";
            cmd.Parameters.AddWithValue("$id", id);
            var v = cmd.ExecuteScalar();
            if (v != null && v != DBNull.Value) return Convert.ToInt32(v);
        }

        using var c2 = db.CreateCommand();
        c2.CommandText = "SELECT id FROM menu_categories WHERE LOWER(name) = LOWER($n) ORDER BY id LIMIT 1";
        c2.Parameters.AddWithValue("$n", name.Trim());
        var v2 = c2.ExecuteScalar();
        return v2 == null || v2 == DBNull.Value ? null : Convert.ToInt32(v2);
    }

    /// <summary>
    /// Finds an existing item row: an exact positive id wins; otherwise the name is matched
    /// case-insensitively. When a category is known, rows with negative ids match in any category
    /// and are preferred, e.g. (-3,"Tea",cat 5) beats (10,"Tea",cat 2) when looking for "tea" in
    /// category 2. Without a category the lowest matching id is taken.
    /// </summary>
    private static int? FindMenuItemId(SqliteConnection db, int id, string name, int categoryId)
    {
        if (id > 0)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM menu_items WHERE id = $id LIMIT 1";
            cmd.Parameters.AddWithValue("$id", id);
            var v = cmd.ExecuteScalar();
            if (v != null && v != DBNull.Value) return Convert.ToInt32(v);
        }

        using var c2 = db.CreateCommand();
        c2.CommandText = categoryId > 0
            ? @"SELECT id FROM menu_items
WHERE LOWER(name) = LOWER($n) AND (id < 0 OR category_id = $c)
ORDER BY CASE WHEN id < 0 THEN 0 ELSE 1 END, id
LIMIT 1"
            : "SELECT id FROM menu_items WHERE LOWER(name) = LOWER($n) ORDER BY id LIMIT 1";
        c2.Parameters.AddWithValue("$n", name.Trim());
        if (categoryId > 0) c2.Parameters.AddWithValue("$c", categoryId);
        var v2 = c2.ExecuteScalar();
        return v2 == null || v2 == DBNull.Value ? null : Convert.ToInt32(v2);
    }

    /// <summary>
    /// Deletes every variant of the item and reinserts the given list in order, with sort_order
    /// starting at 1.
    /// </summary>
    private void ReplaceVariants(SqliteConnection db, int itemId, IEnumerable<MenuVariantDto> variants)
    {
        Exec(db, "DELETE FROM item_variants WHERE item_id = $i", ("$i", itemId));
        int s = 1;
        var used = new HashSet<int>();
        foreach (var v in variants)
        {
            // keep ids stable when viewModel kept real SQLite variant ids
            var vid = v.Id > 0 ? v.Id : NextLocalIdUnlocked(db, "item_variants");
            while (vid == 0 || !used.Add(vid)) vid = NextLocalIdUnlocked(db, "item_variants");
            // The stored id is written back to the caller's DTO.
            v.Id = vid;

            Exec(db, @"INSERT INTO item_variants (id, item_id, code, name, price, sort_order)
VALUES ($id,$item,$code,$n,$p,$s)",
                ("$id", vid), ("$item", itemId),
                ("$code", Req(string.IsNullOrEmpty(v.Code) ? v.Name : v.Code, "v" + s)),
                ("$n", Req(v.Name, "Variant")), ("$p", v.Price), ("$s", s++));
        }
    }

    // ---------------------------------------------------------------------------
    // Menu reads
    // ---------------------------------------------------------------------------
    public MenuResponse LoadMenu()
    {
        lock (_gate)
        {
            using var db = Open();
            // Runs EnsureItemCodes before reading so item_code values are there for the item
            // query.
            EnsureItemCodes(db);
            var result = new MenuResponse();

            using (var cmd = db.CreateCommand())
            {
                // Only active categories are returned, ordered by sort_order and then id; NULL
                // group, menu and printer columns come back as '', 0 and 0.
                cmd.CommandText = @"SELECT id, slug, name, icon, names_json, COALESCE(group_name, ''), COALESCE(menu_id, 0), COALESCE(kot_printer_id, 0) FROM menu_categories WHERE is_active = 1 ORDER BY sort_order, id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    result.Categories.Add(new MenuCategoryDto
                    {
                        DbId = r.GetInt32(0),
                        Id = r.GetString(1),
                        Name = r.GetString(2),
                        Icon = r.GetString(3),
                        Names = ParseNames(r.IsDBNull(4) ? null : r.GetString(4)),
                        MenuName = r.FieldCount > 5 && !r.IsDBNull(5) ? r.GetString(5) : "",
                        MenuId = r.FieldCount > 6 && !r.IsDBNull(6) ? r.GetInt32(6) : 0,
                        KotPrinterId = r.FieldCount > 7 && !r.IsDBNull(7) ? r.GetInt32(7) : 0
                    });
            }

            using (var cmd = db.CreateCommand())
            {
                // All items are returned, inactive ones too, with their Active flag set. The left
                // joins give an empty slug when the category row is missing and mark Fav only for
                // the current outlet's favorites.
                cmd.CommandText = @"SELECT i.id, i.category_id, COALESCE(c.slug, ''), i.name, i.base_price,
       CASE WHEN f.item_id IS NULL THEN 0 ELSE 1 END AS fav,
       i.is_active, i.names_json,
       COALESCE(i.loose_on, 0), COALESCE(i.loose_unit, ''),
       COALESCE(i.item_code, 0), COALESCE(i.loose_price, 0)
FROM menu_items i
LEFT JOIN menu_categories c ON c.id = i.category_id
LEFT JOIN item_favorites f ON f.item_id = i.id AND f.outlet_id = $o
ORDER BY i.sort_order, i.id";
                cmd.Parameters.AddWithValue("$o", AppSettings.OutletId);
                using var r = cmd.ExecuteReader();
                var items = new List<MenuItemDto>();
                while (r.Read())
                    items.Add(new MenuItemDto
                    {
                        Id = r.GetInt32(0),
                        CategoryId = r.GetInt32(1),
                        Cat = r.GetString(2),
                        Name = r.GetString(3),
                        Price = r.GetDecimal(4),
                        Fav = r.GetInt32(5) == 1,
                        Active = r.GetInt32(6) == 1,
                        Names = ParseNames(r.FieldCount > 7 && !r.IsDBNull(7) ? r.GetString(7) : null),
                        LooseOn = r.FieldCount > 8 && !r.IsDBNull(8) && Convert.ToInt32(r.GetValue(8)) == 1,
                        LooseUnit = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetString(9) : "",
                        Code = r.FieldCount > 10 && !r.IsDBNull(10) ? Convert.ToInt32(r.GetValue(10)) : 0,
                        LoosePrice = r.FieldCount > 11 && !r.IsDBNull(11) ? r.GetDecimal(11) : 0m
                    });
                // The item reader is closed before the per-item variant queries, so only one
                // reader is open on the connection at a time.
                r.Close();

                // Variants are loaded with one query per item, in sort_order then id.
                foreach (var it in items)
                {
                    using var vc = db.CreateCommand();
                    vc.CommandText = "SELECT id, code, name, price, names_json FROM item_variants WHERE item_id = $i ORDER BY sort_order, id";
                    vc.Parameters.AddWithValue("$i", it.Id);
                    using var vr = vc.ExecuteReader();
                    while (vr.Read())
                        it.Variants.Add(new MenuVariantDto
                        {
                            Id = vr.GetInt32(0),
                            Code = vr.GetString(1),
                            Name = vr.GetString(2),
                            Price = vr.GetDecimal(3),
                            Names = ParseNames(vr.IsDBNull(4) ? null : vr.GetString(4))
                        });
                    result.Items.Add(it);
                }

                // Menu groups come from the key-value store as JSON; malformed JSON leaves Menus
                // null instead of failing the load.
                var existingMenus = GetKvUnlocked("menu_groups");
                if (!string.IsNullOrWhiteSpace(existingMenus))
                {
                    try
                    {
                        result.Menus = JsonSerializer.Deserialize<List<MenuGroupDto>>(existingMenus);
                    }
                    catch { result.Menus = null; }
                }

                // Combo parts are attached last because they need the complete item list for name
                // lookups.
                AttachComboParts(db, result);
                return result;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Combo parts
    // ---------------------------------------------------------------------------
    private static void EnsureComboParts(SqliteConnection db)
    {
        // Both the read and the write path call this first, so a database without the table gets
        // an empty one instead of a query error.
        Exec(db, @"CREATE TABLE IF NOT EXISTS menu_combo_parts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  combo_item_id INTEGER NOT NULL,
  part_item_id INTEGER NOT NULL,
  qty INTEGER NOT NULL DEFAULT 1
)");
    }

    /// <summary>
    /// Replaces the combo-parts table with <paramref name="data"/>'s combos. Only
    /// items carrying at least two part refs are treated as combos. A part ref must
    /// resolve to a known item that isn't the combo itself or another combo;
    /// invalid and repeated refs are dropped, and a combo that ends up with fewer
    /// than two valid parts is skipped entirely.
    /// </summary>
    private static void WriteComboParts(SqliteConnection db, MenuResponse data)
    {
        EnsureComboParts(db);
        Exec(db, "DELETE FROM menu_combo_parts");

        // Combo status is decided by the raw ref count before any validation, so these items are
        // excluded as parts of other combos even if their own refs later turn out invalid.
        var comboIds = new HashSet<int>(data.Items.Where(item => item.Combo != null && item.Combo.Count >= 2).Select(item => item.Id));
        var itemIds = new HashSet<int>(data.Items.Select(item => item.Id));

        foreach (var item in data.Items)
        {
            if (!comboIds.Contains(item.Id)) continue;

            var inserted = new HashSet<int>();
            var validParts = new List<(int partId, int qty)>();
            foreach (var part in item.Combo!)
            {
                if (part.Id <= 0 || part.Id == item.Id) continue;
                // Child parts are regular items, not combo headers.
                if (!itemIds.Contains(part.Id) || comboIds.Contains(part.Id)) continue;
                if (!inserted.Add(part.Id)) continue; // de-dup repeated refs
                // Quantities below 1 are stored as 1. For example, refs [7 qty 0, 7, 9] yield
                // parts 7×1 and 9; refs [7, 7] yield one valid part and the combo is skipped.
                validParts.Add((part.Id, part.Qty < 1 ? 1 : part.Qty));
            }

            if (validParts.Count < 2) continue;

            foreach (var (partId, qty) in validParts)
            {
                Exec(db, "INSERT INTO menu_combo_parts (combo_item_id, part_item_id, qty) VALUES ($c,$p,$q)",
                    ("$c", item.Id), ("$p", partId), ("$q", qty));
            }
        }
    }

    /// <summary>
    /// Rebuilds each item's Combo list from menu_combo_parts, in insertion order, using the names
    /// of the loaded items.
    /// </summary>
    private static void AttachComboParts(SqliteConnection db, MenuResponse result)
    {
        EnsureComboParts(db);
        var nameById = result.Items.ToDictionary(item => item.Id, item => item.Name);
        var partsByCombo = new Dictionary<int, List<MenuComboPartDto>>();

        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT combo_item_id, part_item_id, qty FROM menu_combo_parts ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var comboId = r.GetInt32(0);
            var partId = r.GetInt32(1);
            var qty = r.IsDBNull(2) ? 1 : r.GetInt32(2);
            // Rows that point at themselves, at a non-positive id, or at an item not in the loaded
            // result are ignored.
            if (partId <= 0 || partId == comboId || !nameById.ContainsKey(partId)) continue;

            if (!partsByCombo.TryGetValue(comboId, out var list))
            {
                list = new List<MenuComboPartDto>();
                partsByCombo[comboId] = list;
            }
            // Repeated part rows for the same combo are kept only once, and quantities below 1 are
            // read as 1.
            if (list.Any(part => part.Id == partId)) continue;
            list.Add(new MenuComboPartDto { Id = partId, Qty = qty < 1 ? 1 : qty, Name = nameById[partId] });
        }

        foreach (var item in result.Items)
        {
            // Only combos with at least two surviving parts get a Combo list; other items keep
            // whatever Combo value they already hold.
            if (partsByCombo.TryGetValue(item.Id, out var parts) && parts.Count >= 2)
                item.Combo = parts;
        }
    }

    /// <summary>
    /// Copies the current menu payload into menu_versions so prior builds survive
    /// a later overwrite of the menu.
    /// </summary>
    public void ArchiveRunningMenu()
    {
        // LoadMenu takes the lock itself, so the snapshot is built before this method takes the
        // lock for the insert.
        var snapshot = LoadMenu();
        // An empty menu (no items and no categories) is not archived.
        if (snapshot.Items.Count == 0 && snapshot.Categories.Count == 0) return;

        var payload = JsonSerializer.Serialize(snapshot, Json);
        lock (_gate)
        {
            using var db = Open();
            EnsureMenuVersions(db);
            using var max = db.CreateCommand();
            // The next version number is one above the highest stored, e.g. versions 1–3 give 4
            // and an empty table gives 1.
            max.CommandText = "SELECT COALESCE(MAX(version), 0) + 1 FROM menu_versions";
            var v = Convert.ToInt32(max.ExecuteScalar() ?? 1);
            Exec(db, @"INSERT INTO menu_versions (version, saved_at, payload) VALUES ($v,$t,$p)",
                ("$v", v), ("$t", DateTime.Now.ToString("o")), ("$p", payload));
        }
    }

    /// <summary>Every saved menu build, newest first: (version, saved_at ISO).</summary>
    public List<(int Version, string SavedAt)> ListMenuVersions()
    {
        var list = new List<(int, string)>();
        lock (_gate)
        {
            using var db = Open();
            EnsureMenuVersions(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT version, saved_at FROM menu_versions ORDER BY version DESC";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        return list;
    }

    /// <summary>
    /// A saved build's raw payload.
    /// Returns null when the version is unknown or the build has no stored payload.
    /// </summary>
    public MenuResponse? LoadMenuVersion(int version)
    {
        // Non-positive versions return null without opening the database.
        if (version <= 0) return null;
        lock (_gate)
        {
            using var db = Open();
            EnsureMenuVersions(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT payload FROM menu_versions WHERE version = $v";
            cmd.Parameters.AddWithValue("$v", version);
            // The "as string" cast turns a missing row or a non-text value into null, which the
            // next line treats as unknown.
            var json = cmd.ExecuteScalar() as string;
            if (string.IsNullOrWhiteSpace(json)) return null;
            // A payload that fails to deserialize also yields null rather than an exception.
            try { return JsonSerializer.Deserialize<MenuResponse>(json, Json); }
            catch { return null; }
        }
    }

    private static void EnsureMenuVersions(SqliteConnection db)
    {
        // version is the primary key, so each archived build gets one row; callers run this before
        // every read or write of the table.
        Exec(db, @"CREATE TABLE IF NOT EXISTS menu_versions (
  version INTEGER PRIMARY KEY,
  saved_at TEXT NOT NULL,
  payload TEXT NOT NULL
)");
    }
}
