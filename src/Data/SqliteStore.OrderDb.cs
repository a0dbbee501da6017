/*
 * Order storage on SQLite for this partial store. Lookups turn a typed order number, bill fragment
 * or KOT number into a local order id. Writes save whole orders or just their lines, record
 * payments and cancellations, and in the enqueue variants add a cloud outbox row inside the same
 * transaction. Every database touch runs under the shared `_gate` lock on a freshly opened
 * connection, and each write bumps the sync revision. `SaveOrderIfStronger` and
 * `AdoptCloudOrderId` decide whether an order coming back from the cloud may overwrite or take
 * over a local one.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using evvoVik.Bridge;

namespace evvoVik.Data;

/// <summary>Order persistence on SQLite.</summary>
public sealed partial class SqliteStore
{
    public int? FindOrderIdByNo(string orderNo)
    {
        // A null or whitespace-only number gives null without touching the database; the match
        // ignores case but not inner spaces.
        var needle = (orderNo ?? "").Trim();
        if (needle.Length == 0) return null;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id FROM orders WHERE order_no = $n COLLATE NOCASE LIMIT 1";
            cmd.Parameters.AddWithValue("$n", needle);
            // SQLite hands integer columns back as long, so that case is narrowed to int; no row
            // or a NULL id falls through to null.
            return cmd.ExecuteScalar() switch
            {
                int value => value,
                long value => (int)value,
                _ => null
            };
        }
    }

    /// <summary>
    /// Staff ko aksar bill no aadhaa aata hai.
    /// Compare spaces strip karke (poora ya aakhri hissa).
    /// </summary>
    public int? FindOrderIdByBill(string bill)
    {
        // Spaces are stripped and case is folded on both sides, so a typed "inv 42" is compared as
        // "INV42".
        var needle = (bill ?? "").Trim().ToUpperInvariant().Replace(" ", "");
        if (needle.Length == 0) return null;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // The LIKE arm is a suffix match: needle "0042" finds stored "INV 0042". When several
            // orders end the same way, ORDER BY id DESC picks the newest.
            cmd.CommandText =
                @"SELECT id FROM orders
WHERE REPLACE(UPPER(COALESCE(order_no, '')), ' ', '') = $n
   OR REPLACE(UPPER(COALESCE(order_no, '')), ' ', '') LIKE '%' || $n
ORDER BY id DESC
LIMIT 1";
            cmd.Parameters.AddWithValue("$n", needle);
            return cmd.ExecuteScalar() switch
            {
                int value => value,
                long value => (int)value,
                _ => null
            };
        }
    }

    public int? FindOrderIdByKot(string kot)
    {
        // Only the digits are kept, so "KOT-12" becomes ticket 12. A digit run too long for int
        // fails TryParse, and "000" parses to 0; both give null.
        var digitsOnly = new string((kot ?? "").Where(char.IsDigit).ToArray());
        if (digitsOnly.Length == 0 || !int.TryParse(digitsOnly, out var ticket) || ticket <= 0)
            return null;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Tickets with order_id 0 are skipped, and the newest ticket row with that number
            // wins.
            cmd.CommandText =
                @"SELECT order_id FROM kot_tickets
WHERE ticket_no = $n AND order_id <> 0
ORDER BY id DESC
LIMIT 1";
            cmd.Parameters.AddWithValue("$n", ticket);
            return cmd.ExecuteScalar() switch
            {
                int value => value,
                long value => (int)value,
                _ => null
            };
        }
    }

    public void SaveOrder(OrderDto order, string? idempotencyKey = null)
    {
        // The stored copy is read before the write so `NoteItemEdit` can compare old and new lines
        // afterwards. A new order (Id 0) has no previous copy.
        var previous = order.Id == 0 ? null : LoadOrder(order.Id);
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            WriteOrder(db, order);
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
                InsertIdempotency(db, idempotencyKey, "order", order.Id);
            BumpSyncRevision(db);
            tx.Commit();
        }
        // Runs after the commit and outside the lock, so the edit note never rolls back or delays
        // the save.
        NoteItemEdit(previous, order);
    }

    public void ReplaceOrderLines(OrderDto order)
    {
        // Orders that were never saved have no row to update, so nothing is written.
        if (order.Id == 0) return;
        var previous = LoadOrder(order.Id);
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            Exec(db, @"UPDATE orders SET
  subtotal = $sub,
  discount_pct = $dp,
  discount_amt = $da,
  tax_pct = $tp,
  tax_amt = $ta,
  delivery_charge = $dc,
  total = $tot
WHERE id = $id",
                ("$sub", order.Subtotal), ("$dp", order.DiscountPct), ("$da", order.DiscountAmt),
                ("$tp", order.TaxPct), ("$ta", order.TaxAmt), ("$dc", order.DeliveryCharge),
                ("$tot", order.Total), ("$id", order.Id));

            // Kitchen statuses are read before the lines are deleted, so lines that are written
            // again can keep their kitchen progress through `ResolveKitchenStatus`.
            var existingKitchenStatus = ReadKitchenStatus(db, order.Id);
            Exec(db, "DELETE FROM order_items WHERE order_id = $id", ("$id", order.Id));
            // Tracks ids used in this rewrite. An incoming id of 0 or a repeat, such as two lines
            // both carrying id 7, gets a fresh id, so no two inserted rows share an id.
            var reusedIds = new HashSet<int>();
            foreach (var line in order.Items)
            {
                var lineId = line.Id > 0 ? line.Id : NextLocalIdUnlocked(db, "order_items");
                while (lineId == 0 || !reusedIds.Add(lineId))
                    lineId = NextLocalIdUnlocked(db, "order_items");
                // The chosen id is written back onto the DTO, so the caller sees the ids the rows
                // were stored under.
                line.Id = lineId;
                var kitchenStatus = ResolveKitchenStatus(line, existingKitchenStatus);
                var meta = ItemLabels(db, line.ItemId);
                Exec(db, @"INSERT INTO order_items (id, order_id, item_id, variant_id, name, variant_name, unit_price, qty, note, is_void, kitchen_status, category_name, group_name)
VALUES ($id,$oid,$iid,$vid,$n,$vn,$p,$q,$note,0,$ks,$cat,$grp)",
                    ("$id", lineId), ("$oid", order.Id), ("$iid", line.ItemId), ("$vid", (object?)line.VariantId ?? DBNull.Value),
                    ("$n", Req(line.Name, "Item")), ("$vn", (object?)line.VariantName ?? DBNull.Value),
                    ("$p", line.Price), ("$q", line.Qty),
                    ("$note", string.IsNullOrWhiteSpace(line.Note) ? DBNull.Value : line.Note),
                    ("$ks", string.IsNullOrWhiteSpace(kitchenStatus) ? "queued" : kitchenStatus),
                    ("$cat", meta.Category), ("$grp", meta.Group));
                // The loose quantity, unit and rate go in as a separate update on the row just
                // inserted; a null unit is stored as an empty string.
                WriteLoose(db, lineId, line);
            }
            StampBillTax(db, order);
            BumpSyncRevision(db);
            tx.Commit();
        }

        NoteItemEdit(previous, order);
    }

    private static void WriteLoose(SqliteConnection db, int lineId, OrderLineDto line)
    {
        Exec(db,
            @"UPDATE order_items
SET loose_qty = $q, loose_unit = $u, loose_rate = $r
WHERE id = $id",
            ("$q", line.LooseQty),
            ("$u", line.LooseUnit ?? ""),
            ("$r", line.LooseRate),
            ("$id", lineId));
    }

    /// <summary>Sirf items badle hon to "item edit" likho (tax/total change ya new order pe nahi).</summary>
    private void NoteItemEdit(OrderDto? previous, OrderDto next)
    {
        try
        {
            // A missing or empty previous order counts as a new order, so nothing is logged.
            if (previous is null || previous.Items.Count == 0) return;
            if (SameItemLines(previous.Items, next.Items)) return;

            // These are plain price×qty sums, so they exclude tax, discount and delivery charge.
            var oldTotal = previous.Items.Sum(l => l.Price * l.Qty);
            var newTotal = next.Items.Sum(l => l.Price * l.Qty);
            // Orders without a number are labelled "Bill" plus their id.
            var bill = string.IsNullOrWhiteSpace(previous.OrderNo) ? "Bill " + previous.Id : previous.OrderNo;
            KeepOwnerData(
                "edited",
                "Orders",
                bill,
                ItemEditDetail(previous.Items, next.Items),
                oldTotal,
                newTotal);
        }
        catch { /* best-effort */ }
    }

    private static bool SameItemLines(IReadOnlyList<OrderLineDto> before, IReadOnlyList<OrderLineDto> after)
    {
        // Lines are compared as a multiset: fingerprints are sorted before comparing, so
        // reordering alone is not an edit.
        if (before.Count != after.Count) return false;
        var a = before.Select(ItemFinger).OrderBy(s => s, StringComparer.Ordinal).ToList();
        var b = after.Select(ItemFinger).OrderBy(s => s, StringComparer.Ordinal).ToList();
        return a.SequenceEqual(b);
    }

    /// <summary>
    /// Price is printed invariantly with up to two decimals, so 12.50 and 12.5 match. Fingerprints
    /// are name, qty and price, so lines differing only in note or variant id compare as equal.
    /// </summary>
    private static string ItemFinger(OrderLineDto line) =>
        (line.Name ?? "").Trim() + "|" + line.Qty + "|" + line.Price.ToString("0.##", CultureInfo.InvariantCulture);

    private static string ItemEditDetail(IReadOnlyList<OrderLineDto> before, IReadOnlyList<OrderLineDto> after)
    {
        // Multiset signature -> count. LINQ ToDictionary throws on duplicate orders with the same name/qty/price.
        var oldCounts = before.GroupBy(ItemFinger).ToDictionary(g => g.Key, g => g.Count());
        // Only key presence is used below. A fingerprint found on both sides is never listed, even
        // if how often it appears changed.
        var newCounts = after.GroupBy(ItemFinger).ToDictionary(g => g.Key, g => g.Count());
        // At most three entries are listed, removed lines first. Changing Tea from qty 1 to 2 at
        // ₹10 gives "Tea 1 × ₹10 removed, Tea 2 × ₹10".
        var bits = new List<string>();
        foreach (var line in before)
        {
            var finger = ItemFinger(line);
            if (newCounts.ContainsKey(finger))
                continue;
            if (bits.Count == 3) break;
            bits.Add(line.Name + " " + line.Qty + " × ₹" + line.Price.ToString("0.##") + " removed");
        }

        foreach (var line in after)
        {
            var finger = ItemFinger(line);
            if (oldCounts.ContainsKey(finger))
                continue;
            if (bits.Count == 3) break;
            bits.Add(line.Name + " " + line.Qty + " × ₹" + line.Price.ToString("0.##"));
        }

        // An empty string means every fingerprint appears on both sides.
        return bits.Count == 0 ? "" : string.Join(", ", bits);
    }

    public void SaveOrderIfStronger(OrderDto order)
    {
        // An incoming order without an id cannot be matched to a local row and is ignored.
        if (order.Id == 0) return;
        RememberOrderTokens(order);

        lock (_gate)
        {
            using var db = Open();
            var local = ReadOrderStatus(db, order.Id);
            var incoming = (order.Status ?? "").Trim().ToLowerInvariant();

            // A local order on hold is only overwritten by a cancel or a payment.
            if (string.Equals(local, "hold", StringComparison.OrdinalIgnoreCase) &&
                incoming is not ("cancelled" or "paid"))
                return;

            // Both checks below are skipped when no local row exists, because `local` is then null
            // and the incoming order is saved.
            if (incoming is not ("cancelled" or "paid") && local is "running" or "printed")
            {
                var localItems = CountOrderItems(db, order.Id);
                var localTotal = ReadOrderTotal(db, order.Id);
                // A zero total falls back to the line sum. Example: the local copy has 3 items
                // totalling ₹300 and the incoming one has 2 items; 3 > 2, so the local copy is
                // kept.
                var cloudTotal = order.Total > 0 ? order.Total : order.Items.Sum(i => i.Price * i.Qty);
                if (localItems > order.Items.Count || localTotal > cloudTotal)
                    return;
            }
        }

        // `SaveOrder` opens its own connection and takes `_gate` itself.
        SaveOrder(order);
    }

    public void SaveOrderAndEnqueue(OrderDto order, string method, string path, string? body,
        string idempotency, string? idempotencyKey = null)
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            WriteOrder(db, order);
            // The outbox row is only added when cloud persistence is on. The idempotency mapping
            // is written either way, so the same request can be found again.
            if (ShouldPersistCloudUnlocked())
                InsertOutbox(db, method, path, body, idempotency);
            InsertIdempotency(db, idempotency, "order", order.Id);
            // The second key is skipped when it equals the first, so the same key is never
            // inserted twice.
            if (!string.IsNullOrWhiteSpace(idempotencyKey) &&
                !string.Equals(idempotencyKey, idempotency, StringComparison.Ordinal))
                InsertIdempotency(db, idempotencyKey, "order", order.Id);
            BumpSyncRevision(db);
            tx.Commit();
        }
    }

    public OrderDto? FindOrderForOutbox(string? idempotency, string? body)
    {
        if (!string.IsNullOrWhiteSpace(idempotency))
        {
            // The idempotency mapping is tried first; the request body is only read when no
            // mapping exists.
            var id = FindIdempotency(idempotency);
            if (id is int orderId) return LoadOrder(orderId);
        }

        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var tableId = ReadJsonInt(doc.RootElement, "table_id");
            var tableNo = ReadJsonInt(doc.RootElement, "table_no");
            // A body with neither `table_id` nor `table_no` cannot be tied to a table.
            if (tableId == 0 && tableNo == 0) return null;
            return LoadLatestOrderForTable(tableId, tableNo);
        }
        catch
        {
            // A body that is not valid JSON, or any other failure while reading it, gives null.
            return null;
        }
    }

    public string? LatestPaymentMethod(int orderId)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = @"SELECT method FROM order_payments
