/*
 * Saves orders into a local SQLite database and provides the small helpers those writes rely on.
 * WriteOrder reconciles an incoming OrderDto with the stored row: it keeps the saved table seat,
 * keeps a higher-ranked stored status, and protects stored totals and lines when a save carries no
 * items. It then upserts the order, rebuilds its line items, records KOT numbers and stamps the
 * tax flag. Every statement runs through Exec, which also bumps a catalogue revision counter when
 * the SQL text names a catalogue table. Other helpers open connections, move a local order id to a
 * server id across dependent tables and outbox paths, queue outbox and idempotency rows, and
 * choose the data file at startup.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using evvoVik.Bridge;
using evvoVik.Models;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// Changes the passed order in place (seat, status, total, line ids), so after the call the
    /// caller sees the values that were actually stored. It has three exits: a header-only update,
    /// a status-only update, or a full upsert that rebuilds the lines.
    /// </summary>
    private void WriteOrder(SqliteConnection db, OrderDto order)
    {
        // Pickup, parcel and delivery orders never keep a seat, whatever the save sent.
        if (IsCounterOrder(order.Type))
        {
            order.TableId = null;
            order.TableNo = 0;
        }
        else if ((!order.TableId.HasValue || order.TableId.Value == 0)
            && ReadOrderSeat(db, order.Id) is { TableId: not 0 } seat
            && (!order.TableNo.HasValue || order.TableNo.Value == 0 || order.TableNo.Value == seat.TableNo))
        {
            // Saves can omit table fields; keep the persisted seat attached to the order.
            order.TableId = seat.TableId;
            // The stored seat is only restored when the incoming table number is missing, zero or
            // equal to the stored one. For example, stored 7/12 with incoming 0/0 becomes 7/12,
            // while incoming 0/5 leaves the seat unrestored.
            if (!order.TableNo.HasValue || order.TableNo.Value == 0)
                order.TableNo = seat.TableNo;
        }

        // Status can only move up by rank. If the stored status outranks the incoming one, the
        // stored value wins. A missing row gives null, so new orders keep their own status.
        var existingStatus = ReadOrderStatus(db, order.Id);
        if (OrderStatusRank(existingStatus) > OrderStatusRank(order.Status) && existingStatus != null)
            order.Status = existingStatus;

        // Used only by the zero-value guard below; the lines are priced at Price × Qty.
        var itemSum = order.Items.Sum(i => i.Price * i.Qty);
        var persistedTotal = ReadOrderTotal(db, order.Id);
        var persistedItems = CountOrderItems(db, order.Id);
        // A save with no lines against an order that still has non-void stored lines is treated as
        // a header update. Its stored items are left alone rather than deleted.
        if (order.Items.Count == 0 && persistedItems > 0)
        {
            // Handing back the persisted total keeps the DTO consistent with the row. In the SQL,
            // null elapsed keeps the stored value, an empty string clears it, and total only
            // changes when positive.
            if (order.Total <= 0)
                order.Total = persistedTotal;
            Exec(db,
                """
                UPDATE orders
                SET status = $st,
                    printed_at = $pa,
                    elapsed = CASE WHEN $el IS NULL THEN elapsed WHEN $el = '' THEN NULL ELSE $el END,
                    total = CASE WHEN $tot > 0 THEN $tot ELSE total END
                WHERE id = $id
                """,
                ("$st", Req(order.Status, "running")),
                ("$pa", !string.IsNullOrWhiteSpace(order.PrintedAt) ? OrderClock.Normalize(order.PrintedAt) : DBNull.Value),
                ("$el", order.Elapsed is null ? DBNull.Value : order.Elapsed),
                ("$tot", order.Total),
                ("$id", order.Id));
            // KOT numbers are still linked on this path, but StampBillTax is not run.
            RememberKotNumbers(db, order);
            return;
        }
        // Guards against a save that would zero a priced order, for example no stored lines, no
        // incoming value and a stored total of 250. Status, print time and elapsed are updated,
        // and total and lines are kept.
        if (order.Total <= 0 && itemSum <= 0 && persistedTotal > 0)
        {
            Exec(db,
                """
                UPDATE orders
                SET status = $st,
                    printed_at = $pa,
                    elapsed = CASE WHEN $el IS NULL THEN elapsed WHEN $el = '' THEN NULL ELSE $el END
                WHERE id = $id
                """,
                ("$st", Req(order.Status, "running")),
                ("$pa", !string.IsNullOrWhiteSpace(order.PrintedAt) ? OrderClock.Normalize(order.PrintedAt) : DBNull.Value),
                ("$el", order.Elapsed is null ? DBNull.Value : order.Elapsed),
                ("$id", order.Id));
            // Reflects the stored total back to the caller, as in the header-only path.
            order.Total = persistedTotal;
            return;
        }

        // On conflict, outlet_id, type and opened_at keep their first values. Waiter, captain,
        // collector and print time keep their old values when the save sends blanks, because
        // blanks are bound as NULL and COALESCE falls back.
        Exec(db,
            """
            INSERT INTO orders (id, outlet_id, order_no, table_id, table_no, type, channel, status, opened_at,
                                printed_at, elapsed,
                                subtotal, discount_pct, discount_amt, tax_pct, tax_amt, delivery_charge, total,
                                waiter_name, collected_by, captain_code)
            VALUES ($id,$o,$no,$tid,$tno,$type,$ch,$st,$at,$pa,$el,$sub,$dp,$da,$tp,$ta,$dc,$tot,$w,$cb,$cc)
            ON CONFLICT(id) DO UPDATE SET
              status = excluded.status, table_id = excluded.table_id, table_no = excluded.table_no,
              subtotal = excluded.subtotal,
              discount_pct = excluded.discount_pct, discount_amt = excluded.discount_amt,
              tax_pct = excluded.tax_pct, tax_amt = excluded.tax_amt,
              delivery_charge = excluded.delivery_charge, total = excluded.total,
              order_no = excluded.order_no, channel = excluded.channel,
              waiter_name = COALESCE(excluded.waiter_name, orders.waiter_name),
              captain_code = COALESCE(excluded.captain_code, orders.captain_code),
              collected_by = COALESCE(excluded.collected_by, orders.collected_by),
              printed_at = COALESCE(excluded.printed_at, orders.printed_at),
              elapsed = CASE
                WHEN excluded.elapsed IS NULL THEN orders.elapsed
                WHEN excluded.elapsed = '' THEN NULL
                ELSE excluded.elapsed
              END
            """,
            ("$id", order.Id),
            ("$o", AppSettings.OutletId),
            ("$no", Req(order.OrderNo, "LOCAL")),
            ("$tid", (object?)order.TableId ?? DBNull.Value),
            ("$tno", (object?)order.TableNo ?? DBNull.Value),
            ("$type", Req(order.Type, "dine_in")),
            ("$ch", Req(order.Channel, "pos")),
            ("$st", Req(order.Status, "running")),
            ("$at", OrderClock.Normalize(order.OpenedAt)),
            ("$pa", !string.IsNullOrWhiteSpace(order.PrintedAt) ? OrderClock.Normalize(order.PrintedAt) : DBNull.Value),
            ("$el", (object?)order.Elapsed ?? DBNull.Value),
            ("$sub", order.Subtotal),
            ("$dp", order.DiscountPct),
            ("$da", order.DiscountAmt),
            ("$tp", order.TaxPct),
            ("$ta", order.TaxAmt),
            ("$dc", order.DeliveryCharge),
            ("$tot", order.Total),
            ("$w", !string.IsNullOrWhiteSpace(order.WaiterName) ? order.WaiterName : DBNull.Value),
            ("$cb", !string.IsNullOrWhiteSpace(order.CollectedBy) ? order.CollectedBy : DBNull.Value),
            ("$cc", !string.IsNullOrWhiteSpace(order.CaptainCode) ? order.CaptainCode.Trim() : DBNull.Value));

        // Read before the delete below so each rebuilt line can carry over the kitchen status its
        // earlier row had.
        var kitchenByItem = ReadKitchenStatus(db, order.Id);
        // Line items belong to the order. Replace on every save so voids/edits
        // cannot leave ghost KOT lines or duplicate millis-based ids.
        Exec(db, "DELETE FROM order_items WHERE order_id = $id", ("$id", order.Id));
        // Tracks ids used in this save so two incoming lines can never be written with the same
        // id.
        var usedIds = new HashSet<int>();
        foreach (var item in order.Items)
        {
            // Lines without a positive id get a fresh negative local id. A repeated or zero id is
            // replaced the same way. Each insert lowers MIN(id), so the next call yields a lower
            // number.
            var lineId = item.Id > 0 ? item.Id : NextLocalIdUnlocked(db, "order_items");
            while (lineId == 0 || !usedIds.Add(lineId))
                lineId = NextLocalIdUnlocked(db, "order_items");
            // Writes the chosen id back so the caller's items match the stored rows.
            item.Id = lineId;

            // Lines with no resolved kitchen status are stored as "queued".
            var kitchen = ResolveKitchenStatus(item, kitchenByItem);
            // Category and group names are copied onto the line at save time, so later menu edits
            // do not change past orders.
            var (cat, grp) = ItemLabels(db, item.ItemId);
            // Every rebuilt line is inserted with is_void = 0.
            Exec(db,
                """
                INSERT INTO order_items (id, order_id, item_id, variant_id, name, variant_name, unit_price, qty, note, is_void, kitchen_status, category_name, group_name)
                VALUES ($id,$oid,$iid,$vid,$n,$vn,$p,$q,$note,0,$ks,$cat,$grp)
                """,
                ("$id", lineId),
                ("$oid", order.Id),
                ("$iid", item.ItemId),
                ("$vid", (object?)item.VariantId ?? DBNull.Value),
                ("$n", Req(item.Name, "Item")),
                ("$vn", (object?)item.VariantName ?? DBNull.Value),
                ("$p", item.Price),
                ("$q", item.Qty),
                ("$note", !string.IsNullOrWhiteSpace(item.Note) ? item.Note : DBNull.Value),
                ("$ks", string.IsNullOrWhiteSpace(kitchen) ? "queued" : kitchen),
                ("$cat", cat),
                ("$grp", grp));
            WriteLoose(db, lineId, item);
        }

        // Runs after the lines exist, then the tax flag is set from the final DTO values.
        RememberKotNumbers(db, order);
        StampBillTax(db, order);
    }

    /// <summary>
    /// Sets orders.tax_on to 1 when either the tax amount or the tax percentage is above 0.004. For
    /// example, TaxAmt 0.003 with TaxPct 0 gives 0, and TaxPct 5 gives 1. An order with id 0 is
    /// skipped.
    /// </summary>
    private static void StampBillTax(SqliteConnection db, OrderDto order)
    {
        if (order.Id == 0)
            return;
        var taxOn = order.TaxAmt > 0.004m || order.TaxPct > 0.004m ? 1 : 0;
        Exec(db, "UPDATE orders SET tax_on = $on WHERE id = $id",
            ("$on", taxOn),
            ("$id", order.Id));
    }

    /// <summary>Link KOT print numbers (e.g. R-04) to the live order — not only after bill print.</summary>
    private static void RememberKotNumbers(SqliteConnection db, OrderDto order)
    {
        // An order with no id or no KOT numbers writes nothing.
        if (order.Id == 0 || order.KotNumbers is not { Count: > 0 } numbers)
            return;
        // Times are stored in round-trip "o" format.
        static string SqlTime(DateTime value) => value.ToString("o");
        var issuedAt = SqlTime(DateTime.Now);
        // The ticket time is the order's opening time, parsed with the current culture and then
        // invariant culture. If both parses fail, it stays as the current local time.
        if (DateTime.TryParse(order.OpenedAt, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var opened)
            || DateTime.TryParse(order.OpenedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out opened))
            issuedAt = SqlTime(opened);
        // Zero, negative and repeated numbers are dropped, so each positive number is stored at
        // most once per call.
        foreach (var number in numbers.Where(n => n > 0).Distinct())
            StoreKotTicket(db, order.Id, number, null, issuedAt);
    }

    /// <summary>
    /// Returns the menu item's category name and category group. Both are empty for item ids of 0
    /// or below, for an unknown item, or for an item without a category.
    /// </summary>
    private static (string Category, string Group) ItemLabels(SqliteConnection db, int itemId)
    {
        if (itemId <= 0)
            return ("", "");
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            SELECT COALESCE(c.name, ''), COALESCE(c.group_name, '')
            FROM menu_items mi
            LEFT JOIN menu_categories c ON c.id = mi.category_id
            WHERE mi.id = $id
            """;
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetString(0), r.GetString(1)) : ("", "");
    }

    private static int CountOrderItems(SqliteConnection db, int orderId)
    {
        using var cmd = db.CreateCommand();
        // Void lines are not counted, so an order whose stored lines are all void counts as 0 and
        // its header-only save falls through to the later paths.
        cmd.CommandText = "SELECT COUNT(*) FROM order_items WHERE order_id = $id AND is_void = 0";
        cmd.Parameters.AddWithValue("$id", orderId);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    private static decimal ReadOrderTotal(SqliteConnection db, int orderId)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT total FROM orders WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", orderId);
        var v = cmd.ExecuteScalar();
        // A missing row or a NULL total reads as 0.
        return v is null or DBNull ? 0m : Convert.ToDecimal(v);
    }

    private static string? ReadOrderStatus(SqliteConnection db, int orderId)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT status FROM orders WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", orderId);
        var v = cmd.ExecuteScalar();
        // Null means the order has no stored row or no stored status.
        return v is null or DBNull ? null : Convert.ToString(v);
    }

    private static string? ReadOrderNo(SqliteConnection db, int orderId)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "SELECT order_no FROM orders WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", orderId);
        var v = cmd.ExecuteScalar();
        return v is null or DBNull ? null : Convert.ToString(v);
    }

    private static bool IsCounterOrder(string? type)
    {
        // Matching ignores case and surrounding whitespace, so " Delivery " counts as a counter
        // order.
        var t = (type ?? "").Trim().ToLowerInvariant();
        return t is "pickup" or "parcel" or "delivery";
    }

    /// <summary>
    /// True only when both numbers are non-blank and OrderNumbers.Same says they differ. A blank on
    /// either side never counts as distinct.
    /// </summary>
    private static bool DistinctOrder(string? left, string? right)
    {
        var a = (left ?? "").Trim();
        var b = (right ?? "").Trim();
        return a.Length > 0 && b.Length > 0
            && !evvoVik.Models.OrderNumbers.Same(a, b);
    }

    /// <summary>
    /// Matches by table id when it is non-zero, otherwise by table number. When both are 0, nothing
    /// matches and null is returned. Among matches, running beats printed, then pending, then paid,
    /// then any other status, and the newest id wins a tie.
    /// </summary>
    private OrderDto? LoadLatestOrderForTable(int tableId, int tableNo)
    {
        lock (_gate)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                SELECT o.id FROM orders o
                LEFT JOIN tables t ON t.id = o.table_id
                WHERE ($tid != 0 AND o.table_id = $tid)
                   OR ($tid = 0 AND $n != 0 AND o.table_no = $n)
                ORDER BY CASE o.status
                           WHEN 'running' THEN 0
                           WHEN 'printed' THEN 1
                           WHEN 'pending' THEN 2
                           WHEN 'paid' THEN 3
                           ELSE 4
                         END, o.id DESC
                LIMIT 1
                """;
            cmd.Parameters.AddWithValue("$tid", tableId);
            cmd.Parameters.AddWithValue("$n", tableNo);
            var id = cmd.ExecuteScalar();
            return id is null or DBNull ? null : LoadOrder(Convert.ToInt32(id));
        }
    }

    /// <summary>
    /// Moves every reference from the local order id to the server id. Child tables and idempotency
    /// keys of type 'order' are repointed first, and the orders row last.
    /// </summary>
    private static void RemapOrderId(SqliteConnection db, int localId, int cloudId)
    {
        Exec(db, "UPDATE order_items SET order_id = $n WHERE order_id = $o", ("$n", cloudId), ("$o", localId));
        Exec(db, "UPDATE order_payments SET order_id = $n WHERE order_id = $o", ("$n", cloudId), ("$o", localId));
        Exec(db, "UPDATE kot_tickets SET order_id = $n WHERE order_id = $o", ("$n", cloudId), ("$o", localId));
        Exec(db, "UPDATE kot_dispatch SET order_id = $n WHERE order_id = $o", ("$n", cloudId), ("$o", localId));
        Exec(db, "UPDATE idempotency_keys SET entity_id = $n WHERE entity_id = $o AND entity_type = 'order'", ("$n", cloudId), ("$o", localId));
        Exec(db, "UPDATE orders SET id = $n WHERE id = $o", ("$n", cloudId), ("$o", localId));
    }

    /// <summary>
    /// Rewrites queued request paths for the order. It matches the bare path, sub-paths and query
    /// strings, for example /orders/-3/pay becomes /orders/57/pay. Only PENDING or SENDING rows
    /// change, and a NULL status counts as PENDING.
    /// </summary>
    private static void RewriteOutboxOrderPaths(SqliteConnection db, int localId, int cloudId)
    {
        var oldPath = $"/orders/{localId}";
        var newPath = $"/orders/{cloudId}";
        Exec(db,
            """
            UPDATE outbox
            SET path = REPLACE(path, $from, $to)
            WHERE (path = $from OR path LIKE $sub OR path LIKE $query)
              AND COALESCE(status, 'PENDING') IN ('PENDING', 'SENDING')
            """,
            ("$from", oldPath),
            ("$to", newPath),
            ("$sub", oldPath + "/%"),
            ("$query", oldPath + "?%"));
    }

    /// <summary>
    /// Accepts a whole JSON number or a string that parses as an int. A missing property, a
    /// fractional or out-of-range number, or any other kind yields 0.
    /// </summary>
    private static int ReadJsonInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out var text))
            return text;
        return 0;
    }

    /// <summary>
    /// New outbox rows start as PENDING with zero attempts and a UTC creation time.
    /// </summary>
    private static void InsertOutbox(SqliteConnection db, string method, string path, string? body, string idempotency)
    {
        Exec(db,
            """
            INSERT INTO outbox (method, path, body, idempotency, created_at, status, attempt_count)
            VALUES ($m, $p, $b, $i, $c, 'PENDING', 0)
            """,
            ("$m", method),
            ("$p", path),
            ("$b", (object?)body ?? DBNull.Value),
            ("$i", idempotency),
            ("$c", DateTime.UtcNow.ToString("o")));
    }

    /// <summary>
    /// The first insert of a key wins; a later insert with the same key leaves the stored entity
    /// untouched.
    /// </summary>
    private static void InsertIdempotency(SqliteConnection db, string key, string entityType, int entityId)
    {
        Exec(db,
            """
            INSERT INTO idempotency_keys (key, entity_type, entity_id, created_at)
            VALUES ($k,$t,$id,$c)
            ON CONFLICT(key) DO NOTHING
            """,
            ("$k", key), ("$t", entityType), ("$id", entityId), ("$c", DateTime.UtcNow.ToString("o")));
    }

    /// <summary>Caller must hold <see cref="_gate"/>.</summary>
    private int NextLocalIdUnlocked(SqliteConnection db, string table)
    {
        // The table name is placed into the SQL text directly, so it must be a real table name.
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT COALESCE(MIN(id), 0) FROM {table}";
        var min = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        // Keeps local ids negative and below any existing id. For example, MIN 5 gives -1, MIN -4
        // gives -5, and an empty table gives -1.
        return Math.Min(min, 0) - 1;
    }

    /// <summary>
    /// Blank or whitespace-only values are replaced by the fallback.
    /// </summary>
    private static string Req(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Runs a one-parameter scalar query and returns "" when there is no row or the value is NULL.
    /// </summary>
    private static string ReadText(SqliteConnection db, string sql, string key, object value)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue(key, value ?? DBNull.Value);
        var scalar = cmd.ExecuteScalar();
        return scalar is null or DBNull ? "" : Convert.ToString(scalar) ?? "";
    }

    private static void WriteOwnerData(SqliteConnection db, string action, string area, string title, string detail, decimal? original = null, decimal? edited = null)
    {
        // The title falls back to the area, then to "Record", when blank.
        var subject = (title ?? "").Trim();
        if (subject.Length == 0)
            subject = string.IsNullOrWhiteSpace(area) ? "Record" : area.Trim();
        // Amounts are optional and stored as NULL when absent. The time is local wall-clock time
        // in "yyyy-MM-dd HH:mm:ss" form.
        Exec(
            db,
            "INSERT INTO owner_data_log (action, area, title, detail, at, original_amount, edited_amount) VALUES ($a,$r,$t,$d,$at,$o,$e)",
            ("$a", (action ?? "").Trim()), ("$r", (area ?? "").Trim()), ("$t", subject), ("$d", detail ?? ""),
            ("$at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), ("$o", original), ("$e", edited));
    }

    /// <summary>
    /// Null argument values are bound as DBNull. The catalogue revision is only bumped after the
    /// statement succeeds, because a throwing statement never reaches NoteCatalogWrite.
    /// </summary>
    private static void Exec(SqliteConnection db, string sql, params (string key, object? value)[] args)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (key, value) in args)
            cmd.Parameters.AddWithValue(key, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
        NoteCatalogWrite(sql);
    }

    /// <summary>Bumped after catalogue upserts so <see cref="CatalogCache"/> reloads only when data changed.</summary>
    internal int CatalogRevision => Volatile.Read(ref _catalogRev);

    /// <summary>
    /// Works from the SQL text alone, so any statement run through Exec that mentions menu_items,
    /// menu_categories, stock_items or employees advances the revision. Interlocked pairs with the
    /// Volatile.Read in CatalogRevision.
    /// </summary>
    private static void NoteCatalogWrite(string sql)
    {
        if (sql.Contains("menu_items", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("menu_categories", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("stock_items", StringComparison.OrdinalIgnoreCase)
            || sql.Contains("employees", StringComparison.OrdinalIgnoreCase))
            Interlocked.Increment(ref _catalogRev);
    }

    private SqliteConnection Open()
    {
        // Pooling is off, so disposing a connection closes the file handle.
        var db = new SqliteConnection($"Data Source={_path};Pooling=False");
        db.Open();
        using var pragma = db.CreateCommand();
        // Wait up to 3s on SQLITE_BUSY instead of throwing into the request handler.
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=3000; PRAGMA foreign_keys=OFF;";
        // Foreign keys are switched off on every connection, so order rows and their child rows
        // are not checked against each other.
        pragma.ExecuteNonQuery();
        return db;
    }

    private SqliteConnection OpenApp()
    {
        var db = new SqliteConnection($"Data Source={_appPath};Pooling=False");
        db.Open();
        return db;
    }

    /// <summary>
    /// Safe to run on every start: both tables are created only when absent.
    /// </summary>
    private void EnsureAppDb()
    {
        using var db = OpenApp();
        Exec(db, """
            CREATE TABLE IF NOT EXISTS kv (
              key TEXT PRIMARY KEY,
              value TEXT NOT NULL
            )
            """);
        Exec(db, """
            CREATE TABLE IF NOT EXISTS operator_index (
              username TEXT PRIMARY KEY COLLATE NOCASE,
              outlet_code TEXT NOT NULL,
              password_hash TEXT NOT NULL,
              pages TEXT NOT NULL,
              menus TEXT NOT NULL
            )
            """);
    }

    /// <summary>
    /// Startup order: first the saved data_file if it still exists, then a detected default file,
    /// then the remembered outlet's file, and finally the pending file. A saved path that no longer
    /// exists is cleared.
    /// </summary>
    private string ResolveStartupPath()
    {
        PruneOpenedUnlocked();
        var selected = (GetAppKvUnlocked("data_file") ?? "").Trim();
        if (selected.Length > 0 && File.Exists(selected))
        {
            // If the path cannot be made absolute, the stored text is returned unchanged.
            try { return Path.GetFullPath(selected); }
            catch { return selected; }
        }
        if (selected.Length > 0)
            SetAppKvUnlocked("data_file", "");

        // First launch after updating the app should open the one existing outlet
        // database already on this PC (for example evvovik-279.db).
        var detected = DefaultDataFileUnlocked();
        // A detected file is saved as data_file, so later starts take the first branch.
        if (!string.IsNullOrWhiteSpace(detected))
        {
            SetAppKvUnlocked("data_file", detected);
            return detected;
        }

        var remembered = GetAppKvUnlocked("active_outlet");
        return !string.IsNullOrWhiteSpace(remembered)
            ? RestaurantFile(remembered, null)
            : PendingFile();
    }

    /// <summary>
    /// Moves offline.db and pending.db into a per-outlet file named from their stored outlet code
    /// and name. A file with no outlet code, or whose target already exists, is skipped.
    /// </summary>
    private void MigrateLegacyUnassignedFiles()
    {
        foreach (var old in new[] { "offline.db", "pending.db" })
        {
            var source = Path.Combine(_dir, old);
            if (!File.Exists(source)) continue;
            var code = PeekKv(source, "outlet_code");
            if (string.IsNullOrWhiteSpace(code)) continue;
            var target = RestaurantFile(code, PeekKv(source, "outlet_name"));
            if (File.Exists(target)) continue;
            try
            {
                // Clears pooled handles before the move so the source file is not held open.
                SqliteConnection.ClearAllPools();
                TryMoveSqlite(source, target);
            }
            catch (IOException) { /* active legacy file is locked; keep it untouched */ }
        }
    }
}
