/*
 * Stores and reconciles the point-of-sale settings and records kept in the local SQLite database:
 * the enabled discount, the kot printers and the menu categories that point at them, order line
 * items, and waitlist guests. Each public method takes the _gate lock around its own queries and
 * opens a connection from Open() that is disposed when its using block ends. RetargetKotPrinter
 * and ReplaceKotPrinters merge printer rows that come from a server into the local table, and both
 * keep menu_categories.kot_printer_id pointing at whatever id a printer ends up with. Waitlist
 * writes are grouped in one transaction, and the waitlist methods that return data hand back a
 * fresh LoadWaitlist() result after the change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data
{
    public sealed partial class SqliteStore
    {
        public void SetDiscountEnabled(int id, bool on)
        {
            // Id 0 is treated as no discount, so the method returns without writing an audit
            // entry, touching the table or changing the bill flag.
            if (id == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    // The name is read first only for the audit entry; a missing or unnamed
                    // discount yields an empty string and no entry is written.
                    var nm = ReadText(c, "SELECT COALESCE(name, '') FROM discounts WHERE id = $id", "$id", id);
                    if (nm.Length > 0)
                        WriteOwnerData(
                            c,
                            "edited",
                            "Discount",
                            nm,
                            on ? "Turned on" : "Turned off");

                    // The CASE clears enabled on every other row, so at most one discount is ever
                    // on. Turning one off also leaves all the others off, because they get 0 as
                    // well.
                    Exec(c,
                        "UPDATE discounts SET enabled = CASE WHEN id = $id THEN $on ELSE 0 END",
                        ("$id", id), ("$on", on ? 1 : 0));
                    // Mirrors the switch into the key-value store on the same connection while
                    // _gate is still held.
                    SetKvUnlocked("bill_discount_on", on ? "1" : "0");
                }
            }
        }
        /// <summary>
        /// Expects columns in the order id, name, kind, value, coupon, enabled, then two optional
        /// flags. Any kind other than "fixed" (case-insensitive) is normalised to "pct", and NULL
        /// value reads as 0.
        /// </summary>
        private static DiscountModel MapDiscount(SqliteDataReader reader)
        {
            var kind = reader.IsDBNull(2) ? "pct" : reader.GetString(2);
            return new DiscountModel
            {
                Id = reader.GetInt32(0),
                Name = reader.IsDBNull(1) ? "" : reader.GetString(1),
                Kind = string.Equals(kind, "fixed", StringComparison.OrdinalIgnoreCase) ? "fixed" : "pct",
                Value = reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                Coupon = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Enabled = !reader.IsDBNull(5) && Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture) != 0,
                CaptainOn = reader.FieldCount > 6 && !reader.IsDBNull(6) && Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture) != 0,
                InstagramOn = reader.FieldCount > 7 && !reader.IsDBNull(7) && Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture) != 0
            };
        }
        public List<KotPrinterDto> LoadKotPrinters()
        {
            lock (_gate)
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    // Sorted by sort_order and then id, so printers that share a sort_order keep a
                    // stable order.
                    cmd.CommandText = @"SELECT id, name, COALESCE(printer_name, ''), COALESCE(sort_order, 0)
FROM kot_printers ORDER BY sort_order, id";
                    using (var reader = cmd.ExecuteReader())
                    {
                        var list = new List<KotPrinterDto>();
                        while (reader.Read())
                        {
                            list.Add(new KotPrinterDto
                            {
                                Id = reader.GetInt32(0),
                                Name = reader.IsDBNull(1) ? "" : reader.GetString(1),
                                PrinterName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                SortOrder = reader.IsDBNull(3) ? 0 : reader.GetInt32(3)
                            });
                        }
                        return list;
                    }
                }
            }
        }
        public KotPrinterDto? FindKotPrinter(int id)
        {
            // Returns null without a query for id 0, which DeleteKotPrinter writes into categories
            // that have no printer.
            if (id == 0) return null;
            lock (_gate)
            {
                using (var c = Open())
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = @"SELECT id, name, COALESCE(printer_name, ''), COALESCE(sort_order, 0)
FROM kot_printers WHERE id = $id LIMIT 1";
                    cmd.Parameters.AddWithValue("$id", id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Null when no row has that id.
                        if (!reader.Read()) return null;
                        return new KotPrinterDto
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.IsDBNull(1) ? "" : reader.GetString(1),
                            PrinterName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            SortOrder = reader.IsDBNull(3) ? 0 : reader.GetInt32(3)
                        };
                    }
                }
            }
        }
        /// <summary>
        /// Trims both names, writes them and returns the same instance with trimmed values and, for
        /// a new row, its generated Id. A non-zero Id is always treated as an update; if no row has
        /// that id nothing is written, yet the row is still returned unchanged apart from trimming.
        /// </summary>
        public KotPrinterDto SaveKotPrinter(KotPrinterDto row)
        {
            var n = (row.Name ?? "").Trim();
            var p = (row.PrinterName ?? "").Trim();
            lock (_gate)
            {
                using (var c = Open())
                {
                    if (row.Id != 0)
                    {
                        Exec(c,
                            "UPDATE kot_printers SET name = $n, printer_name = $p WHERE id = $id",
                            ("$n", n), ("$p", p), ("$id", row.Id));
                    }
                    else
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            // The new printer goes to the end of the list: with sort orders 1 and
                            // 4 present it gets 5, and on an empty table COALESCE gives 0 + 1 = 1.
                            cmd.CommandText = @"INSERT INTO kot_printers (name, printer_name, sort_order)
VALUES ($n, $p, COALESCE((SELECT MAX(sort_order) FROM kot_printers), 0) + 1)";
                            cmd.Parameters.AddWithValue("$n", n);
                            cmd.Parameters.AddWithValue("$p", p);
                            cmd.ExecuteNonQuery();
                            using (var id = c.CreateCommand())
                            {
                                // last_insert_rowid is per connection, so it must run on c right
                                // after the INSERT to return this row's id.
                                id.CommandText = "SELECT last_insert_rowid()";
                                row.Id = Convert.ToInt32(id.ExecuteScalar() ?? 0);
                            }
                        }
                    }
                }
            }
            row.Name = n;
            row.PrinterName = p;
            return row;
        }
        /// <summary>
        /// Reconciles a printer created locally under localId with the row the server returned,
        /// then writes the final id and trimmed names back into serverRow. A server id of 0 or
        /// below, or a blank name, leaves both the table and serverRow untouched.
        /// </summary>
        public void RetargetKotPrinter(int localId, KotPrinterDto serverRow)
        {
            var n = (serverRow.Name ?? "").Trim();
            var p = (serverRow.PrinterName ?? "").Trim();
            var serverId = serverRow.Id;
            if (serverId <= 0 || n.Length == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    var serverExists = KotPrinterExists(c, serverId);
                    var localExists = localId > 0 && KotPrinterExists(c, localId);
                    // The server id is free, so the local row is renumbered in place. For example,
                    // local 3 and server 12 with no row 12: row 3 becomes 12 and categories that
                    // pointed at 3 now point at 12.
                    if (localExists && localId != serverId && !serverExists)
                    {
                        Exec(c,
                            @"UPDATE kot_printers
SET id = $new, name = $n, printer_name = $p
WHERE id = $old",
                            ("$new", serverId),
                            ("$n", n),
                            ("$p", p),
                            ("$old", localId));
                        Exec(c,
                            "UPDATE menu_categories SET kot_printer_id = $n WHERE kot_printer_id = $o",
                            ("$n", serverId), ("$o", localId));
                    }
                    else if (localExists && localId != serverId && serverExists && KotPrinterName(c, serverId).Equals(n, StringComparison.OrdinalIgnoreCase))
                    {
                        Exec(c, "DELETE FROM kot_printers WHERE id = $id", ("$id", localId));
                        Exec(c, "UPDATE kot_printers SET name = $n, printer_name = $p WHERE id = $id",
                            ("$n", n), ("$p", p), ("$id", serverId));
                        Exec(c,
                            "UPDATE menu_categories SET kot_printer_id = $n WHERE kot_printer_id = $o",
                            ("$n", serverId), ("$o", localId));
                    }
                    else if (localExists && localId != serverId)
                    {
                        // The server id is taken by a differently named printer, so the local row
                        // keeps its id and only its names change. serverRow.Id is then reported
                        // back as localId, not the server's id.
                        Exec(c, "UPDATE kot_printers SET name = $n, printer_name = $p WHERE id = $id",
                            ("$n", n), ("$p", p), ("$id", localId));
                        serverId = localId;
                    }
                    else if (serverExists)
                    {
                        // Reached when the local row is missing or already has the server id; the
                        // existing server row is refreshed.
                        Exec(c, "UPDATE kot_printers SET name = $n, printer_name = $p WHERE id = $id",
                            ("$n", n), ("$p", p), ("$id", serverId));
                    }
                    else
                        Exec(c, @"INSERT INTO kot_printers (id, name, printer_name, sort_order)
VALUES ($id, $n, $p, COALESCE((SELECT MAX(sort_order) FROM kot_printers), 0) + 1)",
                            ("$id", serverId), ("$n", n), ("$p", p));
                }
            }
            serverRow.Id = serverId;
            serverRow.Name = n;
            serverRow.PrinterName = p;
        }
        private static bool KotPrinterExists(SqliteConnection db, int id)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM kot_printers WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                // COUNT(*) always returns one row; the result is compared with 0 to give a yes/no
                // answer.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
            }
        }
        private static string KotPrinterName(SqliteConnection db, int id)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "SELECT COALESCE(name, '') FROM kot_printers WHERE id = $id LIMIT 1";
                cmd.Parameters.AddWithValue("$id", id);
                // An unknown id gives an empty string, which never equals a non-blank name in the
                // comparison above.
                return (cmd.ExecuteScalar() as string) ?? "";
            }
        }

        public void ClearOrderItems(int orderId)
        {
            // Deletes every line item of the order and zeroes all stored totals. The two
            // statements run separately, with no transaction between them.
            if (orderId == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    Exec(c, "DELETE FROM order_items WHERE order_id = $id", ("$id", orderId));
                    Exec(c, @"UPDATE orders
SET subtotal = 0, discount_amt = 0, tax_amt = 0, delivery_charge = 0, total = 0
WHERE id = $id", ("$id", orderId));
                }
            }
        }
        public void DeleteKotPrinter(int id)
        {
            if (id == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    // Categories are unassigned (set to 0) before the printer row goes, so none is
                    // left pointing at a removed id.
                    Exec(c, "UPDATE menu_categories SET kot_printer_id = 0 WHERE kot_printer_id = $id", ("$id", id));
                    Exec(c, "DELETE FROM kot_printers WHERE id = $id", ("$id", id));
                }
            }
        }
        /// <summary>
        /// Rebuilds kot_printers from an incoming list, dropping null entries and entries with
        /// blank names. A null list acts as empty. The local device name for a printer wins over
        /// the incoming one, printers missing from the list are kept, and categories follow
        /// printers whose id changed. Incoming rows are updated in place with their final Id and
        /// PrinterName.
        /// </summary>
        public void ReplaceKotPrinters(IEnumerable<KotPrinterDto> incoming)
        {
            var list = incoming?.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name)).ToList()
                       ?? new List<KotPrinterDto>();
            lock (_gate)
            {
                using (var c = Open())
                {
                    // Snapshot of the current rows, taken before the table is cleared, so the
                    // local printer_name values and old ids can be carried over.
                    var prev = new List<(int Id, string Name, string? PrinterName)>();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT id, name, COALESCE(printer_name, '') FROM kot_printers";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                prev.Add((
                                    reader.GetInt32(0),
                                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    reader.IsDBNull(2) ? "" : reader.GetString(2)));
                        }
                    }

                    // Everything from the delete to the last category update commits or rolls back
                    // as one unit.
                    Exec(c, "BEGIN");
                    try
                    {
                        Exec(c, "DELETE FROM kot_printers");
                        var sort = 1;
                        foreach (var row in list)
                        {
                            var printerName = (row.PrinterName ?? "").Trim();
                            // Find on a tuple list returns a default tuple with a null PrinterName
                            // when nothing matches, which becomes "". Lookup is by id first, then
                            // by name (case-insensitive).
                            var savedPrinter = prev.Find(o => o.Id == row.Id).PrinterName ?? "";
                            if (string.IsNullOrWhiteSpace(savedPrinter))
                                savedPrinter = prev.Find(o => o.Name.Equals(row.Name.Trim(), StringComparison.OrdinalIgnoreCase)).PrinterName ?? "";
                            // A saved non-blank device name replaces the incoming one. For
                            // example, old row 5 "Bar" with device "P1" and incoming id 9 "bar"
                            // with a blank device gives row 9 with device "P1".
                            if (!string.IsNullOrWhiteSpace(savedPrinter))
                                printerName = savedPrinter;
                            // Rows without a positive id take their 1-based position as the id. A
                            // missing sort order also falls back to that position.
                            var id = row.Id > 0 ? row.Id : sort;
                            Exec(c,
                                @"INSERT INTO kot_printers (id, name, printer_name, sort_order)
VALUES ($id, $n, $p, $s)",
                                ("$id", id),
                                ("$n", row.Name.Trim()),
                                ("$p", printerName),
                                ("$s", row.SortOrder > 0 ? row.SortOrder : sort));
                            row.Id = id;
                            row.PrinterName = printerName;
                            sort++;
                        }

                        // Second pass over the old rows: each is matched to an incoming row by id,
                        // or else by name (case-insensitive).
                        foreach (var old in prev)
                        {
                            var match = list.Find(r => r.Id == old.Id)
                                        ?? list.Find(r => r.Name.Equals(old.Name, StringComparison.OrdinalIgnoreCase));
                            if (match == null)
                            {
                                // An old printer with no match is re-inserted unchanged, with sort
                                // numbers continuing after the incoming rows, so a replace never
                                // drops a local printer.
                                Exec(c,
                                    @"INSERT INTO kot_printers (id, name, printer_name, sort_order)
VALUES ($id, $n, $p, $s)",
                                    ("$id", old.Id),
                                    ("$n", old.Name),
                                    ("$p", old.PrinterName ?? ""),
                                    ("$s", sort++));
                                continue;
                            }

                            var newId = match.Id;
                            if (newId == old.Id) continue;
                            // The printer changed id (in the example above, 5 to 9), so the
                            // categories that used the old id are moved to the new one.
                            Exec(c, "UPDATE menu_categories SET kot_printer_id = $n WHERE kot_printer_id = $o",
                                ("$n", newId), ("$o", old.Id));
                        }
                        Exec(c, "COMMIT");
                    }
                    catch
                    {
                        // Undoes the delete and all inserts, then rethrows so the caller sees the
                        // original failure.
                        Exec(c, "ROLLBACK");
                        throw;
                    }
                }
            }
        }
        public void SetCategoryKotPrinter(int categoryId, int kotPrinterId)
        {
            // Only the category id is checked. A kotPrinterId of 0 clears the assignment, and it
            // is not checked against kot_printers.
            if (categoryId == 0) return;
            lock (_gate)
            {
                using (var c = Open())
                {
                    Exec(c, "UPDATE menu_categories SET kot_printer_id = $k WHERE id = $id",
                        ("$k", kotPrinterId), ("$id", categoryId));
                }
            }
        }

        /// <summary>
        /// Adds a 'live' waitlist entry and a linked customer visit in one transaction, then
        /// returns the full waitlist. created_at and updated_at both use the local clock in
        /// "yyyy-MM-dd HH:mm:ss" form.
        /// </summary>
        public List<WaitlistEntryDto> InsertWaitlist(string mobile, string name, int partySize, string? clientId = null)
        {
            var now = DateTime.Now;
            var at = now.ToString("yyyy-MM-dd HH:mm:ss");
            var cid = (clientId ?? "").Trim();
            lock (_gate)
            {
                using (var c = Open())
                using (var tx = c.BeginTransaction())
                {
                    // A non-blank clientId makes the call idempotent. If an entry with that
                    // client_id already exists, nothing is inserted and the current list is
                    // returned, so a repeated submit does not add the guest twice.
                    if (cid.Length > 0)
                    {
                        using (var ex = c.CreateCommand())
                        {
                            ex.Transaction = tx;
                            ex.CommandText = "SELECT id FROM waitlist WHERE client_id = $c LIMIT 1";
                            ex.Parameters.AddWithValue("$c", cid);
                            var hit = ex.ExecuteScalar();
                            if (hit != null && hit != DBNull.Value)
                            {
                                tx.Commit();
                                // The lock is re-entrant on the same thread, so the list can be
                                // loaded while _gate is still held.
                                return LoadWaitlist();
                            }
                        }
                    }

                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"INSERT INTO waitlist (mobile, name, party_size, status, created_at, updated_at, client_id)
VALUES ($m, $n, $p, 'live', $c, $c, $cid)";
                        cmd.Parameters.AddWithValue("$m", mobile);
                        cmd.Parameters.AddWithValue("$n", name);
                        cmd.Parameters.AddWithValue("$p", partySize);
                        cmd.Parameters.AddWithValue("$c", at);
                        // A blank clientId is stored as NULL, not as an empty string.
                        cmd.Parameters.AddWithValue("$cid", string.IsNullOrWhiteSpace(cid) ? DBNull.Value : (object)cid);
                        cmd.ExecuteNonQuery();
                        int wid;
                        using (var id = c.CreateCommand())
                        {
                            id.Transaction = tx;
                            id.CommandText = "SELECT last_insert_rowid()";
                            // The new waitlist id links the customer visit below to this entry.
                            wid = Convert.ToInt32(id.ExecuteScalar() ?? 0);
                        }

                        // The visit is written on the same connection before the commit, so the
                        // entry and the visit are saved together.
                        InsertCustomerVisitUnlocked(
                            c, wid, mobile, name, partySize,
                            "waiting", now, null, null, 0);
                        tx.Commit();
                    }
                }
            }
            return LoadWaitlist();
        }

        /// <summary>
        /// Gives every waitlist row a per-day token number and a 32-character view key, filling in
        /// only the values that are missing. Existing tokens, and keys that are exactly 32
        /// characters long, are kept.
        /// </summary>
        public void StampWaitlistShare()
        {
            lock (_gate)
            {
                using (var c = Open())
                using (var tx = c.BeginTransaction())
                {
                    var need = new List<(int Id, string CreatedAt, int Token, string Key)>();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        // Rows are handled oldest first, so tokens within a day follow arrival
                        // order.
                        cmd.CommandText = @"SELECT id, created_at, COALESCE(day_token, 0), COALESCE(view_key, '')
FROM waitlist
WHERE COALESCE(day_token, 0) = 0 OR COALESCE(view_key, '') = ''
ORDER BY created_at ASC, id ASC";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                                need.Add((
                                    reader.GetInt32(0),
                                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                                    reader.GetInt32(2),
                                    reader.IsDBNull(3) ? "" : reader.GetString(3)));
                        }
                    }

                    foreach (var row in need)
                    {
                        var token = row.Token;
                        if (token == 0)
                        {
                            // The day is the yyyy-MM-dd prefix of created_at. When created_at is
                            // shorter than 10 characters, today's local date is used instead.
                            var day = row.CreatedAt.Length >= 10
                                ? row.CreatedAt.Substring(0, 10)
                                : DateTime.Now.ToString("yyyy-MM-dd");
                            using (var nx = c.CreateCommand())
                            {
                                nx.Transaction = tx;
                                // Each UPDATE below is visible to this query inside the same
                                // transaction, so unstamped rows on one day get consecutive
                                // numbers. For example, a day holding tokens 1 and 2 plus two new
                                // rows gives them 3 and 4.
                                nx.CommandText = @"SELECT COALESCE(MAX(day_token), 0)
FROM waitlist
WHERE substr(created_at, 1, 10) = $d";
                                nx.Parameters.AddWithValue("$d", day);
                                token = Convert.ToInt32(nx.ExecuteScalar() ?? 0) + 1;
                            }
                        }

                        // Any key that is not exactly 32 characters is replaced by a new GUID in
                        // "N" format, which is 32 hex digits.
                        var key = row.Key.Length == 32
                            ? row.Key
                            : Guid.NewGuid().ToString("N");
                        using (var upd = c.CreateCommand())
                        {
                            upd.Transaction = tx;
                            upd.CommandText = "UPDATE waitlist SET day_token = $t, view_key = $k WHERE id = $id";
                            upd.Parameters.AddWithValue("$t", token);
                            upd.Parameters.AddWithValue("$k", key);
                            upd.Parameters.AddWithValue("$id", row.Id);
                            upd.ExecuteNonQuery();
                        }
                    }

                    tx.Commit();
                }
            }
        }

        public List<WaitlistEntryDto> UpdateWaitlistGuest(int id, string mobile, string name, int partySize)
        {
            // Id 0 is reported the same way as a row that does not exist.
            if (id == 0) throw new InvalidOperationException("Waiting guest not found.");
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string before;
            lock (_gate)
            {
                // The old "name · mobile · party size" text is read for the audit entry. An empty
                // result skips the audit.
                using (var c = Open()) before = ReadText(c, "SELECT name || ' · ' || mobile || ' · ' || party_size FROM waitlist WHERE id = $id", "$id", id);
            }
            // The audit entry is written outside the lock and before the update runs.
            if (before.Length > 0) KeepOwnerData("edited", "Waiting", name, before + " → " + name + " · " + mobile + " · " + partySize + " persons");
            lock (_gate)
            {
                using (var c = Open())
                using (var tx = c.BeginTransaction())
                {
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = @"UPDATE waitlist
SET mobile = $m, name = $n, party_size = $p, updated_at = $u
WHERE id = $id";
                        cmd.Parameters.AddWithValue("$m", mobile);
                        cmd.Parameters.AddWithValue("$n", name);
                        cmd.Parameters.AddWithValue("$p", partySize);
                        cmd.Parameters.AddWithValue("$u", now);
                        cmd.Parameters.AddWithValue("$id", id);
                        var changed = cmd.ExecuteNonQuery();
                        // Throwing here leaves the transaction uncommitted, so disposing it rolls
                        // back and nothing is saved.
                        if (changed == 0) throw new InvalidOperationException("Waiting guest not found.");

                        using (var sync = c.CreateCommand())
                        {
                            sync.Transaction = tx;
                            // Customer rows linked through waitlist_id get the same name, phone
                            // and party size, keeping them in step with the entry.
                            sync.CommandText = @"UPDATE customers
SET name = $n, phone = $p, party_size = $ps
WHERE waitlist_id = $id";
                            sync.Parameters.AddWithValue("$n", name);
                            sync.Parameters.AddWithValue("$p", mobile);
                            sync.Parameters.AddWithValue("$ps", partySize);
                            sync.Parameters.AddWithValue("$id", id);
                            sync.ExecuteNonQuery();
                        }
                        tx.Commit();
                    }
                }
            }
            return LoadWaitlist();
        }
    }
}
