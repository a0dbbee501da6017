/*
 * Keeps kitchen order tickets, the kitchen dispatch queue, the single bound outlet, relay and LAN
 * settings stored as key-value pairs, and device pairing and staff sign-in. Dispatch rows are
 * added by EnqueueKotDispatch as 'queued', listed by ListQueuedKot, moved to 'sent' one at a time
 * by AckKotDispatch, and set to 'acked' in bulk by CloseKitchenCards. Devices get access in three
 * ways: a six-digit pairing code, a worker PIN, or a username and password. Each way upserts a
 * devices row holding the hash of a fresh "bb_" token, removes the employee's other devices, and
 * bumps the sync revision. The public methods that open a connection here do so while holding
 * _gate, and the private static helpers work on a connection the caller has already opened.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// Adopts a draft ticket first. A draft is a row with order_id 0, the same ticket number and a
    /// printed_at whose first ten characters are today's date, and adopting it attaches the draft
    /// to orderId. If there is no draft, the method returns when (orderId, ticketNo) already
    /// exists, so repeated calls add no duplicates. Only when neither case applies does it insert a
    /// new row.
    /// </summary>
    private static void StoreKotTicket(SqliteConnection db, int orderId, int ticketNo, string itemsJson, string printedAt)
    {
        using (SqliteCommand cmd = db.CreateCommand())
        {
            cmd.CommandText = """
SELECT id FROM kot_tickets
WHERE ticket_no = $n AND order_id = 0
  AND substr(COALESCE(printed_at, ''), 1, 10) = $day
ORDER BY id DESC LIMIT 1
""";
            cmd.Parameters.AddWithValue("$n", ticketNo);
            // The day is taken from local time, not UTC, so drafts from an earlier local day are
            // never adopted and stay at order_id 0.
            cmd.Parameters.AddWithValue("$day", DateTime.Now.ToString("yyyy-MM-dd"));
            object? draft = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no row matches, and the DBNull check also covers a
            // NULL id.
            if (draft != null && draft is not DBNull)
            {
                // Null itemsJson is turned into "", which takes the CASE branch that keeps the
                // draft's existing items_json. Any non-empty JSON replaces it.
                Exec(db, """
UPDATE kot_tickets
SET order_id = $o,
    items_json = CASE WHEN $j IS NULL OR $j = '' THEN items_json ELSE $j END
WHERE id = $id
""",
                    ("$o", orderId), ("$j", itemsJson ?? ""), ("$id", Convert.ToInt32(draft)));
                return;
            }
        }
        using (var dup = db.CreateCommand())
        {
            dup.CommandText =
                "SELECT 1 FROM kot_tickets WHERE order_id = $o AND ticket_no = $n LIMIT 1";
            dup.Parameters.AddWithValue("$o", orderId);
            dup.Parameters.AddWithValue("$n", ticketNo);
            object? hit = dup.ExecuteScalar();
            if (hit != null && hit is not DBNull)
            {
                return;
            }
        }

        // Whitespace-only JSON is stored as an empty string. printedAt is stored as given.
        Exec(db,
            """
INSERT INTO kot_tickets (order_id, ticket_no, items_json, printed_at)
VALUES ($o,$n,$j,$t)
""",
            ("$o", orderId), ("$n", ticketNo),
            ("$j", string.IsNullOrWhiteSpace(itemsJson) ? "" : itemsJson),
            ("$t", printedAt));
    }

    /// <summary>Mark every queued kitchen card of the order as acknowledged.</summary>
    public void CloseKitchenCards(int orderId)
    {
        // An order id of 0 returns without touching any rows, so dispatch rows queued under order
        // 0 are never acked by this method.
        if (orderId == 0)
        {
            return;
        }

        lock (_gate)
        {
            using var c = Open();
            // Only rows still 'queued' change. Rows already 'sent' by AckKotDispatch keep that
            // status.
            Exec(c, "UPDATE kot_dispatch SET status = 'acked' WHERE order_id = $id AND status = 'queued'",
                ("$id", orderId));
        }
    }

    /// <summary>
    /// Each call adds a new 'queued' row with no duplicate check. created_at is local time in
    /// round-trip "o" format, and a null channel is stored as "".
    /// </summary>
    public void EnqueueKotDispatch(int orderId, int ticketNo, string itemsJson, string channel)
    {
        lock (_gate)
        {
            using var c = Open();
            Exec(c,
                """
INSERT INTO kot_dispatch (order_id, ticket_no, items_json, channel, status, created_at)
VALUES ($o,$n,$j,$c,'queued',$t)
""",
                ("$o", orderId), ("$n", ticketNo), ("$j", itemsJson),
                ("$c", channel ?? ""), ("$t", DateTime.Now.ToString("o")));
        }
    }

    public List<KotDispatchDto> ListQueuedKot()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Rows come back in id order, which is insertion order. NULL items_json, channel and
            // created_at are read as "".
            cmd.CommandText =
                """
SELECT id, order_id, ticket_no, items_json, channel, status, created_at
FROM kot_dispatch
WHERE status = 'queued'
ORDER BY id
""";
            using var r = cmd.ExecuteReader();
            var outList = new List<KotDispatchDto>();
            while (r.Read())
            {
                outList.Add(new KotDispatchDto
                {
                    Id = r.GetInt32(0),
                    OrderId = r.GetInt32(1),
                    TicketNo = r.GetInt32(2),
                    ItemsJson = r.IsDBNull(3) ? "" : r.GetString(3),
                    Channel = r.IsDBNull(4) ? "" : r.GetString(4),
                    Status = r.GetString(5),
                    CreatedAt = r.IsDBNull(6) ? "" : r.GetString(6),
                });
            }

            return outList;
        }
    }

    /// <summary>
    /// Returns null when no row has this id. Otherwise it returns the row as it was read, but with
    /// Status set to "sent". The UPDATE runs whatever the earlier status was, so an 'acked' row
    /// also becomes 'sent'.
    /// </summary>
    public KotDispatchDto? AckKotDispatch(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText =
                """
SELECT id, order_id, ticket_no, items_json, channel, status, created_at
FROM kot_dispatch WHERE id = $id
""";
            cmd.Parameters.AddWithValue("$id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
            {
                return null;
            }

            var row = new KotDispatchDto
            {
                Id = r.GetInt32(0),
                OrderId = r.GetInt32(1),
                TicketNo = r.GetInt32(2),
                ItemsJson = r.IsDBNull(3) ? "" : r.GetString(3),
                Channel = r.IsDBNull(4) ? "" : r.GetString(4),
                Status = r.GetString(5),
                CreatedAt = r.IsDBNull(6) ? "" : r.GetString(6),
            };

            // The reader is closed so the read is finished before the UPDATE runs on the same
            // connection.
            r.Close();
            Exec(db, "UPDATE kot_dispatch SET status = 'sent' WHERE id = $id", ("$id", id));
            row.Status = "sent";
            return row;
        }
    }

    /// <summary>
    /// Does nothing when the outlets table is empty. Otherwise it gives each outlet that lacks a
    /// settings row the defaults: thermal printing, a4 portrait and 80mm width.
    /// </summary>
    public void EnsureOutlet()
    {
        lock (_gate)
        {
            using var db = Open();
            using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT COUNT(*) FROM outlets";
                if (Convert.ToInt32(c.ExecuteScalar() ?? 0) == 0)
                {
                    return;
                }
            }

            Exec(db,
                """
INSERT INTO outlet_settings (outlet_id, print_type, page_size, orientation, thermal_width)
SELECT id, 'thermal', 'a4', 'portrait', '80mm' FROM outlets
WHERE id NOT IN (SELECT outlet_id FROM outlet_settings)
""");
        }
    }

    /// <summary>
    /// Bind this install to one outlet. Changing the outlet code wipes the business data;
    /// the restaurant file name is aligned to match.
    /// </summary>
    public void BindOutlet(int id, string code, string name, string phone)
    {
        // Any id of 0 or less falls back to outlet id 1.
        int outletId = id > 0 ? id : 1;
        string newCode = SanitizeOutletCode(code);
        lock (_gate)
        {
            // The old code and both printer names are read before the transaction starts. This
            // lets the printer names be written back after outlet_settings is cleared, so
            // rebinding keeps them.
            string? oldCode = GetRestaurantKvUnlocked("outlet_code");
            string printerName = GetRestaurantKvUnlocked("printer_name") ?? "";
            string kotPrinterName = GetRestaurantKvUnlocked("kot_printer_name") ?? "";

            using (var db = Open())
            using (var tx = db.BeginTransaction())
            {
                // Business data is wiped only when an outlet code was stored before and it differs
                // from the sanitized new code, ignoring case. A first binding keeps the data, and
                // so does a stored "main" rebound as "MAIN".
                if (!string.IsNullOrWhiteSpace(oldCode) &&
                    !string.Equals(oldCode, newCode, StringComparison.OrdinalIgnoreCase))
                {
                    WipeBusinessData(db);
                }

                // Both tables are emptied and then refilled with a single row, so after binding
                // exactly one outlet and one settings row exist.
                Exec(db, "DELETE FROM outlet_settings");
                Exec(db, "DELETE FROM outlets");
                // A blank name falls back to the code for the outlets row. The outlet_name key
                // below still gets the raw name, or "" when the name is null.
                Exec(db,
                    "INSERT INTO outlets (id, code, name, phone, is_active) VALUES ($id,$c,$n,$p,1)",
                    ("$id", outletId), ("$c", newCode),
                    ("$n", string.IsNullOrWhiteSpace(name) ? newCode : name), ("$p", phone ?? ""));
                Exec(db,
                    """
INSERT INTO outlet_settings (outlet_id, print_type, page_size, orientation, thermal_width, printer_name, kot_printer_name)
VALUES ($id, 'thermal', 'a4', 'portrait', '80mm', $pn, $kp)
""",
                    ("$id", outletId), ("$pn", printerName), ("$kp", kotPrinterName));
                RewriteOutletIds(db, outletId);
                tx.Commit();
            }

            // These key-value writes run only after Commit returns. An exception before that point
            // leaves the stored outlet code and name unchanged.
            SetKvUnlocked("outlet_code", newCode);
            SetKvUnlocked("outlet_name", name ?? "");
            SetAppKvUnlocked("active_outlet", newCode);
            AlignRestaurantFileNameUnlocked(newCode, name);
        }
    }

    public string InstallationId
    {
        get { return RequireKv("installation_id"); }
    }

    public string ServerDeviceId
    {
        get
        {
            string v = GetKv("device_id");
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }

            return "";
        }
    }

    /// <summary>Preferred LAN listen port (1–65535), default 8787.</summary>
    public int LanPort
    {
        get
        {
            string v = GetKv("lan_port");
            // Missing, non-numeric, zero, negative or too-large values all give 8787. For example,
            // "70000" gives 8787 and "9000" gives 9000.
            if (!int.TryParse(v, out int p) || p is <= 0 or >= 65536)
            {
                return 8787;
            }

            return p;
        }
    }

    /// <summary>Optional relay URL; null when not set.</summary>
    public string? RelayUrl
    {
        get
        {
            string v = GetKv("relay_url");
            // Surrounding whitespace is trimmed, and a blank value is reported as null rather than
            // "".
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
    }

    public string? RelayToken
    {
        get
        {
            string v = GetKv("relay_token");
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }
    }

    public void SetRelayToken(string token)
    {
        // A blank token is ignored, so this method can replace the relay token but cannot clear
        // it.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        SetKv("relay_token", token.Trim());
    }

    public void SetRelayUrl(string url)
    {
        // Unlike SetRelayToken, a blank or null url is stored as "", which RelayUrl then reports
        // as null.
        SetKv("relay_url", (url ?? "").Trim());
    }

    /// <summary>Current pairing code + expiry; a new code is made once it expires (15 minutes).</summary>
    public (string Code, DateTime Expires) GetPairingCode()
    {
        string code = GetKv("pairing_code");
        string expStr = GetKv("pairing_expires");
        // The expiry is parsed with RoundtripKind, so the UTC "o" string written by
        // RotatePairingCode comes back as UTC and compares correctly with UtcNow. A missing code,
        // an unparsable expiry or a past expiry all lead to a new code.
        if (!string.IsNullOrWhiteSpace(code) &&
            DateTime.TryParse(expStr, null, DateTimeStyles.RoundtripKind, out DateTime exp) &&
            exp > DateTime.UtcNow)
        {
            return (code, exp);
        }

        return RotatePairingCode();
    }

    public (string Code, DateTime Expires) RotatePairingCode()
    {
        // The upper bound of GetInt32 is exclusive, so the code lies between 100000 and 999999.
        // "D6" therefore always yields exactly six digits.
        string code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString("D6");
        DateTime exp = DateTime.UtcNow.AddMinutes(15);
        SetKv("pairing_code", code);
        SetKv("pairing_expires", exp.ToString("o"));
        return (code, exp);
    }

    /// <summary>Remember the employee the next paired device belongs to; null or 0 clears it.</summary>
    public void SetPairingEmployee(int? employeeId)
    {
        // An id of 0 is treated like null and removes the key, so GetPairingEmployee never returns
        // 0.
        if (employeeId is int e && e != 0)
        {
            SetKv("pairing_employee_id", e.ToString());
        }
        else
        {
            DeleteKv("pairing_employee_id");
        }
    }

    public int? GetPairingEmployee()
    {
        // A missing, non-numeric or zero value gives null.
        return int.TryParse(GetKv("pairing_employee_id"), out int e) && e != 0 ? e : null;
    }

    public void DeleteKv(string key)
    {
        lock (_gate)
        {
            // Machine keys are deleted from the app database. Every other key is deleted from the
            // store database.
            if (IsMachineKey(key))
            {
                using var appDb = OpenApp();
                Exec(appDb, "DELETE FROM kv WHERE key = $k", ("$k", key));
                return;
            }

            using var db = Open();
            Exec(db, "DELETE FROM kv WHERE key = $k", ("$k", key));
        }
    }

    /// <summary>Create or update one trusted device and return its one-time token.</summary>
    public PairResult PairDevice(string code, string name, string? requestedId, int? employeeId = null)
    {
        // GetPairingCode replaces an expired code, so an old code the caller still holds fails the
        // ordinal match. A null code never matches, and a failed attempt leaves the current code
        // valid.
        var (cur, exp) = GetPairingCode();
        if (exp <= DateTime.UtcNow || !string.Equals(cur, code?.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Invalid or expired pairing code.");
        }

        // A requested id is trimmed. Otherwise the id is "waiter_" followed by the first eight hex
        // characters of a new GUID.
        string deviceId = string.IsNullOrWhiteSpace(requestedId)
            ? "waiter_" + Guid.NewGuid().ToString("N")[..8]
            : requestedId.Trim();
        // Only the hash of the token is stored. The plain token reaches the device once, through
        // the returned PairResult.
        string tok = "bb_" + Guid.NewGuid().ToString("N");
        string hash = HashToken(tok);
        string now = DateTime.UtcNow.ToString("o");
        string devName = string.IsNullOrWhiteSpace(name) ? deviceId : name.Trim();
        // A non-zero employeeId passed in wins over the employee stored through
        // SetPairingEmployee.
        int? assigned = employeeId is int given && given != 0 ? given : GetPairingEmployee();
        // Stays "captain" when no employee is assigned. Otherwise it is replaced by the role read
        // inside the lock.
        string pairRole = "captain";
        List<string> dropped = new();

        lock (_gate)
        {
            using var db = Open();
            if (assigned.HasValue)
            {
                pairRole = ReadEmployeeRole(db, assigned.Value);
            }

            // Re-pairing an existing device_id replaces its token hash, so its old token stops
            // matching, and keeps its original created_at. COALESCE keeps the previously linked
            // employee when this pairing names none.
            Exec(db,
                """
INSERT INTO devices (device_id, name, token_hash, created_at, last_seen, employee_id)
VALUES ($id,$n,$h,$c,$c,$e)
ON CONFLICT(device_id) DO UPDATE SET
  name = excluded.name,
  token_hash = excluded.token_hash,
  last_seen = excluded.last_seen,
  employee_id = COALESCE(excluded.employee_id, devices.employee_id)
""",
                ("$id", deviceId), ("$n", devName), ("$h", hash), ("$c", now),
                ("$e", assigned.HasValue ? (object)assigned.Value : DBNull.Value));

            // One login device per employee: signing in on a new device signs the other one out.
            if (assigned.HasValue)
            {
                dropped = DropOtherDevices(db, assigned.Value, deviceId);
            }

            BumpSyncRevision(db);
        }

        // Runs only after a successful pairing. Clearing the employee and rotating the code means
        // each code can pair one device.
        SetPairingEmployee(null);
        RotatePairingCode();
        return new PairResult { DeviceId = deviceId, Name = devName, Token = tok,
            Role = pairRole, Dropped = dropped };
    }

    /// <summary>Forget any device other than <paramref name="keepId"/> that was signed in as the
    /// same employee. Returns their device ids so their sockets can be closed.</summary>
    private List<string> DropOtherDevices(SqliteConnection db, int employeeId, string keepId)
    {
        // The device ids are collected before the DELETE, which uses the same filter. Rows with a
        // NULL or blank id are still deleted but are left out of the returned list. The method
        // takes no lock of its own and relies on its callers holding _gate.
        var dropped = new List<string>();
        using (var find = db.CreateCommand())
        {
            find.CommandText = "SELECT device_id FROM devices WHERE employee_id = $e AND device_id != $id";
            find.Parameters.AddWithValue("$e", employeeId);
            find.Parameters.AddWithValue("$id", keepId);
            using var r = find.ExecuteReader();
            while (r.Read())
            {
                if (!r.IsDBNull(0))
                {
                    string did = r.GetString(0);
                    if (!string.IsNullOrWhiteSpace(did))
                    {
                        dropped.Add(did);
                    }
                }
            }
        }

        Exec(db, "DELETE FROM devices WHERE employee_id = $e AND device_id != $id",
            ("$e", employeeId), ("$id", keepId));
        return dropped;
    }

    public string StaffLoginName(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "SELECT COALESCE(login_name, '') FROM users WHERE id = $id";
            c.Parameters.AddWithValue("$id", id);
            // An unknown user gives a null scalar, which is returned as "".
            return c.ExecuteScalar() as string ?? "";
        }
    }

    public bool HasStaffPassword(int id)
    {
        lock (_gate)
        {
            using var db = Open();
            using var c = db.CreateCommand();
            c.CommandText = "SELECT COALESCE(login_pass_hash, '') FROM users WHERE id = $id";
            c.Parameters.AddWithValue("$id", id);
            // Returns true only when a non-blank password hash is stored. An unknown id gives
            // false.
            return !string.IsNullOrWhiteSpace(c.ExecuteScalar() as string);
        }
    }

    /// <summary>Set the captain sign-in name and, when given, the password. A null/empty
    /// password keeps the current one.</summary>
    public void SaveStaffLogin(int id, string username, string password)
    {
        // A name shorter than three characters after trimming is rejected before any database
        // work.
        username = (username ?? "").Trim();
        if (username.Length < 3)
        {
            throw new InvalidOperationException(Loc.T("staff_login_need"));
        }

        // The hashed secret combines the lowercased name and the password. LoginStaff builds the
        // same string to check a sign-in. A null or empty password leaves hash null, so the
        // current hash is kept.
        string? hash = string.IsNullOrEmpty(password)
            ? null
            : HashSecret("staff:" + username.ToLowerInvariant() + "\n" + password);
        lock (_gate)
        {
            using var db = Open();
            using (var dup = db.CreateCommand())
            {
                // The name must be unique across all other users, ignoring case. Saving a user's
                // own current name does not count as taken.
                dup.CommandText = """
SELECT id FROM users
WHERE LOWER(COALESCE(login_name, '')) = LOWER($u) AND id != $id
LIMIT 1
""";
                dup.Parameters.AddWithValue("$u", username);
                dup.Parameters.AddWithValue("$id", id);
                if (dup.ExecuteScalar() != null)
                {
                    throw new InvalidOperationException(Loc.T("staff_login_taken"));
                }
            }

            if (hash == null)
            {
                Exec(db, "UPDATE users SET login_name = $u WHERE id = $id",
                    ("$u", username), ("$id", id));
            }
            else
            {
                Exec(db, "UPDATE users SET login_name = $u, login_pass_hash = $h WHERE id = $id",
                    ("$u", username), ("$h", hash), ("$id", id));
            }
        }
    }

    /// <summary>
    /// PIN sign-in for captain, pickup and waiting staff. The PIN alone identifies the employee.
    /// </summary>
    public PairResult LoginByPin(string pin, string name, string? requestedId)
    {
        pin = (pin ?? "").Trim();
        // The PIN must have at least four characters after trimming, all of them digits. For
        // example, "12a4" and "123" are both rejected.
        if (pin.Length < 4 || pin.Any(ch => !char.IsDigit(ch)))
        {
            throw new InvalidOperationException("Enter the worker PIN.");
        }

        string deviceId = string.IsNullOrWhiteSpace(requestedId)
            ? "waiter_" + Guid.NewGuid().ToString("N")[..8]
            : requestedId.Trim();
        string tok = "bb_" + Guid.NewGuid().ToString("N");
        string hash = HashToken(tok);
        string now = DateTime.UtcNow.ToString("o");

        lock (_gate)
        {
            using var db = Open();
            using (var cmd = db.CreateCommand())
            {
                // Only active users with role captain, pickup or waiting are checked. pin_hash is
                // compared with the PIN text exactly as entered.
                cmd.CommandText = """
SELECT id, name, LOWER(COALESCE(role, 'captain'))
FROM users
WHERE is_active = 1
  AND LOWER(COALESCE(role, '')) IN ('captain', 'pickup', 'waiting')
  AND COALESCE(pin_hash, '') = $p
""";
                cmd.Parameters.AddWithValue("$p", pin);
                using var r = cmd.ExecuteReader();
                var hits = new List<(int Id, string Name, string Role)>();
                while (r.Read())
                {
                    hits.Add((r.GetInt32(0), r.GetString(1), r.GetString(2)));
                }

                r.Close();
                // No match means a wrong PIN. More than one match means a shared PIN, which signs
                // nobody in.
                if (hits.Count == 0)
                {
                    throw new InvalidOperationException("PIN is not correct.");
                }

                if (hits.Count > 1)
                {
                    throw new InvalidOperationException("This PIN is used by more than one worker.");
                }

                var (empId, empName, empRole) = hits[0];
                string devName = string.IsNullOrWhiteSpace(name) ? empName : name.Trim();
                // Unlike PairDevice, this upsert always overwrites employee_id, because a PIN
                // sign-in always identifies the employee.
                Exec(db,
                    """
INSERT INTO devices (device_id, name, token_hash, created_at, last_seen, employee_id)
VALUES ($id,$n,$h,$c,$c,$e)
ON CONFLICT(device_id) DO UPDATE SET
  name = excluded.name,
  token_hash = excluded.token_hash,
  last_seen = excluded.last_seen,
  employee_id = excluded.employee_id
""",
                    ("$id", deviceId), ("$n", devName), ("$h", hash), ("$c", now),
                    ("$e", empId));
                var dropped = DropOtherDevices(db, empId, deviceId);
                BumpSyncRevision(db);
                return new PairResult { DeviceId = deviceId, Name = devName, Token = tok,
                    Role = empRole, Dropped = dropped };
            }
        }
    }

    public PairResult LoginStaff(string username, string password, string name, string? requestedId)
    {
        username = (username ?? "").Trim();
        password ??= "";
        // A short name or an empty password is rejected with the same message that SaveStaffLogin
        // uses.
        if (username.Length < 3 || password.Length == 0)
        {
            throw new InvalidOperationException(Loc.T("staff_login_need"));
        }

        string secret = "staff:" + username.ToLowerInvariant() + "\n" + password;
        string deviceId = string.IsNullOrWhiteSpace(requestedId)
            ? "waiter_" + Guid.NewGuid().ToString("N")[..8]
            : requestedId.Trim();
        string tok = "bb_" + Guid.NewGuid().ToString("N");
        string hash = HashToken(tok);
        string now = DateTime.UtcNow.ToString("o");

        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Only captain and pickup users can sign in with a password. Waiting staff can use
            // only the PIN path.
            cmd.CommandText = """
SELECT id, name, LOWER(COALESCE(role, 'captain')), COALESCE(login_pass_hash, '')
FROM users
WHERE LOWER(COALESCE(login_name, '')) = LOWER($u)
  AND is_active = 1
  AND LOWER(COALESCE(role, '')) IN ('captain', 'pickup')
LIMIT 1
""";
            cmd.Parameters.AddWithValue("$u", username);
            using var r = cmd.ExecuteReader();
            // An unknown name and a wrong password raise the same error.
            if (!r.Read() || !SecretMatches(r.GetString(3), secret))
            {
                throw new InvalidOperationException(Loc.T("staff_login_bad"));
            }

            int empId = r.GetInt32(0);
            string empName = r.GetString(1);
            string empRole = r.GetString(2);
            r.Close();

            string devName = string.IsNullOrWhiteSpace(name) ? empName : name.Trim();
            Exec(db,
                """
INSERT INTO devices (device_id, name, token_hash, created_at, last_seen, employee_id)
VALUES ($id,$n,$h,$c,$c,$e)
ON CONFLICT(device_id) DO UPDATE SET
  name = excluded.name,
  token_hash = excluded.token_hash,
  last_seen = excluded.last_seen,
  employee_id = excluded.employee_id
""",
                ("$id", deviceId), ("$n", devName), ("$h", hash), ("$c", now),
                ("$e", empId));
            var dropped = DropOtherDevices(db, empId, deviceId);
            BumpSyncRevision(db);
            return new PairResult { DeviceId = deviceId, Name = devName, Token = tok,
                Role = empRole, Dropped = dropped };
        }
    }

    private static Dictionary<int, (string Name, string Login, string Hash)> LoadStaffLogins(
        SqliteConnection db)
    {
        var map = new Dictionary<int, (string, string, string)>();
        using var cmd = db.CreateCommand();
        // Users are keyed by id, and a missing login name or hash is read as "".
        cmd.CommandText = "SELECT id, name, COALESCE(login_name, ''), COALESCE(login_pass_hash, '')\nFROM users";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            map[r.GetInt32(0)] = (r.GetString(1), r.GetString(2), r.GetString(3));
        }

        return map;
    }

    /// <summary>Carry a captain sign-in over to the user row <paramref name="id"/>.
    /// Matches by employee id, then by name.</summary>
    private static void RestoreStaffLogin(SqliteConnection db, int id, string name,
        Dictionary<int, (string Name, string Login, string Hash)> logins)
    {
        string login = "";
        string hash = "";
        // A match by id counts only when that entry has a stored hash. Otherwise the first entry
        // in the map whose name matches, ignoring case, and has a hash is used.
        if (logins.TryGetValue(id, out var byId) && !string.IsNullOrWhiteSpace(byId.Hash))
        {
            login = byId.Login;
            hash = byId.Hash;
        }
        else
        {
            foreach (var l in logins.Values)
            {
                if (string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(l.Hash))
                {
                    login = l.Login;
                    hash = l.Hash;
                    break;
                }
            }
        }

        // When neither lookup finds a hash, the row is left unchanged.
        if (string.IsNullOrWhiteSpace(hash))
        {
            return;
        }

        Exec(db, "UPDATE users SET login_name = $u, login_pass_hash = $h WHERE id = $id",
            ("$u", login), ("$h", hash), ("$id", id));
    }

    private static string ReadEmployeeRole(SqliteConnection db, int employeeId)
    {
        using var c = db.CreateCommand();
        c.CommandText = "SELECT role FROM users WHERE id = $id";
        c.Parameters.AddWithValue("$id", employeeId);
        // An unknown user or a blank role gives "captain". Any other role is trimmed and
        // lowercased, so " Pickup " becomes "pickup".
        string? role = c.ExecuteScalar() as string;
        return string.IsNullOrWhiteSpace(role) ? "captain" : role.Trim().ToLowerInvariant();
    }
}
