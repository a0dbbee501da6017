using System.Collections.Concurrent;
using System.Data;
using System.IO;
using evvoVik.Models;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

// ─────────────────────────────────────────────────────────────────────
//  SqliteStore — the cashier's on-disk cache + offline write queue.
//
//    • cache  — last known reference data (tables, menu meta…) so the
//               tables render after a power cut or network loss.
//    • orders — orders recorded on this machine, including OFFLINE
//               bills, each keeping its negative local id.
//    • outbox — every POST/PATCH/DELETE the cashier made while the
//               server was unreachable, replayed in order on
//               reconnect.
// ─────────────────────────────────────────────────────────────────────
public sealed partial class SqliteStore
{
    // ═══════════════════════════════════════════════════════════════
    //  Backup folder
    // ═══════════════════════════════════════════════════════════════

    private static string DefaultBackupFolder()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // When Documents cannot be resolved, for example on an account with no such folder, the
        // user profile folder is used instead.
        if (string.IsNullOrWhiteSpace(folder))
            folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return folder;
    }

    private static bool IsStoredFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            // Invalid path characters make GetFullPath throw, and that is treated as not stored.
            return Path.IsPathRooted(Path.GetFullPath(folder));
        }
        catch
        {
            return false;
        }
    }

    private string RequireOutsideFolder(string folder)
    {
        if (!IsOutsideApp(folder))
            throw new InvalidOperationException(Loc.T("backup_outside"));
        return Path.GetFullPath(folder);
    }

    /// A backup must never land inside the data folder or the app's own folder.
    private bool IsOutsideApp(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        string full;
        try
        {
            full = Path.GetFullPath(folder);
        }
        catch
        {
            return false;
        }
        if (!Path.IsPathRooted(full)) return false;
        // Adding one separator after trimming gives "C:\x" and "C:\x\" the same form, so the
        // prefix test below treats them as the same folder.
        var target = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Both the data folder and the install folder are refused. A root that is blank or cannot
        // be resolved is skipped and does not block the backup.
        foreach (var root in new[] { _dir, AppContext.BaseDirectory })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            string prefix;
            try
            {
                prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch
            {
                continue;
            }
            // The trailing separator on both sides keeps a sibling such as "data2" from matching a
            // root named "data", while the folder itself and anything under it are refused. The
            // comparison ignores case.
            if (target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    public SqliteStore()
    {
        _dir = AppPaths.DataRoot();
        Directory.CreateDirectory(_dir);
        Directory.CreateDirectory(Path.Combine(_dir, "restaurants"));
        _appPath = Path.Combine(_dir, "app.db");
        EnsureAppDb();
        MigrateLegacyUnassignedFiles();
        EnsureLoggedOutPendingIsEmpty();
        _path = ResolveStartupPath();
    }

    public string DatabasePath => _path;
    public string DataDirectory => _dir;
    /// Which restaurant this till is pointed at, exactly as it was claimed.
    public string? ActiveOutletCode => GetAppKv("active_outlet");
    public int WorkspaceGeneration { get; private set; }

    public bool HasClaimedRestaurant => !string.IsNullOrWhiteSpace((GetAppKv("active_outlet") ?? "").Trim());

    // Guards _kotOff and every reader/writer of the file.
    private readonly object _gate = new();

    public void Initialize()
    {
        lock (_gate)
        {
            using var db = Open();
            foreach (var stmt in Schema) Exec(db, stmt);
            Migrate(db);
            RepairOrphanMenuItems(db);
        }
        PromoteMachineKeys();
        EnsureIdentity();
        FilterUpdatedDataFile();
    }

    /// Attach to this till's own database file for [code].
    public void UseRestaurant(string? code, string? name = null)
    {
        string outlet = SanitizeOutletCode(code);
        // A code that sanitizes to PENDING is rejected only when the caller passed no code at all.
        // An explicit code that sanitizes to PENDING still goes through.
        if (string.Equals(outlet, "PENDING", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("Restaurant code missing.");
        }

        lock (_gate)
        {
            bool sameRestaurant = string.Equals(GetAppKvUnlocked("active_outlet"), outlet, StringComparison.OrdinalIgnoreCase);

            string pending = RunningFileUnlocked();
            string pendingOutlet = pending.Length > 0
                ? SanitizeOutletCode(PeekKv(pending, "outlet_code"))
                : "PENDING";
            // A running pending file is kept when this till already points at the outlet, or when
            // the file's own outlet_code matches. Otherwise the restaurant's own file is used.
            bool reuseRunningPending = pending.Length > 0
                && (sameRestaurant || string.Equals(pendingOutlet, outlet, StringComparison.OrdinalIgnoreCase));
            string resolved = reuseRunningPending
                ? pending
                : RestaurantFile(code, name);

            // The workspace switches only when the file actually changes, so calling this again
            // for the current restaurant keeps the open workspace.
            if (!string.Equals(_path, resolved, StringComparison.OrdinalIgnoreCase))
                SwitchWorkspaceUnlocked(resolved);

            SetAppKvUnlocked("active_outlet", outlet);
            if (reuseRunningPending)
            {
                // legacy PENDING.db promoted to this outlet — keep syncing
                SetAppKvUnlocked("data_file", pending);
            }
            else
            {
                // Real restaurant file: no upload path until next switch.
                SetAppKvUnlocked("data_file", "");
            }
        }
        // Initialize runs after the lock is released because it takes _gate itself. It also brings
        // the schema and migrations of the newly chosen file up to date.
        Initialize();
    }

    /// Operator walked away from a restaurant: clear the active outlet
    /// and carry on in a fresh, empty pending workspace.
    public void DetachActiveRestaurant()
    {
        lock (_gate)
        {
            // Clearing active_outlet makes HasClaimedRestaurant false, so Enqueue drops writes
            // from then on.
            SetAppKvUnlocked("active_outlet", "");
            SetAppKvUnlocked("data_file", "");
            string pending = PendingFile();
            // The pending file is emptied before the switch, so the detached workspace starts with
            // no data from the previous restaurant.
            RecreateEmptyFile(pending);
            SwitchWorkspaceUnlocked(pending);
        }
        Initialize();
    }

    // Menu items whose category is missing (0 or deleted) move to the
    // first category, when there is one.
    private static void RepairOrphanMenuItems(SqliteConnection db)
    {
        Exec(db, """
            UPDATE menu_items
            SET category_id = (
                SELECT id FROM menu_categories ORDER BY sort_order, id LIMIT 1
            )
            WHERE (
                category_id = 0
                OR category_id NOT IN (SELECT id FROM menu_categories)
            )
            AND EXISTS (SELECT 1 FROM menu_categories LIMIT 1)
            """);
    }

    // ═══════════════════════════════════════════════════════════════
    //  Key/value cache
    // ═══════════════════════════════════════════════════════════════

    public string? GetKv(string key)
    {
        lock (_gate) return GetKvUnlocked(key);
    }

    public void SetKv(string key, string? value)
    {
        lock (_gate)
        {
            SetKvUnlocked(key, value);
            // the kitchen's cache below holds the flag you just changed
            if (key == "menu_item_meta") _kotOff = null;
        }
    }

    /// Does this dish (by its typed name, else by its menu name) print a KOT?
    /// Only a dish whose menu meta sets Kot to false stays off the ticket;
    /// unknown names print.
    public bool MenuSendsKot(int itemId, string name)
    {
        var off = KotOffNames();
        if (KotIsOff(off, name)) return false;
        // An item id of 0 means no menu link, so only the typed name is checked. Either name being
        // off is enough to keep the dish off the ticket.
        if (itemId != 0 && KotIsOff(off, MenuItemName(itemId))) return false;
        return true;
    }

    private System.Collections.Generic.HashSet<string> KotOffNames()
    {
        // The set is built once and then reused. It is rebuilt only after SetKv writes
        // menu_item_meta. This read happens outside _gate.
        if (_kotOff != null) return _kotOff;
        var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var raw = GetKv("menu_item_meta");
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(raw);
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    if (p.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    // Only a literal JSON false switches a dish off. A missing Kot, null, 0 or
                    // "false" all leave the dish printing.
                    if (p.Value.TryGetProperty("Kot", out var kot)
                        && kot.ValueKind == System.Text.Json.JsonValueKind.False)
                        set.Add(p.Name.Trim());
                }
            }
            catch { /* unreadable meta: every dish prints */ }
        }
        _kotOff = set;
        return set;
    }

    private static bool KotIsOff(System.Collections.Generic.HashSet<string> off, string? name)
        => !string.IsNullOrWhiteSpace(name) && off.Contains(name.Trim());

    /// The menu's own name for the item, or empty when it is unknown.
    private string MenuItemName(int itemId)
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "SELECT name FROM menu_items WHERE id = $id";
            c.Parameters.AddWithValue("$id", itemId);
            return (c.ExecuteScalar() as string) ?? "";
        }
    }

    public string? GetToken()
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "SELECT token FROM session WHERE id = 1";
            return c.ExecuteScalar() as string;
        }
    }

    public void SetToken(string? token)
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "UPDATE session SET token = $t, updated_at = $u WHERE id = 1";
            c.Parameters.AddWithValue("$t", (object?)token ?? DBNull.Value);
            c.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
            c.ExecuteNonQuery();
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  Local orders — the till's own offline-recorded bills (negative
    //  ids) must survive a restart and come back into the OPEN BILLS
    //  view while the server can't see them.
    // ═══════════════════════════════════════════════════════════════

    public List<evvoVik.Bridge.OrderDto> LoadLocalOnlyOrders()
    {
        // Only orders the till created while offline (negative ids).
        var ids = new System.Collections.Generic.List<int>();
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // A till that opened bills OFFLINE (negative local ids) keeps
            // them across an app restart: running, printed and pending.
            cmd.CommandText = """
            SELECT id FROM orders
            WHERE id < 0 AND status IN ('running', 'printed', 'pending')
            ORDER BY opened_at DESC LIMIT 200
            """;
            // The ids are collected and the reader closed before LoadOrder runs for each one
            // outside this lock.
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt32(0));
        }
        var list = new System.Collections.Generic.List<evvoVik.Bridge.OrderDto>();
        foreach (var id in ids)
        {
            var dto = LoadOrder(id);
            if (dto != null) list.Add(dto);
        }
        return list;
    }

    public bool OutboxKnows(string? idempotency)
    {
        if (string.IsNullOrWhiteSpace(idempotency)) return false;
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "SELECT 1 FROM outbox WHERE idempotency = $i LIMIT 1";
            c.Parameters.AddWithValue("$i", idempotency);
            var v = c.ExecuteScalar();
            return v is not null and not DBNull;
        }
    }

    /// The cloud's own order lists also land in the local orders cache.
    /// Rows the till already knows only get a missing waiter name or
    /// captain and, when they have none, their lines. Pending cloud rows
    /// are not stored.
    public void RememberCloudHistory(System.Collections.Generic.IEnumerable<evvoVik.Bridge.OrderHistoryDto> rows)
    {
        lock (_gate)
        {
            using var db = Open();
            foreach (var o in rows)
            {
                // Ids of 0 or below are skipped, so cloud history never overwrites the till's own
                // negative offline ids.
                if (o.Id <= 0) continue;
                // A row the cache already holds keeps its status and totals. Only an empty waiter
                // or captain is filled in, and COALESCE/NULLIF leaves a non-blank stored value
                // untouched.
                if (ReadOrderStatus(db, o.Id) != null)
                {
                    // Already in the cache: only make sure the waiter's
                    // name and captain stick.
                    if (!string.IsNullOrWhiteSpace(o.WaiterName))
                        Exec(db, """
                            UPDATE orders
                            SET waiter_name = COALESCE(NULLIF(TRIM(waiter_name), ''), $w)
                            WHERE id = $id
                            """, ("$w", o.WaiterName!.Trim()), ("$id", o.Id));
                    if (!string.IsNullOrWhiteSpace(o.CaptainCode))
                        Exec(db, """
                            UPDATE orders
                            SET captain_code = COALESCE(NULLIF(TRIM(captain_code), ''), $c)
                            WHERE id = $id
                            """, ("$c", o.CaptainCode!.Trim()), ("$id", o.Id));
                    // Lines already cached stay as they are.
                    if (CountOrderItems(db, o.Id) > 0) continue;
                }
                else
                {
                    int? localTable = null;
                    // The cloud table number is mapped to the lowest local table id with that
                    // number. When none matches, table_id stays NULL and only table_no is kept.
                    if (o.TableNo is > 0)
                    {
                        using var tc = db.CreateCommand();
                        tc.CommandText = "SELECT id FROM tables WHERE table_no = $n ORDER BY id LIMIT 1";
                        tc.Parameters.AddWithValue("$n", o.TableNo.Value);
                        var v = tc.ExecuteScalar();
                        if (v != null && v != DBNull.Value) localTable = Convert.ToInt32(v);
                    }
                    var st = (o.Status ?? "").Trim().ToLowerInvariant();
                    // Cloud pending rows are never stored. Any status other than running, printed,
                    // paid or cancelled, including an empty one, is stored as paid.
                    if (st == "pending") continue;
                    if (st is not ("running" or "printed" or "paid" or "cancelled"))
                        st = "paid";
                    Exec(db, """
                        INSERT INTO orders (id, outlet_id, order_no, table_id, table_no, type, channel, status, opened_at, total, waiter_name, captain_code)
                        VALUES ($id,$o,$no,$tid,$tno,$type,$ch,$st,$at,$tot,$w,$cc)
                        """,
                        ("$id", o.Id), ("$o", evvoVik.Bridge.AppSettings.OutletId),
                        ("$no", Req(o.OrderNo, "CLOUD")), ("$tid", (object?)localTable ?? DBNull.Value),
                        ("$tno", o.TableNo ?? (object)DBNull.Value),
                        ("$type", Req(o.Type, "dine_in")), ("$ch", Req(o.Channel, "pos")),
                        ("$st", st), ("$at", OrderClock.Normalize(o.OpenedAt)), ("$tot", o.Total),
                        ("$w", string.IsNullOrWhiteSpace(o.WaiterName) ? DBNull.Value : o.WaiterName.Trim()),
                        ("$cc", string.IsNullOrWhiteSpace(o.CaptainCode) ? DBNull.Value : o.CaptainCode.Trim()));
                    // One payment row is written for the whole total, dated at the order's open
                    // time, and only when the cloud reports a method.
                    if (!string.IsNullOrWhiteSpace(o.PaymentMethod))
                        Exec(db, "INSERT INTO order_payments (order_id, method, amount, paid_at) VALUES ($o,$m,$a,$t)",
                            ("$o", o.Id), ("$m", o.PaymentMethod!), ("$a", o.Total), ("$t", OrderClock.Normalize(o.OpenedAt)));
                }

                // Lines from the cloud, so "Continue order" on a bill
                // loads the real basket instead of opening a table with
                // an empty one. ONLY when the local store has none.
                InsertHistoryLines(db, o);
            }
        }
    }

    // ───────────────────────────────────────────────────────────────
    //  Cloud history → local order_items.
    // ───────────────────────────────────────────────────────────────

    private void InsertHistoryLines(
        SqliteConnection db, evvoVik.Bridge.OrderHistoryDto row)
    {
        foreach (var (name, qty, unit, cat, grp) in HistoryLines(row))
        {
            // Lines with a blank name or a quantity of zero or less are dropped rather than
            // stored.
            if (string.IsNullOrWhiteSpace(name) || qty <= 0) continue;
            var (localId, catName, grpName) = MatchMenuItem(db, name);
            // A category or group sent by the cloud takes precedence over the one taken from the
            // matched menu item.
            if (!string.IsNullOrWhiteSpace(cat)) catName = cat!.Trim();
            if (!string.IsNullOrWhiteSpace(grp)) grpName = grp!.Trim();
            // Each line gets a fresh negative id within the same connection. It is read before
            // each insert, so successive lines get -1, -2 and so on.
            var litemId = NextLocalIdUnlocked(db, "order_items");
            Exec(db, """
                INSERT INTO order_items
                    (id, order_id, item_id, name, variant_name, unit_price, qty, is_void, kitchen_status, category_name, group_name)
                VALUES ($id,$o,$item,$n,'',$p,$q,0,'queued',$c,$g)
                """,
                ("$id", litemId), ("$o", row.Id),
                ("$item", localId > 0 ? localId : DBNull.Value),
                ("$n", name.Trim()), ("$p", unit), ("$q", qty),
                ("$c", string.IsNullOrWhiteSpace(catName) ? DBNull.Value : catName),
                ("$g", string.IsNullOrWhiteSpace(grpName) ? DBNull.Value : grpName));
        }
    }

    /// Prefer cloud's item-level breakdown; else parse the summary string.
    private static System.Collections.Generic.List<(string Name, int Qty, decimal Unit, string? Category, string? Group)>
        HistoryLines(evvoVik.Bridge.OrderHistoryDto row)
    {
        var list = new System.Collections.Generic.List<(string, int, decimal, string?, string?)>();
        if (row.Lines is { Count: > 0 })
        {
            foreach (var l in row.Lines)
                list.Add((l.Name ?? "", l.Qty, l.Price, l.Category ?? "", l.Group ?? ""));
            return list;
        }
        if (string.IsNullOrWhiteSpace(row.Items)) return list;
        // The summary is parsed as comma-separated "qty x name" items, split at the first 'x'. For
        // example "2x Tea, 1x Dal" gives Tea with 2 and Dal with 1. Summary lines carry a price of
        // 0.
        foreach (var seg in row.Items.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var x = seg.IndexOf('x');
            // A segment with no 'x', or one starting with it, has no quantity and is skipped.
            if (x <= 0) continue;
            if (!int.TryParse(seg[..x].Trim(), out var q) || q <= 0) continue;
            var nm = seg[(x + 1)..].Trim();
            if (nm.Length == 0) continue;
            list.Add((nm, q, 0m, "", ""));
        }
        return list;
    }

    private static (int Id, string Cat, string Grp) MatchMenuItem(
        SqliteConnection db, string name)
    {
        using var c = db.CreateCommand();
        c.CommandText = """
            SELECT mi.id, COALESCE(c.name, ''), COALESCE(c.group_name, '')
            FROM menu_items mi
            LEFT JOIN menu_categories c ON c.id = mi.category_id
            WHERE LOWER(mi.name) = LOWER($n)
            LIMIT 1
            """;
        c.Parameters.AddWithValue("$n", name.Trim());
        using var r = c.ExecuteReader();
        if (!r.Read()) return (0, "", "");
        return (
            r.IsDBNull(0) ? 0 : r.GetInt32(0),
            r.IsDBNull(1) ? "" : r.GetString(1),
            r.FieldCount > 2 && !r.IsDBNull(2) ? r.GetString(2) : "");
    }

    // ═══════════════════════════════════════════════════════════════
    //  Outbox — offline write queue
    // ═══════════════════════════════════════════════════════════════

    public void Enqueue(string method, string path, string? body, string? idempotency)
    {
        // No restaurant on this till means nothing the cashier types
        // here is bound for any restaurant's server: report the write as
        // having gone through, keep nothing.
        if (!HasClaimedRestaurant) return;

        lock (_gate)
        {
            // Cloud sync off for this workspace: nothing is queued.
            if (!ShouldPersistCloudUnlocked()) return;
            using var db = Open();
            InsertOutbox(db, method, path, body, idempotency);
        }
    }

    public List<OutboxRow> PeekOutbox()
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = """
                SELECT id, method, path, body, idempotency,
                       COALESCE(status, 'PENDING'), COALESCE(attempt_count, 0)
                FROM outbox
                WHERE COALESCE(status, 'PENDING') IN ('PENDING', 'SENDING')
                ORDER BY id
                """;
            using var r = c.ExecuteReader();
            var rows = new List<OutboxRow>();
            while (r.Read())
                rows.Add(new OutboxRow
                {
                    Id = r.GetInt32(0), Method = r.GetString(1), Path = r.GetString(2),
                    Body = r.IsDBNull(3) ? null : r.GetString(3), Idempotency = r.GetString(4),
                    Status = r.GetString(5), AttemptCount = r.GetInt32(6)
                });
            return rows;
        }
    }

    public int CountPendingOutbox()
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = """
                SELECT COUNT(*) FROM outbox
                WHERE COALESCE(status, 'PENDING') IN ('PENDING', 'SENDING')
                """;
            return Convert.ToInt32(c.ExecuteScalar() ?? 0);
        }
    }

    public int CountDeadLetterOutbox()
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = """
                SELECT COUNT(*) FROM outbox
                WHERE COALESCE(status, '') = 'DEAD_LETTER'
                """;
            return Convert.ToInt32(c.ExecuteScalar() ?? 0);
        }
    }

    public void AckOutbox(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            Exec(db, "UPDATE outbox SET status = 'ACKNOWLEDGED', acked_at = $t\nWHERE id = $id",
                ("$t", DateTime.UtcNow.ToString("o")), ("$id", id));
        }
    }

    public void FailOutbox(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            Exec(db, """
                UPDATE outbox
                SET status = 'PENDING',
                    attempt_count = COALESCE(attempt_count, 0) + 1,
                    last_attempt_at = $t
                WHERE id = $id
                """, ("$t", DateTime.UtcNow.ToString("o")), ("$id", id));
        }
    }

    public void DeadLetterOutbox(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            Exec(db, """
                UPDATE outbox SET status = 'DEAD_LETTER', last_attempt_at = $t
                WHERE id = $id
                """, ("$t", DateTime.UtcNow.ToString("o")), ("$id", id));
        }
    }

    /// Point a queued row at a new path before it is replayed.
    public void RewriteOutboxPath(int id, string path)
    {
        lock (_gate)
        {
            using var db = Open();
            Exec(db, "UPDATE outbox SET path = $p WHERE id = $id",
                ("$p", path), ("$id", id));
        }
    }

    public void ReviveDeadLetterOutbox()
    {
        lock (_gate)
        {
            using var db = Open();
            Exec(db, """
                UPDATE outbox
                SET status = 'PENDING', attempt_count = 0, last_attempt_at = NULL
                WHERE COALESCE(status, '') = 'DEAD_LETTER'
                """);
        }
    }

    // ═══════════════════════════════════════════════════════════════
    //  Offline order helpers
    // ═══════════════════════════════════════════════════════════════

    /// A negative stand-in for the row's id: below any id this table
    /// holds, so offline work never collides with a row the cloud owns.
    public int NextLocalId(string table)
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            // The table name is wrapped in double quotes, with any embedded quote doubled, because
            // it cannot be passed as a parameter. A null name becomes an empty identifier.
            c.CommandText = "SELECT COALESCE(MIN(id), 0) FROM \"" + (table ?? "").Replace("\"", "\"\"") + "\"";
            // Math.Min with 0 makes an empty table or one with only positive ids start at -1.
            // Otherwise the result is one below the lowest id, so with a minimum of -7 the next id
            // is -8.
            var min = Math.Min(Convert.ToInt32(c.ExecuteScalar() ?? 0), 0);
            return min - 1;
        }
    }

    /// The next bill number after the highest one in the LOCAL ROWS,
    /// re-read on every call, so a bill already in the till's database
    /// is never handed out again.
    public string NextOrderNo()
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "SELECT order_no FROM orders";
            using var r = c.ExecuteReader();
            var max = 0;
            while (r.Read())
                if (!r.IsDBNull(0)
                    && OrderNumbers.CountsTowardSeries(r.GetString(0), out var seq)
                    && seq > max) max = seq;
            // Only numbers that OrderNumbers counts toward the series are considered. An empty
            // table gives "1", and a highest of 41 gives "42".
            return (max + 1).ToString();
        }
    }

    /// Write a tables response into the local tables and the cache.
    public void SaveTables(evvoVik.Bridge.TablesResponse data)
    {
        lock (_gate)
        {
            using var db = Open();
            SaveTablesCore(db, data);
        }
        // The cache entry is written after the lock is released, because SetKv takes _gate again.
        SetKv("tables", System.Text.Json.JsonSerializer.Serialize(data, Json));
    }

    /// Point every order on one table id at a different (possibly
    /// negative) table id in ONE statement.
    public void RetargetTable(int fromId, int toId)
    {
        // Zero, on either side, means no table, and moving a table onto itself changes nothing, so
        // all of these return without touching the file.
        if (fromId == 0 || toId == 0 || fromId == toId) return;
        lock (_gate)
        {
            using var db = Open();
            Exec(db, "UPDATE orders SET table_id = $to WHERE table_id = $from",
                ("$to", toId), ("$from", fromId));
        }
    }

    /// Move one order to another table; a table id of 0 is stored as NULL.
    public void MoveOrderTable(int orderId, int tableId, int tableNo)
    {
        if (orderId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            Exec(db, """
                UPDATE orders
                SET table_id = $tid, table_no = $no
                WHERE id = $id
                """, ("$tid", tableId == 0 ? DBNull.Value : tableId), ("$no", tableNo), ("$id", orderId));
        }
    }
}
