/*
 * Keeps table bookings on waitlist rows in SQLite. It books, seats, releases, restores and clears
 * them, and reports which tables are claimed. A row stores its tables twice: the first table goes
 * in table_no/table_id, and the full set goes in tables as "no:id,no:id". FormatStoredTables
 * writes that form, and ParseStoredTables reads it, falling back to the single columns when the
 * list yields nothing. Only rows whose status is live or dine count as holding tables. Methods
 * that touch the database directly do their queries and writes while holding _gate, and the
 * writing methods return LoadWaitlist after the lock is released.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Bridge;

namespace evvoVik.Data;

/// <summary>
/// WPF host persistence. Serializes writes from the bridge and HTTP server.
/// </summary>
public sealed partial class SqliteStore
{
    /// <summary>
    /// Reserves tables for a row that is still live without changing its status. It first rejects
    /// any table claimed by another live/dine row or by an open order, then writes the table set in
    /// one UPDATE.
    /// </summary>
    public List<WaitlistEntryDto> BookWaitlist(int id, IReadOnlyList<(int no, int tableId)> requested)
    {
        // Drops non-positive numbers and keeps the first entry per table number, in input order.
        // For example, [(3,10),(3,11),(0,5),(4,0)] becomes [(3,10),(4,0)], and (3,10) then becomes
        // the row's primary table.
        var seats = requested.Where(t => t.no > 0).GroupBy(t => t.no).Select(g => g.First()).ToList();
        if (id == 0) throw new InvalidOperationException("Waiting guest not found.");
        if (seats.Count == 0) throw new InvalidOperationException("Choose a table.");
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The clash checks and the UPDATE run under the same lock, so within this store another
        // booking cannot slip in between checking a table and claiming it.
        lock (_gate)
        {
            using var connection = Open();
            var sectionBooked = new HashSet<int>();
            using (var command = connection.CreateCommand())
            {
                // Collects table numbers held by other live/dine rows. Excluding this row's own id
                // lets a guest be rebooked onto tables they already hold.
                command.CommandText = """
SELECT COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, '')
FROM waitlist
WHERE status IN ('live', 'dine') AND id <> $id
""";
                command.Parameters.AddWithValue("$id", id);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    foreach (var t in ParseStoredTables(reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt32(0), reader.GetInt32(1)))
                        sectionBooked.Add(t.no);
            }
            foreach (var seat in seats)
            {
                // The clash against other waitlist rows compares table numbers only, even when
                // both sides have ids.
                if (sectionBooked.Contains(seat.no)) throw new InvalidOperationException("This table is already booked.");
                using var command = connection.CreateCommand();
                // A table counts as occupied while an order on it is running, printed or pending.
                // The $tid > 0 guard keeps an unknown id of 0 from matching orders stored with
                // table_id 0.
                command.CommandText = """
SELECT 1 FROM orders
WHERE status IN ('running','printed','pending')
  AND (
        table_no = $n
     OR ($tid > 0 AND table_id = $tid)
  )
LIMIT 1
""";
                command.Parameters.AddWithValue("$n", seat.no);
                command.Parameters.AddWithValue("$tid", seat.tableId);
                // ExecuteScalar returns null when the query finds no row, so any non-null result
                // means an open order holds this table.
                if (command.ExecuteScalar() != null) throw new InvalidOperationException("This table is already booked.");
            }
            using var updateCommand = connection.CreateCommand();
            // The status = 'live' filter means a dine row cannot be rebooked here. A missing id
            // and a non-live row both give 0 affected rows and the same "not found" error.
            updateCommand.CommandText = """
UPDATE waitlist
SET table_no = $n, table_id = $tid, tables = $tables, updated_at = $u
WHERE id = $id AND status = 'live'
""";
            // The first deduplicated seat fills the single table_no/table_id columns, and the
            // whole set goes to tables.
            updateCommand.Parameters.AddWithValue("$n", seats[0].no);
            updateCommand.Parameters.AddWithValue("$tid", seats[0].tableId);
            updateCommand.Parameters.AddWithValue("$tables", FormatStoredTables(seats));
            updateCommand.Parameters.AddWithValue("$u", now);
            updateCommand.Parameters.AddWithValue("$id", id);
            if (updateCommand.ExecuteNonQuery() == 0) throw new InvalidOperationException("Waiting guest not found.");
        }
        return LoadWaitlist();
    }
    public List<WaitlistEntryDto> SeatWaitlistAtTables(int id, IReadOnlyList<(int no, int tableId)> requested)
    {
        // Waiting guest pressing NEXT: atomically move straight into dine AND stamp the table(s) booked, so they
        // stay shown as booked (BookedTableNumbers, which counts dine) until they are released.
        var seats = requested.Where(t => t.no > 0).GroupBy(t => t.no).Select(g => g.First()).ToList();
        if (id == 0) throw new InvalidOperationException("Waiting guest not found.");
        if (seats.Count == 0) throw new InvalidOperationException("Choose a table.");
        // One DateTime feeds both the stored updated_at text and UpdateCustomerVisitUnlocked, so
        // the two record the same moment.
        var when = DateTime.Now;
        var now = when.ToString("yyyy-MM-dd HH:mm:ss");
        lock (_gate)
        {
            using var connection = Open();
            var sectionBooked = new HashSet<int>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
SELECT COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, '')
FROM waitlist
WHERE status IN ('live', 'dine') AND id <> $id
""";
                command.Parameters.AddWithValue("$id", id);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    foreach (var t in ParseStoredTables(reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt32(0), reader.GetInt32(1)))
                        sectionBooked.Add(t.no);
            }
            foreach (var seat in seats)
            {
                if (sectionBooked.Contains(seat.no)) throw new InvalidOperationException("This table is already booked.");
                using var command = connection.CreateCommand();
                command.CommandText = """
SELECT 1 FROM orders
WHERE status IN ('running','printed','pending')
  AND (
        table_no = $n
     OR ($tid > 0 AND table_id = $tid)
  )
LIMIT 1
""";
                command.Parameters.AddWithValue("$n", seat.no);
                command.Parameters.AddWithValue("$tid", seat.tableId);
                if (command.ExecuteScalar() != null) throw new InvalidOperationException("This table is already booked.");
            }
            // The transaction covers only the status/table UPDATE. UpdateCustomerVisitUnlocked
            // runs after the commit on the same connection, so an exception there leaves the row
            // already in dine.
            var tx = connection.BeginTransaction();
            try
            {
                using var command = connection.CreateCommand();
                command.Transaction = tx;
                command.CommandText = """
UPDATE waitlist
SET status = 'dine', table_no = $n, table_id = $tid, tables = $tables, updated_at = $u
WHERE id = $id AND status = 'live'
""";
                command.Parameters.AddWithValue("$n", seats[0].no);
                command.Parameters.AddWithValue("$tid", seats[0].tableId);
                command.Parameters.AddWithValue("$tables", FormatStoredTables(seats));
                command.Parameters.AddWithValue("$u", now);
                command.Parameters.AddWithValue("$id", id);
                if (command.ExecuteNonQuery() == 0) throw new InvalidOperationException("Waiting guest not found.");
                tx.Commit();
                UpdateCustomerVisitUnlocked(connection, id, "dine", when);
            }
            finally { tx.Dispose(); }
        }
        return LoadWaitlist();
    }
    /// <summary>Parse waitlist.tables: "no:id,no:id" or legacy single table_no/table_id.</summary>
    private static List<(int no, int tableId)> ParseStoredTables(string? raw, int fallbackNo, int fallbackId)
    {
        var list = new List<(int no, int tableId)>();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var tokens = part.Split(':');
                if (tokens.Length == 0 || !int.TryParse(tokens[0], out var no) || no <= 0) continue;
                var id = tokens.Length > 1 && int.TryParse(tokens[1], out var tid) ? tid : 0;
                if (list.All(t => t.no != no)) list.Add((no, id));
            }
        }
        // An empty or entirely unusable list falls back to the single columns, so "" with 7 and 22
        // gives [(7,22)]. A fallback number of 0 yields an empty list.
        if (list.Count == 0 && fallbackNo > 0) list.Add((fallbackNo, fallbackId));
        return list;
    }

    /// <summary>
    /// Returns every (number, id) pair held by live/dine rows, with no deduplication across rows,
    /// so MarkSectionBookings can match by id as well as by number.
    /// </summary>
    public List<(int no, int tableId)> BookedTableSeats()
    {
        var list = new List<(int, int)>();
        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, '')
FROM waitlist
WHERE status IN ('live', 'dine')
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                list.AddRange(ParseStoredTables(reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt32(0), reader.GetInt32(1)));
        }
        return list;
    }

    /// <summary>List: blank seat is taken if ids match, or number matches (unless section duplicate).</summary>
    public static bool SeatIsBooked(IReadOnlyList<(int no, int tableId)> seats, int tableId, int tableNo, bool sharedNumber)
    {
        foreach (var seat in seats)
        {
            if (seat.tableId != 0 && tableId != 0 && seat.tableId == tableId) return true;
            if (!sharedNumber && tableNo > 0 && seat.no == tableNo) return true;
        }
        return false;
    }

    /// <summary>Apply waitlist booking onto the table layout (booked flag on blank tables).</summary>
    private static void MarkSectionBookings(TablesResponse result, IReadOnlyList<(int no, int tableId)> seats)
    {
        // The first pass counts how many tables across all sections carry each positive number. A
        // count above 1 marks that number as shared, so only id matches can book those tables.
        var noCount = new Dictionary<int, int>();
        foreach (var section in result.Sections)
            foreach (var table in section.Tables)
            {
                if (table.No <= 0) continue;
                noCount[table.No] = noCount.GetValueOrDefault(table.No) + 1;
            }
        foreach (var section in result.Sections)
            foreach (var table in section.Tables)
            {
                // Only blank tables get Booked recomputed. Tables in any other status keep
                // whatever Booked value they already have.
                if (table.Status != "blank") continue;
                var shared = table.No > 0 && noCount.GetValueOrDefault(table.No) > 1;
                table.Booked = SeatIsBooked(seats, table.Id, table.No, shared);
            }
    }
    /// <summary>
    /// Unlike BookedTableSeats, this returns numbers only, collapsed into a set, so tables in
    /// different sections that share a number are indistinguishable here.
    /// </summary>
    public HashSet<int> BookedTableNumbers()
    {
        var booked = new HashSet<int>();
        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, '')
FROM waitlist
WHERE status IN ('live', 'dine')
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                foreach (var t in ParseStoredTables(reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt32(0), reader.GetInt32(1)))
                    booked.Add(t.no);
        }
        return booked;
    }
    /// <summary>
    /// Find any active booking (waiting list or dine-in) that claims this table number,
    /// including multi-table bookings where the table is one of several.
    /// </summary>
    public WaitlistEntryDto? FindBooking(int tableNo)
    {
        // Numbers below 1 never match. Otherwise the first live/dine entry in LoadWaitlist order
        // whose primary or listed table has this number wins.
        if (tableNo < 1) return null;
        return LoadWaitlist().FirstOrDefault(entry =>
            (entry.Status == "live" || entry.Status == "dine") &&
            (entry.TableNo == tableNo ||
             entry.Tables.Any(table => table.No == tableNo)));
    }

    /// <summary>Prefers the row matching the table id when multiple rows share a number.</summary>
    public WaitlistEntryDto? FindBooking(int tableNo, int tableId)
    {
        // An id of 0 skips the id search. If a non-zero id finds nothing, the number-only search
        // still runs and can return a row that holds the same number in another section.
        if (tableId != 0)
        {
            var byId = LoadWaitlist().FirstOrDefault(entry =>
                (entry.Status == "live" || entry.Status == "dine") &&
                (entry.TableId == tableId ||
                 entry.Tables.Any(table => table.Id == tableId)));
            if (byId is not null) return byId;
        }
        return FindBooking(tableNo);
    }
    public List<WaitlistEntryDto> ReleaseWaitlist(int id)
    {
        // Release this specific booking (by id): wipe its table(s), without touching any other waiting/open booking.
        if (id == 0) throw new InvalidOperationException("Waiting guest not found.");
        var when = DateTime.Now;
        var now = when.ToString("yyyy-MM-dd HH:mm:ss");
        lock (_gate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
UPDATE waitlist
SET status = 'live', table_no = 0, table_id = 0, tables = '', updated_at = $u
WHERE id = $id AND status IN ('live', 'dine')
""";
            command.Parameters.AddWithValue("$u", now);
            command.Parameters.AddWithValue("$id", id);
            if (command.ExecuteNonQuery() == 0) throw new InvalidOperationException("Waiting guest not found.");
            transaction.Commit();
            UpdateCustomerVisitUnlocked(connection, id, "live", when);
        }
        return LoadWaitlist();
    }
    public List<WaitlistEntryDto> RestoreCancelledWaitlist(int id, string? clientId = null)
    {
        // The restore can be keyed by row id, by client id, or by both. With both, the client id
        // is used only if the id update changes nothing.
        var cid = (clientId ?? "").Trim();
        if (id == 0 && cid.Length == 0) throw new InvalidOperationException("Waiting guest not found.");
        var when = DateTime.Now;
        var now = when.ToString("yyyy-MM-dd HH:mm:ss");
        lock (_gate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            var changed = 0;
            if (id > 0)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
UPDATE waitlist
SET status = 'live', updated_at = $u
WHERE id = $id AND status IN ('cancelled', 'canceled')
""";
                command.Parameters.AddWithValue("$u", now);
                command.Parameters.AddWithValue("$id", id);
                changed = command.ExecuteNonQuery();
            }
            if (changed == 0 && cid.Length > 0)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // This UPDATE can revive several cancelled rows that share the client id. The
                // spellings 'cancelled' and 'canceled' are both accepted.
                command.CommandText = """
UPDATE waitlist
SET status = 'live', updated_at = $u
WHERE client_id = $c AND status IN ('cancelled', 'canceled')
""";
                command.Parameters.AddWithValue("$u", now);
                command.Parameters.AddWithValue("$c", cid);
                changed = command.ExecuteNonQuery();
                // Clearing id forces the lookup below, which picks the highest-id live row for
                // this client id. That row might have been live before this call.
                id = 0;
            }
            if (changed == 0) throw new InvalidOperationException("Waiting guest not found.");
            var targetId = id;
            if (targetId == 0)
            {
                using var lookup = connection.CreateCommand();
                lookup.Transaction = transaction;
                lookup.CommandText = "SELECT id FROM waitlist WHERE client_id = $c AND status = 'live' ORDER BY id DESC LIMIT 1";
                lookup.Parameters.AddWithValue("$c", cid);
                // If no live row is found, the null scalar becomes 0, and the visit and customer
                // updates below are skipped.
                targetId = Convert.ToInt32(lookup.ExecuteScalar() ?? 0);
            }
            // The commit comes before the customer updates, which run outside the transaction but
            // still under the lock.
            transaction.Commit();
            if (targetId > 0)
            {
                UpdateCustomerVisitUnlocked(connection, targetId, "live", when);
                using var customerCommand = connection.CreateCommand();
                // Puts every customer linked to this waitlist row back to waiting and clears its
                // cancelled_at.
                customerCommand.CommandText = "UPDATE customers SET status = 'waiting', cancelled_at = NULL WHERE waitlist_id = $id";
                customerCommand.Parameters.AddWithValue("$id", targetId);
                customerCommand.ExecuteNonQuery();
            }
        }
        return LoadWaitlist();
    }
    /// <summary>
    /// Drops non-positive numbers and keeps the first id per number. For example,
    /// [(3,10),(4,0),(3,11)] gives "3:10,4:0", and an empty input gives "".
    /// </summary>
    private static string FormatStoredTables(IEnumerable<(int no, int tableId)> tables) =>
        string.Join(",", tables.Where(t => t.no > 0).GroupBy(t => t.no)
            .Select(g => $"{g.Key}:{g.First().tableId}"));

    /// <summary>
    /// Undo a waitlist booking for one table after its order is completed/cancelled.
    /// Blank dot read booked from waitlist while status is live/dine; completing orders must release it.
    /// Multi-table rows keep other tables.
    /// </summary>
    public bool ClearBookedTable(int tableNo, int tableId)
    {
        // With neither a positive number nor a positive id nothing can match, so the method
        // returns false before opening the database.
        if (tableNo <= 0 && tableId <= 0) return false;
        return ClearBookedRows(row =>
        {
            var stored = ParseStoredTables(row.tables, row.tableNo, row.tableId);
            var remaining = stored.Where(table => !SameBookedTable(table, tableNo, tableId)).ToList();
            // Returning null when no table matched tells ClearBookedRows to leave the row alone.
            // Otherwise the row keeps only the tables that do not match.
            return remaining.Count == stored.Count ? null : remaining;
        });
    }

    /// <summary>Release booking by waitlist row id (side pocket), including multi-table bookings.</summary>
    public bool ClearGuestBookings(IReadOnlyCollection<int> ids)
    {
        // Matching rows get an empty list, which strips all their tables but leaves their
        // live/dine status as it is.
        var wanted = ids.Where(id => id > 0).ToHashSet();
        if (wanted.Count == 0) return false;
        return ClearBookedRows(row =>
        {
            return wanted.Contains(row.id) ? new List<(int no, int tableId)>() : null;
        });
    }

    /// <summary>Remove dine-in, cancelled or all rows from the waitlist.</summary>
    public List<WaitlistEntryDto> RemoveWaitlistRows(string? kind)
    {
        // Any kind other than "dine" or "cancelled", including null, empty or an unknown word,
        // falls to "1 = 1" and deletes every waitlist row. The WHERE text always comes from these
        // three fixed strings, never from the input.
        var k = (kind ?? "").Trim().ToLowerInvariant();
        var where = k switch
        {
            "dine" => "status = 'dine'",
            "cancelled" => "status IN ('cancelled', 'canceled')",
            _ => "1 = 1",
        };
        lock (_gate)
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM waitlist WHERE {where}";
            command.ExecuteNonQuery();
        }
        return LoadWaitlist();
    }
    /// <summary>
    /// Reads every live/dine row in one transaction and asks keep for each. A null answer skips the
    /// row, and a list is written back as the row's remaining tables. The commit happens only if
    /// some row changed. Row statuses are never touched, so a cleared row stays live or dine with
    /// no tables.
    /// </summary>
    private bool ClearBookedRows(Func<(int id, int tableNo, int tableId, string? tables), List<(int no, int tableId)>?> keep)
    {
        var changed = false;
        lock (_gate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            var rows = new List<(int, int, int, string?)>();
            using (var select = connection.CreateCommand())
            {
                select.Transaction = transaction;
                select.CommandText = """
SELECT id, COALESCE(table_no, 0), COALESCE(table_id, 0), COALESCE(tables, '')
FROM waitlist
WHERE status IN ('live', 'dine')
""";
                using var reader = select.ExecuteReader();
                while (reader.Read())
                    rows.Add((reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.IsDBNull(3) ? "" : reader.GetString(3)));
            }
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (var row in rows)
            {
                var remaining = keep(row);
                if (remaining == null) continue;
                var stored = ParseStoredTables(row.Item4, row.Item2, row.Item3);
                // Counts are compared, not contents, so keep must return a subset of the row's
                // parsed tables. A list as long as the stored one is treated as "nothing removed".
                if (remaining.Count == stored.Count || (remaining.Count == 0 && stored.Count == 0)) continue;
                var first = remaining.FirstOrDefault();
                using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = """
UPDATE waitlist
SET table_no = $n, table_id = $tid, tables = $tables, updated_at = $u
WHERE id = $id
""";
                // When every table is removed, FirstOrDefault yields (0,0), and the explicit
                // checks write 0/0 with an empty tables string.
                cmd.Parameters.AddWithValue("$n", remaining.Count > 0 ? first.no : 0);
                cmd.Parameters.AddWithValue("$tid", remaining.Count > 0 ? first.tableId : 0);
                cmd.Parameters.AddWithValue("$tables", FormatStoredTables(remaining));
                cmd.Parameters.AddWithValue("$u", now);
                cmd.Parameters.AddWithValue("$id", row.Item1);
                cmd.ExecuteNonQuery();
                changed = true;
            }
            if (changed) transaction.Commit();
        }
        return changed;
    }

    // A booking claims a table by id when we have one (two different rows sharing a number aren't a clash), falling back
    // to the number if either side was never captured with an id.
    private static bool SameBookedTable((int no, int tableId) table, int tableNo, int tableId) =>
        tableId != 0 && table.tableId != 0 ? table.tableId == tableId : tableNo > 0 && table.no == tableNo;

    // ---- Guest (waiting list) -------------------------------------------------

    /// <summary>Set a waiting guest's status; cancelling also releases seated guests and their tables.</summary>
    public List<WaitlistEntryDto> SetWaitlistStatus(int id, string status)
    {
        var when = DateTime.Now;
        var now = when.ToString("yyyy-MM-dd HH:mm:ss");
        lock (_gate)
        {
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            // Only the exact value "cancelled" picks the first statement, which also accepts dine
            // rows and wipes their tables. Any other value, including "canceled" or "dine",
            // updates only a live row and leaves its tables in place.
            command.Transaction = transaction;
            // Cancel releases seated guests too.
            command.CommandText = status == "cancelled"
                ? """
UPDATE waitlist
SET status = $s, updated_at = $u, table_no = 0, table_id = 0, tables = ''
WHERE id = $id AND status IN ('live', 'dine')
"""
                : """
UPDATE waitlist
SET status = $s, updated_at = $u
WHERE id = $id AND status = 'live'
""";
            command.Parameters.AddWithValue("$s", status);
            command.Parameters.AddWithValue("$u", now);
            command.Parameters.AddWithValue("$id", id);
            // Zero affected rows covers an unknown id and a row whose current status the chosen
            // statement does not accept.
            if (command.ExecuteNonQuery() == 0) throw new InvalidOperationException("Waiting guest not found.");
            transaction.Commit();
            // The status is passed exactly as given, after the commit and while still holding the
            // lock.
            UpdateCustomerVisitUnlocked(connection, id, status, when);
        }
        return LoadWaitlist();
    }
}
