/*
 * Keeps the part of SqliteStore that awards staff review points, lists and links paired devices,
 * counts a sync revision in the kv table, records idempotency keys, sets up identity values and
 * rewrites the table layout. Public methods take the `_gate` lock and open their own connection
 * for each call. The private static helpers take an already open connection, so a caller can run
 * several of them under one lock and on one connection. Relinking devices increments
 * `sync_revision`, and `GetSyncRevision` reads that counter back. `SnapshotOpenOrderTables` and
 * `RestoreMissingOpenOrderTables` can bracket `SaveTablesCore`, which deletes every table and
 * section, to put back tables that open orders still point to.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

/// <summary>SQLite store — all settings, catalog, and orders live here.</summary>
public sealed partial class SqliteStore
{
    /// <summary>
    /// Award one review point to a waiter for a bill (idempotent per order).
    /// </summary>
    public (bool ok, bool alreadyAwarded, int employeeId, string staffName, string staffRole, string captainCode, int points) AwardReviewPoint(
        string captainCode, string waiterName, string orderKey, int tableNo, string billNo, string publicCode)
    {
        var cap = (captainCode ?? "").Trim();
        var name = (waiterName ?? "").Trim();
        // The order key is trimmed and cut to 64 characters, and it alone decides whether a point
        // was already given. A blank key fails before the database is opened.
        var key = (orderKey ?? "").Trim();
        if (key.Length > 64) key = key[..64];
        if (key.Length == 0) return (false, false, 0, "", "", "", 0);

        // The employee lookup, the duplicate check, the insert and the counter increment all run
        // under one lock. Two calls in this process for the same key therefore cannot both pass
        // the duplicate check.
        lock (_gate)
        {
            using var db = Open();
            var employeeId = 0;
            var staffName = "";
            var staffRole = "";

            // The code lookup runs only for exactly four digits: "0427" is looked up, while "427"
            // or "04a7" skip straight to the name lookup. When several users share a code, a
            // captain wins over other roles, and then the lowest id wins.
            if (cap.Length == 4 && cap.All(char.IsDigit))
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = @"SELECT id, name, role FROM users
WHERE captain_code = $c
ORDER BY CASE LOWER(COALESCE(role, '')) WHEN 'captain' THEN 0 ELSE 1 END, id
LIMIT 1";
                cmd.Parameters.AddWithValue("$c", cap);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    employeeId = r.GetInt32(0);
                    staffName = r.IsDBNull(1) ? "" : r.GetString(1);
                    staffRole = r.IsDBNull(2) ? "" : r.GetString(2);
                }
            }

            // The name fallback ignores case and only matches captain or waiter roles. When the
            // caller's code was not four characters long, the user's stored captain code replaces
            // it in the result and in the inserted row.
            if (employeeId <= 0 && name.Length > 0)
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = @"SELECT id, name, role, COALESCE(captain_code, '') FROM users
WHERE LOWER(name) = LOWER($n) AND LOWER(COALESCE(role, '')) IN ('captain', 'waiter')
ORDER BY CASE LOWER(COALESCE(role, '')) WHEN 'captain' THEN 0 ELSE 1 END, id
LIMIT 1";
                cmd.Parameters.AddWithValue("$n", name);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    employeeId = r.GetInt32(0);
                    staffName = r.IsDBNull(1) ? "" : r.GetString(1);
                    staffRole = r.IsDBNull(2) ? "" : r.GetString(2);
                    if (cap.Length != 4)
                        cap = r.IsDBNull(3) ? "" : r.GetString(3);
                }
            }

            // Neither the code nor the name found a user, so the call fails with zeroed fields.
            if (employeeId <= 0) return (false, false, 0, "", "", "", 0);

            // already awarded for this order?
            using (var chk = db.CreateCommand())
            {
                // The check is per order key across all users. If a second waiter is named for an
                // order that was already awarded, the call returns alreadyAwarded with that second
                // waiter's id and current points, and no row is added.
                chk.CommandText = "SELECT id FROM staff_review_points WHERE order_key = $k LIMIT 1";
                chk.Parameters.AddWithValue("$k", key);
                var dup = chk.ExecuteScalar();
                if (dup != null && dup != DBNull.Value)
                    return (true, true, employeeId, staffName, staffRole, cap, CurrentReviewPoints(db, employeeId));
            }

            var outlet = 0;
            using (var og = db.CreateCommand())
            {
                og.CommandText = "SELECT outlet_id FROM users WHERE id = $id LIMIT 1";
                og.Parameters.AddWithValue("$id", employeeId);
                var o = og.ExecuteScalar();
                // SQLite usually returns integers as long, so both int and long are accepted. A
                // missing user or a NULL outlet stays 0.
                if (o is int oi) outlet = oi;
                else if (o is long ol) outlet = (int)ol;
            }

            using (var ins = db.CreateCommand())
            {
                ins.CommandText = @"INSERT INTO staff_review_points
(outlet_id, user_id, public_code, table_no, bill_no, order_key, captain_code, waiter_name, points, created_at)
VALUES ($o, $u, $p, $t, $b, $k, $c, $w, 1, $at)";
                ins.Parameters.AddWithValue("$o", outlet);
                ins.Parameters.AddWithValue("$u", employeeId);
                // Blank optional values are stored as NULL rather than empty strings, and a table
                // number of 0 or less is also stored as NULL.
                ins.Parameters.AddWithValue("$p", string.IsNullOrWhiteSpace(publicCode) ? DBNull.Value : publicCode.Trim());
                ins.Parameters.AddWithValue("$t", tableNo > 0 ? tableNo : DBNull.Value);
                ins.Parameters.AddWithValue("$b", string.IsNullOrWhiteSpace(billNo) ? DBNull.Value : billNo.Trim());
                ins.Parameters.AddWithValue("$k", key);
                ins.Parameters.AddWithValue("$c", string.IsNullOrWhiteSpace(cap) ? DBNull.Value : cap);
                ins.Parameters.AddWithValue("$w", string.IsNullOrWhiteSpace(name) ? DBNull.Value : name);
                // The timestamp is local time written as text, not UTC.
                ins.Parameters.AddWithValue("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Any insert failure, whatever its cause, is reported as already awarded. It
                // returns before the counter increment, so the users total is not raised for a row
                // that was not written.
                try
                {
                    ins.ExecuteNonQuery();
                }
                catch
                {
                    return (true, true, employeeId, staffName, staffRole, cap, CurrentReviewPoints(db, employeeId));
                }
            }

            using (var u = db.CreateCommand())
            {
                // The running total on users is kept next to the per-order rows and is raised only
                // after a successful insert. Each award adds exactly 1, matching the literal 1 in
                // the insert.
                u.CommandText = "UPDATE users SET review_points = COALESCE(review_points, 0) + 1 WHERE id = $id";
                u.Parameters.AddWithValue("$id", employeeId);
                u.ExecuteNonQuery();
            }

            // Points are read after the update, so a first award to a user with 4 points returns
            // 5.
            return (true, false, employeeId, staffName, staffRole, cap, CurrentReviewPoints(db, employeeId));
        }
    }

    /// <summary>
    /// Returns the users total for one user, or 0 when the user is missing or the value is not an
    /// integer.
    /// </summary>
    private static int CurrentReviewPoints(SqliteConnection db, int userId)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(review_points, 0) FROM users WHERE id = $id LIMIT 1";
        cmd.Parameters.AddWithValue("$id", userId);
        var r = cmd.ExecuteScalar();
        return r switch
        {
            int i => i,
            long l => (int)l,
            _ => 0
        };
    }

    public List<PairedDevice> ListPairedDevices()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Owner devices are left out, and a NULL kind counts as captain. Rows come most
            // recently seen first, using created_at when last_seen is NULL, and ties are ordered
            // by name without regard to case. The stamps are compared as stored text.
            cmd.CommandText = @"SELECT device_id, name, created_at, last_seen, employee_id
FROM devices
WHERE COALESCE(kind, 'captain') != 'owner'
ORDER BY COALESCE(last_seen, created_at) DESC, name COLLATE NOCASE";
            using var r = cmd.ExecuteReader();
            var list = new List<PairedDevice>();
            while (r.Read())
            {
                // A NULL name falls back to the device id, and a missing or unparsable created_at
                // becomes the current UTC time.
                list.Add(new PairedDevice
                {
                    DeviceId = r.GetString(0),
                    Name = r.IsDBNull(1) ? r.GetString(0) : r.GetString(1),
                    CreatedAt = ParseStamp(r.IsDBNull(2) ? null : r.GetString(2)) ?? DateTime.UtcNow,
                    LastSeenUtc = ParseStamp(r.IsDBNull(3) ? null : r.GetString(3)),
                    EmployeeId = r.IsDBNull(4) ? null : r.GetInt32(4),
                });
            }
            return list;
        }
    }

    /// Reattach captain devices without an employee_id to staff by name,
    /// or to the only unlinked captain when no name matches.
    public void ReconcileCaptainLinks(IEnumerable<(int id, string name, string captainCode)> staff)
    {
        // Staff with id 0 are dropped because id 0 in the default tuple from FirstOrDefault stands
        // for no match. Without staff there is nothing to link, and the database is not opened.
        var list = staff.Where(p => p.id != 0).ToList();
        if (list.Count == 0)
            return;

        lock (_gate)
        {
            using var db = Open();
            var devices = new List<(string id, string name, int? empId)>();
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT device_id, name, employee_id FROM devices WHERE COALESCE(kind, 'captain') != 'owner'";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                    devices.Add((
                        r.GetString(0),
                        r.IsDBNull(1) ? "" : r.GetString(1),
                        r.IsDBNull(2) ? null : r.GetInt32(2)));
            }

            // Employees already linked to a device are taken, so this pass gives each employee at
            // most one newly linked device.
            var taken = devices.Where(d => d.empId is not null).Select(d => d.empId!.Value).ToHashSet();
            var changed = false;

            foreach (var device in devices.Where(d => d.empId is null))
            {
                // The trimmed device name is compared to the staff name without regard to case.
                // Devices with a blank name never match by name.
                var match = list.FirstOrDefault(p =>
                    !taken.Contains(p.id)
                    && !string.IsNullOrWhiteSpace(device.name)
                    && p.name.Equals(device.name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (match.id == 0)
                {
                    // The fallback applies only when exactly one untaken entry has captainCode
                    // equal to "captain". For example, with unlinked devices "Tab A" and "Tab B"
                    // and one such entry, "Tab A" takes it and adds it to taken, and "Tab B" then
                    // finds no candidate and stays unlinked.
                    var captains = list.Where(p => !taken.Contains(p.id) && p.captainCode.Equals("captain", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (captains.Count == 1)
                        match = captains[0];
                }
                if (match.id == 0) continue;

                Exec(db, "UPDATE devices SET employee_id = $e WHERE device_id = $id", ("$e", match.id), ("$id", device.id));
                taken.Add(match.id);
                changed = true;
            }

            // The revision goes up once per call, however many devices were relinked, and not at
            // all when nothing changed.
            if (changed)
                BumpSyncRevision(db);
        }
    }

    public int CountPairedDevices()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // This count includes owner devices, unlike the list returned by ListPairedDevices.
            cmd.CommandText = "SELECT COUNT(*) FROM devices";
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
    }

    public long GetSyncRevision()
    {
        // A missing or non-numeric revision reads as 0. This method does not take the lock itself.
        return long.TryParse(GetKv("sync_revision"), out var rev) ? rev : 0;
    }

    public List<int> RecentOrderIds(int limit)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM orders ORDER BY opened_at DESC LIMIT $n";
            // The limit is clamped, so 0 becomes 1 and 500 becomes 200.
            cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 200));
            using var r = cmd.ExecuteReader();
            var ids = new List<int>();
            while (r.Read()) ids.Add(r.GetInt32(0));
            return ids;
        }
    }

    private static DateTime? ParseStamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // RoundtripKind keeps the zone information in the string. A stamp without a zone is taken
        // as already UTC, a stamp ending in Z stays UTC, and a stamp with an offset is parsed to
        // local time and then converted back to UTC.
        if (DateTime.TryParse(
                value,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed))
            return parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : parsed.ToUniversalTime();
        return null;
    }

    public void BumpSync()
    {
        lock (_gate)
        {
            using var db = Open();
            BumpSyncRevision(db);
        }
    }

    /// <summary>
    /// The first bump inserts '1'. Later bumps cast the stored text to an integer, add 1 and store
    /// it as text again, so "41" becomes "42". A non-numeric value casts to 0 and becomes "1".
    /// </summary>
    private static void BumpSyncRevision(SqliteConnection db)
    {
        Exec(db, @"INSERT INTO kv (key, value) VALUES ('sync_revision', '1')
ON CONFLICT(key) DO UPDATE SET value = CAST(CAST(value AS INTEGER) + 1 AS TEXT)");
    }

    public int? FindIdempotency(string key)
    {
        // The key is used as given, but RememberIdempotency stores it trimmed, so a lookup matches
        // only with the trimmed form.
        if (string.IsNullOrWhiteSpace(key)) return null;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT entity_id FROM idempotency_keys WHERE key = $k";
            cmd.Parameters.AddWithValue("$k", key);
            var v = cmd.ExecuteScalar();
            if (v is null or DBNull) return null;
            return Convert.ToInt32(v);
        }
    }

    public void RememberIdempotency(string key, int orderId)
    {
        // A blank key or an order id of 0 is ignored, so nothing is recorded for an order that
        // does not exist.
        if (string.IsNullOrWhiteSpace(key) || orderId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            InsertIdempotency(db, key.Trim(), "order", orderId);
        }
    }

    private void EnsureIdentity()
    {
        // Each value is written only when missing, so later runs keep the installation id, device
        // id and port. The installation id is "inst_" followed by the first 12 hex digits of a new
        // GUID.
        if (string.IsNullOrWhiteSpace(GetKv("installation_id")))
            SetKv("installation_id", "inst_" + Guid.NewGuid().ToString("N")[..12]);
        EnsureRestaurantDeviceId();
        if (string.IsNullOrWhiteSpace(GetKv("lan_port")))
            SetKv("lan_port", "8787");
        // The return value is discarded.
        GetPairingCode();
    }

    private void EnsureRestaurantDeviceId()
    {
        lock (_gate)
        {
            var current = GetRestaurantKvUnlocked("device_id");
            // An existing restaurant device id is never replaced.
            if (!string.IsNullOrWhiteSpace(current)) return;
            var outletCode = GetRestaurantKvUnlocked("outlet_code");
            var legacy = GetAppKvUnlocked("device_id");
            // The app-level device id is reused only when an outlet code is also set. Otherwise a
            // new id is made from "device_" and 8 uppercase hex digits.
            if (!string.IsNullOrWhiteSpace(outletCode) && !string.IsNullOrWhiteSpace(legacy))
            {
                SetRestaurantKvUnlocked("device_id", legacy);
                return;
            }
            SetRestaurantKvUnlocked("device_id", "device_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant());
        }
    }

    private string RequireKv(string key)
    {
        var v = GetKv(key);
        // Null or whitespace comes back as an empty string, and any other value is returned
        // unchanged.
        return string.IsNullOrWhiteSpace(v) ? "" : v;
    }

    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    private static void SaveTablesCore(SqliteConnection db, TablesResponse data)
    {
        // The whole layout is replaced. Tables are deleted before sections, and the delete and all
        // inserts are committed together.
        using var tx = db.BeginTransaction();
        Exec(db, "DELETE FROM tables");
        Exec(db, "DELETE FROM sections");
        var sort = 0;
        var seenTableIds = new HashSet<int>();
        foreach (var sec in data.Sections)
        {
            // Section sort order follows position in the input, starting at 0. A grid of 0 or
            // fewer columns defaults to 8.
            Exec(db, "INSERT INTO sections (id, outlet_id, name, sort_order, grid_cols, is_active) VALUES ($id,$o,$n,$s,$c,1)",
                ("$id", sec.Id), ("$o", AppSettings.OutletId), ("$n", Req(sec.Name, "Section")), ("$s", sort), ("$c", sec.GridCols > 0 ? sec.GridCols : 8));
            sort++;
            foreach (var t in sec.Tables)
            {
                // A table id already seen, even in an earlier section, is skipped, so the first
                // occurrence wins.
                if (!seenTableIds.Add(t.Id))
                    continue;
                // Seats default to 4, and a table's sort order is its table number.
                Exec(db, "INSERT INTO tables (id, section_id, table_no, seats, sort_order, is_active) VALUES ($id,$s,$n,$seats,$ord,1)",
                    ("$id", t.Id), ("$s", sec.Id), ("$n", t.No), ("$seats", t.Seats > 0 ? t.Seats : 4), ("$ord", t.No));
            }
        }

        tx.Commit();
    }

    private static List<OpenOrderTableSnap> SnapshotOpenOrderTables(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        // Only tables with a running, printed or hold order are kept. A table with two such orders
        // appears twice, and the existence check on restore skips the second copy.
        cmd.CommandText = @"SELECT t.id, t.section_id, t.table_no, t.seats, t.sort_order,
       s.name, s.grid_cols, s.sort_order
FROM tables t
JOIN sections s ON s.id = t.section_id
JOIN orders o ON o.table_id = t.id AND o.status IN ('running','printed','hold')";
        using var r = cmd.ExecuteReader();
        var list = new List<OpenOrderTableSnap>();
        while (r.Read())
        {
            list.Add(new OpenOrderTableSnap
            {
                TableId = r.GetInt32(0),
                SectionId = r.GetInt32(1),
                TableNo = r.GetInt32(2),
                Seats = r.GetInt32(3),
                SortOrder = r.GetInt32(4),
                SectionName = r.GetString(5),
                GridCols = r.GetInt32(6),
                SectionSort = r.GetInt32(7),
            });
        }
        return list;
    }

    private static void RestoreMissingOpenOrderTables(SqliteConnection db, List<OpenOrderTableSnap> keep)
    {
        foreach (var snap in keep)
        {
            using (var chk = db.CreateCommand())
            {
                chk.CommandText = "SELECT COUNT(*) FROM tables WHERE id = $id";
                chk.Parameters.AddWithValue("$id", snap.TableId);
                // A table that still exists is left as it is, so only tables missing after a
                // rewrite are recreated.
                if (Convert.ToInt32(chk.ExecuteScalar() ?? 0) > 0)
                    continue;
            }

            using (var schk = db.CreateCommand())
            {
                schk.CommandText = "SELECT COUNT(*) FROM sections WHERE id = $id";
                schk.Parameters.AddWithValue("$id", snap.SectionId);
                // The section is recreated from the snapshot only when it is gone. Its grid
                // defaults to 8 columns the same way SaveTablesCore does.
                if (Convert.ToInt32(schk.ExecuteScalar() ?? 0) == 0)
                    Exec(db, "INSERT INTO sections (id, outlet_id, name, sort_order, grid_cols, is_active) VALUES ($id,$o,$n,$s,$c,1)",
                        ("$id", snap.SectionId), ("$o", AppSettings.OutletId), ("$n", snap.SectionName), ("$s", snap.SectionSort),
                        ("$c", snap.GridCols > 0 ? snap.GridCols : 8));
            }

            // The table keeps its old id, so orders that point to it by table_id find it again.
            Exec(db, "INSERT INTO tables (id, section_id, table_no, seats, sort_order, is_active) VALUES ($id,$s,$n,$seats,$ord,1)",
                ("$id", snap.TableId), ("$s", snap.SectionId), ("$n", snap.TableNo), ("$seats", snap.Seats), ("$ord", snap.SortOrder));
        }
    }
}
