/*
 * Reads order history, paid-sales aggregates and chart series from SQLite, and hands out daily
 * kitchen ticket (KOT) numbers. Public methods take the _gate lock, open a connection through
 * Open(), build SQL from a fixed base and then append filters with BindHistory or BindPaidDay,
 * which expect orders aliased as o and an existing WHERE clause. Sales filtering uses the paid
 * timestamp, falling back to opened_at, cut to its yyyy-MM-dd part. Ticket numbers restart each
 * day as MAX+1 over tickets whose printed_at begins with today's date, and the reserve, bind and
 * remember paths record them in kot_tickets or patch them into queued outbox POST bodies.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Net.Sockets;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// Appends history filters to a command whose SQL already has a WHERE clause, with orders
    /// aliased o and tables aliased t. Deleted orders are excluded in every case.
    /// </summary>
    static void BindHistory(SqliteCommand cmd, string status, string from, string to, string q, string? types = null, bool includeOpen = false)
    {
        cmd.CommandText += " AND o.status <> 'deleted'";
        if (!string.IsNullOrWhiteSpace(types))
        {
            // Keeps only the four known type names, lowercased and deduplicated. For example,
            // "Pickup, dine_in,foo,pickup" becomes pickup and dine_in, bound as $ty0 and $ty1. If
            // nothing survives, no type filter is added at all, so the query does not end up with
            // an empty IN list.
            var allowed = types.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => part.Trim().ToLowerInvariant())
                .Where(part => part is "pickup" or "parcel" or "delivery" or "dine_in")
                .Distinct()
                .ToList();
            if (allowed.Count > 0)
            {
                var parameters = new string[allowed.Count];
                for (var i = 0; i < allowed.Count; i++)
                {
                    parameters[i] = "$ty" + i;
                    cmd.Parameters.AddWithValue(parameters[i], allowed[i]);
                }
                cmd.CommandText += " AND o.type IN (" + string.Join(",", parameters) + ")";
            }
        }
        // With includeOpen and both bounds, orders still running, printed or pending are returned
        // whatever their date, plus any order opened inside the range. The status argument is
        // ignored on this path. A null opened_at becomes '' and so fails the lower bound.
        if (includeOpen && !string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to))
        {
            cmd.CommandText += """
 AND (
    o.status IN ('running','printed','pending')
    OR (substr(COALESCE(o.opened_at, ''), 1, 10) >= $from
        AND substr(COALESCE(o.opened_at, ''), 1, 10) <= $to)
 )
""";
            cmd.Parameters.AddWithValue("$from", from);
            cmd.Parameters.AddWithValue("$to", to);
        }
        else
        {
            // Each bound is optional, and dates are compared as text on the first 10 characters,
            // so they must use the same yyyy-MM-dd form as opened_at. An order with a null
            // opened_at fails any bound that is given.
            if (!string.IsNullOrWhiteSpace(status))
            {
                cmd.CommandText += " AND o.status = $st";
                cmd.Parameters.AddWithValue("$st", status);
            }
            if (!string.IsNullOrWhiteSpace(from))
            {
                cmd.CommandText += " AND substr(o.opened_at, 1, 10) >= $from";
                cmd.Parameters.AddWithValue("$from", from);
            }
            if (!string.IsNullOrWhiteSpace(to))
            {
                cmd.CommandText += " AND substr(o.opened_at, 1, 10) <= $to";
                cmd.Parameters.AddWithValue("$to", to);
            }
        }
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Contains-match on the order number or the table number as text. Orders without a
            // table have a null table_no, so only order_no can match them.
            cmd.CommandText += " AND (o.order_no LIKE $q OR CAST(t.table_no AS TEXT) LIKE $q)";
            cmd.Parameters.AddWithValue("$q", "%" + q + "%");
        }
    }

    /// <summary>
    /// Does not take _gate itself and runs on the caller's connection. Item count and item summary
    /// skip voided lines. The summary reads like "2x Tea, 1x Samosa", and the payment method comes
    /// from the newest order_payments row by id.
    /// </summary>
    List<OrderHistoryDto> LoadHistoryUnlocked(SqliteConnection db, string status, string from, string to, string q, int limit, int offset)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT o.id, o.order_no, o.status, o.type, o.channel, o.total, t.table_no,
       (SELECT COUNT(*) FROM order_items oi WHERE oi.order_id = o.id AND oi.is_void = 0),
       o.opened_at,
       (SELECT GROUP_CONCAT(oi.qty || 'x ' || oi.name, ', ')
          FROM order_items oi WHERE oi.order_id = o.id AND oi.is_void = 0),
       (SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1),
       o.waiter_name, o.captain_code, COALESCE(o.round_off, 0), o.table_id
FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE 1 = 1
""";
        // The types and includeOpen arguments keep their defaults here, so only status, dates and
        // search text filter the list.
        BindHistory(cmd, status, from, to, q);
        cmd.CommandText += " ORDER BY o.opened_at DESC LIMIT $lim OFFSET $off";
        cmd.Parameters.AddWithValue("$lim", limit);
        // A negative offset is raised to 0. Limit is passed as given, and SQLite treats a negative
        // LIMIT as no limit.
        cmd.Parameters.AddWithValue("$off", Math.Max(0, offset));
        using var rd = cmd.ExecuteReader();
        var list = new List<OrderHistoryDto>();
        while (rd.Read())
            list.Add(new OrderHistoryDto
            {
                Id = rd.GetInt32(0),
                OrderNo = rd.GetString(1),
                Status = rd.GetString(2),
                Type = rd.GetString(3),
                Channel = rd.GetString(4),
                Total = rd.GetDecimal(5),
                TableNo = rd.IsDBNull(6) ? null : rd.GetInt32(6),
                ItemCount = rd.GetInt32(7),
                OpenedAt = rd.IsDBNull(8) ? "" : rd.GetString(8),
                Items = rd.IsDBNull(9) ? "" : rd.GetString(9),
                PaymentMethod = rd.FieldCount > 10 && !rd.IsDBNull(10) ? rd.GetString(10) : null,
                WaiterName = rd.FieldCount > 11 && !rd.IsDBNull(11) ? rd.GetString(11) : null,
                CaptainCode = rd.FieldCount > 12 && !rd.IsDBNull(12) ? rd.GetString(12) : null,
                RoundOff = rd.FieldCount > 13 && !rd.IsDBNull(13) ? rd.GetDecimal(13) : 0,
                TableId = rd.FieldCount > 14 && !rd.IsDBNull(14) ? rd.GetInt32(14) : null
            });
        return list;
    }

    /// <summary>
    /// Totals quantity and line value (qty × unit_price) of non-void items on paid orders, grouped
    /// by item name and category. The category name prefers the live menu category and falls back
    /// to the name stored on the order item. Results are ranked by quantity, then amount, and the
    /// limit is clamped to 1–100.
    /// </summary>
    public List<object> LoadTopItems(string from, string to, int limit = 8, int categoryId = 0)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT oi.name AS name,
       SUM(oi.qty) AS qty,
       SUM(oi.qty * oi.unit_price) AS amount,
       mc.id AS category_id,
       COALESCE(NULLIF(mc.name, ''), oi.category_name, '') AS category_name
FROM order_items oi
JOIN orders o ON o.id = oi.order_id
LEFT JOIN menu_items mi ON mi.id = oi.item_id
LEFT JOIN menu_categories mc ON mc.id = mi.category_id
WHERE oi.is_void = 0 AND o.status = 'paid'
""";
            BindPaidDay(cmd, from, to);
            if (categoryId > 0)
            {
                // Matches items linked to the category through their menu item. It also matches
                // items with no linked category whose stored category_name equals the category's
                // name, ignoring case.
                cmd.CommandText += " AND (mc.id = $cid OR (mc.id IS NULL AND LOWER(IFNULL(oi.category_name, '')) = (SELECT LOWER(name) FROM menu_categories WHERE id = $cid)))";
                cmd.Parameters.AddWithValue("$cid", categoryId);
            }
            cmd.CommandText += " GROUP BY oi.name, mc.id, COALESCE(NULLIF(mc.name, ''), oi.category_name, '') ORDER BY qty DESC, amount DESC LIMIT $n";
            cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 100));
            using var rd = cmd.ExecuteReader();
            var list = new List<object>();
            while (rd.Read())
                list.Add(new
                {
                    name = rd.IsDBNull(0) ? "" : rd.GetString(0),
                    qty = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1),
                    amount = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2),
                    categoryId = rd.IsDBNull(3) ? (int?)null : rd.GetInt32(3),
                    category = rd.IsDBNull(4) ? "" : rd.GetString(4)
                });
            return list;
        }
    }

    /// <summary>
    /// Groups the same paid, non-void lines by category. Lines with no linked category fall under
    /// id 0 with their stored name, or "Menu" when both names are empty, so several id-0 rows can
    /// appear with different names.
    /// </summary>
    public List<object> LoadTopCategories(string from, string to, int limit = 20)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT COALESCE(mc.id, 0) AS category_id,
       COALESCE(NULLIF(mc.name, ''), NULLIF(oi.category_name, ''), 'Menu') AS category_name,
       SUM(oi.qty) AS qty,
       SUM(oi.qty * oi.unit_price) AS amount
FROM order_items oi
JOIN orders o ON o.id = oi.order_id
LEFT JOIN menu_items mi ON mi.id = oi.item_id
LEFT JOIN menu_categories mc ON mc.id = mi.category_id
WHERE oi.is_void = 0 AND o.status = 'paid'
""";
            BindPaidDay(cmd, from, to);
            cmd.CommandText += " GROUP BY COALESCE(mc.id, 0), COALESCE(NULLIF(mc.name, ''), NULLIF(oi.category_name, ''), 'Menu') ORDER BY qty DESC, amount DESC LIMIT $n";
            cmd.Parameters.AddWithValue("$n", Math.Clamp(limit, 1, 100));
            using var rd = cmd.ExecuteReader();
            var list = new List<object>();
            while (rd.Read())
                list.Add(new
                {
                    categoryId = rd.IsDBNull(0) ? 0 : rd.GetInt32(0),
                    category = rd.IsDBNull(1) ? "Menu" : rd.GetString(1),
                    qty = rd.IsDBNull(2) ? 0m : rd.GetDecimal(2),
                    amount = rd.IsDBNull(3) ? 0m : rd.GetDecimal(3)
                });
            return list;
        }
    }

    /// <summary>
    /// All amounts are total minus round_off. Delivery is any type containing "deliver"; takeaway
    /// is any containing take, parcel or pickup; dine-in is the remainder, floored at 0. For
    /// example, gross 1000, delivery 300 and takeaway 200 give dineIn 500.
    /// </summary>
    public object LoadSalesSummary(string from, string to)
    {
        // The returned from and to are these truncated day keys.
        from = DayKey(from);
        to = DayKey(to);
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT
  COALESCE(SUM(o.total - COALESCE(o.round_off, 0)), 0),
  COALESCE(SUM(CASE WHEN LOWER(IFNULL(o.type, '')) LIKE '%deliver%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END), 0),
  COALESCE(SUM(CASE WHEN LOWER(IFNULL(o.type, '')) LIKE '%take%'
                     OR LOWER(IFNULL(o.type, '')) LIKE '%parcel%'
                     OR LOWER(IFNULL(o.type, '')) LIKE '%pickup%' THEN o.total - COALESCE(o.round_off, 0) ELSE 0 END), 0)
FROM orders o
WHERE o.status = 'paid'
""";
            BindPaidDay(cmd, from, to);
            using var rd = cmd.ExecuteReader();
            // An aggregate query without GROUP BY always yields exactly one row, so the single
            // Read needs no check.
            rd.Read();
            var gross = rd.IsDBNull(0) ? 0m : Convert.ToDecimal(rd.GetValue(0));
            var delivery = rd.IsDBNull(1) ? 0m : Convert.ToDecimal(rd.GetValue(1));
            var takeaway = rd.IsDBNull(2) ? 0m : Convert.ToDecimal(rd.GetValue(2));
            return new
            {
                gross = Math.Round(gross, 2),
                dineIn = Math.Round(Math.Max(0m, gross - delivery - takeaway), 2),
                takeaway = Math.Round(takeaway, 2),
                delivery = Math.Round(delivery, 2),
                from,
                to
            };
        }
    }

    /// <summary>
    /// Collects one row per paid order: the day and hour of its paid time (or opened_at), its
    /// lowercased type, its latest payment method, and its net amount. Bucketing happens in
    /// BuildChartSeries after the lock is released. A null mode falls back to "week".
    /// </summary>
    public object LoadChartSeries(string from, string to, string mode)
    {
        from = DayKey(from);
        to = DayKey(to);
        mode = (mode ?? "week").Trim().ToLowerInvariant();
        var rows = new List<(string Day, int Hour, string Type, string Pay, decimal Amount)>();
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Replacing 'T' with a space lets both ISO and space-separated timestamps yield the
            // hour from characters 12–13. A timestamp too short to contain them casts '' to hour
            // 0.
            cmd.CommandText = """
SELECT substr(replace(COALESCE(NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 1, 10) AS day,
       CAST(substr(replace(COALESCE(NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 12, 2) AS INTEGER) AS hr,
       LOWER(IFNULL(o.type, '')),
       LOWER(IFNULL((SELECT p.method FROM order_payments p WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), '')),
       o.total - COALESCE(o.round_off, 0)
FROM orders o
WHERE o.status = 'paid'
""";
            BindPaidDay(cmd, from, to);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                rows.Add((
                    rd.IsDBNull(0) ? "" : rd.GetString(0),
                    rd.IsDBNull(1) ? 0 : Convert.ToInt32(rd.GetValue(1)),
                    rd.IsDBNull(2) ? "" : rd.GetString(2),
                    rd.IsDBNull(3) ? "" : rd.GetString(3),
                    rd.IsDBNull(4) ? 0m : Convert.ToDecimal(rd.GetValue(4))));
        }

        return BuildChartSeries(rows, from, to, mode);
    }

    /// <summary>
    /// The paid day is paid_at, or opened_at when paid_at is null or empty, truncated to
    /// yyyy-MM-dd. Either bound may be blank and is then skipped.
    /// </summary>
    static void BindPaidDay(SqliteCommand cmd, string from, string to)
    {
        if (!string.IsNullOrWhiteSpace(from))
        {
            cmd.CommandText += " AND substr(replace(COALESCE(NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 1, 10) >= $from";
            cmd.Parameters.AddWithValue("$from", DayKey(from));
        }
        if (!string.IsNullOrWhiteSpace(to))
        {
            cmd.CommandText += " AND substr(replace(COALESCE(NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 1, 10) <= $to";
            cmd.Parameters.AddWithValue("$to", DayKey(to));
        }
    }

    /// <summary>
    /// Trims the value and keeps its first 10 characters, so a full ISO timestamp shrinks to its
    /// date part. Shorter strings pass through trimmed, and null becomes an empty string.
    /// </summary>
    static string DayKey(string? value)
    {
        var day = (value ?? "").Trim();
        return day.Length >= 10 ? day[..10] : day;
    }

    /// <summary>
    /// Builds eight parallel lists holding one entry per bucket. The same index refers to the same
    /// bucket across labels and every series.
    /// </summary>
    static object BuildChartSeries(List<(string Day, int Hour, string Type, string Pay, decimal Amount)> rows, string from, string to, string mode)
    {
        var labels = new List<string>();
        var sales = new List<decimal>();
        var dinein = new List<decimal>();
        var takeaway = new List<decimal>();
        var delivery = new List<decimal>();
        var cash = new List<decimal>();
        var upi = new List<decimal>();
        var card = new List<decimal>();

        // Filters rows for one bucket and appends its totals. Dine-in is derived as the remainder,
        // as in LoadSalesSummary. Any payment method that is not cash or upi, including an empty
        // one, is counted as card.
        void add(string label, Func<(string Day, int Hour, string Type, string Pay, decimal Amount), bool> pred)
        {
            var group = rows.Where(pred).ToList();
            labels.Add(label);
            var total = group.Sum(r => r.Amount);
            sales.Add(Math.Round(total, 2));
            var del = group.Where(r => ClassifyType(r.Type) == "delivery").Sum(r => r.Amount);
            var take = group.Where(r => ClassifyType(r.Type) == "takeaway").Sum(r => r.Amount);
            dinein.Add(Math.Round(Math.Max(0m, total - del - take), 2));
            takeaway.Add(Math.Round(take, 2));
            delivery.Add(Math.Round(del, 2));
            cash.Add(Math.Round(group.Where(r => ClassifyPay(r.Pay) == "cash").Sum(r => r.Amount), 2));
            upi.Add(Math.Round(group.Where(r => ClassifyPay(r.Pay) == "upi").Sum(r => r.Amount), 2));
            card.Add(Math.Round(group.Where(r => ClassifyPay(r.Pay) == "card").Sum(r => r.Amount), 2));
        }

        // Uses two-hour buckets starting at 8, with the last running to midnight, so orders paid
        // before 8 fall in no bucket. Rows are not filtered by day here and rely on the from/to
        // range given to the query. Labels come out as 8→"8am", 12→"12pm", 14→"2pm", and 22→"10pm"
        // covering hours 22–23.
        if (mode == "today")
        {
            int[] bounds = { 8, 10, 12, 14, 16, 18, 20, 22 };
            for (var i = 0; i < bounds.Length; i++)
            {
                var h = bounds[i];
                var next = i + 1 < bounds.Length ? bounds[i + 1] : 24;
                add(h < 12 ? $"{h}am" : h == 12 ? "12pm" : $"{h - 12}pm", r => r.Hour >= h && r.Hour < next);
            }
        }
        else
        {
            // The en-IN culture is used both to parse the bounds and to name weekdays. An
            // unparsable from means today, and an unparsable to means the same day as start. If
            // end is before start, no buckets are produced.
            var inv = CultureInfo.GetCultureInfo("en-IN");
            if (!DateTime.TryParseExact(from, "yyyy-MM-dd", inv, DateTimeStyles.None, out var start))
                start = DateTime.Today;
            if (!DateTime.TryParseExact(to, "yyyy-MM-dd", inv, DateTimeStyles.None, out var end))
                end = start;
            for (var d = start; d <= end; d = d.AddDays(1))
            {
                var key = d.ToString("yyyy-MM-dd");
                // Month mode labels each day as day/month, so day 5 of month 3 reads "5/3"; other
                // modes use the short weekday name.
                var label = mode == "month"
                    ? $"{d.Day}/{d.Month}"
                    : d.ToString("ddd", inv);
                add(label, r => r.Day == key);
            }
        }

        return new { labels, sales, dinein, takeaway, delivery, cash, upi, card, mode, from, to };
    }

    /// <summary>
    /// Checks are case-sensitive, and LoadChartSeries passes lowercased types. Delivery wins over
    /// takeaway when both match, and anything else, such as dine_in, counts as dine-in.
    /// </summary>
    static string ClassifyType(string type)
    {
        var t = (type ?? "").Replace(" ", "_").Replace("-", "_");
        if (t.Contains("deliver")) return "delivery";
        if (t.Contains("take") || t.Contains("parcel") || t.Contains("pickup")) return "takeaway";
        return "dinein";
    }

    /// <summary>
    /// Case-sensitive substring checks, with cash tested before upi. The chart query lowercases
    /// methods before they reach this method.
    /// </summary>
    static string ClassifyPay(string method)
    {
        var m = method ?? "";
        if (m.Contains("cash")) return "cash";
        if (m.Contains("upi")) return "upi";
        return "card";
    }

    /// <summary>
    /// Returns an empty list without opening the database when neither an id nor a number is given.
    /// </summary>
    public List<int> KotTicketNumbers(int orderId, string? orderNo = null)
    {
        if (orderId == 0 && string.IsNullOrWhiteSpace(orderNo)) return new();
        lock (_gate)
        {
            using var db = Open();
            return ReadKotTicketNumbers(db, orderId, orderNo);
        }
    }

    static List<int> ReadKotTicketNumbers(SqliteConnection db, int orderId, string? orderNo)
    {
        using var cmd = db.CreateCommand();
        // Matches tickets by order id, or through any order carrying the given number, and returns
        // distinct numbers in ascending order. Reserved rows with order_id 0 never match, because
        // $o <> 0 is required.
        cmd.CommandText = """
SELECT DISTINCT ticket_no FROM kot_tickets
WHERE ($o <> 0 AND order_id = $o)
   OR ($no <> '' AND order_id IN (SELECT id FROM orders WHERE order_no = $no))
ORDER BY ticket_no
""";
        cmd.Parameters.AddWithValue("$o", orderId);
        cmd.Parameters.AddWithValue("$no", (orderNo ?? "").Trim());
        using var rd = cmd.ExecuteReader();
        var tickets = new List<int>();
        while (rd.Read())
            if (!rd.IsDBNull(0))
                tickets.Add(rd.GetInt32(0));
        return tickets;
    }

    /// <summary>
    /// Numbers restart at 1 each day, because only tickets whose printed_at begins with today's
    /// date count toward the MAX. For example, if today already has tickets 1–4, this returns 5.
    /// Holding _gate keeps the read and the insert from interleaving with other calls on this
    /// store. The order's kot_at is stamped too.
    /// </summary>
    public int SaveKotTicket(int orderId, string itemsJson)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT COALESCE(MAX(ticket_no), 0) + 1 FROM kot_tickets
WHERE substr(COALESCE(printed_at, ''), 1, 10) = $day
""";
            cmd.Parameters.AddWithValue("$day", DateTime.Now.ToString("yyyy-MM-dd"));
            // COALESCE makes the scalar non-null; the ?? 1 and the clamp below only guard odd
            // results.
            var next = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
            if (next < 1) next = 1;
            Exec(db, "INSERT INTO kot_tickets (order_id, ticket_no, items_json, printed_at) VALUES ($o,$n,$j,$t)",
                ("$o", orderId), ("$n", next), ("$j", itemsJson), ("$t", DateTime.Now.ToString("o")));
            Exec(db, "UPDATE orders SET kot_at = $t WHERE id = $id", ("$t", DateTime.Now.ToString("o")), ("$id", orderId));
            return next;
        }
    }

    /// <summary>Claims the next daily chit number.</summary>
    public int ReserveKotTicket()
    {
        // Writes a placeholder row with order_id 0 and empty items, so the number counts toward
        // later MAX+1 reads before BindKotTicket ties it to an order.
        lock (_gate)
        {
            using var db = Open();
            var next = NextKotSerial(db);
            Exec(db, "INSERT INTO kot_tickets (order_id, ticket_no, items_json, printed_at) VALUES (0,$n,'',$t)",
                ("$n", next), ("$t", DateTime.Now.ToString("o")));
            return next;
        }
    }

    /// <summary>Associates a reserved chit number with its order.</summary>
    public void BindKotTicket(int ticketNo, int orderId, string? itemsJson = null)
    {
        // Ignores ticket numbers below 1 and order id 0; the current time is passed as the print
        // time.
        if (ticketNo < 1 || orderId == 0) return;
        lock (_gate)
        {
            using var db = Open();
            StoreKotTicket(db, orderId, ticketNo, itemsJson, DateTime.Now.ToString("o"));
        }
    }

    /// <summary>Stores the order's kitchen ticket numbers in the ticket history.</summary>
    public void RememberOrderTokens(OrderDto order)
    {
        // Needs an order id and at least one KOT number. The print time is taken from OpenedAt
        // when it parses (current culture first, then invariant, assumed local), so the tickets
        // are filed under the order's day; otherwise the current time is used.
        if (order.Id == 0 || order.KotNumbers is not { Count: > 0 }) return;
        var printedAt = DateTime.Now.ToString("o");
        if (DateTime.TryParse(order.OpenedAt, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var openedAt)
            || DateTime.TryParse(order.OpenedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out openedAt))
            printedAt = openedAt.ToString("o");
        lock (_gate)
        {
            using var db = Open();
            // Non-positive and repeated numbers are skipped.
            foreach (var ticketNo in order.KotNumbers.Where(n => n > 0).Distinct())
                StoreKotTicket(db, order.Id, ticketNo, null, printedAt);
        }
    }

    /// <summary>
    /// Scans pending POST outbox entries for /orders or this order's /items path, newest first,
    /// treating a null status as PENDING. It patches the first eligible body that lacks a positive
    /// ticket_no and then returns, so at most one row changes.
    /// </summary>
    public void AttachTicketToPendingOrder(int orderId, string? orderNo, int ticketNo)
    {
        if (ticketNo < 1) return;
        lock (_gate)
        {
            using var db = Open();
            // Patches ticket_no into a pending queued order or items POST that has none yet.
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT id, path, body FROM outbox
WHERE method = 'POST'
  AND COALESCE(status, 'PENDING') = 'PENDING'
  AND (path = '/orders' OR path = $items)
ORDER BY id DESC
""";
            cmd.Parameters.AddWithValue("$items", "/orders/" + orderId + "/items");
            using var rd = cmd.ExecuteReader();
            var rows = new List<(int Id, string Path, string Body)>();
            while (rd.Read())
                rows.Add((rd.GetInt32(0), rd.IsDBNull(1) ? "" : rd.GetString(1), rd.IsDBNull(2) ? "" : rd.GetString(2)));
            // The reader is closed before the updates below run on the same connection.
            rd.Close();
            foreach (var row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Body)) continue;
                try
                {
                    // Malformed JSON throws and the empty catch moves on to the next row; bodies
                    // that are not JSON objects are skipped.
                    var body = System.Text.Json.Nodes.JsonNode.Parse(row.Body) as System.Text.Json.Nodes.JsonObject;
                    if (body == null) continue;
                    // A create body must carry the same order_no, trimmed and ignoring case, when
                    // orderNo is given. With a blank orderNo, any pending create qualifies. The
                    // items path is already scoped to orderId by the query.
                    if (string.Equals(row.Path, "/orders", StringComparison.Ordinal))
                    {
                        var no = body["order_no"]?.ToString() ?? "";
                        if (!string.IsNullOrWhiteSpace(orderNo)
                            && !string.Equals(no.Trim(), orderNo.Trim(), StringComparison.OrdinalIgnoreCase))
                            continue;
                    }
                    // A body that already holds a positive integer ticket_no is left unchanged.
                    if (body["ticket_no"] is System.Text.Json.Nodes.JsonValue tv
                        && tv.TryGetValue<int>(out var existing)
                        && existing > 0)
                        continue;
                    body["ticket_no"] = ticketNo;
                    Exec(db, "UPDATE outbox SET body = $b WHERE id = $id",
                        ("$b", body.ToJsonString()),
                        ("$id", row.Id));
                    return;
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Uses the same per-day MAX+1 as SaveKotTicket. ReserveKotTicket calls it under _gate so the
    /// read and the following insert stay paired.
    /// </summary>
    static int NextKotSerial(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
SELECT COALESCE(MAX(ticket_no), 0) + 1 FROM kot_tickets
WHERE substr(COALESCE(printed_at, ''), 1, 10) = $day
""";
        cmd.Parameters.AddWithValue("$day", DateTime.Now.ToString("yyyy-MM-dd"));
        var v = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
        return v < 1 ? 1 : v;
    }
}
