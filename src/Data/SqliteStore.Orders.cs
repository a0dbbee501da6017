/*
 * Finds orders in the SQLite orders table by status, channel, table or type, and turns each
 * matching id into an OrderDto through LoadOrder. The list loaders first read every id and close
 * the reader, and only then load each order. Addresses, service fees and cash-on-delivery flags
 * live in side tables keyed by order id, and EnsureServiceTables creates those tables before each
 * use. Kitchen updates set order_items.kitchen_status, mark kot_dispatch tickets as 'acked' and
 * then call BumpSyncRevision. Each public method that touches the database takes the _gate lock
 * and opens its own connection.
 */
using System.Text.Json;
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// Load the latest pending dine-in dMenu ticket for a table.
    /// </summary>
    public OrderDto? LoadDmenuPending(int tableNo)
    {
        // A table number of zero or less returns null without opening the database.
        if (tableNo <= 0)
            return null;

        int id;
        // Only the id lookup runs under the lock here, and LoadOrder is called after the lock is
        // released.
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT id FROM orders
WHERE status = 'pending' AND channel = 'dmenu' AND table_no = $n
ORDER BY id DESC LIMIT 1
""";
            cmd.Parameters.AddWithValue("$n", tableNo);
            // ExecuteScalar returns null when no row matches, so the method returns null.
            var scalar = cmd.ExecuteScalar();
            if (scalar is null) return null;
            id = Convert.ToInt32(scalar);
        }

        // An id of 0 counts as no order, the same rule the other methods here use for order ids.
        return id == 0 ? null : LoadOrder(id);
    }

    /// <summary>
    /// Load the latest pending order for a table so staff can charge, fire KOT, or settle it like any POS check.
    /// Matches by table id when given, otherwise by table number; with neither, the latest pending parcel/delivery/pickup order.
    /// </summary>
    public OrderDto? LoadPendingOrder(int tableId, int tableNo)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            if (tableId > 0 || tableNo > 0)
            {
                // A non-zero $tid wins and $n is then ignored. For example, tableId 5 with tableNo
                // 12 matches only rows whose table_id is 5. The table number is used only when the
                // table id is 0.
                cmd.CommandText = """
SELECT o.id FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE o.status = 'pending'
  AND (
        ($tid != 0 AND o.table_id = $tid)
     OR ($tid = 0 AND $n != 0 AND o.table_no = $n)
  )
ORDER BY o.id DESC LIMIT 1
""";
                cmd.Parameters.AddWithValue("$tid", tableId);
                cmd.Parameters.AddWithValue("$n", tableNo);
            }
            else
            {
                // With no table given, only orders with no table_id and a type exactly 'parcel',
                // 'delivery' or 'pickup' are candidates, and the newest id is chosen.
                cmd.CommandText = """
SELECT o.id FROM orders o
WHERE o.status = 'pending' AND o.table_id IS NULL
  AND o.type IN ('parcel','delivery','pickup')
ORDER BY o.id DESC LIMIT 1
""";
            }

            var scalar = cmd.ExecuteScalar();
            if (scalar is null) return null;

            return LoadOrder(Convert.ToInt32(scalar));
        }
    }

    /// <summary>
    /// Pending orders, oldest first.
    /// </summary>
    public List<OrderDto> LoadPendingOrders()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Ties on opened_at sort by the absolute id, so negative ids fall between positive
            // ones by size. For example, ids 3, -7 and 9 with the same opened_at come out as 3,
            // -7, 9.
            cmd.CommandText = """
SELECT id FROM orders
WHERE status = 'pending'
ORDER BY opened_at ASC, CASE WHEN id < 0 THEN -id ELSE id END ASC
""";
            using var reader = cmd.ExecuteReader();
            var ids = new List<int>();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            // The ids are buffered and the reader closed before LoadOrder runs, so no reader on
            // this connection is still open during those loads.
            reader.Close();

            var list = new List<OrderDto>();
            foreach (var id in ids)
            {
                var order = LoadOrder(id);
                // An id for which LoadOrder returns null is left out of the list.
                if (order is not null)
                    list.Add(order);
            }

            return list;
        }
    }

    /// <summary>KOT state per order: "kot" while any non-void line is still open in the kitchen, "kot_done" once all are served.</summary>
    public Dictionary<int, string> LoadKotStates(IEnumerable<int> orderIds)
    {
        // Zero ids are dropped and duplicates removed, so each id gets one placeholder. An empty
        // set returns an empty dictionary without a query.
        var ids = orderIds.Where(id => id != 0).Distinct().ToList();
        var result = new Dictionary<int, string>();
        if (ids.Count == 0)
            return result;

        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Each id is bound as its own parameter, $k0 to $kN-1. Only these placeholder names go
            // into the SQL text.
            var ph = new string[ids.Count];
            for (var i = 0; i < ids.Count; i++)
            {
                ph[i] = "$k" + i;
                cmd.Parameters.AddWithValue(ph[i], ids[i]);
            }

            // A NULL kitchen_status counts as 'queued'. The second column counts the non-void
            // lines that are not 'served' or 'done'. For example, three lines with one served and
            // two cooking give 2, so the result is "kot".
            cmd.CommandText = $"""
SELECT order_id,
       SUM(CASE WHEN LOWER(COALESCE(kitchen_status, 'queued')) NOT IN ('served', 'done') THEN 1 ELSE 0 END),
       COUNT(*)
FROM order_items
WHERE is_void = 0 AND order_id IN ({string.Join(",", ph)})
GROUP BY order_id
""";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var oid = reader.GetInt32(0);
                var open = reader.GetInt32(1);
                var withItems = reader.GetInt32(2);
                // An order with no non-void lines produces no group row at all, so it never gets
                // an entry. Callers must read a missing key as having no KOT state.
                if (withItems == 0)
                    continue;
                result[oid] = open > 0 ? "kot" : "kot_done";
            }
        }

        return result;
    }

    /// <summary>Running, printed and pending orders, oldest first, with duplicate tickets for the same table collapsed.</summary>
    public List<OrderDto> LoadOpenOrders()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // The ordering is the same as in LoadPendingOrders, and it also decides which slot a
            // collapsed ticket keeps.
            cmd.CommandText = """
SELECT o.id FROM orders o
WHERE o.status IN ('running', 'printed', 'pending')
ORDER BY o.opened_at ASC, CASE WHEN o.id < 0 THEN -o.id ELSE o.id END ASC
""";
            using var reader = cmd.ExecuteReader();
            var ids = new List<int>();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            reader.Close();

            var list = new List<OrderDto>();
            foreach (var id in ids)
            {
                var order = LoadOrder(id);
                if (order is not null)
                    list.Add(order);
            }

            // Duplicates are removed only after every order has been loaded, so the result can be
            // shorter than the id list.
            return CollapseDuplicateOpens(list);
        }
    }

    /// <summary>Swagat ledger: open pickup/takeaway/parcel checks (running, printed, pending, hold), running first.</summary>
    public List<OrderDto> LoadOpenCounterOrders()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // The type is matched by substring after lowercasing, so 'takeaway' and 'pickup' match
            // but 'delivery' does not. Running checks come first, then the newest id.
            cmd.CommandText = """
SELECT id FROM orders
WHERE status IN ('running', 'printed', 'pending', 'hold')
  AND (
        lower(COALESCE(type, '')) LIKE '%pick%'
     OR lower(COALESCE(type, '')) LIKE '%take%'
     OR lower(COALESCE(type, '')) LIKE '%parcel%'
  )
ORDER BY CASE lower(status) WHEN 'running' THEN 0 ELSE 1 END,
         id DESC
""";
            using var reader = cmd.ExecuteReader();
            var ids = new List<int>();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            reader.Close();

            var list = new List<OrderDto>();
            foreach (var id in ids)
            {
                var order = LoadOrder(id);
                if (order is not null)
                    list.Add(order);
            }

            return list;
        }
    }

    /// <summary>
    /// Save counter guest details back onto the order row.
    /// Blank args are ignored so staff can save name-only or phone-only.
    /// </summary>
    public void RememberOrderGuest(int orderId, string? name, string? phone)
    {
        if (orderId == 0)
            return;

        // Both values are trimmed. If both are blank, nothing is written.
        var nm = (name ?? "").Trim();
        var ph = (phone ?? "").Trim();
        if (nm.Length == 0 && ph.Length == 0)
            return;

        lock (_gate)
        {
            using var db = Open();
            // Each CASE keeps the stored column when its argument is empty. For example, a name
            // with no phone updates only customer_name.
            Exec(db, """
UPDATE orders
SET customer_name = CASE WHEN $n <> '' THEN $n ELSE customer_name END,
    customer_phone = CASE WHEN $p <> '' THEN $p ELSE customer_phone END
WHERE id = $id
""",
                ("$n", nm),
                ("$p", ph),
                ("$id", orderId));
        }
    }

    /// <summary>Persist delivery address for an order (stored next to order; not a core orders column).</summary>
    public void SaveOrderAddress(int orderId, string? address)
    {
        if (orderId == 0)
            return;

        lock (_gate)
        {
            using var db = Open();
            // The side tables are created on demand, so this works on a database that does not
            // have them yet.
            EnsureServiceTables(db);
            // This is an upsert on the order_id key, so each order has at most one address. A null
            // address is stored as an empty string.
            Exec(db, """
INSERT INTO order_addresses (order_id, address)
VALUES ($id, $a)
ON CONFLICT(order_id) DO UPDATE SET address = excluded.address
""",
                ("$id", orderId),
                ("$a", (address ?? "").Trim()));
        }
    }

    public string OrderAddress(int orderId)
    {
        if (orderId == 0)
            return "";

        lock (_gate)
        {
            using var db = Open();
            EnsureServiceTables(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT address FROM order_addresses WHERE order_id = $id";
            cmd.Parameters.AddWithValue("$id", orderId);
            // With no stored row, ExecuteScalar gives null and the method returns "".
            return cmd.ExecuteScalar() as string ?? "";
        }
    }

    /// <summary>Service/delivery fee for an order; negative amounts are stored as 0.</summary>
    public void SaveServiceTax(int orderId, decimal amount)
    {
        if (orderId == 0)
            return;

        // Negative fees are stored as 0, so a stored value is never negative.
        if (amount < 0)
            amount = 0;

        lock (_gate)
        {
            using var db = Open();
            EnsureServiceTables(db);
            Exec(db, """
INSERT INTO order_service_tax (order_id, amount)
VALUES ($id, $a)
ON CONFLICT(order_id) DO UPDATE SET amount = excluded.amount
""",
                ("$id", orderId),
                ("$a", amount));
        }
    }

    /// <summary>-1 when no service fee was stored for this order.</summary>
    public decimal ServiceTaxAmount(int orderId)
    {
        // The -1 sentinel is possible because stored fees are never negative. It tells "never
        // saved" apart from a saved fee of 0.
        if (orderId == 0)
            return -1m;

        lock (_gate)
        {
            using var db = Open();
            EnsureServiceTables(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT amount FROM order_service_tax WHERE order_id = $id";
            cmd.Parameters.AddWithValue("$id", orderId);
            var value = cmd.ExecuteScalar();
            if (value is null or DBNull)
                return -1m;
            return Convert.ToDecimal(value);
        }
    }

    /// <summary>
    /// Every statement is CREATE TABLE IF NOT EXISTS, so repeated calls do no harm. Each method
    /// that uses these tables calls this first on its own connection.
    /// </summary>
    private static void EnsureServiceTables(SqliteConnection db)
    {
        Exec(db, """
CREATE TABLE IF NOT EXISTS order_addresses (
    order_id INTEGER PRIMARY KEY,
    address TEXT NOT NULL DEFAULT ''
)
""");
        Exec(db, """
CREATE TABLE IF NOT EXISTS order_service_tax (
    order_id INTEGER PRIMARY KEY,
    amount REAL NOT NULL DEFAULT 0
)
""");
        Exec(db, """
CREATE TABLE IF NOT EXISTS order_cod (
    order_id INTEGER PRIMARY KEY
)
""");
    }

    /// <summary>Mark or unmark an order as cash on delivery.</summary>
    public void SaveCashOnDelivery(int orderId, bool on)
    {
        if (orderId == 0)
            return;

        lock (_gate)
        {
            using var db = Open();
            EnsureServiceTables(db);
            // A row's presence is the flag. INSERT OR IGNORE makes a repeated mark a no-op, and
            // deleting a missing row does nothing.
            if (on)
                Exec(db, "INSERT OR IGNORE INTO order_cod (order_id) VALUES ($id)", ("$id", orderId));
            else
                Exec(db, "DELETE FROM order_cod WHERE order_id = $id", ("$id", orderId));
        }
    }

    public bool IsCashOnDelivery(int orderId)
    {
        if (orderId == 0)
            return false;

        lock (_gate)
        {
            using var db = Open();
            EnsureServiceTables(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM order_cod WHERE order_id = $id";
            cmd.Parameters.AddWithValue("$id", orderId);
            var value = cmd.ExecuteScalar();
            // Any returned row means the order is cash on delivery.
            return value is not null and not DBNull;
        }
    }

    /// <summary>Persist offer results so bills, Swagat, and dMenu see the same discount totals.</summary>
    public void WriteOfferDiscount(OrderDto order)
    {
        if (order.Id == 0)
            return;

        lock (_gate)
        {
            using var db = Open();
            // The DTO's totals and offer_id are written as given. Nothing is recomputed here, so
            // the caller must have applied the offer first.
            Exec(db, """
UPDATE orders SET
  subtotal = $sub,
  discount_pct = $dp,
  discount_amt = $da,
  tax_amt = $ta,
  total = $tot,
  offer_id = $offer
WHERE id = $id
""",
                ("$sub", order.Subtotal),
                ("$dp", order.DiscountPct),
                ("$da", order.DiscountAmt),
                ("$ta", order.TaxAmt),
                ("$tot", order.Total),
                ("$offer", order.OfferId),
                ("$id", order.Id));
        }
    }

    public void SetOrderStatus(int orderId, string status)
    {
        if (orderId == 0 || string.IsNullOrWhiteSpace(status))
            return;

        lock (_gate)
        {
            using var db = Open();
            // The status is trimmed and lowercased so it matches the lowercase literals the
            // queries filter on. For example, " Hold " becomes 'hold' and then shows up in
            // LoadHeldOrders.
            Exec(db, "UPDATE orders SET status = $s WHERE id = $id",
                ("$s", status.Trim().ToLowerInvariant()),
                ("$id", orderId));
        }
    }

    public List<OrderDto> LoadHeldOrders()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Held orders come newest first, unlike the oldest-first open lists.
            cmd.CommandText = """
SELECT id FROM orders
WHERE status = 'hold'
ORDER BY opened_at DESC, id DESC
""";
            using var reader = cmd.ExecuteReader();
            var ids = new List<int>();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            reader.Close();

            var list = new List<OrderDto>();
            foreach (var id in ids)
            {
                var order = LoadOrder(id);
                if (order is not null)
                    list.Add(order);
            }

            return list;
        }
    }

    /// <summary>Keep one open ticket per order or table (newer id as canonical) when duplicates exist in the ledger.</summary>
    private static List<OrderDto> CollapseDuplicateOpens(List<OrderDto> orders)
    {
        // Each order is checked against the tickets kept so far with a linear scan. The first
        // match found decides the group.
        var collapsed = new List<OrderDto>();
        foreach (var order in orders)
        {
            var index = collapsed.FindIndex(existing => SameOpenOrder(existing, order));
            if (index < 0)
            {
                collapsed.Add(order);
                continue;
            }

            // A preferred duplicate replaces the kept one in its slot, so the group keeps the
            // position of its first ticket.
            if (PreferOpenOrder(order, collapsed[index]))
                collapsed[index] = order;
        }

        return collapsed;
    }

    private static bool SameOpenOrder(OrderDto left, OrderDto right)
    {
        // Tickets count as the same when they share a non-zero Id, a trimmed OrderNo compared
        // without case, or a positive table number. For example, ids 10 and 12 on table 4 collapse
        // to 12, kept in 10's slot.
        if (left.Id != 0 && left.Id == right.Id)
            return true;

        if (!string.IsNullOrWhiteSpace(left.OrderNo) &&
            string.Equals(left.OrderNo.Trim(), right.OrderNo.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        var tableNo = left.TableNo ?? 0;
        return tableNo > 0 && tableNo == (right.TableNo ?? 0);
    }

    private static bool PreferOpenOrder(OrderDto candidate, OrderDto current)
    {
        // For the same id, the ticket whose status ranks higher under OrderStatusRank wins. A tie
        // keeps the current ticket.
        if (candidate.Id == current.Id)
            return OrderStatusRank(candidate.Status) > OrderStatusRank(current.Status);

        // Otherwise the larger id wins. For example, 12 beats 10, and 3 beats -7.
        return candidate.Id > current.Id;
    }

    /// <summary>Running/printed tickets with kitchen lines still in the open KDS lanes.</summary>
    public List<OrderDto> LoadKitchenOrders()
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // An order is listed only if at least one non-void line is in an open kitchen lane. A
            // NULL status counts as 'queued'.
            cmd.CommandText = """
SELECT o.id FROM orders o
WHERE o.status IN ('running', 'printed')
  AND EXISTS (
    SELECT 1 FROM order_items oi
    WHERE oi.order_id = o.id AND oi.is_void = 0
      AND LOWER(COALESCE(oi.kitchen_status, 'queued')) IN ('queued', 'cooking', 'held', 'ready', 'pending')
  )
ORDER BY o.opened_at ASC, CASE WHEN o.id < 0 THEN -o.id ELSE o.id END ASC
""";
            using var reader = cmd.ExecuteReader();
            var ids = new List<int>();
            while (reader.Read())
                ids.Add(reader.GetInt32(0));
            reader.Close();

            var list = new List<OrderDto>();
            foreach (var id in ids)
            {
                var order = LoadOrder(id);
                if (order is not null)
                    list.Add(order);
            }

            return list;
        }
    }

    /// <summary>Mark an order's open kitchen lines served and acknowledge its queued KOT tickets.</summary>
    public void MarkKitchenItemsServed(int orderId)
    {
        lock (_gate)
        {
            using var db = Open();
            // NULL and blank statuses count as open here too, so they are also set to 'served'.
            // Lines already 'served' or 'done' are left as they are.
            Exec(db, """
UPDATE order_items
SET kitchen_status = 'served'
WHERE order_id = $id AND is_void = 0
  AND (
    kitchen_status IS NULL OR TRIM(kitchen_status) = ''
    OR LOWER(kitchen_status) IN ('queued', 'cooking', 'held', 'ready', 'pending')
  )
""",
                ("$id", orderId));
            // Every queued KOT ticket for the order is acknowledged along with its lines.
            Exec(db, """
UPDATE kot_dispatch
SET status = 'acked'
WHERE order_id = $id AND status = 'queued'
""",
                ("$id", orderId));
            // The sync revision is bumped once, after both updates.
            BumpSyncRevision(db);
        }
    }

    /// <summary>Counter-side fulfillment for one queued KOT ticket.</summary>
    public void CompleteKotDispatch(int dispatchId)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT order_id, items_json, status
FROM kot_dispatch WHERE id = $id
""";
            cmd.Parameters.AddWithValue("$id", dispatchId);
            using var reader = cmd.ExecuteReader();
            // An unknown dispatch id throws instead of returning quietly.
            if (!reader.Read())
                throw new InvalidOperationException("KOT ticket not found.");

            var orderId = reader.GetInt32(0);
            var itemsJson = reader.IsDBNull(1) ? "" : reader.GetString(1);
            var status = reader.GetString(2);
            reader.Close();

            // A ticket that is no longer 'queued' is left alone, so a repeated call changes
            // nothing.
            if (!status.Equals("queued", StringComparison.OrdinalIgnoreCase))
                return;

            List<OrderLineDto> lines = new();
            if (!string.IsNullOrWhiteSpace(itemsJson))
            {
                // Malformed JSON gives an empty line list. The ticket is still acknowledged, but
                // no lines are served.
                try
                {
                    lines = JsonSerializer.Deserialize<List<OrderLineDto>>(itemsJson, Json) ?? new();
                }
                catch
                {
                    lines = new();
                }
            }

            // The ticket is acknowledged before its lines are updated.
            Exec(db, "UPDATE kot_dispatch SET status = 'acked' WHERE id = $id", ("$id", dispatchId));

            foreach (var line in lines)
            {
                // A line with an id updates only that row, and only while it is open and not void.
                if (line.Id != 0)
                {
                    Exec(db, """
UPDATE order_items
SET kitchen_status = 'served'
WHERE id = $id AND order_id = $oid AND is_void = 0
  AND LOWER(COALESCE(kitchen_status, 'queued')) IN ('queued', 'cooking', 'held', 'ready', 'pending')
""",
                        ("$id", line.Id),
                        ("$oid", orderId));
                    continue;
                }

                // A line without an id is matched by item, by variant (NULL counts as 0), and by a
                // trimmed note compared without case. The newest open row that matches is served.
                // Each JSON line serves one row, so two identical lines serve two rows.
                Exec(db, """
UPDATE order_items
SET kitchen_status = 'served'
WHERE id = (
    SELECT id FROM order_items
    WHERE order_id = $oid AND is_void = 0
      AND item_id = $iid
      AND COALESCE(variant_id, 0) = COALESCE($vid, 0)
      AND LOWER(TRIM(COALESCE(note, ''))) = LOWER(TRIM(COALESCE($note, '')))
      AND LOWER(COALESCE(kitchen_status, 'queued')) IN ('queued', 'cooking', 'held', 'ready', 'pending')
    ORDER BY id DESC
    LIMIT 1
)
""",
                    ("$oid", orderId),
                    ("$iid", line.ItemId),
                    ("$vid", line.VariantId ?? (object)DBNull.Value),
                    ("$note", string.IsNullOrWhiteSpace(line.Note) ? "" : line.Note!));
            }

            // The revision is bumped even when no lines were parsed.
            BumpSyncRevision(db);
        }
    }

}
