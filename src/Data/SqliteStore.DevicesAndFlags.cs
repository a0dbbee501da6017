/*
 * Persists device pairings and per-employee permission flags in SQLite, along with an owner-only
 * price log and a record of which order lines were already sent to the kitchen. Pairing creates a
 * random bearer token and stores only its hash; later calls hash a presented token to find the
 * device id. From the device id, devices.employee_id leads to a users row, and that row's flag
 * columns answer the permission checks. Every public method runs under the shared _gate lock and
 * disposes the connection from Open before returning, so calls are serialised. Each read or write
 * of a flag column or of kot_sent_line is preceded by the matching Ensure helper.
 */
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    public PairResult IssueOwnerDevice(string name, string requestedId)
    {
        // When no id is requested, one is generated as "owner_" plus the first eight hex
        // characters of a new GUID. A requested id is trimmed, so " abc " and "abc" pair the same
        // row.
        var id = string.IsNullOrWhiteSpace(requestedId)
            ? "owner_" + Guid.NewGuid().ToString("N")[..8]
            : requestedId.Trim();
        // The plaintext token exists only here and in the returned PairResult. Only its hash goes
        // into the table, so the caller must hand the token to the device now.
        var token = "bb_" + Guid.NewGuid().ToString("N");
        var hash = HashToken(token);
        var now = DateTime.UtcNow.ToString("o");
        // A blank name falls back to "Owner". This same value is both stored and returned.
        var display = string.IsNullOrWhiteSpace(name) ? "Owner" : name.Trim();

        lock (_gate)
        {
            using var db = Open();
            // On an existing device_id the upsert re-pairs it as an owner. It replaces token_hash,
            // so the old token stops matching. It also clears employee_id and refreshes last_seen,
            // while created_at keeps its first value.
            Exec(db,
                @"INSERT INTO devices (device_id, name, token_hash, created_at, last_seen, employee_id, kind)
VALUES ($id,$n,$h,$c,$c,NULL,'owner')
ON CONFLICT(device_id) DO UPDATE SET
  name = excluded.name,
  token_hash = excluded.token_hash,
  last_seen = excluded.last_seen,
  kind = 'owner',
  employee_id = NULL",
                ("$id", id), ("$n", display), ("$h", hash), ("$c", now));
            // Runs on the same connection inside the lock, right after the upsert. DeleteDevice
            // does the same after removing a row.
            BumpSyncRevision(db);
        }

        return new PairResult { DeviceId = id, Name = display, Token = token };
    }

    /// <summary>True only for a device paired as the owner.</summary>
    public bool DeviceIsOwner(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        lock (_gate)
        {
            using var db = Open();
            // COALESCE turns a NULL kind into "", so a device row without a kind counts as not an
            // owner. The id is trimmed as in IssueOwnerDevice.
            var kind = ReadText(db, "SELECT COALESCE(kind, '') FROM devices WHERE device_id = $id LIMIT 1", "$id", deviceId.Trim());
            // The comparison ignores case, so "Owner" and "OWNER" both pass.
            return kind.Equals("owner", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Catalog menu base price, or null when there is none.</summary>
    public decimal? ItemBasePrice(int id)
    {
        // Id 0 returns null without touching the database.
        if (id == 0) return null;
        lock (_gate)
        {
            using var db = Open();
            using var q = db.CreateCommand();
            q.CommandText = "SELECT base_price FROM menu_items WHERE id = $id";
            q.Parameters.AddWithValue("$id", id);
            var scalar = q.ExecuteScalar();
            // A missing row gives null from ExecuteScalar and a NULL column gives DBNull; both
            // become null. Convert.ToDecimal accepts whichever numeric type SQLite returns for
            // base_price.
            return scalar is null or DBNull ? null : Convert.ToDecimal(scalar);
        }
    }

    /// <summary>Owner app: private pricing / data log (original vs edited price).</summary>
    public void KeepOwnerData(string action, string? area, string title, string detail,
        decimal? original = null, decimal? edited = null)
    {
        lock (_gate)
        {
            using var db = Open();
            // Takes the lock and opens a connection, then hands the actual insert to
            // WriteOwnerData.
            WriteOwnerData(db, action, area, title, detail, original, edited);
        }
    }

    public List<OwnerDataRow> LoadOwnerData(string? action, string? area, string? from, string? to, string? query)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // "WHERE 1 = 1" lets every optional filter below be appended as " AND ..." without
            // tracking whether it is the first condition.
            var sql = "SELECT id, action, area, title, detail, at, original_amount, edited_amount FROM owner_data_log WHERE 1 = 1";
            // A blank action or "all" (any case) leaves the action unfiltered; area below follows
            // the same rule.
            if (!string.IsNullOrWhiteSpace(action) && !action.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                sql += " AND action = $action";
                cmd.Parameters.AddWithValue("$action", action.Trim());
            }
            if (!string.IsNullOrWhiteSpace(area) && !area.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                sql += " AND area = $area";
                cmd.Parameters.AddWithValue("$area", area.Trim());
            }
            if (!string.IsNullOrWhiteSpace(from))
            {
                // Compares the first ten characters of at as text, so from and to must share the
                // stored values' leading date format for string order to match date order. Both
                // bounds are inclusive.
                sql += " AND substr(at, 1, 10) >= $from";
                cmd.Parameters.AddWithValue("$from", from.Trim());
            }
            if (!string.IsNullOrWhiteSpace(to))
            {
                sql += " AND substr(at, 1, 10) <= $to";
                cmd.Parameters.AddWithValue("$to", to.Trim());
            }
            if (!string.IsNullOrWhiteSpace(query))
            {
                sql += " AND (title LIKE $q OR detail LIKE $q OR area LIKE $q)";
                // The trimmed query is wrapped in % on both sides, so it matches anywhere in
                // title, detail or area. For example, "tea" matches a title "Masala Tea", since
                // SQLite's LIKE ignores ASCII case by default.
                cmd.Parameters.AddWithValue("$q", "%" + query.Trim() + "%");
            }
            // Returns the newest entries first, with id breaking ties between equal timestamps,
            // and never more than 500 rows.
            sql += " ORDER BY at DESC, id DESC LIMIT 500";
            cmd.CommandText = sql;

            var list = new List<OwnerDataRow>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // NULL text columns become "", while NULL amounts stay null so a caller can tell
                // "no price recorded" from zero.
                list.Add(new OwnerDataRow
                {
                    Id = r.GetInt32(0),
                    Action = r.IsDBNull(1) ? "" : r.GetString(1),
                    Area = r.IsDBNull(2) ? "" : r.GetString(2),
                    Title = r.IsDBNull(3) ? "" : r.GetString(3),
                    Detail = r.IsDBNull(4) ? "" : r.GetString(4),
                    At = r.IsDBNull(5) ? "" : r.GetString(5),
                    OriginalAmount = r.IsDBNull(6) ? null : Convert.ToDecimal(r.GetValue(6)),
                    EditedAmount = r.IsDBNull(7) ? null : Convert.ToDecimal(r.GetValue(7)),
                });
            }
            return list;
        }
    }

    /// <summary>Removes a device pairing.</summary>
    public void DeleteDevice(string? deviceId)
    {
        // A blank id is ignored, and the id is trimmed before matching.
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        lock (_gate)
        {
            using var db = Open();
            Exec(db, "DELETE FROM devices WHERE device_id = $id", ("$id", deviceId.Trim()));
            BumpSyncRevision(db);
        }
    }

    public string? FindDeviceIdByToken(string? token)
    {
        // A read-only lookup: unlike AuthenticateAndTouch it leaves last_seen unchanged.
        var hash = HashToken(token);
        lock (_gate)
        {
            using var db = Open();
            using var q = db.CreateCommand();
            q.CommandText = "SELECT device_id FROM devices WHERE token_hash = $h LIMIT 1";
            q.Parameters.AddWithValue("$h", hash);
            // Returns null both when no row matches and when the scalar is not a string.
            return q.ExecuteScalar() as string;
        }
    }

    public string? AuthenticateAndTouch(string? token)
    {
        var hash = HashToken(token);
        // The timestamp is taken before waiting on the lock, so under contention last_seen can be
        // slightly earlier than the actual write.
        var now = DateTime.UtcNow.ToString("o");
        lock (_gate)
        {
            using var db = Open();
            using var q = db.CreateCommand();
            q.CommandText = "SELECT device_id FROM devices WHERE token_hash = $h LIMIT 1";
            q.Parameters.AddWithValue("$h", hash);
            // The lookup and the last_seen update share one connection inside one lock, so no
            // other call on this store can delete the device between them.
            var deviceId = q.ExecuteScalar() as string;
            if (string.IsNullOrWhiteSpace(deviceId)) return null;
            Exec(db, "UPDATE devices SET last_seen = $t WHERE device_id = $id", ("$t", now), ("$id", deviceId));
            return deviceId;
        }
    }

    public string? FirstStaffName()
    {
        lock (_gate)
        {
            using var db = Open();
            using var q = db.CreateCommand();
            // Only active users count, with a NULL is_active treated as active, and blank names
            // are skipped. Roles rank cashier, pos, owner, then all others, with the lowest id
            // breaking ties. For example, owner id 3 and cashier id 7 give the cashier's name.
            q.CommandText = @"SELECT name FROM users
WHERE COALESCE(is_active, 1) = 1 AND TRIM(COALESCE(name, '')) <> ''
ORDER BY CASE LOWER(COALESCE(role, ''))
    WHEN 'cashier' THEN 0
    WHEN 'pos' THEN 1
    WHEN 'owner' THEN 2
    ELSE 3 END, id
LIMIT 1";
            var raw = q.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
    }

    public string? WaiterNameForDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        lock (_gate)
        {
            using var db = Open();
            using var q = db.CreateCommand();
            // The LEFT JOIN keeps devices with no linked employee, so COALESCE falls back to the
            // device's own name. A linked user's name wins over the device name.
            q.CommandText = @"SELECT COALESCE(u.name, d.name)
FROM devices d
LEFT JOIN users u ON u.id = d.employee_id
WHERE d.device_id = $id
LIMIT 1";
            // The id is matched as given, without trimming.
            q.Parameters.AddWithValue("$id", deviceId);
            var raw = q.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
    }

    /// <summary>Captain's short code for the printed captain KOT slip, when the
    /// caller is a captain. null otherwise (admin, etc.).</summary>
    public string? CaptainCodeForDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        lock (_gate)
        {
            using var db = Open();
            using var q = db.CreateCommand();
            // The inner join plus the role test returns no row for devices without an employee or
            // whose employee is not a captain, whatever the case of the role text.
            q.CommandText = @"SELECT u.captain_code
FROM devices d
JOIN users u ON u.id = d.employee_id
WHERE d.device_id = $id AND LOWER(COALESCE(u.role, '')) = 'captain'
LIMIT 1";
            q.Parameters.AddWithValue("$id", deviceId);
            // A missing row or non-string value becomes "", which fails the length test below.
            // Surrounding spaces are dropped, so " 0412 " yields "0412" while "412" yields null.
            var raw = (q.ExecuteScalar() as string ?? "").Trim();
            return raw.Length == 4 && raw.All(char.IsDigit) ? raw : null;   // four digits, else null
        }
    }

    // Whether an employee may take payments. OFF by default.
    public bool EmployeePay(int employeeId)
    {
        // Employee id 0 short-circuits to false without opening the database; the setter below
        // ignores it the same way.
        if (employeeId == 0) return false;
        lock (_gate)
        {
            using var db = Open();
            // Adds can_pay if it is absent before the SELECT names it, for both this read and the
            // write in SetEmployeePay.
            EnsurePayColumn(db);
            using var q = db.CreateCommand();
            q.CommandText = "SELECT COALESCE(can_pay, 0) FROM users WHERE id = $id";
            q.Parameters.AddWithValue("$id", employeeId);
            var o = q.ExecuteScalar();
            // Only a stored 1 grants the permission. A missing user (null), a NULL value or any
            // other number gives false.
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }

    public void SetEmployeePay(int employeeId, bool on)
    {
        if (employeeId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsurePayColumn(db);
            // Stores 1 or 0. An id with no users row updates nothing, and no error is raised.
            Exec(db, "UPDATE users SET can_pay = $v WHERE id = $id", ("$v", on ? 1 : 0), ("$id", employeeId));
        }
    }

    public bool EmployeeCanPay(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        lock (_gate)
        {
            using var db = Open();
            EnsurePayColumn(db);
            using var q = db.CreateCommand();
            // Same flag as EmployeePay, reached from the device. The LEFT JOIN gives a NULL
            // can_pay for a device with no linked employee, which COALESCE turns into 0.
            q.CommandText = @"SELECT COALESCE(u.can_pay, 0)
FROM devices d
LEFT JOIN users u ON u.id = d.employee_id
WHERE d.device_id = $id
LIMIT 1";
            q.Parameters.AddWithValue("$id", deviceId);
            var o = q.ExecuteScalar();   // no row (token device / no employee) -> null
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }
    private static void EnsurePayColumn(SqliteConnection db) => EnsureColumn(db, "users", "can_pay", "INTEGER NOT NULL DEFAULT 0");

    // Whether an employee may EDIT a live order — adding/removing
    // lines. OFF by default.
    public bool EmployeeEditOrder(int employeeId)
    {
        if (employeeId == 0) return false;
        lock (_gate)
        {
            using var db = Open();
            // The edit-order methods repeat the pay pattern on can_edit_order: ensure the column,
            // then read or write 1 or 0 for the user or the device's linked user.
            EnsureEditOrderColumn(db);
            using var q = db.CreateCommand();
            q.CommandText = "SELECT COALESCE(can_edit_order, 0) FROM users WHERE id = $id";
            q.Parameters.AddWithValue("$id", employeeId);
            var o = q.ExecuteScalar();
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }

    public void SetEmployeeEditOrder(int employeeId, bool on)
    {
        if (employeeId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureEditOrderColumn(db);
            Exec(db, "UPDATE users SET can_edit_order = $v WHERE id = $id", ("$v", on ? 1 : 0), ("$id", employeeId));
        }
    }

    public bool EmployeeCanEditOrder(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        lock (_gate)
        {
            using var db = Open();
            EnsureEditOrderColumn(db);
            using var q = db.CreateCommand();
            q.CommandText = @"SELECT COALESCE(u.can_edit_order, 0)
FROM devices d
LEFT JOIN users u ON u.id = d.employee_id
WHERE d.device_id = $id
LIMIT 1";
            q.Parameters.AddWithValue("$id", deviceId);
            var o = q.ExecuteScalar();   // no row (token device / no employee) -> null
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }
    private static void EnsureEditOrderColumn(SqliteConnection db) => EnsureColumn(db, "users", "can_edit_order", "INTEGER NOT NULL DEFAULT 0");

    // Whether an EMPLOYEE (waiter / captain) may mark an order as a PARCEL.
    // Devices with no employee row get false here.
    public bool EmployeeParcel(int employeeId)
    {
        if (employeeId == 0) return false;
        lock (_gate)
        {
            using var db = Open();
            // The parcel methods follow the same pattern on can_parcel.
            EnsureParcelColumn(db);
            using var q = db.CreateCommand();
            q.CommandText = "SELECT COALESCE(can_parcel, 0) FROM users WHERE id = $id";
            q.Parameters.AddWithValue("$id", employeeId);
            var o = q.ExecuteScalar();
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }

    public void SetEmployeeParcel(int employeeId, bool on)
    {
        if (employeeId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureParcelColumn(db);
            Exec(db, "UPDATE users SET can_parcel = $v WHERE id = $id", ("$v", on ? 1 : 0), ("$id", employeeId));
        }
    }

    public bool EmployeeCanParcel(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        lock (_gate)
        {
            using var db = Open();
            EnsureParcelColumn(db);
            using var q = db.CreateCommand();
            q.CommandText = @"SELECT COALESCE(u.can_parcel, 0)
FROM devices d
LEFT JOIN users u ON u.id = d.employee_id
WHERE d.device_id = $id
LIMIT 1";
            q.Parameters.AddWithValue("$id", deviceId);
            var o = q.ExecuteScalar();   // no row (token device / no employee) -> null
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }
    private static void EnsureParcelColumn(SqliteConnection db) => EnsureColumn(db, "users", "can_parcel", "INTEGER NOT NULL DEFAULT 0");

    // Captain printer / KOT / separate-data flags, one column each on users.
    public bool EmployeeCaptainPrinter(int employeeId) => EmployeeCaptainFlag(employeeId, "captain_printer");

    /// <summary>
    /// Each wrapper passes a fixed column name to the shared helpers below, so a setter always
    /// writes the column its getter reads.
    /// </summary>
    public void SetEmployeeCaptainPrinter(int employeeId, bool on) => SetEmployeeCaptainFlag(employeeId, "captain_printer", on);

    public bool EmployeeCanCaptainPrinter(string? deviceId) => EmployeeCaptainFlagForDevice(deviceId, "captain_printer");

    public bool EmployeeCaptainKot(int employeeId) => EmployeeCaptainFlag(employeeId, "captain_kot");

    public void SetEmployeeCaptainKot(int employeeId, bool on) => SetEmployeeCaptainFlag(employeeId, "captain_kot", on);

    public bool EmployeeCanCaptainKot(string? deviceId) => EmployeeCaptainFlagForDevice(deviceId, "captain_kot");

    public bool EmployeeSeparateData(int employeeId) => EmployeeCaptainFlag(employeeId, "separate_data");

    public void SetEmployeeSeparateData(int employeeId, bool on) => SetEmployeeCaptainFlag(employeeId, "separate_data", on);

    public List<SeparateCaptain> SeparateCaptains()
    {
        lock (_gate)
        {
            using var db = Open();
            // Ensures all three captain columns first, because this query filters on separate_data
            // directly.
            EnsureCaptainFlagColumns(db);
            using var q = db.CreateCommand();
            // Lists every user with separate_data set, regardless of role or is_active, sorted by
            // name. Codes are trimmed but not checked for four digits as CaptainCodeForDevice
            // does.
            q.CommandText = @"SELECT id, COALESCE(name, ''), COALESCE(captain_code, '')
FROM users
WHERE COALESCE(separate_data, 0) = 1
ORDER BY name";
            using var r = q.ExecuteReader();
            var list = new List<SeparateCaptain>();
            while (r.Read())
            {
                list.Add(new SeparateCaptain
                {
                    Id = r.GetInt32(0),
                    Name = r.IsDBNull(1) ? "" : r.GetString(1),
                    Code = r.IsDBNull(2) ? "" : r.GetString(2).Trim(),
                });
            }
            return list;
        }
    }

    private bool EmployeeCaptainFlag(int employeeId, string column)
    {
        // The column name is concatenated into the SQL, so it must pass CaptainFlagColumn first;
        // an unknown name returns false without touching the database.
        if (employeeId == 0 || !CaptainFlagColumn(column)) return false;
        lock (_gate)
        {
            using var db = Open();
            EnsureCaptainFlagColumns(db);
            using var q = db.CreateCommand();
            // COALESCE maps a NULL flag to 0, and a missing user yields null; both end as false.
            q.CommandText = "SELECT COALESCE(" + column + ", 0) FROM users WHERE id = $id";
            q.Parameters.AddWithValue("$id", employeeId);
            var o = q.ExecuteScalar();
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }

    private void SetEmployeeCaptainFlag(int employeeId, string column, bool on)
    {
        // An unknown column or employee id 0 makes this a silent no-op.
        if (employeeId == 0 || !CaptainFlagColumn(column)) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureCaptainFlagColumns(db);
            Exec(db, "UPDATE users SET " + column + " = $v WHERE id = $id", ("$v", on ? 1 : 0), ("$id", employeeId));
        }
    }

    private bool EmployeeCaptainFlagForDevice(string? deviceId, string column)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || !CaptainFlagColumn(column)) return false;
        lock (_gate)
        {
            using var db = Open();
            EnsureCaptainFlagColumns(db);
            using var q = db.CreateCommand();
            // A device without a linked employee yields a NULL user column, which COALESCE turns
            // into 0.
            q.CommandText = "SELECT COALESCE(u." + column + @", 0)
FROM devices d
LEFT JOIN users u ON u.id = d.employee_id
WHERE d.device_id = $id
LIMIT 1";
            q.Parameters.AddWithValue("$id", deviceId);
            var o = q.ExecuteScalar();   // no row (token device / no employee) -> null
            return o != null && o != DBNull.Value && Convert.ToInt32(o) == 1;
        }
    }

    // Only these known column names are ever put into the SQL text.
    private static bool CaptainFlagColumn(string column) =>
        column == "captain_printer" || column == "captain_kot" || column == "separate_data";

    /// <summary>
    /// All three columns are ensured whenever any one flag is used. A new captain flag needs an
    /// entry both here and in CaptainFlagColumn.
    /// </summary>
    private static void EnsureCaptainFlagColumns(SqliteConnection db)
    {
        EnsureColumn(db, "users", "captain_printer", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "users", "captain_kot", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "users", "separate_data", "INTEGER NOT NULL DEFAULT 0");
    }

    // Which captain lines already went to the kitchen for an ORDER (order-print
    // "this batch only"). Keyed by the order's stable LOCAL DB id.
    public (string Name, int Qty)? KotSentLine(int orderId, int lineId)
    {
        // Returns the name and quantity last recorded as sent for one line, or null when either id
        // is 0 or nothing was recorded.
        if (orderId == 0 || lineId == 0) return null;
        lock (_gate)
        {
            using var db = Open();
            EnsureKotSent(db);
            using var q = db.CreateCommand();
            q.CommandText = @"SELECT name, qty FROM kot_sent_line
WHERE order_id = $o AND line_id = $l
LIMIT 1";
            q.Parameters.AddWithValue("$o", orderId);
            q.Parameters.AddWithValue("$l", lineId);
            using var r = q.ExecuteReader();
            if (!r.Read()) return null;
            // GetString is used without a NULL check because the name column is NOT NULL.
            return (r.GetString(0), r.GetInt32(1));
        }
    }

    public List<(int ServerLineId, string Name, int Qty)> ListKotSent(int orderId)
    {
        // The list is created before the guard, so id 0 yields an empty list rather than null.
        var list = new List<(int, string, int)>();
        if (orderId == 0) return list;
        lock (_gate)
        {
            using var db = Open();
            EnsureKotSent(db);
            using var q = db.CreateCommand();
            // Rows come back in line_id order. Each tuple's first element is the stored line_id.
            q.CommandText = @"SELECT line_id, name, qty FROM kot_sent_line
WHERE order_id = $o
ORDER BY line_id";
            q.Parameters.AddWithValue("$o", orderId);
            using var r = q.ExecuteReader();
            while (r.Read())
            {
                list.Add((r.GetInt32(0), r.IsDBNull(1) ? "" : r.GetString(1), r.GetInt32(2)));
            }
        }
        return list;
    }

    public void ForgetKotSent(int orderId, IReadOnlyList<int> lineIds)
    {
        if (orderId == 0 || lineIds.Count == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureKotSent(db);
            // Distinct avoids repeating the same DELETE for duplicate ids. Zero ids are skipped,
            // matching RememberKotSent, which never stores them.
            foreach (var id in lineIds.Distinct())
            {
                if (id == 0) continue;
                Exec(db, "DELETE FROM kot_sent_line WHERE order_id = $o AND line_id = $l",
                    ("$o", orderId), ("$l", id));
            }
        }
    }

    public void RememberKotSent(int orderId, IReadOnlyList<OrderLineDto> lines)
    {
        if (orderId == 0 || lines.Count == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureKotSent(db);
            foreach (var l in lines)
            {
                // Lines with Id 0 are never recorded, so KotSentLine's refusal of line id 0 loses
                // nothing.
                if (l.Id == 0) continue;
                // A null Name becomes "" to satisfy NOT NULL. A variant is appended in parentheses
                // after trimming, so Name "Tea" with VariantName " Large " is stored as "Tea
                // (Large)".
                var name = l.Name ?? "";
                if (!string.IsNullOrWhiteSpace(l.VariantName))
                    name = name + " (" + l.VariantName.Trim() + ")";
                // Re-sending a line overwrites its name and qty with the latest values rather than
                // adding a second row or summing quantities.
                Exec(db, @"INSERT INTO kot_sent_line (order_id, line_id, name, qty)
VALUES ($o, $l, $n, $q)
ON CONFLICT(order_id, line_id) DO UPDATE SET name = excluded.name, qty = excluded.qty",
                    ("$o", orderId), ("$l", l.Id), ("$n", name), ("$q", l.Qty));
            }
        }
    }

    /// <summary>
    /// The composite primary key is the unique constraint that the ON CONFLICT(order_id, line_id)
    /// upsert in RememberKotSent needs. IF NOT EXISTS lets this run before every use.
    /// </summary>
    private static void EnsureKotSent(SqliteConnection db) => Exec(db, @"CREATE TABLE IF NOT EXISTS kot_sent_line (
  order_id INTEGER NOT NULL,
  line_id INTEGER NOT NULL,
  name TEXT NOT NULL,
  qty INTEGER NOT NULL,
  PRIMARY KEY (order_id, line_id)
)");
}
