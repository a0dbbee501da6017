/*
 * Stores stock, stock categories, customers and employees in a local SQLite database. Each public
 * method takes the _gate lock and opens its own connection, and most wrap their writes in one
 * transaction that is committed after every row is processed; the private helpers take that open
 * connection and run inside the caller's scope. Stock rows match on menu_item_id first and
 * otherwise on names compared without case or spaces, and surplus matches are hidden by setting
 * is_active to 0. Replacing employees keeps PINs, logins, profiles, captain codes and local-only
 * users that are already on disk.
 */
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    // ------------------------------------------------------------------
    // Stock consumed or restored by menu orders, and stock purchases.
    // ------------------------------------------------------------------
    public void ApplyMenuConsumption(IEnumerable<OrderLineDto> lines, string note, bool restore)
    {
        // Every line's stock movement commits together; if any step throws, the transaction is
        // disposed uncommitted, so no movement from this batch is kept.
        lock (_gate)
        {
            using (var db = Open())
            using (var tx = db.BeginTransaction())
            {
                foreach (var line in lines)
                {
                    // Only auto-managed stock is touched, so lines with a non-positive quantity
                    // and lines with no auto_manage row are skipped.
                    if (line.Qty <= 0) continue;
                    var stockId = FindAutoStockId(db, line.ItemId, line.Name);
                    if (stockId == null) continue;
                    // A row found by name gets linked to the menu item, so later lookups hit the
                    // menu_item_id branch first. Id 0 means no menu item, so no link is written.
                    if (line.ItemId != 0)
                        Exec(db, "UPDATE stock_items SET menu_item_id = $m WHERE id = $id",
                             ("$m", line.ItemId), ("$id", stockId.Value));
                    // restore reverses a sale: qty 2 with restore=true records an "in" of 2,
                    // offsetting an earlier "out" of 2.
                    MoveStockUnlocked(db, stockId.Value, restore ? "in" : "out", line.Qty, note);
                }
                tx.Commit();
            }
        }
    }

    /// <summary>Read-only lookup by menu_item_id or case- and space-insensitive name.</summary>
    private static int? FindMenuStockId(SqliteConnection db, int menuItemId, string name)
    {
        using var cmd = db.CreateCommand();
        // A row matches either by menu_item_id, but only when $mid is nonzero, or by names equal
        // after lowercasing and removing spaces. The ORDER BY ranks id matches before name
        // matches, then takes the lowest id, so a linked row beats a "Veg Roll" row found by name.
        cmd.CommandText = @"SELECT id FROM stock_items
WHERE is_active = 1 AND (
    ($mid != 0 AND menu_item_id = $mid)
    OR REPLACE(LOWER(name), ' ', '') = REPLACE(LOWER($n), ' ', '')
)
ORDER BY CASE WHEN $mid != 0 AND menu_item_id = $mid THEN 0 ELSE 1 END, id
LIMIT 1";
        cmd.Parameters.AddWithValue("$mid", menuItemId);
        // name must not be null here, because Trim is called on it directly; FindAutoStockId
        // instead treats null as an empty name.
        cmd.Parameters.AddWithValue("$n", name.Trim());
        var scalar = cmd.ExecuteScalar();
        return scalar == null || scalar == DBNull.Value ? null : Convert.ToInt32(scalar);
    }

    /// <summary>Auto-managed row only — never matches manual stock.</summary>
    private static int? FindAutoStockId(SqliteConnection db, int menuItemId, string name)
    {
        using var cmd = db.CreateCommand();
        // Same lookup as FindMenuStockId, restricted to auto_manage = 1, with a third test: the
        // stock name equals the name of menu item $mid, ignoring case but keeping spaces. This
        // finds an unlinked stock row named after the menu item even when the order line carries
        // another name.
        cmd.CommandText = @"SELECT s.id FROM stock_items s
WHERE s.is_active = 1 AND s.auto_manage = 1
  AND (
    ($mid != 0 AND s.menu_item_id = $mid)
    OR REPLACE(LOWER(s.name), ' ', '') = REPLACE(LOWER($n), ' ', '')
    OR ($mid != 0 AND EXISTS (
        SELECT 1 FROM menu_items m
        WHERE m.id = $mid AND LOWER(m.name) = LOWER(s.name)))
  )
ORDER BY CASE WHEN $mid != 0 AND s.menu_item_id = $mid THEN 0 ELSE 1 END, s.id
LIMIT 1";
        cmd.Parameters.AddWithValue("$mid", menuItemId);
        cmd.Parameters.AddWithValue("$n", (name ?? "").Trim());
        var scalar = cmd.ExecuteScalar();
        return scalar == null || scalar == DBNull.Value ? null : Convert.ToInt32(scalar);
    }

    private static void HideDuplicateStock(SqliteConnection db, int keepId, int menuItemId, string name)
    {
        // Deactivates every other active row that shares keepId's menu item id or normalized name,
        // whether it is manual or auto, so lookups can only land on keepId.
        Exec(db, @"UPDATE stock_items SET is_active = 0
WHERE id != $keep AND is_active = 1 AND (
    ($mid != 0 AND menu_item_id = $mid)
    OR REPLACE(LOWER(name), ' ', '') = REPLACE(LOWER($n), ' ', '')
)",
             ("$keep", keepId), ("$mid", menuItemId), ("$n", name));
    }

    /// <summary>One active row per normalized name — never merge TART with TART FRESH.</summary>
    private static void CollapseDuplicateStock(SqliteConnection db)
    {
        // Null columns become "" or 0 here so the grouping and ranking below need no null checks.
        var rows = new List<(int Id, string Name, int Mid, int Auto)>();
        using (var q = db.CreateCommand())
        {
            q.CommandText = "SELECT id, name, menu_item_id, auto_manage FROM stock_items WHERE is_active = 1";
            using var r = q.ExecuteReader();
            while (r.Read())
                rows.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1),
                          r.IsDBNull(2) ? 0 : r.GetInt32(2), r.IsDBNull(3) ? 0 : r.GetInt32(3)));
        }

        // With fewer than two active rows there can be no duplicates, so menu_items is never read.
        if (rows.Count < 2) return;
        // A row whose menu_item_id is not in this set ranks as unlinked when choosing which
        // duplicate to keep.
        var live = new HashSet<int>();
        using (var mq = db.CreateCommand())
        {
            mq.CommandText = "SELECT id FROM menu_items";
            using var mr = mq.ExecuteReader();
            while (mr.Read()) live.Add(mr.GetInt32(0));
        }

        // Rows group by StockNameKey, which drops all whitespace and case: "Tart Fresh" and
        // "TARTFRESH" both become "tartfresh" and collapse, while "TART" forms its own group.
        foreach (var grp in rows.GroupBy(row => StockNameKey(row.Name)))
        {
            var list = grp.ToList();
            // Rows with blank names are never collapsed, however many there are.
            if (list.Count < 2 || string.IsNullOrEmpty(grp.Key)) continue;
            // The kept row is the first of: linked to an existing menu item, then auto-managed,
            // then highest id. For example, with id 4 (linked, manual) and id 9 (unlinked, auto),
            // row 4 wins because the link ranks first.
            var keep = list
                .OrderBy(row => live.Contains(row.Mid) ? 0 : 1)
                .ThenByDescending(row => row.Auto)
                .ThenByDescending(row => row.Id)
                .First();
            // The other rows are deactivated, not deleted, so they and their quantities stay in
            // the table.
            foreach (var row in list.Where(row => row.Id != keep.Id))
                Exec(db, "UPDATE stock_items SET is_active = 0 WHERE id = $id", ("$id", row.Id));
        }
    }

    /// <summary>Case- and whitespace-insensitive key for duplicate grouping.</summary>
    private static string StockNameKey(string name)
        => new((name ?? "").Trim().ToLowerInvariant().Where(ch => !char.IsWhiteSpace(ch)).ToArray());

    private List<StockItemDto> ReadMenuLinks(SqliteConnection db)
    {
        var list = new List<StockItemDto>();
        using var cmd = db.CreateCommand();
        // Rows are read whatever their is_active value. Name must be non-null, a null unit reads
        // as "pcs", and other nulls read as empty, 0 or false.
        cmd.CommandText = @"SELECT id, name, unit, qty, min_qty, category, description, cost_price, supplier, menu_item_id, auto_manage
FROM stock_items
WHERE menu_item_id != 0 OR auto_manage = 1";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new StockItemDto
            {
                Id = r.GetInt32(0), Name = r.GetString(1),
                Unit = r.IsDBNull(2) ? "pcs" : r.GetString(2),
                Qty = r.GetDecimal(3), MinQty = r.GetDecimal(4),
                Category = r.IsDBNull(5) ? "" : r.GetString(5),
                Description = r.IsDBNull(6) ? "" : r.GetString(6),
                CostPrice = r.IsDBNull(7) ? 0m : r.GetDecimal(7),
                Supplier = r.IsDBNull(8) ? "" : r.GetString(8),
                MenuItemId = r.IsDBNull(9) ? 0 : r.GetInt32(9),
                AutoManage = !r.IsDBNull(10) && r.GetInt32(10) != 0,
            });
        return list;
    }

    private void RestoreMenuLinks(SqliteConnection db, List<StockItemDto> kept)
    {
        // Each snapshot row from ReadMenuLinks is matched only by name (menu id 0 is passed), and
        // its link and auto flag are written onto the match.
        foreach (var s in kept)
        {
            var found = FindStockId(db, 0, s.Name);
            if (found != null)
            {
                Exec(db, @"UPDATE stock_items SET menu_item_id = $m, auto_manage = $a WHERE id = $id",
                     ("$m", s.MenuItemId), ("$a", s.AutoManage ? 1 : 0), ("$id", found.Value));
            }
            else
            {
                // With no match, the whole snapshot row is re-inserted under a fresh local id
                // rather than its old Id, with the values built by StockArgs.
                var newId = NextLocalIdUnlocked(db, "stock_items");
                Exec(db, @"INSERT INTO stock_items (id, outlet_id, name, unit, qty, min_qty, is_active,
category, description, cost_price, supplier, menu_item_id, auto_manage)
VALUES ($id,$o,$n,$u,$q,$m,1,$cat,$d,$cp,$s,$mid,$auto)", StockArgs(newId, s));
            }
        }
    }

    public void ApplyPurchase(IEnumerable<StockPurchaseLine> lines, string supplier, string note)
    {
        lock (_gate)
        {
            using (var db = Open())
            using (var tx = db.BeginTransaction())
            {
                foreach (var line in lines)
                {
                    // Each line adds its quantity as an "in" movement; all lines commit in one
                    // transaction.
                    MoveStockUnlocked(db, line.StockItemId, "in", line.Qty, note);
                    // A non-positive rate leaves the stored cost_price as it was.
                    if (line.Rate > 0)
                        Exec(db, "UPDATE stock_items SET cost_price = $r WHERE id = $id",
                             ("$r", line.Rate), ("$id", line.StockItemId));
                    // A blank supplier keeps each item's current supplier; otherwise the trimmed
                    // name overwrites it on every purchased item.
                    if (!string.IsNullOrWhiteSpace(supplier))
                        Exec(db, "UPDATE stock_items SET supplier = $s WHERE id = $id",
                             ("$s", supplier.Trim()), ("$id", line.StockItemId));
                }
                tx.Commit();
            }
        }
    }

    private void MergeStockCategoriesUnlocked(SqliteConnection db, IEnumerable<StockCategoryDto> categories)
    {
        // Categories match by case-insensitive name. Blank names are skipped, an existing name
        // either stays as it is or is moved to the incoming id, and a new name is inserted.
        foreach (var c in categories)
        {
            var name = (c?.Name ?? "").Trim();
            if (name.Length == 0)
                continue;
            using var find = db.CreateCommand();
            find.CommandText = @"SELECT id FROM stock_categories WHERE LOWER(name) = LOWER($n) LIMIT 1";
            find.Parameters.AddWithValue("$n", name);
            var existing = find.ExecuteScalar();
            if (existing != null && existing != DBNull.Value)
            {
                // An existing row whose id differs from a positive incoming id is re-keyed to that
                // id.
                if (c.Id > 0 && Convert.ToInt32(existing) != c.Id)
                {
                    // Any row already holding c.Id is deleted first to free the key. Example:
                    // existing "Dairy" id 3, incoming "dairy" id 7: row 7, if present, is deleted,
                    // then row 3 becomes id 7 named "dairy".
                    Exec(db, "DELETE FROM stock_categories WHERE id = $id", ("$id", c.Id));
                    Exec(db, "UPDATE stock_categories SET id = $new, name = $n WHERE id = $old",
                         ("$new", c.Id), ("$n", name), ("$old", Convert.ToInt32(existing)));
                }
                // When ids already agree or the incoming id is not positive, the existing row is
                // left untouched, including its spelling.
                continue;
            }

            // A positive incoming id is kept; otherwise a new local id is taken.
            var id = c.Id > 0 ? c.Id : NextLocalIdUnlocked(db, "stock_categories");
            // INSERT OR REPLACE: if this id already belongs to a category under another name, that
            // row is replaced by this one.
            Exec(db, "INSERT OR REPLACE INTO stock_categories (id, name) VALUES ($id, $n)",
                 ("$id", id), ("$n", name));
        }
    }

    public List<StockCategoryDto> LoadStockCategories()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Names sort case-insensitively, so "apple" and "Bread" order alphabetically.
            cmd.CommandText = "SELECT id, name FROM stock_categories ORDER BY name COLLATE NOCASE";
            using var r = cmd.ExecuteReader();
            var list = new List<StockCategoryDto>();
            while (r.Read())
                list.Add(new StockCategoryDto { Id = r.GetInt32(0), Name = r.GetString(1) });
            return list;
        }
    }

    public StockCategoryDto InsertStockCategory(string name, int serverId = 0)
    {
        lock (_gate)
        {
            using var db = Open();
            // After the merge, the row is read back by name so the caller gets the stored id. With
            // serverId 0 this is an existing row's id when the name already exists. If nothing is
            // found, the input name returns with Id 0.
            MergeStockCategoriesUnlocked(db, new[] { new StockCategoryDto { Id = serverId, Name = name } });
            using var cmd = db.CreateCommand();
            cmd.CommandText = @"SELECT id, name FROM stock_categories WHERE LOWER(name) = LOWER($n) LIMIT 1";
            cmd.Parameters.AddWithValue("$n", name.Trim());
            using var r = cmd.ExecuteReader();
            return r.Read()
                ? new StockCategoryDto { Id = r.GetInt32(0), Name = r.GetString(1) }
                : new StockCategoryDto { Name = name };
        }
    }

    public void DeleteStockCategory(string name)
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            // Only a non-blank name is logged as a deleted owner record.
            var label = (name ?? "").Trim();
            if (label.Length > 0)
                WriteOwnerData(db, "deleted", "Stock", label, "Stock category removed");
            // Items in the category are cleared before the category row goes, and both happen in
            // one transaction with the log entry.
            Exec(db, "UPDATE stock_items SET category = '' WHERE LOWER(category) = LOWER($n)",
                 ("$n", name.Trim()));
            Exec(db, "DELETE FROM stock_categories WHERE LOWER(name) = LOWER($n)", ("$n", name.Trim()));
            tx.Commit();
        }
    }

    // ------------------------------------------------------------------
    // Customers.
    // ------------------------------------------------------------------
    public void SaveCustomers(IEnumerable<CustomerDto> rows)
    {
        // A null list leaves customers unchanged rather than wiping them.
        if (rows == null)
            return;
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            // Rows with a nonzero waitlist_id survive; every other customer is replaced by the
            // incoming list.
            Exec(db, "DELETE FROM customers WHERE COALESCE(waitlist_id, 0) = 0");
            foreach (var c in rows)
            {
                // Null entries and ids of 0 or below are skipped, and blank names or phones are
                // stored as NULL.
                if (c == null || c.Id <= 0)
                    continue;
                Exec(db, @"INSERT INTO customers (id, outlet_id, name, phone, loyalty_points)
VALUES ($id,$o,$n,$p,$l)",
                     ("$id", c.Id), ("$o", AppSettings.OutletId),
                     ("$n", string.IsNullOrWhiteSpace(c.Name) ? (object)DBNull.Value : c.Name.Trim()),
                     ("$p", string.IsNullOrWhiteSpace(c.Phone) ? (object)DBNull.Value : c.Phone.Trim()),
                     ("$l", c.LoyaltyPoints));
            }
            tx.Commit();
        }
    }

    // ------------------------------------------------------------------
    // Employees.
    // ------------------------------------------------------------------
    public void SaveEmployees(IEnumerable<EmployeeDto> rows, bool replace = false)
    {
        // rows must not be null. Entries without a name are dropped before the lock is taken.
        var list = rows.Where(e => e != null && !string.IsNullOrWhiteSpace(e.Name)).ToList();
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            // Captain codes are read before any delete, so both paths can carry them over.
            var codes = LoadCaptainCodes(db);
            // Replace mode takes snapshots of logins, PINs, profiles and local-only users, empties
            // users, and rebuilds it from the list plus those local users.
            if (replace)
            {
                // Keep existing PINs/logins for users coming back with pin_hash="".
                var oldLogins = LoadStaffLogins(db);
                var oldPins = LoadEmployeePins(db);
                var oldProfiles = LoadEmployeeProfiles(db);
                var unsynced = LoadLocalOnlyEmployees(db);
                Exec(db, "DELETE FROM users");
                // This records names from the list without regard to case, so a local-only user
                // with the same name is not inserted a second time.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in list)
                {
                    // The PIN, captain code and profile come from the snapshots by id and name, so
                    // an incoming row without them keeps the values already on disk.
                    var pin = PinFor(oldPins, e.Id, e.Name);
                    var code = KeptCaptainCode(codes, e.Id, e.Name, e.CaptainCode);
                    var profile = ProfileFor(oldProfiles, e);
                    // Id 0 gets a new local id; any other id, including a negative one, is kept as
                    // given.
                    var id = e.Id != 0 ? e.Id : NextLocalIdUnlocked(db, "users");
                    Exec(db, @"INSERT INTO users (id, outlet_id, name, pin_hash, role, is_active, created_at, phone, email, address, note, joined_on, captain_code)
VALUES ($id,$o,$n,$p,$r,$a,$c,$phone,$email,$address,$note,$joined,$code)",
                         ("$id", id), ("$o", AppSettings.OutletId), ("$n", Req(e.Name, "Staff")),
                         ("$p", pin), ("$r", Req(e.Role, "captain")),
                         ("$code", string.IsNullOrWhiteSpace(code) ? (object)DBNull.Value : code),
                         ("$a", e.Active ? 1 : 0),
                         ("$c", string.IsNullOrEmpty(e.CreatedAt) ? DateTime.Now.ToString("o") : e.CreatedAt),
                         ("$phone", profile.Phone), ("$email", profile.Email),
                         ("$address", profile.Address), ("$note", profile.Note),
                         ("$joined", profile.JoinedOn));
                    // Each user's login is reattached under its possibly new id.
                    RestoreStaffLogin(db, id, e.Name, oldLogins);
                    seen.Add(e.Name.Trim());
                }
                foreach (var u in unsynced)
                {
                    // Local-only users whose name already arrived in the list are skipped; the
                    // rest are re-inserted with their own stored values.
                    if (seen.Contains(u.Name)) continue;
                    Exec(db, @"INSERT INTO users (id, outlet_id, name, pin_hash, role, is_active, created_at, phone, email, address, note, joined_on, captain_code)
VALUES ($id,$o,$n,$p,$r,$a,$c,$phone,$email,$address,$note,$joined,$code)",
                         ("$id", u.Id), ("$o", AppSettings.OutletId), ("$n", u.Name),
                         ("$p", u.Pin), ("$r", u.Role), ("$a", u.Active),
                         ("$code", KeptCaptainCode(codes, u.Id, u.Name, "") ?? (object)DBNull.Value),
                         ("$c", u.CreatedAt), ("$phone", u.Phone), ("$email", u.Email),
                         ("$address", u.Address), ("$note", u.Note), ("$joined", u.JoinedOn));
                    RestoreStaffLogin(db, u.Id, u.Name, oldLogins);
                }
            }
            else
            {
                foreach (var e in list)
                {
                    // Merge mode updates only name, role and active flag on a matched row, leaving
                    // the PIN and profile as they are.
                    var found = FindEmployeeId(db, e.Id, e.Name);
                    if (found != null)
                    {
                        Exec(db, "UPDATE users SET name = $n, role = $r, is_active = $a WHERE id = $id",
                             ("$n", Req(e.Name, "Staff")), ("$r", Req(e.Role, "captain")),
                             ("$a", e.Active ? 1 : 0), ("$id", found.Value));
                    }
                    else
                    {
                        // New rows get an empty pin_hash and keep only a positive incoming id.
                        var id = e.Id > 0 ? e.Id : NextLocalIdUnlocked(db, "users");
                        Exec(db, @"INSERT INTO users (id, outlet_id, name, pin_hash, role, is_active, created_at)
VALUES ($id,$o,$n,'',$r,$a,$c)",
                             ("$id", id), ("$o", AppSettings.OutletId), ("$n", Req(e.Name, "Staff")),
                             ("$r", Req(e.Role, "captain")), ("$a", e.Active ? 1 : 0),
                             ("$c", string.IsNullOrEmpty(e.CreatedAt) ? DateTime.Now.ToString("o") : e.CreatedAt));
                    }
                }
            }
            // Both modes end by collapsing duplicate users and filling in captain codes, inside
            // the same transaction.
            CollapseDuplicateEmployees(db);
            EnsureCaptainCodes(db);
            tx.Commit();
        }
    }

    /// <summary>Merge duplicate local employee rows into one.</summary>
    public void CollapseLocalEmployeeDuplicates()
    {
        lock (_gate)
        {
            // Unlike SaveEmployees, this runs without a transaction.
            using var db = Open();
            CollapseDuplicateEmployees(db);
        }
    }


    public void AdoptEmployeeId(int localId, int serverId)
    {
        // A zero local id, a non-positive server id, or identical ids are ignored.
        if (localId == 0 || serverId <= 0 || localId == serverId) return;
        lock (_gate)
        {
            using var db = Open();
            // If the server id is already used by a row, remove the
            // local row instead of trying to reuse the primary key.
            using var collision = db.CreateCommand();
            collision.CommandText = "SELECT 1 FROM users WHERE id = $id LIMIT 1";
            collision.Parameters.AddWithValue("$id", serverId);
            var taken = collision.ExecuteScalar();

            // Devices move to serverId in both branches, so after a collision they point at the
            // user that already holds that id.
            Exec(db, "UPDATE devices SET employee_id = $s WHERE employee_id = $l",
                 ("$s", serverId), ("$l", localId));
            // If serverId is taken, the local row is deleted; otherwise the local row is
            // renumbered to serverId.
            if (taken != null && taken != DBNull.Value)
                Exec(db, "DELETE FROM users WHERE id = $l", ("$l", localId));
            else
                Exec(db, "UPDATE users SET id = $s WHERE id = $l", ("$s", serverId), ("$l", localId));
        }
    }
}
