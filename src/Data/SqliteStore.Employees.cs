/*
 * Stores staff accounts and outlet print settings in SQLite. Employee rows live in `users`:
 * negative ids are accounts created on this device, and positive ones are kept as the canonical
 * copy when duplicates are collapsed. Most public methods take `_gate`, open their own connection
 * and run the private static helpers on it. The helpers never lock, so they belong inside such a
 * section. The helpers recover PINs, captain codes and profile details by id first, then by
 * case-insensitive name, so rows whose id changed still keep their data. `LoadEmployees` backfills
 * captain codes before every read.
 */
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Models;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>One login name · one role = one person. Account cards are per person, so
    /// duplicate rows would show two cards for the same staff member. Clones collapse
    /// to the lowest positive id (the canonical account); a clone may exist after a failed delete,
    /// whose own cleanup is separately retried. Devices of the dropped clones are reassigned.</summary>
    private static void CollapseDuplicateEmployees(SqliteConnection db)
    {
        // Rows are read in ascending id order, so each group's list is sorted and its first
        // positive entry is also its lowest positive id.
        using var sel = db.CreateCommand();
        sel.CommandText = "SELECT id, name, role FROM users ORDER BY id";
        using var rd = sel.ExecuteReader();
        // Names and roles are trimmed and compared case-insensitively, so name "Captain " with
        // role "captain" and name "captain" with role "CAPTAIN" share one group key.
        var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        while (rd.Read())
        {
            var key = rd.GetString(1).Trim() + "\n" + rd.GetString(2).Trim();
            if (!groups.TryGetValue(key, out var ids)) groups[key] = ids = [];
            ids.Add(rd.GetInt32(0));
        }
        // The reader is closed so all reading is done before the loop below updates and deletes
        // rows on this connection.
        rd.Close();
        foreach (var ids in groups.Values)
        {
            if (ids.Count < 2) continue;
            // For ids [-7, 3, 12], keep is 3. For [-9, -4] no id is positive, FirstOrDefault
            // yields 0, and the lowest id, -9, is kept instead.
            var keep = ids.FirstOrDefault(id => id > 0);
            if (keep == 0) keep = ids[0];
            foreach (var id in ids)
            {
                if (id == keep) continue;
                // Devices are repointed before the clone is deleted, so they stay attached to the
                // kept account.
                Exec(db, "UPDATE devices SET employee_id = $k WHERE employee_id = $e",
                    ("$k", keep), ("$e", id));
                Exec(db, "DELETE FROM users WHERE id = $id", ("$id", id));
            }
        }
    }

    /// <summary>Offline-created accounts (negative ids) that have not synced to the server yet.
    /// The roster must still show them while they are pending.</summary>
    private static List<LocalEmployee> LoadLocalOnlyEmployees(SqliteConnection db)
    {
        var list = new List<LocalEmployee>();
        using var cmd = db.CreateCommand();
        // COALESCE turns NULL columns into "" so GetString never meets a null. The `id < 0` filter
        // selects only locally created rows.
        cmd.CommandText = "SELECT id, name, role, is_active, COALESCE(created_at, ''), COALESCE(pin_hash, ''),\r\n" +
                          "       COALESCE(phone, ''), COALESCE(email, ''), COALESCE(address, ''),\r\n" +
                          "       COALESCE(note, ''), COALESCE(joined_on, '')\r\n" +
                          "FROM users WHERE id < 0";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(new LocalEmployee(
            rd.GetInt32(0), rd.GetString(1), rd.GetString(2),
            rd.GetInt32(3), rd.GetString(4), rd.GetString(5),
            rd.GetString(6), rd.GetString(7), rd.GetString(8),
            rd.GetString(9), rd.GetString(10)));
        return list;
    }

    /// <summary>
    /// Null-safe, trimmed and case-insensitive, so " Captain " counts and null does not.
    /// </summary>
    private static bool IsCaptainRole(string role) =>
        string.Equals((role ?? "").Trim(), "captain", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A code is valid when it is exactly four characters after trimming and each one is a digit:
    /// "0123" passes, "123" and "12a4" fail.
    /// </summary>
    private static bool IsCaptainCode(string code)
    {
        code = (code ?? "").Trim();
        return code.Length == 4 && code.All(char.IsDigit);
    }

    /// <summary>
    /// Non-captains get null, so their column stays NULL. A captain keeps a valid current code
    /// (trimmed) or is given a fresh unused one.
    /// </summary>
    private static string? CaptainCodeForRole(SqliteConnection db, string role, string current)
    {
        if (!IsCaptainRole(role)) return null;
        return IsCaptainCode(current) ? current.Trim() : NextCaptainCode(db);
    }

    /// <summary>Existing offline/server captains may have been stored before the field
    /// existed. Assign a unique 1000..9999 PIN to every captain row missing one.</summary>
    private static void EnsureCaptainCodes(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        // Picks captain rows whose code is NULL or not four characters long after trimming.
        cmd.CommandText = "SELECT id FROM users\r\n" +
                          "WHERE LOWER(COALESCE(role, '')) = 'captain'\r\n" +
                          "  AND (captain_code IS NULL OR LENGTH(TRIM(captain_code)) <> 4)";
        using var rd = cmd.ExecuteReader();
        var ids = new List<int>();
        while (rd.Read()) ids.Add(rd.GetInt32(0));
        // Ids are collected and the reader closed first, because each NextCaptainCode call runs
        // its own query.
        rd.Close();
        // Each code is written before the next is drawn, so the next scan sees it as used and two
        // captains fixed in one pass cannot get the same code.
        foreach (var id in ids)
            Exec(db, "UPDATE users SET captain_code = $c WHERE id = $id",
                ("$c", NextCaptainCode(db)), ("$id", id));
    }

    private static string NextCaptainCode(SqliteConnection db)
    {
        // Collects every well-formed code across all users, whatever their role.
        var used = new HashSet<string>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(captain_code, '') FROM users";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var code = rd.GetString(0).Trim();
            if (IsCaptainCode(code)) used.Add(code);
        }
        // Up to 40 random draws from 1000..9999, since Next's upper bound is exclusive.
        // HashSet.Add returns false for a code already taken.
        for (var i = 0; i < 40; i++)
        {
            var code = Random.Shared.Next(1000, 10000).ToString();
            if (used.Add(code)) return code;
        }
        // If the random draws all collide, the lowest free value wins: with 1000 and 1001 taken
        // this returns "1002".
        for (var i = 1000; i <= 9999; i++)
        {
            var code = i.ToString();
            if (used.Add(code)) return code;
        }
        // Reached only when all 9000 four-digit values from 1000 to 9999 are already in use.
        return "1000";
    }

    /// <summary>
    /// Snapshot of id to (name, raw code) for every user, used by KeptCaptainCode to carry a code
    /// across a roster rewrite.
    /// </summary>
    private static Dictionary<int, (string name, string code)> LoadCaptainCodes(SqliteConnection db)
    {
        var rows = new Dictionary<int, (string name, string code)>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id, name, COALESCE(captain_code, '') FROM users";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            rows[rd.GetInt32(0)] = (rd.GetString(1), rd.IsDBNull(2) ? "" : rd.GetString(2));
        return rows;
    }

    /// <summary>
    /// Priority: a valid incoming code, then the valid code stored under the same nonzero id, then
    /// the first same-name row with a valid code, else null. For incoming "" and id 5 stored as
    /// "4821", the result is "4821".
    /// </summary>
    private static string? KeptCaptainCode(
        Dictionary<int, (string name, string code)> codes,
        int id,
        string name,
        string incoming)
    {
        if (IsCaptainCode(incoming)) return incoming.Trim();
        if (id != 0 && codes.TryGetValue(id, out var byId) && IsCaptainCode(byId.code))
            return byId.code.Trim();
        // The name fallback returns the first matching row the dictionary yields that also holds a
        // valid code.
        foreach (var row in codes.Values)
        {
            if (string.Equals(row.name, name, StringComparison.OrdinalIgnoreCase)
                && IsCaptainCode(row.code)) return row.code.Trim();
        }
        return null;
    }

    /// <summary>Raw PIN hashes keyed by employee id / name — carried forward when a roster
    /// page omits them, so an edit that changes no PIN does not erase the login secret.</summary>
    private static Dictionary<int, (string name, string pin)> LoadEmployeePins(SqliteConnection db)
    {
        // Same id to (name, value) shape as the captain-code snapshot, read by PinFor.
        var rows = new Dictionary<int, (string name, string pin)>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id, name, COALESCE(pin_hash, '') FROM users";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            rows[rd.GetInt32(0)] = (rd.GetString(1), rd.IsDBNull(2) ? "" : rd.GetString(2));
        return rows;
    }

    /// <summary>Employee account details keyed by id with a name mirror, so roster rows cached
    /// before the columns existed still recover their saved details.</summary>
    private static Dictionary<int, (string name, EmployeeProfile profile)> LoadEmployeeProfiles(SqliteConnection db)
    {
        // COALESCE makes every profile field a string, so a stored row never gives null details.
        var rows = new Dictionary<int, (string name, EmployeeProfile profile)>();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT id, name, COALESCE(phone, ''), COALESCE(email, ''), COALESCE(address, ''),\r\n" +
                          "       COALESCE(note, ''), COALESCE(joined_on, '')\r\n" +
                          "FROM users";
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
            rows[rd.GetInt32(0)] = (rd.GetString(1), new EmployeeProfile(
                rd.GetString(2), rd.GetString(3), rd.GetString(4),
                rd.GetString(5), rd.GetString(6)));
        return rows;
    }

    /// <summary>
    /// A nonzero id found in the snapshot decides the saved profile without checking the name.
    /// Otherwise the first case-insensitive name match is used. Each field then prefers non-blank
    /// incoming text over the saved value.
    /// </summary>
    private static EmployeeProfile ProfileFor(
        Dictionary<int, (string name, EmployeeProfile profile)> rows,
        EmployeeDto incoming)
    {
        var saved = default(EmployeeProfile);
        if (incoming.Id != 0 && rows.TryGetValue(incoming.Id, out var byId))
            saved = byId.profile;
        else
        {
            foreach (var row in rows.Values)
            {
                if (!string.Equals(row.name, incoming.Name, StringComparison.OrdinalIgnoreCase)) continue;
                saved = row.profile;
                break;
            }
        }
        return new EmployeeProfile(
            First(incoming.Phone, saved.Phone), First(incoming.Email, saved.Email),
            First(incoming.Address, saved.Address), First(incoming.Note, saved.Note),
            First(incoming.JoinedOn, saved.JoinedOn));
    }

    /// <summary>
    /// Incoming text is trimmed but the saved value is returned unchanged. For incoming "  " and
    /// saved "x", the result is "x".
    /// </summary>
    private static string? First(string? incoming, string? saved) =>
        !string.IsNullOrWhiteSpace(incoming) ? incoming.Trim() : saved;

    /// <summary>PIN for a roster row by id, else by case-insensitive name; "" when unknown.</summary>
    private static string PinFor(Dictionary<int, (string name, string pin)> pins, int id, string name)
    {
        // Unlike ProfileFor, an id match with an empty PIN does not stop the search; it falls
        // through to the name lookup.
        if (id != 0 && pins.TryGetValue(id, out var byId) && !string.IsNullOrEmpty(byId.pin))
            return byId.pin;
        foreach (var row in pins.Values)
            if (string.Equals(row.name, name, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(row.pin)) return row.pin;
        return "";
    }

    /// <summary>Resolve a staff id. Cached old roster rows had no `users.id`; those negative
    /// ids disappeared on refresh and broke linked devices. Prefer an exact id, otherwise
    /// adopt the lowest-id same-name local account.</summary>
    private static int? FindEmployeeId(SqliteConnection db, int id, string name)
    {
        // An id of 0 means no id, so only the name lookup runs.
        if (id != 0)
        {
            using var byId = db.CreateCommand();
            byId.CommandText = "SELECT id FROM users WHERE id = $id LIMIT 1";
            byId.Parameters.AddWithValue("$id", id);
            var exact = byId.ExecuteScalar();
            if (exact != null && exact != DBNull.Value) return Convert.ToInt32(exact);
        }
        using var cmd = db.CreateCommand();
        // The name is trimmed and both sides lowered. With same-name rows -5, -2 and 8, the
        // lowest, -5, is adopted. SQLite's LOWER folds only ASCII letters.
        cmd.CommandText = "SELECT id FROM users WHERE LOWER(name) = LOWER($n) ORDER BY id LIMIT 1";
        cmd.Parameters.AddWithValue("$n", name.Trim());
        var value = cmd.ExecuteScalar();
        // Null when no row has that id or name.
        return value == null || value == DBNull.Value ? null : Convert.ToInt32(value);
    }

    public List<EmployeeDto> LoadEmployees()
    {
        lock (_gate)
        {
            using var db = Open();
            // Backfilling first means every captain row read below comes back with a
            // four-character code.
            EnsureCaptainCodes(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText =
                "SELECT id, name, role, is_active, created_at,\r\n" +
                "       COALESCE(phone, ''), COALESCE(email, ''), COALESCE(address, ''),\r\n" +
                "       COALESCE(note, ''), COALESCE(joined_on, ''), COALESCE(captain_code, '')\r\n" +
                "FROM users ORDER BY role, name";
            using var rd = cmd.ExecuteReader();
            var list = new List<EmployeeDto>();
            while (rd.Read()) list.Add(new EmployeeDto
            {
                Id = rd.GetInt32(0), Name = rd.GetString(1), Role = rd.GetString(2),
                Active = rd.GetInt32(3) == 1,
                CreatedAt = rd.IsDBNull(4) ? "" : rd.GetString(4),
                Phone = rd.GetString(5), Email = rd.GetString(6), Address = rd.GetString(7),
                Note = rd.GetString(8), JoinedOn = rd.GetString(9),
                CaptainCode = rd.FieldCount > 10 && !rd.IsDBNull(10) ? rd.GetString(10) : "",
            });
            return list;
        }
    }

    /// <summary>Seed first-time device with a Captain if no captain exists.</summary>
    public void EnsureInstalledCaptain()
    {
        // The key-value flag makes this one-shot: once it is set, later calls return at once, even
        // if no captain exists any more.
        if (GetKv("default_captain") == "1") return;
        var emps = LoadEmployees();
        var hasCaptain = false;
        foreach (var e in emps)
            if (string.Equals(e.Role, "captain", StringComparison.OrdinalIgnoreCase)) { hasCaptain = true; break; }
        // The random 1000..9999 value goes in as the login PIN. The captain code itself is
        // assigned separately, inside InsertEmployee.
        if (!hasCaptain)
            InsertEmployee(new EmployeeModel { Name = "Captain", Role = "captain", Active = true },
                           Random.Shared.Next(1000, 10000).ToString());
        // The flag is set whether or not a captain had to be created.
        SetKv("default_captain", "1");
    }

    /// <summary>Create an employee account locally and get an id immediately, so the account
    /// card can stay visible while the server write is still pending or being retried.</summary>
    public int InsertEmployee(EmployeeModel emp, string pin)
    {
        lock (_gate)
        {
            using var db = Open();
            // The id is taken inside the lock already held, so two inserts cannot be handed the
            // same id.
            var id = NextLocalIdUnlocked(db, "users");
            // A blank join date becomes today's local date as yyyy-MM-dd; created_at is always
            // today.
            var joined = string.IsNullOrWhiteSpace(emp.JoinedOn)
                ? DateTime.Now.ToString("yyyy-MM-dd")
                : emp.JoinedOn.Trim();
            // The resolved code is written back onto emp so the caller sees it. Non-captains get
            // "" on the model and NULL in the column.
            var code = CaptainCodeForRole(db, emp.Role, emp.CaptainCode);
            emp.CaptainCode = code ?? "";
            // is_active is always written as 1 here, and the pin string is stored in pin_hash
            // exactly as passed. The Trim calls need non-null profile fields.
            Exec(db, "INSERT INTO users (id, outlet_id, name, pin_hash, role, is_active, created_at, phone, email, address, note, joined_on, captain_code)\r\n" +
                     "VALUES ($id,$o,$n,$p,$r,1,$c,$phone,$email,$address,$note,$joined,$code)",
                ("$id", id), ("$o", AppSettings.OutletId), ("$n", emp.Name), ("$p", pin), ("$r", emp.Role),
                ("$c", DateTime.Now.ToString("yyyy-MM-dd")),
                ("$phone", emp.Phone.Trim()), ("$email", emp.Email.Trim()),
                ("$address", emp.Address.Trim()), ("$note", emp.Note.Trim()), ("$joined", joined),
                ("$code", (object?)code ?? DBNull.Value));
            return id;
        }
    }

    /// <summary>
    /// An unknown id gives "". A stored value beginning with "$2" is also reported as "".
    /// </summary>
    public string EmployeePin(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(pin_hash, '') FROM users WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            var raw = cmd.ExecuteScalar() as string ?? "";
            return raw.StartsWith("$2", StringComparison.Ordinal) ? "" : raw;
        }
    }

    public void UpdateEmployee(EmployeeModel emp, string pin)
    {
        lock (_gate)
        {
            using var db = Open();
            // The old "name · role" text is read before the update for the owner log entry. An
            // empty result means no such row, so nothing is logged.
            var before = ReadText(db, "SELECT name || ' · ' || COALESCE(role, '') FROM users WHERE id = $id", "$id", emp.Id);
            if (before.Length > 0)
                WriteOwnerData(db, "edited", "Staff", before, emp.Name + " · " + emp.Role, null, null);
            // captain_code is not written here. A role changed to captain gets its code on the
            // next LoadEmployees, through EnsureCaptainCodes.
            Exec(db, "UPDATE users\r\n" +
                     "SET name = $n, role = $r, is_active = $a, phone = $phone, email = $email,\r\n" +
                     "    address = $address, note = $note, joined_on = $joined\r\n" +
                     "WHERE id = $id",
                ("$n", emp.Name), ("$r", emp.Role), ("$a", emp.Active != false ? 1 : 0), ("$id", emp.Id),
                ("$phone", emp.Phone.Trim()), ("$email", emp.Email.Trim()),
                ("$address", emp.Address.Trim()), ("$note", emp.Note.Trim()), ("$joined", emp.JoinedOn.Trim()));
            // A blank pin leaves the existing pin_hash untouched.
            if (!string.IsNullOrWhiteSpace(pin))
                Exec(db, "UPDATE users SET pin_hash = $p WHERE id = $id",
                    ("$p", pin), ("$id", emp.Id));
        }
    }

    public void DeleteEmployee(int id)
    {
        // Id 0 is treated as no account, and nothing is deleted.
        if (id == 0) return;
        lock (_gate)
        {
            using var db = Open();
            var before = ReadText(db, "SELECT name || ' · ' || COALESCE(role, '') FROM users WHERE id = $id", "$id", id);
            if (before.Length > 0)
                WriteOwnerData(db, "deleted", "Staff", before, "Removed from the POS", null, null);
            // Linked devices are deleted rather than reassigned, before the user row goes.
            Exec(db, "DELETE FROM devices WHERE employee_id = $id", ("$id", id));
            Exec(db, "DELETE FROM users WHERE id = $id", ("$id", id));
            // The sync revision bump runs in the same locked section as the deletes.
            BumpSyncRevision(db);
        }
        // This runs after the lock is released, and clears the pairing selection only when it
        // pointed at the deleted account.
        if (GetPairingEmployee() == id) SetPairingEmployee(null);
    }

    /// <summary>Drop a not-yet-synced employee CREATE for a name. User-invoked only (clearing
    /// a card): the retry loop replays forever, so the account would otherwise be created
    /// again right after the user deleted it.</summary>
    public void DropPendingEmployeeCreate(string name)
    {
        // A blank name returns without touching the outbox.
        var want = name.Trim();
        if (want.Length == 0) return;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Only employee-create requests still waiting or being sent are candidates; a NULL
            // status counts as PENDING.
            cmd.CommandText = "SELECT id, COALESCE(body, '')\r\n" +
                              "FROM outbox\r\n" +
                              "WHERE method = 'POST' AND path = '/employees'\r\n" +
                              "  AND COALESCE(status, 'PENDING') IN ('PENDING', 'SENDING')";
            using var rd = cmd.ExecuteReader();
            var ids = new List<int>();
            while (rd.Read())
            {
                var body = rd.GetString(1);
                try
                {
                    // A blank body parses as {} and fails the name test. Malformed JSON, or a
                    // non-string name that makes GetString throw, lands in the catch.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    if (doc.RootElement.TryGetProperty("name", out var n) &&
                        string.Equals(n.GetString()?.Trim(), want, StringComparison.OrdinalIgnoreCase))
                        ids.Add(rd.GetInt32(0));
                }
                catch { /* unreadable body → leave row */ }
            }
            // Matches are collected first and deleted only after the reader is closed.
            rd.Close();
            foreach (var rid in ids) Exec(db, "DELETE FROM outbox WHERE id = $id", ("$id", rid));
        }
    }

    public OutletSettingsDto LoadSettings()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Settings of the configured outlet id first, otherwise the first outlet row.
            cmd.CommandText = "SELECT o.id, o.name, o.phone,\r\n" +
                              "       COALESCE(s.print_type, 'thermal'),\r\n" +
                              "       COALESCE(s.page_size, 'a4'),\r\n" +
                              "       COALESCE(s.orientation, 'portrait'),\r\n" +
                              "       COALESCE(s.thermal_width, '80mm'),\r\n" +
                              "       COALESCE(s.printer_name, ''),\r\n" +
                              "       COALESCE(s.kot_printer_name, '')\r\n" +
                              "FROM outlets o\r\n" +
                              "LEFT JOIN outlet_settings s ON s.outlet_id = o.id\r\n" +
                              "ORDER BY CASE WHEN o.id = $id THEN 0 ELSE 1 END, o.id\r\n" +
                              "LIMIT 1";
            cmd.Parameters.AddWithValue("$id", AppSettings.OutletId);
            using var rd = cmd.ExecuteReader();
            // With no outlet rows at all, the id and name come from AppSettings and every other
            // field keeps the DTO's own default.
            if (!rd.Read()) return new OutletSettingsDto
            {
                OutletId = AppSettings.OutletId, OutletName = AppSettings.OutletName,
            };
            return new OutletSettingsDto
            {
                OutletId = rd.GetInt32(0),
                OutletName = rd.IsDBNull(1) ? "" : rd.GetString(1),
                OutletPhone = rd.IsDBNull(2) ? "" : rd.GetString(2),
                PrintType = rd.GetString(3), PageSize = rd.GetString(4),
                Orientation = rd.GetString(5), ThermalWidth = rd.GetString(6),
                PrinterName = rd.IsDBNull(7) ? "" : rd.GetString(7),
                KotPrinterName = rd.FieldCount > 8 && !rd.IsDBNull(8) ? rd.GetString(8) : "",
            };
        }
    }

    public void SaveSettings(OutletSettingsDto s)
    {
        lock (_gate)
        {
            using var db = Open();
            // Upserts the outlet row. A non-positive s.OutletId falls back to
            // AppSettings.OutletId.
            Exec(db, "INSERT INTO outlets (id, code, name, phone, is_active) VALUES ($id,$code,$n,$p,1)\r\n" +
                     "ON CONFLICT(id) DO UPDATE SET name = excluded.name, phone = excluded.phone, code = excluded.code",
                ("$id", s.OutletId > 0 ? s.OutletId : AppSettings.OutletId),
                ("$code", Req(AppSettings.OutletCode, "LOCAL")),
                ("$n", Req(s.OutletName, string.IsNullOrWhiteSpace(AppSettings.OutletName) ? "Restaurant" : AppSettings.OutletName)),
                ("$p", s.OutletPhone ?? ""));
            // The settings row is keyed by outlet_id, so each outlet holds one settings row,
            // overwritten on every save. updated_at is UTC in round-trip "o" format.
            Exec(db, "INSERT INTO outlet_settings (outlet_id, print_type, page_size, orientation, thermal_width, printer_name, kot_printer_name, updated_at)\r\n" +
                     "VALUES ($id,$t,$ps,$or,$w,$pn,$kp,$u)\r\n" +
                     "ON CONFLICT(outlet_id) DO UPDATE SET\r\n" +
                     "  print_type = excluded.print_type,\r\n" +
                     "  page_size = excluded.page_size,\r\n" +
                     "  orientation = excluded.orientation,\r\n" +
                     "  thermal_width = excluded.thermal_width,\r\n" +
                     "  printer_name = excluded.printer_name,\r\n" +
                     "  kot_printer_name = excluded.kot_printer_name,\r\n" +
                     "  updated_at = excluded.updated_at",
                ("$id", s.OutletId > 0 ? s.OutletId : AppSettings.OutletId),
                ("$t", Req(s.PrintType, "thermal")), ("$ps", Req(s.PageSize, "A4")),
                ("$or", Req(s.Orientation, "portrait")), ("$w", Req(s.ThermalWidth, "80")),
                ("$pn", s.PrinterName ?? ""), ("$kp", s.KotPrinterName ?? ""),
                ("$u", DateTime.UtcNow.ToString("o")));
        }
    }

    /// <summary>
    /// The three values are written as separate key-value entries and no lock is taken here; the
    /// pin is stored as given.
    /// </summary>
    public void SaveConnection(string apiBase, string outletCode, string pin)
    {
        SetKv("api_base", apiBase);
        SetKv("outlet_code", outletCode);
        SetKv("pin", pin);
    }

    /// <summary>Order status forward-rank for conflict resolution.</summary>
    public static int OrderStatusRank(string? status) => (status ?? "").Trim().ToLowerInvariant() switch
    {
        "paid" or "cancelled" => 4,
        "printed" => 3,
        "running" or "pending" or "hold" => 2,
        _ => 1,
    };

    /// <summary>How many POS operator logins exist.</summary>
    public int CountOperators()
    {
        // Returns 0 when the pos_operators table does not exist.
        lock (_gate)
        {
            using var db = Open();
            if (!HasTable(db, "pos_operators")) return 0;
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM pos_operators";
            // COUNT(*) always yields one row, so the result is never null here.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
    }

    /// <summary>Writes the employee row <paramref name="id"/>, adding it when it is not there.</summary>
    public void UpsertEmployee(long id, string name, string role, string pin, string phone,
        decimal reviewPoints, bool active)
    {
        lock (_gate)
        {
            using var db = Open();
            // On an id conflict, name, PIN, role, active flag, phone and points are overwritten,
            // while created_at, outlet_id and the other profile columns keep their stored values.
            // decimal.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
            Exec(db, "INSERT INTO users (id, outlet_id, name, pin_hash, role, is_active, created_at, phone, review_points)\r\n" +
                     "VALUES ($id,$o,$n,$p,$r,$a,$c,$phone,$pts)\r\n" +
                     "ON CONFLICT(id) DO UPDATE SET name = $n, pin_hash = $p, role = $r, is_active = $a, phone = $phone, review_points = $pts",
                ("$id", id), ("$o", AppSettings.OutletId), ("$n", name), ("$p", pin), ("$r", role),
                ("$a", active ? 1 : 0), ("$c", DateTime.Now.ToString("yyyy-MM-dd")), ("$phone", phone),
                ("$pts", (int)decimal.Round(reviewPoints)));
        }
    }
}