WHERE order_id = $id
ORDER BY id DESC LIMIT 1";
            cmd.Parameters.AddWithValue("$id", orderId);
            var stored = cmd.ExecuteScalar();
            // Returns the method of the newest payment row; no payments or a NULL method gives
            // null.
            return stored is null or DBNull ? null : Convert.ToString(stored);
        }
    }

    public List<OrderPaymentDto> LoadOrderPayments(int orderId)
    {
        var list = new List<OrderPaymentDto>();
        if (orderId == 0) return list;
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Payments come back in insertion order; a NULL method becomes "" and a NULL amount
            // becomes 0.
            cmd.CommandText = "SELECT method, amount FROM order_payments WHERE order_id = $id ORDER BY id";
            cmd.Parameters.AddWithValue("$id", orderId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new OrderPaymentDto
                {
                    Method = reader.IsDBNull(0) ? "" : reader.GetString(0),
                    Amount = reader.IsDBNull(1) ? 0m : reader.GetDecimal(1)
                });
            }
        }
        return list;
    }

    public void AdoptCloudOrderId(int localId, OrderDto cloud)
    {
        if (cloud.Id == 0)
            return;

        // With no separate local id there is nothing to move, so the cloud copy only goes through
        // the strength check.
        if (localId == 0 || localId == cloud.Id)
        {
            SaveOrderIfStronger(cloud);
            return;
        }

        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            var localStatus = ReadOrderStatus(db, localId);
            var cloudStatus = ReadOrderStatus(db, cloud.Id);

            // The cloud id already has a local row, so the two rows are merged rather than
            // renamed.
            if (cloudStatus is not null)
            {
                if (DistinctOrder(ReadOrderNo(db, localId), ReadOrderNo(db, cloud.Id)) ||
                    DistinctOrder(ReadOrderNo(db, localId), cloud.OrderNo))
                {
                    // Different order numbers mean these are separate orders; both rows stay as
                    // they are and the empty transaction is committed.
                    tx.Commit();
                    return;
                }

                // Status is only raised: a local status with a higher rank replaces the status on
                // the cloud row.
                if (OrderStatusRank(localStatus) > OrderStatusRank(cloudStatus) && localStatus is not null)
                    Exec(db, "UPDATE orders SET status = $s WHERE id = $id", ("$s", localStatus), ("$id", cloud.Id));
                if (!string.IsNullOrWhiteSpace(cloud.OrderNo))
                    Exec(db, "UPDATE orders SET order_no = $n WHERE id = $id", ("$n", cloud.OrderNo), ("$id", cloud.Id));

                var cloudItems = CountOrderItems(db, cloud.Id);
                var localItems = CountOrderItems(db, localId);
                // The cloud row wins when it has items or the local row has none. Its KOT tickets
                // and dispatch rows are moved to the cloud id and the local row is cancelled.
                // Otherwise the local row stays as it is.
                if (cloudItems > 0 || localItems == 0)
                {
                    Exec(db, "UPDATE kot_tickets SET order_id = $n WHERE order_id = $o", ("$n", cloud.Id), ("$o", localId));
                    Exec(db, "UPDATE kot_dispatch SET order_id = $n WHERE order_id = $o", ("$n", cloud.Id), ("$o", localId));
                    Exec(db, "UPDATE orders SET status = 'cancelled' WHERE id = $id", ("$id", localId));
                }

                // Pending outbox requests that refer to the local id are rewritten to the cloud
                // id, whichever row won.
                RewriteOutboxOrderPaths(db, localId, cloud.Id);
                tx.Commit();
                return;
            }

            // No row exists under the cloud id, so the local order is renumbered to it.
            RemapOrderId(db, localId, cloud.Id);
            if (!string.IsNullOrWhiteSpace(cloud.OrderNo))
                Exec(db, "UPDATE orders SET order_no = $n WHERE id = $id", ("$n", cloud.OrderNo), ("$id", cloud.Id));

            if (OrderStatusRank(localStatus) > OrderStatusRank(cloud.Status) && localStatus is not null)
                Exec(db, "UPDATE orders SET status = $s WHERE id = $id", ("$s", localStatus), ("$id", cloud.Id));

            RewriteOutboxOrderPaths(db, localId, cloud.Id);
            tx.Commit();
        }
    }

    public void PayOrderAndEnqueue(int orderId, string payment, decimal amount,
        string path, string body, string idempotency, string? idempotencyKey = null, decimal roundOff = 0)
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            // The payment row and the paid status go in one transaction, so an order is never
            // marked paid without its payment row, or the other way round.
            Exec(db, @"INSERT INTO order_payments (order_id, method, amount, paid_at) VALUES ($o,$m,$a,$t)",
                ("$o", orderId), ("$m", payment), ("$a", amount), ("$t", DateTime.Now.ToString("o")));
            Exec(db, @"UPDATE orders SET status = 'paid', paid_at = $t, round_off = $r WHERE id = $id",
                ("$t", DateTime.Now.ToString("o")),
                ("$r", roundOff),
                ("$id", orderId));
            if (ShouldPersistCloudUnlocked())
                InsertOutbox(db, "POST", path, body, idempotency);
            // Only the optional key is mapped here; the outbox idempotency token is not recorded
            // in the idempotency table.
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
                InsertIdempotency(db, idempotencyKey, "order", orderId);
            BumpSyncRevision(db);
            tx.Commit();
        }
    }

    /// <summary>Queue a kitchen status change to cloud.</summary>
    public void EnqueueKitchenStatus(int orderId, string status, string? body = null)
    {
        // Without an order id or a claimed restaurant there is no cloud order to update.
        if (orderId <= 0 || !HasClaimedRestaurant) return;
        var path = $"/orders/{orderId}/kitchen";
        // The tick count makes every key unique, so each status change is queued separately even
        // when it repeats.
        var key = "kitchen:" + status + ":" + orderId + ":" + DateTime.UtcNow.Ticks;
        lock (_gate)
        {
            using var db = Open();
            // No transaction is opened here; the revision is bumped even when the outbox row is
            // skipped.
            if (ShouldPersistCloudUnlocked())
                InsertOutbox(db, "POST", path, body, key);
            BumpSyncRevision(db);
        }
    }

    public void CancelOrderAndEnqueue(int orderId, string path, string body, string idempotency, string? idempotencyKey = null)
    {
        lock (_gate)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            Exec(db, "UPDATE orders SET status = 'cancelled' WHERE id = $id", ("$id", orderId));
            if (ShouldPersistCloudUnlocked())
                InsertOutbox(db, "POST", path, body, idempotency);
            if (!string.IsNullOrWhiteSpace(idempotencyKey))
                InsertIdempotency(db, idempotencyKey, "order", orderId);
            BumpSyncRevision(db);
            tx.Commit();
        }
    }

    public OrderDto? LoadOpenOrder(int tableId, int tableNo)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // A nonzero table id takes precedence; the table number is only matched when the id is
            // 0.
            if (tableId > 0 || tableNo > 0)
            {
                // Among open orders on the table, the one with the most non-void lines wins, then
                // running before printed before the rest, then the newest. Example: an empty
                // running order and a printed order with 3 lines gives the printed one.
                cmd.CommandText = @"SELECT o.id FROM orders o
LEFT JOIN tables t ON t.id = o.table_id
WHERE o.status IN ('running','printed','pending','hold')
  AND (
        ($tid != 0 AND o.table_id = $tid)
     OR ($tid = 0 AND $n != 0 AND o.table_no = $n)
  )
ORDER BY (
         SELECT COUNT(*) FROM order_items oi
         WHERE oi.order_id = o.id AND oi.is_void = 0
     ) DESC,
     CASE o.status WHEN 'running' THEN 0 WHEN 'printed' THEN 1 ELSE 2 END,
     o.id DESC
LIMIT 1";
                cmd.Parameters.AddWithValue("$tid", tableId);
                cmd.Parameters.AddWithValue("$n", tableNo);
            }
            else
            {
                // With no table given, the newest open parcel, delivery or pickup order without a
                // table is returned; orders on hold are left out here.
                cmd.CommandText = @"SELECT o.id FROM orders o
WHERE o.table_id IS NULL AND o.type IN ('parcel','delivery','pickup')
  AND o.status IN ('running','printed','pending')
ORDER BY o.id DESC LIMIT 1";
            }
            var id = cmd.ExecuteScalar();
            return id is null ? null : LoadOrder(Convert.ToInt32(id));
        }
    }
}
