using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    // With no restaurant claimed, the renderer still holds the last workspace's
    // menus. Any SAVE at that moment -- an order print, a phone order arriving, a
    // table change -- would write that borrowed data into pending.db, where sign-in
    // happily restores it into a "different outlet". Drop the workspace so nothing
    // can ever round-trip again.
    private void EnsureLoggedOutPendingIsEmpty()
    {
        // Returns early while any outlet is claimed, so only the logged-out state wipes
        // pending.db. A whitespace-only claim counts as logged out.
        if (!string.IsNullOrWhiteSpace(GetAppKvUnlocked("active_outlet"))) return;
        // pending.db is the ONLY safe landing spot and it must be EMPTY. Never
        // point at evvoVik.db here - that file holds whatever menus were loaded
        // last and every KV write lands in it. Recreating the file drops every
        // connection pool, so no handle still writes the old one.
        RecreateEmptyFile(PendingFile());
    }

    // Keeps `_path` the single pointer to the active workspace. A workspace switch
    // is META: the renderer reloads everything in response to it, so it is not a
    // data change and does not bump Version.
    private void SwitchWorkspaceUnlocked(string dest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // All pools are cleared so that pooled handles to the previous file are released before
        // `_path` moves. Connections opened later go only to the new file.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); // drop the old file cleanly
        _path = dest;
        // Bumped on every switch, even to the same path, so anything holding the old generation
        // can tell that the workspace changed under it.
        WorkspaceGeneration++;
    }

    /// <summary>
    /// Deletes the main file together with its WAL and shared-memory side files. A leftover -wal
    /// next to a fresh main file could replay stale pages into it.
    /// </summary>
    private static void RecreateEmptyFile(string path)
    {
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var file = path + suffix;
            try { if (File.Exists(file)) File.Delete(file); }
            // The main file is almost always free right after the pools are cleared, but
            // a handle can linger for a moment, so a leftover file is tolerated.
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Reads one KV value from any database file without switching the workspace. Pooling is off,
    /// so the file is not held open afterwards. A missing file, a missing kv table or any other
    /// error reads as null.
    /// </summary>
    private static string? PeekKv(string path, string key)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using var db = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            db.Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT value FROM kv WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// A value made only of whitespace is treated as no claim.
    /// </summary>
    private bool HasClaimedRestaurantUnlocked() =>
        !string.IsNullOrWhiteSpace((GetAppKvUnlocked("active_outlet") ?? "").Trim());

    // Whether THIS machine should ship business data to the cloud. Demo, local-only
    // mode and a host with cloud sync switched off all stop the mirror while the
    // outbox keeps filling for later.
    private bool ShouldPersistCloudUnlocked() =>
        // Laptop demo: never ship until the real outlet is claimed on this device.
        HasClaimedRestaurantUnlocked()
        // cloud_sync is the single "is this a live member machine" switch.
        && GetKvUnlocked("cloud_sync") != "0"
        && GetKvUnlocked("private_mode") != "1"
        && !string.Equals(GetKvUnlocked("access_mode"), "local", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty this machine's sales - real orders, their items, payments and KOTs,
    /// and the outbox rows that are no longer queued - but keep the workspace, the
    /// KV, the menus, the stock catalogue, customers and the accounts.
    ///
    /// Sign-in claims it, so no SAVE between then and the first pull can capture
    /// data that belonged to a different machine and round-trip it into this
    /// restaurant.
    /// </summary>
    public void ClearLocalSales()
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();

            // An old KOT must not survive a new login: every panel after sign-in paints
            // from this database and the first pull only overlays. Stock, customers,
            // reviews and all setup rows are owner assets.
            void Run(string sql)
            {
                // A table a particular workspace never got must not void the whole wipe.
                try { using var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
                catch { }
            }

            // Real orders only. An unclaimed local device carries the DEMO kitchen ledger
            // until it signs in on the real outlet, so only ids above zero are dropped.
            Run("DELETE FROM order_items WHERE order_id > 0");
            // order_payments and the KOT tables are cleared before orders, so no child row is left
            // pointing at a deleted order while the transaction is open.
            Run("DELETE FROM order_payments WHERE order_id > 0");   // real workspaces only
            Run("DELETE FROM kot_tickets WHERE order_id > 0");
            Run("DELETE FROM kot_dispatch WHERE order_id > 0");
            // Orders with an id of zero or below are demo rows and survive the wipe.
            Run("DELETE FROM orders WHERE id > 0");
            // Outbox rows still PENDING or SENDING are the offline QUEUE and must not be
            // dropped just because the drawer hit the wipe path.
            Run("DELETE FROM outbox WHERE COALESCE(status, 'PENDING') NOT IN ('PENDING', 'SENDING')");
            // Each failed statement is swallowed inside Run, so the commit still keeps every
            // delete that succeeded.
            tx.Commit();
        }
    }

    /// <summary>The order -> KOT replay journal is about to be rebuilt from the in-memory
    /// ledger. Only the POST /orders create replays are redundant with that rebuild,
    /// so only those are dropped.</summary>
    public void DropReplayOrderCreates()
    {
        lock (_gate)
        {
            using var db = Open();
            // This matches only outbox rows whose idempotency key starts with "sync-order:",
            // whatever their status. Any other queued write stays.
            Exec(db, "DELETE FROM outbox WHERE idempotency LIKE 'sync-order:%'");
        }
    }

    /// <summary>Drop queued KOT / print / open-ticket replays for ONE bill.
    /// The /orders path items and reopen bodies always carry the bill number in
    /// their "order_no" field, which is what is matched (a bare substring of a short
    /// number would also hit another bill's date or price). The per-order paths are matched by the
    /// order id - otherwise a recovered reopen would queue forever and resurrect
    /// the bill it was meant to undo.</summary>
    public void DropPendingOrderReplay(int orderId, string orderNo)
    {
        // A null or blank bill number becomes "". The SQL then skips the body match and drops by
        // the order-id paths only.
        var no = (orderNo ?? "").Trim();
        lock (_gate)
        {
            // Only rows that are still queued (PENDING, SENDING or a NULL status) are removed.
            // Rows that were already acked are left as history.
            using var db = Open();
            // '/print' on purpose: a bill journalled BEFORE that hop existed is on
            // disk forever and would resurrect an undone bill on every restart.
            Exec(db, """
DELETE FROM outbox
WHERE COALESCE(status, 'PENDING') IN ('PENDING', 'SENDING')
  AND (
        path = $items OR path = $reopen OR path = $print
     OR ($no <> '' AND path = '/orders' AND body LIKE $needle)
  )
""",
                ("$items", "/orders/" + orderId + "/items"),
                ("$reopen", "/orders/" + orderId + "/reopen"),
                ("$print", "/orders/" + orderId + "/print"),
                ("$no", no), ("$needle", no.Length == 0 ? "" : "%\"order_no\":\"" + no + "\"%"));
        }
    }

    /// <summary>Drop queued Areas / Tables writes so a NEW claim pulls this
    /// outlet's truth - not a still-queued floor row from the old one.</summary>
    public void DropQueuedFloorWrites()
    {
        lock (_gate)
        {
            using var db = Open();
            // This is a prefix match, so "/tables/5" and "/sections?x" are also dropped. The
            // status is ignored, so rows that are in flight go too.
            Exec(db, "DELETE FROM outbox WHERE path LIKE '/tables%' OR path LIKE '/sections%'");   // floor only
        }
    }

    /// <summary>Delete every business row, clear the session token and drop the
    /// cached tables / menu and the pairing keys from the workspace KV.
    /// </summary>
    private static void WipeBusinessData(SqliteConnection db)
    {
        // Children are listed before their parents, for example order_items before orders and
        // menu_items before menu_categories. A table missing from this workspace is skipped and
        // does not abort the loop.
        foreach (var table in new[] {
            "order_items", "order_payments", "kot_tickets", "kot_dispatch", "orders",
            "outbox", "idempotency_keys", "item_variants", "item_favorites", "menu_items",
            "menu_categories", "tables", "sections", "stock_moves", "stock_items",
            "stock_categories", "customers", "users", "devices"
        })
        {
            try { Exec(db, "DELETE FROM " + table); } catch { }
        }
        // Only session row id 1 is touched. The token is cleared, and updated_at records when that
        // happened as a UTC ISO-8601 value.
        Exec(db, "UPDATE session SET token = NULL, updated_at = $u WHERE id = 1",
            ("$u", DateTime.UtcNow.ToString("o")));
        // A device must not keep handing out a dead host's table links, and the
        // pairing pin must never survive a logout.
        try { Exec(db, "DELETE FROM kv WHERE key IN ('tables','menu','token','pairing_code','pairing_expires')"); } catch { }
    }

    /// <summary>Stamp every row of every synced outlet table with one outlet id,
    /// so a workspace built while still pending reads cleanly on `op_sync_pull`
    /// (which filters by outlet_id).</summary>
    private static void RewriteOutletIds(SqliteConnection db, int outletId)
    {
        foreach (var table in new[] {
            "orders", "sections", "menu_categories", "users",
            "stock_items", "customers"
        })
        {
            // Every row is overwritten regardless of its current outlet_id. A table with no such
            // column throws, and that table is skipped.
            try { Exec(db, $"UPDATE {table} SET outlet_id = $id", ("$id", outletId)); }
            catch { }
        }
        // Favourites of any other outlet are dropped rather than restamped.
        try { Exec(db, "DELETE FROM item_favorites WHERE outlet_id != $id", ("$id", outletId)); }
        catch { }
    }

    /// <summary>
    /// Move is tried first. If that throws an IOException, for example because the file is locked
    /// or sits on another volume, a copy is made instead and the source stays. An existing
    /// destination file is never overwritten.
    /// </summary>
    private static void TryMoveSqlite(string src, string dest)
    {
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var f = src + suffix;
            var d = dest + suffix;
            if (!File.Exists(f)) continue;
            try
            {
                // The main file, -wal and -shm are handled independently, so a destination that
                // already has its main file can still receive the source's side files.
                if (!File.Exists(d)) File.Move(f, d);
            }
            catch (IOException)
            {
                if (!File.Exists(d)) File.Copy(f, d, overwrite: false);
            }
        }
    }

    /// <summary>
    /// Promote legacy machine keys that were wrongly written to a restaurant DB.
    /// They stay in the workspace (claim fingerprint / stale backup) but the
    /// machine copy in app.db wins on every read.
    /// </summary>
    private void PromoteMachineKeys()
    {
        lock (_gate)
        {
            foreach (var key in MachineKeys)
            {
                if (key == "active_outlet") continue; // stays as restaurant claim fingerprint
                // A non-blank app.db value always wins, so the workspace copy only fills a gap and
                // never overwrites.
                if (!string.IsNullOrWhiteSpace(GetAppKvUnlocked(key))) continue;
                var workspace = GetRestaurantKvUnlocked(key);
                if (string.IsNullOrWhiteSpace(workspace)) continue;
                SetAppKvUnlocked(key, workspace);
                // The workspace copy is left in place.
            }
        }
    }

    private static bool IsMachineKey(string key) => MachineKeys.Contains(key);

    // Machine keys ALWAYS live in app.db. Reads fall back to the restaurant
    // workspace in case an old build wrote a machine key there.
    private string? GetKvUnlocked(string key) =>
        IsMachineKey(key)
            ? GetAppKvUnlocked(key) ?? GetRestaurantKvUnlocked(key)
            : GetRestaurantKvUnlocked(key);

    /// <summary>
    /// Machine keys are written only to app.db, so GetKvUnlocked finds them there before it falls
    /// back to the workspace.
    /// </summary>
    private void SetKvUnlocked(string key, string value)
    {
        if (IsMachineKey(key))
            SetAppKvUnlocked(key, value);
        else
            SetRestaurantKvUnlocked(key, value);
    }

    private string? GetAppKv(string key)
    {
        lock (_gate) { return GetAppKvUnlocked(key); }
    }

    private string? GetAppKvUnlocked(string key)
    {
        using var db = OpenApp();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT value FROM kv WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    }

    private void SetAppKvUnlocked(string key, string value)
    {
        using var db = OpenApp();
        Exec(db, """
INSERT INTO kv (key, value) VALUES ($k, $v)
ON CONFLICT(key) DO UPDATE SET value = excluded.value
""", ("$k", key), ("$v", value));
    }

    /// <summary>Read a key from the ACTIVE restaurant workspace (per-outlet
    /// business settings: printer, kot footer, access, claim).</summary>
    private string? GetRestaurantKvUnlocked(string key)
    {
        // A missing or unreadable workspace reads as null rather than throwing, which lets the
        // claim checks treat it as unclaimed.
        try
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT value FROM kv WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            return cmd.ExecuteScalar() as string;
        }
        catch { return null; }
    }

    private void SetRestaurantKvUnlocked(string key, string value)
    {
        using var db = Open();
        Exec(db, """
INSERT INTO kv (key, value) VALUES ($k, $v)
ON CONFLICT(key) DO UPDATE SET value = excluded.value
""", ("$k", key), ("$v", value));
    }

    private string RestaurantDirectory => Path.Combine(_dir, "restaurants");

    /// <summary>Canonical file for outlet code + name, even before first sync.</summary>
    private string NamedRestaurantFile(string? code, string? name)
    {
        // Code "ab-12" with name "My Cafe" gives "restaurants/AB12_My_Cafe.db". An empty name
        // gives "AB12.db", and an empty code gives "PENDING…".
        var c = SanitizeOutletCode(code);
        var n = SanitizeRestaurantName(name);
        var leaf = string.IsNullOrEmpty(n) ? c + ".db" : c + "_" + n + ".db";
        return Path.Combine(RestaurantDirectory, leaf);
    }

    private string RestaurantFile(string? code, string? name = null)
    {
        Directory.CreateDirectory(RestaurantDirectory);
        var canonical = SanitizeOutletCode(code);
        var target = NamedRestaurantFile(code, name);
        // The lookup order is the exact named file, then the newest "<CODE>_*.db", then the bare
        // "<CODE>.db". The named path is returned even when it does not exist yet.
        if (File.Exists(target)) return target;

        // Name may have been empty at rename-time: adopt a name-suffixed file for the same code.
        string? adopted = null;
        try
        {
            // The glob can also match a longer code that begins with the same letters, for example
            // "AB" matching "ABC_x.db". The latest write time decides among the candidates.
            foreach (var f in Directory.EnumerateFiles(RestaurantDirectory, canonical + "_*.db"))
            {
                if (adopted == null || File.GetLastWriteTimeUtc(f) > File.GetLastWriteTimeUtc(adopted))
                    adopted = f;
            }
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(adopted)) return adopted!;

        // Legacy code-only workspace from older builds - same outlet; do not start empty.
        var legacy = Path.Combine(RestaurantDirectory, canonical + ".db");
        if (File.Exists(legacy)) return legacy;

        return target;
    }

    /// <summary>Rename the file on disk to match code + name once both are final.</summary>
    private void AlignRestaurantFileNameUnlocked(string? code, string? name)
    {
        // Only files inside restaurants/ are renamed, so pending.db and any custom path are left
        // as they are.
        if (!IsInsideRestaurantDirectory(_path)) return;
        var target = NamedRestaurantFile(code, name);
        if (string.Equals(_path, target, StringComparison.OrdinalIgnoreCase)) return;
        // With no usable name the file keeps its code-only leaf. Renaming then would just produce
        // the same "<CODE>.db".
        if (string.IsNullOrEmpty(SanitizeRestaurantName(name))) return;

        var previous = "";
        try { previous = Path.GetFullPath(_path); } catch { previous = _path ?? ""; }

        // When the target already exists it is adopted as it stands, and the current file is not
        // moved onto it.
        if (File.Exists(target))
        {
            SwitchWorkspaceUnlocked(target);
            FollowRunningPathUnlocked(previous, target);
            return;
        }
        // With nothing on disk there is nothing to move, so the pointer alone moves and data_file
        // is left as it was.
        if (!File.Exists(_path))
        {
            SwitchWorkspaceUnlocked(target);
            return;
        }
        // Pools must release the file before the move. Otherwise File.Move hits a lock and falls
        // back to a copy.
        SqliteConnection.ClearAllPools();
        TryMoveSqlite(_path, target);
        // If neither the move nor the copy produced the target, the workspace stays where it was.
        if (File.Exists(target))
        {
            SwitchWorkspaceUnlocked(target);
            FollowRunningPathUnlocked(previous, target);
        }
    }

    private bool IsInsideRestaurantDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var full = Path.GetFullPath(path);
            var dir = Path.GetFullPath(RestaurantDirectory);
            // The trailing separator is appended so that a sibling such as "restaurants2" does not
            // pass the prefix test.
            return full.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private string RunningFileUnlocked()
    {
        var running = (GetAppKvUnlocked("data_file") ?? "").Trim();
        // A pointer to a file that no longer exists counts as unset, so PersistRunningFile may
        // replace it.
        if (running.Length == 0 || !File.Exists(running)) return "";
        try { return Path.GetFullPath(running); }
        catch { return ""; }
    }

    private void FollowRunningPathUnlocked(string previous, string dest)
    {
        var running = (GetAppKvUnlocked("data_file") ?? "").Trim();
        // data_file is rewritten only if it pointed at the file that just moved. A pointer to any
        // other file is kept.
        if (running.Length == 0 || previous.Length == 0) return;
        try
        {
            if (string.Equals(Path.GetFullPath(running), previous, StringComparison.OrdinalIgnoreCase))
                SetAppKvUnlocked("data_file", Path.GetFullPath(dest));
        }
        catch { }
    }

    /// <summary>
    /// Persist the file this session should open next time (see app KV data_file).
    /// Always a real restaurant <c>.db</c> (current claim or last running pointer);
    /// never <c>pending.db</c> and never empty when a stronger file exists.
    /// </summary>
    public void PersistRunningFile()
    {
        lock (_gate)
        {
            // Nothing is pinned while unclaimed, so a logged-out session never records a next-run
            // file.
            if (!HasClaimedRestaurantUnlocked()) return;
            // PersistRunningFile exists to pin a REAL restaurant file that startup
            // has not resolved yet. A pointer that is already set means a workspace
            // was already picked, so it is never overwritten with the in-memory path.
            if (RunningFileUnlocked().Length > 0) return;
            if (string.IsNullOrWhiteSpace(_path) || !File.Exists(_path)) return;
            string full;
            try { full = Path.GetFullPath(_path); } catch { return; }
            // Pending landing strip is opened at boot only - never pinned as the next run.
            try
            {
                // Paths are compared fully resolved and case-insensitively, so any spelling of
                // pending.db is rejected.
                if (string.Equals(full, Path.GetFullPath(PendingFile()), StringComparison.OrdinalIgnoreCase))
                    return;
            }
            catch { return; }
            SetAppKvUnlocked("data_file", full);
        }
    }

    // ---------- Initialiser + migration -------------------------------------

    private string PendingFile() => Path.Combine(_dir, "pending.db");

    // Only letters / digits - code becomes restaurants/<CODE>.db on disk.
    private static string SanitizeOutletCode(string? code)
    {
        var s = (code ?? "").Trim().ToUpperInvariant();
        var c = new string(s.Where(char.IsLetterOrDigit).ToArray());
        // Letters and digits are kept and uppercased. " a-1 " gives "A1", and a code with nothing
        // left maps to "PENDING".
        return c.Length == 0 ? "PENDING" : c;
    }

    /// <summary>
    /// Restaurant name for the file leaf - letters / digits / underscore, max 60.
    /// Empty when the name has no safe characters at all.
    /// </summary>
    private static string SanitizeRestaurantName(string? name)
    {
        var raw = (name ?? "").Trim();
        if (raw.Length == 0) return "";
        var sb = new System.Collections.Generic.List<char>();
        // Starting as true means leading spaces, dashes and underscores are dropped rather than
        // turned into "_".
        var lastUnder = true;                       // suppress leading underscore
        foreach (var ch in raw)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Add(ch);
                lastUnder = false;
            }
            else if (!lastUnder && (char.IsWhiteSpace(ch) || ch == '-' || ch == '_'))
            {
                sb.Add('_');
                lastUnder = true;
            }
        }
        while (sb.Count > 0 && sb[sb.Count - 1] == '_') sb.RemoveAt(sb.Count - 1);
        // The name is cut to 60 characters, then trimmed again, because the cut can leave a
        // trailing "_".
        if (sb.Count > 60) sb.RemoveRange(60, sb.Count - 60);
        while (sb.Count > 0 && sb[sb.Count - 1] == '_') sb.RemoveAt(sb.Count - 1);
        return new string(sb.ToArray());
    }

    private static void Migrate(SqliteConnection db)
    {
        // Additive only - re-running is a no-op by design.
        EnsureColumn(db, "outbox", "status", "TEXT NOT NULL DEFAULT 'PENDING'");
        // Every step adds a column or a table only when it is missing, so a database of any age
        // converges on the same schema.
        EnsureColumn(db, "outbox", "attempt_count", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "outbox", "last_attempt_at", "TEXT");
        EnsureColumn(db, "outbox", "acked_at", "TEXT");
        EnsureColumn(db, "orders", "table_no", "INTEGER");
        EnsureColumn(db, "order_items", "kitchen_status", "TEXT NOT NULL DEFAULT 'queued'");

        EnsureColumn(db, "devices", "last_seen", "TEXT");
        EnsureColumn(db, "devices", "employee_id", "INTEGER");
        EnsureColumn(db, "devices", "kind", "TEXT NOT NULL DEFAULT 'captain'");

        EnsureColumn(db, "outlet_settings", "kot_printer_name", "TEXT");
        EnsureColumn(db, "orders", "waiter_name", "TEXT");
        EnsureColumn(db, "orders", "captain_code", "TEXT");
        EnsureColumn(db, "users", "captain_code", "TEXT");     // the 2-digit code, per captain
        EnsureColumn(db, "orders", "collected_by", "TEXT");
        EnsureColumn(db, "orders", "printed_at", "TEXT");
        EnsureColumn(db, "orders", "elapsed", "TEXT");
        EnsureColumn(db, "orders", "customer_name", "TEXT");
        EnsureColumn(db, "orders", "customer_phone", "TEXT");
        EnsureColumn(db, "orders", "round_off", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "orders", "tax_on", "INTEGER");
        // 0 = a manual disc.% typed on the screen (the default).
        EnsureColumn(db, "orders", "offer_id", "INTEGER NOT NULL DEFAULT 0");
        Exec(db, """
CREATE TABLE IF NOT EXISTS follower_tracks (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  count INTEGER NOT NULL,
  table_no INTEGER NOT NULL DEFAULT 0,
  table_label TEXT NOT NULL DEFAULT '',
  at TEXT NOT NULL
)
""");

        EnsureColumn(db, "menu_categories", "names_json", "TEXT");
        EnsureColumn(db, "menu_items", "names_json", "TEXT");  // { code: translated name }
        // A per-item Loose unit ("by the gram / ml"): stand-alone sale qty.
        EnsureColumn(db, "menu_items", "loose_on", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "menu_items", "loose_unit", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "menu_items", "loose_price", "REAL NOT NULL DEFAULT 0");
        // Qty of a bulk (by-the-gram/ml) line - see Database.LooseQty.
        EnsureColumn(db, "order_items", "loose_qty", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "order_items", "loose_unit", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "order_items", "loose_rate", "REAL NOT NULL DEFAULT 0");
        // Which named KOT group a category prints at (null = its parent category's name)
        EnsureColumn(db, "menu_categories", "group_name", "TEXT");
        // Which selectable Menu (Dine-in/Parcel/...) a category's items show under.
        // 0 = every menu (the default), so a restaurant running one menu is unchanged.
        EnsureColumn(db, "menu_categories", "menu_id", "INTEGER NOT NULL DEFAULT 0");
        // Which named KOT printer THIS category's tickets print on (0 = the
        // outlet's default KOT printer).
        EnsureColumn(db, "menu_categories", "kot_printer_id", "INTEGER NOT NULL DEFAULT 0");

        using (var c2 = db.CreateCommand())
        {
            c2.CommandText = """
CREATE TABLE IF NOT EXISTS kot_printers (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  printer_name TEXT NOT NULL DEFAULT '',
  sort_order INTEGER NOT NULL DEFAULT 0
)
""";
            c2.ExecuteNonQuery();
        }

        EnsureColumn(db, "stock_items", "category", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "stock_items", "description", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "stock_items", "cost_price", "REAL NOT NULL DEFAULT 0");
        EnsureColumn(db, "stock_items", "supplier", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn(db, "stock_items", "menu_item_id", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "stock_items", "auto_manage", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "order_items", "category_name", "TEXT");
        EnsureColumn(db, "order_items", "group_name", "TEXT");
        EnsureColumn(db, "users", "phone", "TEXT");
        EnsureColumn(db, "users", "email", "TEXT");
        EnsureColumn(db, "users", "address", "TEXT");
        EnsureColumn(db, "users", "note", "TEXT");
        EnsureColumn(db, "users", "joined_on", "TEXT");
        EnsureColumn(db, "users", "review_points", "INTEGER NOT NULL DEFAULT 0");
        // POS-only sign-in (device-side; the panel signs in with email+password).
        EnsureColumn(db, "users", "login_name", "TEXT");
        EnsureColumn(db, "users", "login_pass_hash", "TEXT");

        // Where captain shows this row (1 = shown, 0 = hidden) - see db.SaveCaptainSync.
        EnsureColumn(db, "menu_categories", "captain_sync", "INTEGER NOT NULL DEFAULT 0");
        // Same, per item -- see db.SaveCaptainSync.
        EnsureColumn(db, "menu_items", "captain_sync", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "item_variants", "captain_sync", "INTEGER NOT NULL DEFAULT 0");

        // Per-variant translated names { code: name }, mirroring menu_categories.
        EnsureColumn(db, "item_variants", "names_json", "TEXT");

        EnsureComboParts(db);   // id-keyed child of menu_items, same policy as the group maps
        // Waitlist columns the reservations screen reads back (customers). A database
        // created BEFORE they were added never gained them and refused every
        // customer write with `table has no column named status`.
        EnsureColumn(db, "customers", "status", "TEXT");
        EnsureColumn(db, "customers", "party_size", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "customers", "arrived_at", "TEXT");
        EnsureColumn(db, "customers", "seated_at", "TEXT");
        EnsureColumn(db, "customers", "cancelled_at", "TEXT");
        EnsureColumn(db, "customers", "wait_seconds", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "customers", "weekday", "TEXT");
        EnsureColumn(db, "customers", "visit_date", "TEXT");
        EnsureColumn(db, "customers", "waitlist_id", "INTEGER");   // → waitlist.id once the queue is synced
        // These waitlist columns are added before the CREATE TABLE IF NOT EXISTS below. On a
        // database with no waitlist table yet they fail, unless EnsureColumn tolerates a missing
        // table, and the CREATE then supplies them.
        EnsureColumn(db, "waitlist", "client_id", "TEXT");
        // Per-pick table reservation: the exact table a booking sits at.
        EnsureColumn(db, "waitlist", "table_no", "INTEGER NOT NULL DEFAULT 0");
        // Same per-pick booking keyed by table id: survives two tables sharing a
        // display number. table_no stays the diner-visible label.
        EnsureColumn(db, "waitlist", "table_id", "INTEGER NOT NULL DEFAULT 0");
        // Every booked label on one row.
        EnsureColumn(db, "waitlist", "tables", "TEXT NOT NULL DEFAULT ''");
        // day_token distinguishes a SAME-DAY repeat booking from an older closed row.
        EnsureColumn(db, "waitlist", "day_token", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "waitlist", "view_key", "TEXT NOT NULL DEFAULT ''");

        // Menu rows this machine DELETED. One written in the cloud by another device
        // must not resurrect a row the local owner already removed.
        Exec(db, """
CREATE TABLE IF NOT EXISTS menu_sync_drops (
  kind TEXT NOT NULL,
  entity_id INTEGER NOT NULL,
  PRIMARY KEY (kind, entity_id)
)
""");

        Exec(db, """
CREATE TABLE IF NOT EXISTS waitlist (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  mobile TEXT NOT NULL,
  name TEXT NOT NULL,
  party_size INTEGER NOT NULL,
  status TEXT NOT NULL DEFAULT 'live',
  created_at TEXT NOT NULL,
  updated_at TEXT NOT NULL,
  client_id TEXT,
  table_no INTEGER NOT NULL DEFAULT 0,
  table_id INTEGER NOT NULL DEFAULT 0,
  tables TEXT NOT NULL DEFAULT '',
  day_token INTEGER NOT NULL DEFAULT 0,
  view_key TEXT NOT NULL DEFAULT ''
)
""");

        // Data changes on this machine, for the owner to review.
        Exec(db, """
CREATE TABLE IF NOT EXISTS owner_data_log (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  action TEXT NOT NULL,
  area TEXT NOT NULL,
  title TEXT NOT NULL,
  detail TEXT NOT NULL DEFAULT '',
  at TEXT NOT NULL
)
""");
        // Value + prior value as numbers so nothing is parsed out of a formatted string.
        EnsureColumn(db, "owner_data_log", "original_amount", "REAL");
        EnsureColumn(db, "owner_data_log", "edited_amount", "REAL");

        // Per-outlet, per-staff review points. This ledger grants EXACTLY ONE point
        // per order_key, so every caller can POST the same grant and the UNIQUE
        // constraint decides; replays are a no-op.
        Exec(db, """
CREATE TABLE IF NOT EXISTS staff_review_points (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  outlet_id INTEGER NOT NULL,
  user_id INTEGER NOT NULL,
  public_code TEXT,
  table_no INTEGER,
  bill_no TEXT,
  order_key TEXT NOT NULL,
  captain_code TEXT,
  waiter_name TEXT,
  points INTEGER NOT NULL DEFAULT 1,
  created_at TEXT NOT NULL,
  UNIQUE (order_key)
)
""");
        // Staff accounts are POS-only (the panel signs in with email+password).
        Exec(db, """
CREATE TABLE IF NOT EXISTS pos_operators (
  username TEXT PRIMARY KEY COLLATE NOCASE,
  password_hash TEXT NOT NULL,
  pages TEXT NOT NULL,
  menus TEXT NOT NULL,
  created_at TEXT NOT NULL
)
""");

        Exec(db, """
CREATE TABLE IF NOT EXISTS discounts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  kind TEXT NOT NULL DEFAULT 'pct',
  value REAL NOT NULL DEFAULT 0,
  coupon TEXT NOT NULL DEFAULT '',
  enabled INTEGER NOT NULL DEFAULT 0,
  captain_on INTEGER NOT NULL DEFAULT 0,
  instagram_on INTEGER NOT NULL DEFAULT 0
)
""");
        // Which counter a tap-to-apply marker shows on. Added here too for
        // databases created before these columns existed.
        EnsureColumn(db, "discounts", "captain_on", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "discounts", "instagram_on", "INTEGER NOT NULL DEFAULT 0");
    }

    // A saved item's kitchen state is decided here so the rules live in one place.
    private static string ResolveKitchenStatus(evvoVik.Bridge.OrderLineDto line, Dictionary<int, string> previous)
    {
        // The operator's explicit picks are honored even when the line is brand new (id == 0).
        var s = (line.KitchenStatus ?? "").Trim();
        // An explicit served, done or cooking is always taken and normalised to lowercase, even
        // for a brand-new line.
        if (s.Equals("served", StringComparison.OrdinalIgnoreCase)
            || s.Equals("done", StringComparison.OrdinalIgnoreCase)
            || s.Equals("cooking", StringComparison.OrdinalIgnoreCase))
            return s.ToLowerInvariant();

        if (s.Equals("queued", StringComparison.OrdinalIgnoreCase))
            return "queued";

        // queued and held also win over the saved state, so the operator can move a line back.
        if (s.Equals("held", StringComparison.OrdinalIgnoreCase)) return "held";
        // Otherwise an existing line keeps its saved state; a line with nothing
        // requested starts held.
        if (line.Id != 0 && previous.TryGetValue(line.Id, out var was) && !string.IsNullOrWhiteSpace(was)) return was;
        // A status string that is not recognised is kept in lowercase. An empty one means a new
        // line starts "held" rather than going to the kitchen.
        return s.Length > 0 ? s.ToLowerInvariant() : "held";
    }

    private static Dictionary<int, string> ReadKitchenStatus(SqliteConnection db, int orderId)
    {
        var map = new Dictionary<int, string>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT id, COALESCE(kitchen_status, 'queued')
FROM order_items WHERE order_id = $id
""";
        cmd.Parameters.AddWithValue("$id", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetInt32(0)] = r.IsDBNull(1) ? "queued" : r.GetString(1);
        return map;
    }

    /// <summary>
    /// Both a null map and an empty map are stored as "". ParseNames maps that back to null, so the
    /// round trip stays consistent.
    /// </summary>
    private static string NamesJson(Dictionary<string, string>? names)
        => names == null || names.Count == 0 ? "" : JsonSerializer.Serialize(names, Json);

    private static Dictionary<string, string>? ParseNames(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json, Json);
            // An empty object, an unparsable value or JSON null all come back as null, never as an
            // empty dictionary.
            return parsed is { Count: > 0 } ? parsed : null;
        }
        catch { return null; }
    }
}
