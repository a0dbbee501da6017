/*
 * Stores and reads order payments, round-off and order history in SQLite. Each public method takes
 * the `_gate` lock and opens its own connection before touching the database. The private static
 * helpers work on a connection passed in and take no lock, so the caller provides both. History
 * pages run two queries on one connection: an aggregate summary, then a page of rows. Both are
 * filtered by `BindHistory`, and by `BindCaptain` in the split view, so the summary totals
 * describe the same set of orders as the listed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// Collects order ids from outbox rows still waiting or being sent; a NULL status counts as
    /// PENDING. The id is the run of digits right after the first "/orders/" in the path, which is
    /// matched case-insensitively. For example, "/api/Orders/42/items" gives 42. Duplicate ids
    /// collapse in the set.
    /// </summary>
    private static HashSet<int> PendingOutboxOrderIds(SqliteConnection db)
    {
        var ids = new HashSet<int>();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            @"SELECT path FROM outbox
WHERE COALESCE(status, 'PENDING') IN ('PENDING', 'SENDING')";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var path = reader.IsDBNull(0) ? "" : reader.GetString(0);
            const string marker = "/orders/";
            var idx = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;
            var segment = path[(idx + marker.Length)..];
            // A single leading minus is kept, so "-7/x" parses as -7. A bare "-" yields end 1, but
            // `TryParse` rejects it and the row is skipped.
            var end = 0;
            if (segment.StartsWith('-')) end = 1;
            while (end < segment.Length && char.IsDigit(segment[end])) end++;
            if (end <= 0) continue;
            if (int.TryParse(segment[..end], out var orderId))
                ids.Add(orderId);
        }
        return ids;
    }

    public void CancelOpenParcelOrders()
    {
        lock (_gate)
        {
            using var db = Open();
            // Cancels only parcel orders that are still running or printed and have no table (NULL
            // or 0). Paid orders and table orders are left untouched.
            Exec(db,
                @"UPDATE orders
SET status = 'cancelled'
WHERE type = 'parcel'
  AND status IN ('running', 'printed')
  AND (table_id IS NULL OR table_id = 0)");
        }
    }

    /// <summary>
    /// Takes the pending round-off off the stored total and clears `round_off`. For example, a
    /// total of 101.40 with roundOff 0.40 becomes 101.00. If roundOff is larger than the total it
    /// is clamped, so a total of 120 with roundOff 150 becomes 0.
    /// </summary>
    public void CutRoundOff(int orderId, decimal roundOff)
    {
        // An id of 0, or a zero or negative round-off, leaves the order unchanged.
        if (orderId == 0 || roundOff <= 0) return;
        lock (_gate)
        {
            using var db = Open();
            var total = ReadOrderTotal(db, orderId);
            // Stops without writing anything when the total read back is zero or negative.
            if (total <= 0) return;
            if (roundOff > total) roundOff = total;
            Exec(db,
                @"UPDATE orders SET total = $t, round_off = 0 WHERE id = $id",
                ("$t", Math.Round(total - roundOff, 2)),
                ("$id", orderId));
            BumpSyncRevision(db);
        }
    }

    /// <summary>
    /// Records one payment row and marks the order paid in two separate statements. The round-off
    /// is stored exactly as passed, defaulting to 0.
    /// </summary>
    public void AddPayment(int orderId, string method, decimal amount, decimal roundOff = 0m)
    {
        lock (_gate)
        {
            using var db = Open();
            Exec(db, @"INSERT INTO order_payments (order_id, method, amount, paid_at) VALUES ($o,$m,$a,$t)",
                ("$o", orderId), ("$m", method), ("$a", amount), ("$t", DateTime.Now.ToString("o")));
            Exec(db, "UPDATE orders SET status = 'paid', paid_at = $t, round_off = $r WHERE id = $id",
                ("$t", DateTime.Now.ToString("o")), ("$r", roundOff), ("$id", orderId));
            BumpSyncRevision(db);
        }
    }

    /// <summary>Split cash/UPI/card already recorded.</summary>
    public (decimal cash, decimal upi, decimal card) SplitPaymentAmounts(int orderId)
    {
        // Sums the recorded payment rows per tender. Methods are trimmed and lowercased first, so
        // "Cash " counts as cash. Any method other than cash, upi or card is ignored. An id of 0
        // returns all zeros without querying.
        decimal cash = 0, upi = 0, card = 0;
        if (orderId == 0) return (cash, upi, card);
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT method, amount FROM order_payments WHERE order_id = $id";
            cmd.Parameters.AddWithValue("$id", orderId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var raw = reader.GetString(0).Trim().ToLowerInvariant();
                var amount = reader.GetDecimal(1);
                if (raw == "cash") cash += amount;
                else if (raw == "upi") upi += amount;
                else if (raw == "card") card += amount;
            }
        }
        return (cash, upi, card);
    }

    /// <summary>Replace split tenders before final settlement.</summary>
    public void ReplaceSplitPayments(int orderId, decimal cash, decimal upi, decimal card, bool markPaid)
    {
        // Inside one transaction, deletes every existing payment row for the order, whatever its
        // method, and then writes the new split. If anything throws before `Commit`, disposing the
        // uncommitted transaction rolls it back.
        if (orderId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            Exec(db, "DELETE FROM order_payments WHERE order_id = $id", ("$id", orderId));

            // All new rows, and `paid_at` when marking the order paid, share this one timestamp.
            var stamp = DateTime.Now.ToString("o");
            void Add(string method, decimal amount)
            {
                // Zero or negative tenders write no row, so paying 500 all in cash produces a
                // single cash row.
                if (amount <= 0) return;
                Exec(db,
                    @"INSERT INTO order_payments (order_id, method, amount, paid_at) VALUES ($o,$m,$a,$t)",
                    ("$o", orderId), ("$m", method), ("$a", Math.Round(amount, 2)), ("$t", stamp));
            }

            Add("cash", cash);
            Add("upi", upi);
            Add("card", card);

            // Marking paid never revives a cancelled order, because of the status guard in the
            // WHERE clause.
            if (markPaid)
            {
                Exec(db,
                    "UPDATE orders SET status = 'paid', paid_at = $t WHERE id = $id AND status != 'cancelled'",
                    ("$t", stamp), ("$id", orderId));
            }

            BumpSyncRevision(db);
            tx.Commit();
        }
    }

    /// <summary>
    /// Loads the order's payment rows in insertion order. `Payments` is set only when there are two
    /// or more rows. With zero or one row, `order.Payments` keeps whatever value it already had.
    /// </summary>
    private static void AttachSplitPayments(SqliteConnection db, OrderDto order)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT method, amount FROM order_payments WHERE order_id = $id ORDER BY id";
        cmd.Parameters.AddWithValue("$id", order.Id);
        var list = new List<OrderPaymentDto>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new OrderPaymentDto
            {
                Method = reader.GetString(0),
                Amount = reader.GetDecimal(1)
            });
        }
        if (list.Count >= 2) order.Payments = list;
    }

    /// <summary>
    /// Refreshes `RoundOff` on history rows from the orders table in one query. Rows with Id ≤ 0
    /// are skipped and duplicate ids are queried once. Rows whose id is not found keep their
    /// current value.
    /// </summary>
    public void FillRoundOff(IList<OrderHistoryDto> rows)
    {
        var ids = rows
            .Where(row => row.Id > 0)
            .Select(row => row.Id)
            .Distinct()
            .ToList();
        if (ids.Count == 0) return;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Builds one parameter per id, so ids [5, 9] become "IN ($id0,$id1)" with each value
            // bound separately.
            var names = new string[ids.Count];
            for (var i = 0; i < ids.Count; i++)
            {
                names[i] = "$id" + i;
                cmd.Parameters.AddWithValue(names[i], ids[i]);
            }
            cmd.CommandText = "SELECT id, COALESCE(round_off, 0) FROM orders WHERE id IN (" + string.Join(",", names) + ")";
            using var reader = cmd.ExecuteReader();
            var map = new Dictionary<int, decimal>();
            while (reader.Read())
            {
                map[reader.GetInt32(0)] = reader.GetDecimal(1);
            }
            foreach (var row in rows)
            {
                if (map.TryGetValue(row.Id, out var roundOff)) row.RoundOff = roundOff;
            }
        }
    }

    /// <summary>
    /// Returns history rows newest first. The column order in the SELECT must match the reader
    /// indices below. PaymentMethod is the method on the latest payment row (highest id). Items
    /// joins the non-void lines as "qty x name" pieces separated by ", ", for example "2x Tea, 1x
    /// Toast".
    /// </summary>
    public List<OrderHistoryDto> LoadHistory(string? status = null, string? from = null, string? to = null, string? q = null, int? limit = null, int offset = 0, string? types = null, bool includeOpen = false)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText =
                @"SELECT o.id, o.order_no, o.status, o.type, o.channel, o.total, t.table_no,
       (SELECT COUNT(*) FROM order_items oi WHERE oi.order_id = o.id AND oi.is_void = 0),
       o.opened_at,
       (SELECT GROUP_CONCAT(oi.qty || 'x ' || oi.name, ', ')
          FROM order_items oi WHERE oi.order_id = o.id AND oi.is_void = 0),
       (SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1),
       o.waiter_name, o.captain_code, COALESCE(o.round_off, 0), o.table_id
FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE 1 = 1";
            // `BindHistory` appends filter text to `CommandText`, so it must run before ORDER BY
            // and LIMIT are appended below.
            BindHistory(cmd, status, from, to, q, types, includeOpen);
            // A missing, zero or negative limit falls back to 200 rows; a negative offset is
            // raised to 0.
            var cap = limit.HasValue && limit.Value > 0 ? limit.Value : 200;
            cmd.CommandText += " ORDER BY o.opened_at DESC LIMIT $lim OFFSET $off";
            cmd.Parameters.AddWithValue("$lim", cap);
            cmd.Parameters.AddWithValue("$off", Math.Max(0, offset));
            using var reader = cmd.ExecuteReader();
            var list = new List<OrderHistoryDto>();
            while (reader.Read())
            {
                list.Add(new OrderHistoryDto
                {
                    Id = reader.GetInt32(0),
                    OrderNo = reader.GetString(1),
                    Status = reader.GetString(2),
                    Type = reader.GetString(3),
                    Channel = reader.GetString(4),
                    Total = reader.GetDecimal(5),
                    TableNo = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                    ItemCount = reader.GetInt32(7),
                    OpenedAt = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    Items = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    PaymentMethod = reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetString(10) : null,
                    WaiterName = reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : null,
                    CaptainCode = reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : null,
                    RoundOff = reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetDecimal(13) : 0,
                    TableId = reader.FieldCount > 14 && !reader.IsDBNull(14) ? reader.GetInt32(14) : null
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Clamps the page to at least 1 and the size to the range 1..80, with a size below 1 becoming
    /// 15. For example, size 200 becomes 80. The aggregate query uses no type filter and
    /// `includeOpen` false.
    /// </summary>
    public HistoryPack PageHistory(string? status, string? from, string? to, string? q, int page, int size = 15)
    {
        page = Math.Max(1, page);
        size = size < 1 ? 15 : Math.Min(80, size);
        lock (_gate)
        {
            using var db = Open();
            using var agg = db.CreateCommand();
            // Total counts every matching order whatever its status; the amount sums use only paid
            // orders, at total minus round-off. Each paid order lands entirely in Cash or Upi
            // according to a substring match on its latest payment method. Everything else,
            // including paid orders with no payment row, falls into Bank.
            agg.CommandText = @"SELECT COUNT(*),
       SUM(CASE WHEN o.status = 'paid' THEN 1 ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) LIKE '%cash%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) LIKE '%upi%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) NOT LIKE '%cash%' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) NOT LIKE '%upi%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END)
FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE 1 = 1";
            BindHistory(agg, status, from, to, q, null, false);
            using var ar = agg.ExecuteReader();
            ar.Read();
            var pack = new HistoryPack
            {
                Total = ar.IsDBNull(0) ? 0 : Convert.ToInt32(ar.GetValue(0)),
                Paid = ar.IsDBNull(1) ? 0 : Convert.ToInt32(ar.GetValue(1)),
                Amount = ar.IsDBNull(2) ? 0 : Convert.ToDecimal(ar.GetValue(2)),
                Cash = ar.IsDBNull(3) ? 0 : Convert.ToDecimal(ar.GetValue(3)),
                Upi = ar.IsDBNull(4) ? 0 : Convert.ToDecimal(ar.GetValue(4)),
                Bank = ar.IsDBNull(5) ? 0 : Convert.ToDecimal(ar.GetValue(5))
            };
            // The aggregate reader is closed before the page query runs on the same connection.
            ar.Close();
            // The offset skips the earlier pages, so page 3 of size 15 starts at row 30.
            pack.Orders = LoadHistoryUnlocked(db, status, from, to, q, size, (page - 1) * size);
            return pack;
        }
    }

    /// <summary>
    /// Works like `PageHistory`, but both the aggregate and the row query also pass through
    /// `BindCaptain`. That keeps the summary consistent with the filtered rows.
    /// </summary>
    public HistoryPack PageSplitHistory(string? status, string? from, string? to, string? q, int page, int size, IReadOnlyList<SeparateCaptain>? hide, SeparateCaptain? only)
    {
        page = Math.Max(1, page);
        size = size < 1 ? 15 : Math.Min(80, size);
        lock (_gate)
        {
            using var db = Open();
            using var agg = db.CreateCommand();
            agg.CommandText = @"SELECT COUNT(*),
       SUM(CASE WHEN o.status = 'paid' THEN 1 ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) LIKE '%cash%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) LIKE '%upi%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END),
       SUM(CASE WHEN o.status = 'paid' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) NOT LIKE '%cash%' AND LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')) NOT LIKE '%upi%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END)
FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE 1 = 1";
            BindHistory(agg, status, from, to, q, null, false);
            BindCaptain(agg, hide, only);
            using var ar = agg.ExecuteReader();
            ar.Read();
            var pack = new HistoryPack
            {
                Total = ar.IsDBNull(0) ? 0 : Convert.ToInt32(ar.GetValue(0)),
                Paid = ar.IsDBNull(1) ? 0 : Convert.ToInt32(ar.GetValue(1)),
                Amount = ar.IsDBNull(2) ? 0 : Convert.ToDecimal(ar.GetValue(2)),
                Cash = ar.IsDBNull(3) ? 0 : Convert.ToDecimal(ar.GetValue(3)),
                Upi = ar.IsDBNull(4) ? 0 : Convert.ToDecimal(ar.GetValue(4)),
                Bank = ar.IsDBNull(5) ? 0 : Convert.ToDecimal(ar.GetValue(5))
            };
            ar.Close();
            pack.Orders = LoadSplitHistory(db, status, from, to, q, size, (page - 1) * size, hide, only);
            return pack;
        }
    }

    /// <summary>
    /// Called with `_gate` already held by `PageSplitHistory`. The column list and reader mapping
    /// mirror `LoadHistory`, so a change to one should be made to both.
    /// </summary>
    private static List<OrderHistoryDto> LoadSplitHistory(SqliteConnection db, string? status, string? from, string? to, string? q, int limit, int offset, IReadOnlyList<SeparateCaptain>? hide, SeparateCaptain? only)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            @"SELECT o.id, o.order_no, o.status, o.type, o.channel, o.total, t.table_no,
       (SELECT COUNT(*) FROM order_items oi WHERE oi.order_id = o.id AND oi.is_void = 0),
       o.opened_at,
       (SELECT GROUP_CONCAT(oi.qty || 'x ' || oi.name, ', ')
          FROM order_items oi WHERE oi.order_id = o.id AND oi.is_void = 0),
       (SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1),
       o.waiter_name, o.captain_code, COALESCE(o.round_off, 0), o.table_id
FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE 1 = 1";
        // Both filter helpers append AND clauses and must run before ORDER BY is added.
        BindHistory(cmd, status, from, to, q, null, false);
        BindCaptain(cmd, hide, only);
        cmd.CommandText += " ORDER BY o.opened_at DESC LIMIT $lim OFFSET $off";
        cmd.Parameters.AddWithValue("$lim", limit);
        cmd.Parameters.AddWithValue("$off", Math.Max(0, offset));
        using var reader = cmd.ExecuteReader();
        var list = new List<OrderHistoryDto>();
        while (reader.Read())
        {
            list.Add(new OrderHistoryDto
            {
                Id = reader.GetInt32(0),
                OrderNo = reader.GetString(1),
                Status = reader.GetString(2),
                Type = reader.GetString(3),
                Channel = reader.GetString(4),
                Total = reader.GetDecimal(5),
                TableNo = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                ItemCount = reader.GetInt32(7),
                OpenedAt = reader.IsDBNull(8) ? "" : reader.GetString(8),
                Items = reader.IsDBNull(9) ? "" : reader.GetString(9),
                PaymentMethod = reader.FieldCount > 10 && !reader.IsDBNull(10) ? reader.GetString(10) : null,
                WaiterName = reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : null,
                CaptainCode = reader.FieldCount > 12 && !reader.IsDBNull(12) ? reader.GetString(12) : null,
                RoundOff = reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetDecimal(13) : 0,
                TableId = reader.FieldCount > 14 && !reader.IsDBNull(14) ? reader.GetInt32(14) : null
            });
        }
        return list;
    }

    /// <summary>
    /// A non-null `only` takes precedence and `hide` is then ignored. If `only` has a blank code
    /// and a blank name, no filter is added and every order matches. Hidden captains are combined
    /// as NOT (a OR b ...), and blank entries are dropped from that list.
    /// </summary>
    private static void BindCaptain(SqliteCommand cmd, IReadOnlyList<SeparateCaptain>? hide, SeparateCaptain? only)
    {
        if (only != null)
        {
            var frag = CaptainMatch(cmd, only, 0);
            if (frag.Length > 0) cmd.CommandText += " AND (" + frag + ")";
            return;
        }
        if (hide == null || hide.Count == 0) return;
        var parts = new List<string>();
        // Passing the loop index gives each captain its own parameter names ($scc0, $scn0, $scc1,
        // ...), so they don't collide within one command.
        for (var i = 0; i < hide.Count; i++)
        {
            var frag = CaptainMatch(cmd, hide[i], i);
            if (frag.Length > 0) parts.Add(frag);
        }
        if (parts.Count == 0) return;
        cmd.CommandText += " AND NOT (" + string.Join(" OR ", parts) + ")";
    }

    /// <summary>
    /// Returns a SQL fragment matching one captain, or "" when both code and name are blank. The
    /// code is compared exactly after trimming both sides. The name is compared lowercased, and
    /// only against orders whose `captain_code` is blank. For example, Code "C7" with Name " Front
    /// Desk " matches `captain_code` "C7", or a blank code with `waiter_name` "front desk".
    /// </summary>
    private static string CaptainMatch(SqliteCommand cmd, SeparateCaptain cap, int index)
    {
        var code = (cap.Code ?? "").Trim();
        var name = (cap.Name ?? "").Trim().ToLowerInvariant();
        if (code.Length == 0 && name.Length == 0) return "";
        var pc = "$scc" + index;
        var pn = "$scn" + index;
        // Both parameters are always bound; the `<> ''` guards disable whichever branch has an
        // empty value.
        cmd.Parameters.AddWithValue(pc, code);
        cmd.Parameters.AddWithValue(pn, name);
        return "(" + pc + " <> '' AND TRIM(IFNULL(o.captain_code,'')) = " + pc + ")"
            + " OR (" + pn + " <> '' AND TRIM(IFNULL(o.captain_code,'')) = ''"
            + " AND LOWER(TRIM(IFNULL(o.waiter_name,''))) = " + pn + ")";
    }

    /// <summary>
    /// Wraps a history page in an anonymous object for serialization. The size is clamped here the
    /// same way `PageHistory` clamps it, and the reported page is raised to at least 1, so pageSize
    /// and page match the rows returned. The order count appears both at the top level and in the
    /// summary.
    /// </summary>
    public object HistoryPagePayload(string? status, string? from, string? to, string? q, int page, int size = 15)
    {
        size = size < 1 ? 15 : Math.Min(80, size);
        var pack = PageHistory(status, from, to, q, page, size);
        return new
        {
            orders = pack.Orders,
            total = pack.Total,
            page = Math.Max(1, page),
            pageSize = size,
            summary = new
            {
                total = pack.Total,
                paid = pack.Paid,
                amount = pack.Amount,
                cash = pack.Cash,
                upi = pack.Upi,
                bank = pack.Bank
            }
        };
    }
}
