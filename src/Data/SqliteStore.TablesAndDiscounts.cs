/*
 * Keeps the restaurant floor, waitlist, discounts and follower tracks in the local SQLite
 * database. Every public method does its database work under the _gate lock on a fresh connection
 * from Open, so calls from different threads run one at a time. Saving cloud tables runs four
 * steps in a fixed order on one connection: snapshot open-order tables, write the cloud layout,
 * restore from the snapshot, and cancel local orders the cloud no longer shows. LoadTables reads
 * that layout back, joining each table to one open order and marking waitlist bookings. Discount
 * edits and deletes also write an owner record through WriteOwnerData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data
{
    public sealed partial class SqliteStore
    {
        /// <summary>
        /// Renumbers a table and every order that points at it by table_id. A tableId of 0 returns
        /// at once. Orders linked only by table_no keep their old number.
        /// </summary>
        public void SyncOrderTableNo(int tableId, int tableNo)
        {
            if (tableId == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    // sort_order gets the same value as table_no, so LoadTables, which orders by
                    // t.sort_order, lists the table at its new number.
                    Exec(c, "UPDATE tables SET table_no = $n, sort_order = $n WHERE id = $id",
                        ("$n", tableNo), ("$id", tableId));
                    Exec(c, "UPDATE orders SET table_no = $n WHERE table_id = $id",
                        ("$n", tableNo), ("$id", tableId));
                }
            }
        }

        /// <summary>
        /// The snapshot is taken before SaveTablesCore writes the cloud data, and the restore and
        /// cancellation steps run after it on the same connection. Changing this order changes what
        /// the later steps see. SetKv runs after the lock is released and stores the cloud response
        /// as JSON under the key "tables".
        /// </summary>
        public void SaveTablesPreservingOpenOrders(TablesResponse data)
        {
            lock (_gate)
            {
                using (var c = Open())
                {
                    var snap = SnapshotOpenOrderTables(c);
                    SaveTablesCore(c, data);
                    RestoreMissingOpenOrderTables(c, snap);
                    CloseOpenOrdersAbsentFromCloud(c, data);
                }
            }
            SetKv("tables", System.Text.Json.JsonSerializer.Serialize(data, Json));
        }

        /// <summary>
        /// Cancels local open orders that nothing in the cloud response accounts for. A cloud table
        /// counts as occupied when its status is running, printed, pending or hold, or when it has
        /// a positive OrderId. The order id, table id and table number of each occupied table are
        /// collected, skipping values of 0 or less. For example, a local dine-in order 42 at
        /// table_no 5 with table_id 0 is cancelled if no occupied cloud table has number 5 or order
        /// 42 and the order is not pending in the outbox.
        /// </summary>
        private static void CloseOpenOrdersAbsentFromCloud(SqliteConnection db, TablesResponse cloud)
        {
            var cloudOrderIds = new HashSet<int>();
            var cloudTableIds = new HashSet<int>();
            var cloudTableNos = new HashSet<int>();

            foreach (var sec in cloud.Sections)
            {
                foreach (var t in sec.Tables)
                {
                    // Cloud tables on hold count as occupied. Local orders on hold are never read
                    // by the query below, so they are never cancelled here.
                    if (t.Status == "running" || t.Status == "printed" || t.Status == "pending" || t.Status == "hold"
                        || (t.OrderId.HasValue && t.OrderId.Value > 0))
                    {
                        if (t.OrderId is int oid && oid > 0) cloudOrderIds.Add(oid);
                        if (t.Id > 0) cloudTableIds.Add(t.Id);
                        if (t.No > 0) cloudTableNos.Add(t.No);
                    }
                }
            }

            var open = new List<(int id, int tableId, int tableNo, string type)>();
            using (var cmd = db.CreateCommand())
            {
                // Null table fields read as 0, which the checks below treat as having no table.
                // The type is lower-cased so the takeaway comparisons ignore case.
                cmd.CommandText = @"SELECT id, COALESCE(table_id, 0), COALESCE(table_no, 0), lower(COALESCE(type, ''))
FROM orders
WHERE status IN ('running', 'printed', 'pending')";
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    open.Add((rd.GetInt32(0), rd.GetInt32(1), rd.GetInt32(2), rd.GetString(3)));
            }

            // Orders whose ids PendingOutboxOrderIds returns are left open whatever the cloud
            // shows.
            var pending = PendingOutboxOrderIds(db);
            foreach (var o in open)
            {
                // Pickup, parcel and delivery orders have no table, so they are kept open even
                // when the cloud is silent about them.
                if (o.type == "pickup" || o.type == "parcel" || o.type == "delivery") continue;
                if (o.id <= 0 || pending.Contains(o.id) || cloudOrderIds.Contains(o.id)) continue;
                if (o.tableId > 0 && cloudTableIds.Contains(o.tableId)) continue;
                if (o.tableNo > 0 && cloudTableNos.Contains(o.tableNo)) continue;
                // The order row stays in the database; only its status is changed.
                Exec(db, "UPDATE orders SET status = 'cancelled' WHERE id = $id", ("$id", o.id));
            }
        }

        /// <summary>
        /// Builds the floor from active sections and their active tables, at most one open order
        /// per table. Waitlist entries that are live or dine are collected first.
        /// MarkSectionBookings applies them after every section has been built, so each TableDto
        /// starts with Booked false.
        /// </summary>
        public TablesResponse LoadTables()
        {
            lock (_gate)
            {
                using (var c = Open())
                {
                    var data = new TablesResponse();
                    List<(int id, string name, int cols)> shells;
                    using (var cmd = c.CreateCommand())
                    {
                        // Sections with negative and non-negative sort_order form two groups. The
                        // larger group comes first, and a tie puts the negative group first.
                        // Inside a group, sections sort by absolute sort_order and then absolute
                        // id. With sort orders -1, -2 and 3 the result is -1, -2, 3. With -1, 2
                        // and 3 it is 2, 3, -1.
                        cmd.CommandText =
                            @"SELECT id, name, grid_cols FROM sections WHERE is_active = 1
ORDER BY CASE
           WHEN (SELECT COUNT(*) FROM sections WHERE is_active = 1 AND sort_order < 0)
                >= (SELECT COUNT(*) FROM sections WHERE is_active = 1 AND sort_order >= 0)
           THEN CASE WHEN sort_order < 0 THEN 0 ELSE 1 END
           ELSE CASE WHEN sort_order < 0 THEN 1 ELSE 0 END
         END,
         CASE WHEN sort_order < 0 THEN -sort_order ELSE sort_order END,
         CASE WHEN id < 0 THEN -id ELSE id END";
                        using var r = cmd.ExecuteReader();
                        shells = new List<(int, string, int)>();
                        while (r.Read()) shells.Add((r.GetInt32(0), r.GetString(1), r.GetInt32(2)));
                    }
                    // One waitlist row can give several (tableNo, tableId) pairs.
                    // ParseStoredTables receives the row's tables text together with its single
                    // table_no and table_id.
                    var booked = new List<(int tableNo, int tableId)>();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText =
                            @"SELECT COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, '')
FROM waitlist
WHERE status IN ('live', 'dine')";
                        using var r = cmd.ExecuteReader();
                        while (r.Read())
                            booked.AddRange(ParseStoredTables(
                                r.IsDBNull(2) ? "" : r.GetString(2),
                                r.GetInt32(0), r.GetInt32(1)));
                    }
                    foreach (var (sid, sname, cols) in shells)
                    {
                        var sec = new TableSectionDto { Id = sid, Name = sname, GridCols = cols };
                        using (var cmd = c.CreateCommand())
                        {
                            // For each table, the subquery picks one open order (running, printed,
                            // pending or hold). It matches on table_id. An order without a
                            // table_id matches on table_no only when exactly one active table has
                            // that number. Ties are broken by most non-void items, then running
                            // before printed before the rest, then the highest id. For example,
                            // printed order 10 and running order 12 with three items each resolve
                            // to 12. kitchen_open counts non-void items whose kitchen_status,
                            // treated as queued when null, is neither served nor done.
                            cmd.CommandText =
                                @"SELECT t.id, t.table_no, t.seats,
       COALESCE(o.id, 0) AS order_id,
       COALESCE(o.status, 'blank') AS status,
       COALESCE(o.total, 0) AS amount,
       COALESCE(o.channel, '') AS channel,
       COALESCE(o.opened_at, '') AS opened_at,
       COALESCE(o.printed_at, '') AS printed_at,
       COALESCE(o.elapsed, '') AS elapsed,
       COALESCE(o.kot_at, '') AS kot_at,
       COALESCE(o.type, '') AS type,
       (SELECT COUNT(*) FROM order_items oi
         WHERE oi.order_id = o.id AND oi.is_void = 0
           AND LOWER(COALESCE(oi.kitchen_status, 'queued')) NOT IN ('served', 'done')
       ) AS kitchen_open
FROM tables t
LEFT JOIN orders o ON o.id = (
    SELECT o2.id FROM orders o2
    WHERE o2.status IN ('running','printed','pending','hold')
      AND (
            o2.table_id = t.id
         OR (
              COALESCE(o2.table_id, 0) = 0
              AND t.table_no > 0
              AND o2.table_no = t.table_no
              AND (
                    SELECT COUNT(*) FROM tables t2
                    WHERE t2.is_active = 1 AND t2.table_no = t.table_no
                  ) = 1
            )
          )
    ORDER BY (
        SELECT COUNT(*) FROM order_items oi
        WHERE oi.order_id = o2.id AND oi.is_void = 0
    ) DESC,
    CASE o2.status
        WHEN 'running' THEN 0
        WHEN 'printed' THEN 1
        ELSE 2
    END, o2.id DESC
    LIMIT 1
)
WHERE t.section_id = $s AND t.is_active = 1
ORDER BY t.sort_order, t.table_no";
                            cmd.Parameters.AddWithValue("$s", sid);
                            using var r = cmd.ExecuteReader();
                            while (r.Read())
                            {
                                var raw = r.GetString(4);
                                var kotAt = r.FieldCount > 10 && !r.IsDBNull(10) ? r.GetString(10) : "";
                                var type = r.FieldCount > 11 && !r.IsDBNull(11) ? r.GetString(11) : "";
                                var kitchenOpen = r.FieldCount > 12 && !r.IsDBNull(12) ? r.GetInt32(12) : 0;
                                // Any other joined status, including blank from a missing order,
                                // becomes "blank".
                                var status = raw == "running" || raw == "printed" || raw == "pending" || raw == "hold"
                                    ? raw : "blank";
                                // Status shows pending as running, while Signal receives the
                                // status before that mapping.
                                sec.Tables.Add(new TableDto
                                {
                                    Id = r.GetInt32(0),
                                    No = r.GetInt32(1),
                                    Seats = r.GetInt32(2),
                                    OrderId = r.GetInt32(3) != 0 ? r.GetInt32(3) : (int?)null,
                                    Status = status == "pending" ? "running" : status,
                                    Amount = r.GetDecimal(5),
                                    Channel = r.IsDBNull(6) ? "" : r.GetString(6),
                                    OpenedAt = r.IsDBNull(7) ? "" : r.GetString(7),
                                    PrintedAt = r.FieldCount > 8 && !r.IsDBNull(8) ? r.GetString(8) : "",
                                    Elapsed = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetString(9) : "",
                                    KotAt = kotAt,
                                    Type = type,
                                    KitchenOpen = kitchenOpen,
                                    Signal = TableSignal(status, kotAt, kitchenOpen),
                                    Booked = false,
                                });
                            }
                        }
                        data.Sections.Add(sec);
                    }
                    MarkSectionBookings(data, booked);
                    return data;
                }
            }
        }

        /// <summary>Live run-order / waitlist dot: hold → KOT → engaged (dine) → idle.</summary>
        private static string TableSignal(string status, string kotAt, int kitchenOpen)
        {
            // A held table signals hold and a printed one signals print. For running or pending
            // orders the result depends only on kitchenOpen: one or more unserved items give
            // "kot", and none gives "dine", whether kotAt is set or not. Every other status gives
            // "empty".
            if (status == "hold") return "hold";
            if (status == "printed") return "print";
            if (status == "running" || status == "pending")
            {
                if (string.IsNullOrWhiteSpace(kotAt) && kitchenOpen <= 0) return "dine";
                return kitchenOpen > 0 ? "kot" : "dine";
            }
            return "empty";
        }

        /// <summary>
        /// Returns every waitlist entry regardless of status, oldest first, with id breaking ties.
        /// A null status reads as "live".
        /// </summary>
        public List<WaitlistEntryDto> LoadWaitlist()
        {
            lock (_gate)
            {
                using (var c = Open())
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText =
                        @"SELECT id, mobile, name, party_size, status, created_at, updated_at, client_id,
       COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, ''),
       COALESCE(day_token, 0), COALESCE(view_key, '')
FROM waitlist
ORDER BY created_at ASC, id ASC";
                    using var rd = cmd.ExecuteReader();
                    var list = new List<WaitlistEntryDto>();
                    while (rd.Read())
                    {
                        list.Add(new WaitlistEntryDto
                        {
                            Id = rd.GetInt32(0),
                            Mobile = rd.IsDBNull(1) ? "" : rd.GetString(1),
                            Name = rd.IsDBNull(2) ? "" : rd.GetString(2),
                            PartySize = rd.GetInt32(3),
                            Status = rd.IsDBNull(4) ? "live" : rd.GetString(4),
                            CreatedAt = rd.IsDBNull(5) ? "" : rd.GetString(5),
                            UpdatedAt = rd.IsDBNull(6) ? "" : rd.GetString(6),
                            ClientId = rd.FieldCount > 7 && !rd.IsDBNull(7) ? rd.GetString(7) : "",
                            TableNo = rd.FieldCount > 8 && !rd.IsDBNull(8) ? rd.GetInt32(8) : 0,
                            TableId = rd.FieldCount > 9 && !rd.IsDBNull(9) ? rd.GetInt32(9) : 0,
                        });
                        // This is the entry just added. Its table fields are rebuilt from the
                        // parsed table list below.
                        var last = list[^1];
                        var bookedTables = ParseStoredTables(
                            rd.FieldCount > 10 && !rd.IsDBNull(10) ? rd.GetString(10) : "",
                            last.TableNo, last.TableId);
                        // The first parsed pair becomes the entry's main table, and an empty list
                        // sets both fields to 0. For example, parsed pairs (4, 11) and (5, 12)
                        // give TableNo 4, TableId 11 and two items in Tables.
                        last.TableNo = bookedTables.Count > 0 ? bookedTables[0].no : 0;
                        last.TableId = bookedTables.Count > 0 ? bookedTables[0].tableId : 0;
                        last.Tables = bookedTables
                            .Select(t => new WaitlistTableDto { No = t.no, Id = t.tableId })
                            .ToList();
                        last.DayToken = rd.FieldCount > 11 && !rd.IsDBNull(11) ? rd.GetInt32(11) : 0;
                        last.ViewKey = rd.FieldCount > 12 && !rd.IsDBNull(12) ? rd.GetString(12) : "";
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Lists all discounts sorted by name without regard to case, then by id. Each discount
        /// query selects the same eight columns in the same order and passes the reader to
        /// MapDiscount.
        /// </summary>
        public List<DiscountModel> LoadDiscounts()
        {
            lock (_gate)
            {
                using (var c = Open())
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText =
                        @"SELECT id, name, kind, value, coupon, enabled, captain_on, instagram_on
FROM discounts
ORDER BY name COLLATE NOCASE, id";
                    using var rd = cmd.ExecuteReader();
                    var list = new List<DiscountModel>();
                    while (rd.Read()) list.Add(MapDiscount(rd));
                    return list;
                }
            }
        }

        /// <summary>
        /// An id of 0 returns null without touching the database, and a missing row also returns
        /// null.
        /// </summary>
        public DiscountModel FindDiscount(int id)
        {
            if (id == 0) return null;
            lock (_gate)
            {
                using (var c = Open())
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText =
                        @"SELECT id, name, kind, value, coupon, enabled, captain_on, instagram_on
FROM discounts WHERE id = $id LIMIT 1";
                    cmd.Parameters.AddWithValue("$id", id);
                    using var rd = cmd.ExecuteReader();
                    return rd.Read() ? MapDiscount(rd) : null;
                }
            }
        }

        /// <summary>
        /// The code is trimmed and upper-cased before matching against the upper-cased stored
        /// coupon. For example, " save10 " looks up "SAVE10". Blank input returns null, rows with
        /// an empty coupon never match, and LIMIT 1 with no ORDER BY returns a single row when
        /// several share a code.
        /// </summary>
        public DiscountModel FindDiscountByCoupon(string coupon)
        {
            var code = (coupon ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0) return null;
            lock (_gate)
            {
                using (var c = Open())
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText =
                        @"SELECT id, name, kind, value, coupon, enabled, captain_on, instagram_on
FROM discounts
WHERE coupon != '' AND UPPER(coupon) = $c
LIMIT 1";
                    cmd.Parameters.AddWithValue("$c", code);
                    using var rd = cmd.ExecuteReader();
                    return rd.Read() ? MapDiscount(rd) : null;
                }
            }
        }

        /// <summary>
        /// Returns the enabled discount with the lowest id, or null when none is enabled.
        /// </summary>
        public DiscountModel EnabledDiscount()
        {
            lock (_gate)
            {
                using (var c = Open())
                {
                    using var cmd = c.CreateCommand();
                    cmd.CommandText =
                        @"SELECT id, name, kind, value, coupon, enabled, captain_on, instagram_on
FROM discounts WHERE enabled = 1
ORDER BY id LIMIT 1";
                    using var rd = cmd.ExecuteReader();
                    return rd.Read() ? MapDiscount(rd) : null;
                }
            }
        }

        /// <summary>
        /// Normalizes before writing. The name and coupon are trimmed, and the coupon is
        /// upper-cased. Kind becomes "fixed" only for a case-insensitive match and "pct" otherwise.
        /// Negative values become 0, and percentages are capped at 100. For example, Kind "percent"
        /// with Value 150 is stored as pct 100. The same row object is returned holding the
        /// normalized name, kind, value and coupon.
        /// </summary>
        public DiscountModel SaveDiscount(DiscountModel row)
        {
            var name = (row.Name ?? "").Trim();
            var kind = string.Equals(row.Kind, "fixed", StringComparison.OrdinalIgnoreCase) ? "fixed" : "pct";
            var coupon = (row.Coupon ?? "").Trim().ToUpperInvariant();
            var value = row.Value < 0m ? 0m : row.Value;
            if (kind == "pct" && value > 100m) value = 100m;

            lock (_gate)
            {
                using (var c = Open())
                {
                    // A nonzero id is always treated as an update. If no row has that id, the
                    // UPDATE changes nothing and no insert follows.
                    if (row.Id != 0)
                    {
                        // The old name and value are read before the UPDATE so the owner record
                        // can show both the old and the new values. No record is written when the
                        // old name is empty.
                        var oldName = ReadText(c, "SELECT COALESCE(name, '') FROM discounts WHERE id = $id", "$id", row.Id);
                        decimal? oldVal = null;
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.CommandText = "SELECT value FROM discounts WHERE id = $id";
                            cmd.Parameters.AddWithValue("$id", row.Id);
                            var v = cmd.ExecuteScalar();
                            if (v != null && v is not DBNull) oldVal = Convert.ToDecimal(v);
                        }
                        if (oldName.Length > 0)
                            WriteOwnerData(c, "edited", "Discount", oldName, name, oldVal, value);
                        // The update leaves enabled and captain_on untouched, so editing a
                        // discount does not switch it on or off.
                        Exec(c,
                            @"UPDATE discounts
SET name = $n, kind = $k, value = $v, coupon = $c, instagram_on = $ig
WHERE id = $id",
                            ("$n", name), ("$k", kind), ("$v", value), ("$c", coupon),
                            ("$ig", row.InstagramOn ? 1 : 0), ("$id", row.Id));
                    }
                    else
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            // New discounts always start disabled, and captain_on is not set by
                            // this insert.
                            cmd.CommandText =
                                @"INSERT INTO discounts (name, kind, value, coupon, enabled, instagram_on)
VALUES ($n, $k, $v, $c, 0, $ig)";
                            cmd.Parameters.AddWithValue("$n", name);
                            cmd.Parameters.AddWithValue("$k", kind);
                            cmd.Parameters.AddWithValue("$v", value);
                            cmd.Parameters.AddWithValue("$c", coupon);
                            cmd.Parameters.AddWithValue("$ig", row.InstagramOn ? 1 : 0);
                            cmd.ExecuteNonQuery();
                            using var idq = c.CreateCommand();
                            idq.CommandText = "SELECT last_insert_rowid()";
                            // last_insert_rowid is read on the same connection as the insert,
                            // which it must be to return this row's id.
                            row.Id = Convert.ToInt32(idq.ExecuteScalar() ?? 0);
                        }
                    }
                }
            }
            row.Name = name;
            row.Kind = kind;
            row.Value = value;
            row.Coupon = coupon;
            return row;
        }

        /// <summary>
        /// The name is read before the delete because the owner record needs it, and it would be
        /// gone afterwards. An id of 0 is ignored.
        /// </summary>
        public void DeleteDiscount(int id)
        {
            if (id == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    var nm = ReadText(c, "SELECT COALESCE(name, '') FROM discounts WHERE id = $id", "$id", id);
                    if (nm.Length > 0)
                        WriteOwnerData(c, "deleted", "Discount", nm, "Removed from the POS", null, null);
                    Exec(c, "DELETE FROM discounts WHERE id = $id", ("$id", id));
                }
            }
        }

        /// <summary>
        /// Changes only captain_on. An id of 0 is ignored.
        /// </summary>
        public void SetDiscountOnCaptain(int id, bool on)
        {
            if (id == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                    Exec(c, "UPDATE discounts SET captain_on = $on WHERE id = $id",
                        ("$on", on ? 1 : 0), ("$id", id));
            }
        }

        /// <summary>
        /// Records a follower count against a table label. Counts of 0 or less are ignored. The
        /// label is the trimmed tableLabel, or else tableNo as text when it is positive, or else
        /// empty. Timestamps are local time at minute precision in invariant format.
        /// </summary>
        public void AddFollowerTrack(int count, int tableNo, string tableLabel)
        {
            if (count <= 0) return;
            var label = string.IsNullOrWhiteSpace(tableLabel) ? (tableNo > 0 ? tableNo.ToString() : "") : tableLabel.Trim();
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            lock (_gate)
            {
                using (var c = Open())
                {
                    Exec(c,
                        @"CREATE TABLE IF NOT EXISTS follower_tracks (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  count INTEGER NOT NULL,
  table_no INTEGER NOT NULL DEFAULT 0,
  table_label TEXT NOT NULL DEFAULT '',
  at TEXT NOT NULL
)");
                    // Ignore a repeat of the exact same selection within 15 min.
                    using (var dupe = c.CreateCommand())
                    {
                        // Only the newest row with the same label is checked, not table_no. For
                        // example, label "5" with count 3 at 12:00 is skipped for count 3 at
                        // 12:10. It is inserted again for count 3 at 12:16 or for count 4 at
                        // 12:10.
                        dupe.CommandText =
                            @"SELECT count, at FROM follower_tracks
WHERE table_label = $l
ORDER BY id DESC LIMIT 1";
                        dupe.Parameters.AddWithValue("$l", label);
                        using var r = dupe.ExecuteReader();
                        if (r.Read())
                        {
                            var lastCount = r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture);
                            var lastAt = r.IsDBNull(1) ? "" : r.GetString(1);
                            // A timestamp that fails to parse does not block the insert. The
                            // stored minute precision means the window is measured from the start
                            // of the recorded minute.
                            if (lastCount == count
                                && DateTime.TryParse(lastAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var lastDt)
                                && DateTime.Now - lastDt < TimeSpan.FromMinutes(15))
                                return;
                        }
                    }
                    Exec(c,
                        @"INSERT INTO follower_tracks (count, table_no, table_label, at)
VALUES ($c, $n, $l, $at)",
                        ("$c", count), ("$n", tableNo), ("$l", label), ("$at", now));
                }
            }
        }

        public List<object> ListFollowerTracks()
        {
            var result = new List<object>();
            lock (_gate)
            {
                using (var c = Open())
                {
                    // Also (re)creates the table so older DBs read as empty, not an error.
                    Exec(c,
                        @"CREATE TABLE IF NOT EXISTS follower_tracks (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  count INTEGER NOT NULL,
  table_no INTEGER NOT NULL DEFAULT 0,
  table_label TEXT NOT NULL DEFAULT '',
  at TEXT NOT NULL
)");
                    using (var cmd = c.CreateCommand())
                    {
                        // Returns at most the 200 newest tracks, newest first.
                        cmd.CommandText =
                            @"SELECT count, table_no, table_label, at
FROM follower_tracks
ORDER BY id DESC
LIMIT 200";
                        using var rd = cmd.ExecuteReader();
                        // Convert.ToInt32 accepts whatever integer type the reader returns for the
                        // count and table_no columns.
                        while (rd.Read())
                            result.Add(new
                            {
                                count = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd.GetValue(0), CultureInfo.InvariantCulture),
                                tableNo = rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1), CultureInfo.InvariantCulture),
                                tableLabel = rd.IsDBNull(2) ? "" : rd.GetString(2),
                                at = rd.IsDBNull(3) ? "" : rd.GetString(3),
                            });
                    }
                }
            }
            return result;
        }
    }
}
