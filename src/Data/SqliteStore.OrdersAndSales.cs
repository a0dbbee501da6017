/*
 * Reads and updates orders and their lines in the local SQLite database for billing, the Sales and
 * report views, table settlement and cloud-sync checks. Every public method takes the shared
 * `_gate` lock and opens its own connection inside it, so calls on one store run one at a time.
 * Sales figures are rebuilt from stored columns by `PaidAmount`, `TaxKept` and `SummaryTax` rather
 * than taken as saved totals. Each status change is followed by `BumpSyncRevision` on the same
 * connection while the lock is still held.
 */
using System.Collections.Concurrent;
using evvoVik.Bridge;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

/// <summary>
/// Local SQLite store.
/// </summary>
public sealed partial class SqliteStore {
  /// <summary>The saved items of one bill (billing expand-in-place).</summary>
  public OrderDto? LoadOrder(int id) {
    // The header query and the item query share one connection under the lock, so neither sees a
    // write made between them by another caller of this store.
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      // The table number prefers the linked table's current `table_no` and falls back to the
      // number saved on the order; a missing outlet row falls back to `AppSettings` values.
      cmd.CommandText = """
        SELECT o.id, o.order_no, o.table_id, COALESCE(t.table_no, o.table_no) AS table_no, o.status, o.channel, o.type,
               o.subtotal, o.discount_pct, o.discount_amt, o.tax_pct, o.tax_amt,
               o.delivery_charge, o.total, o.opened_at, outl.name, outl.phone,
               o.waiter_name, o.collected_by, o.printed_at, o.elapsed, o.captain_code,
               o.customer_name, o.customer_phone, COALESCE(o.round_off, 0), COALESCE(o.offer_id, 0)
        FROM orders o
        LEFT JOIN tables t ON t.id = o.table_id
        LEFT JOIN outlets outl ON outl.id = o.outlet_id
        WHERE o.id = $id
        """;
      cmd.Parameters.AddWithValue("$id", id);
      using var reader = cmd.ExecuteReader();
      // An unknown id gives null rather than an empty order.
      if (!reader.Read()) {
        return null;
      }
      // Each column after index 16 is read only when present and non-null, defaulting to null, 0
      // or 0m; `OfferId` goes through `Convert.ToInt32` so whatever storage type SQLite returns
      // for it becomes an int.
      var dto = new OrderDto {
        Id = reader.GetInt32(0),
        OrderNo = reader.IsDBNull(1) ? "" : reader.GetString(1),
        TableId = reader.IsDBNull(2) ? null : reader.GetInt32(2),
        TableNo = reader.IsDBNull(3) ? null : reader.GetInt32(3),
        Status = reader.GetString(4),
        Channel = reader.GetString(5),
        Type = reader.GetString(6),
        Subtotal = reader.GetDecimal(7),
        DiscountPct = reader.GetDecimal(8),
        DiscountAmt = reader.GetDecimal(9),
        TaxPct = reader.GetDecimal(10),
        TaxAmt = reader.GetDecimal(11),
        DeliveryCharge = reader.GetDecimal(12),
        Total = reader.GetDecimal(13),
        OpenedAt = reader.IsDBNull(14) ? null : reader.GetString(14),
        OutletName = reader.IsDBNull(15) ? AppSettings.OutletName : reader.GetString(15),
        OutletPhone = reader.IsDBNull(16) ? AppSettings.OutletPhone : reader.GetString(16),
        WaiterName = reader.FieldCount > 17 && !reader.IsDBNull(17) ? reader.GetString(17) : null,
        CollectedBy = reader.FieldCount > 18 && !reader.IsDBNull(18) ? reader.GetString(18) : null,
        PrintedAt = reader.FieldCount > 19 && !reader.IsDBNull(19) ? reader.GetString(19) : null,
        Elapsed = reader.FieldCount > 20 && !reader.IsDBNull(20) ? reader.GetString(20) : null,
        CaptainCode = reader.FieldCount > 21 && !reader.IsDBNull(21) ? reader.GetString(21) : null,
        CustomerName = reader.FieldCount > 22 && !reader.IsDBNull(22) ? reader.GetString(22) : null,
        CustomerPhone = reader.FieldCount > 23 && !reader.IsDBNull(23) ? reader.GetString(23) : null,
        RoundOff = reader.FieldCount > 24 && !reader.IsDBNull(24) ? reader.GetDecimal(24) : 0m,
        OfferId = reader.FieldCount > 25 && !reader.IsDBNull(25)
          ? Convert.ToInt32(reader.GetValue(25), System.Globalization.CultureInfo.InvariantCulture)
          : 0,
      };
      // Releases the header reader before the item query runs on the same connection.
      reader.Close();
      using var itemsCmd = conn.CreateCommand();
      // Voided lines are left out and the rest come back in insertion (id) order; a missing
      // kitchen status reads as 'queued' and missing loose-weight fields read as zero or empty.
      itemsCmd.CommandText = """
        SELECT id, item_id, variant_id, name, variant_name, unit_price, qty, note,
               COALESCE(kitchen_status, 'queued'),
               COALESCE(loose_qty, 0), COALESCE(loose_unit, ''), COALESCE(loose_rate, 0)
        FROM order_items WHERE order_id = $id AND is_void = 0 ORDER BY id
        """;
      itemsCmd.Parameters.AddWithValue("$id", id);
      using var itemsReader = itemsCmd.ExecuteReader();
      while (itemsReader.Read()) {
        dto.Items.Add(new OrderLineDto {
          Id = itemsReader.GetInt32(0),
          ItemId = itemsReader.IsDBNull(1) ? 0 : itemsReader.GetInt32(1),
          VariantId = itemsReader.IsDBNull(2) ? null : itemsReader.GetInt32(2),
          Name = itemsReader.GetString(3),
          VariantName = itemsReader.IsDBNull(4) ? "" : itemsReader.GetString(4),
          Price = itemsReader.GetDecimal(5),
          Qty = itemsReader.GetInt32(6),
          Note = itemsReader.IsDBNull(7) ? "" : itemsReader.GetString(7),
          KitchenStatus = itemsReader.IsDBNull(8) ? "queued" : itemsReader.GetString(8),
          LooseQty = itemsReader.FieldCount > 9 && !itemsReader.IsDBNull(9) ? itemsReader.GetDecimal(9) : 0m,
          LooseUnit = itemsReader.FieldCount > 10 && !itemsReader.IsDBNull(10) ? itemsReader.GetString(10) : "",
          LooseRate = itemsReader.FieldCount > 11 && !itemsReader.IsDBNull(11) ? itemsReader.GetDecimal(11) : 0m,
        });
      }
      // Ticket numbers and split payments are attached on the still-open connection, after
      // `dto.Id` and `dto.OrderNo` are filled in.
      dto.KotNumbers = ReadKotTicketNumbers(conn, dto.Id, dto.OrderNo);
      AttachSplitPayments(conn, dto);
      return dto;
    }
  }

  /// <summary>Ids of running / printed / pending orders.</summary>
  public List<int> ListLiveOrderIds() {
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      // Returns ids in ascending order; 'paid', 'cancelled' and 'deleted' orders are not live.
      cmd.CommandText = """
        SELECT id FROM orders
        WHERE status IN ('running','printed','pending')
        ORDER BY id
        """;
      var list = new List<int>();
      using var r = cmd.ExecuteReader();
      while (r.Read()) {
        list.Add(r.GetInt32(0));
      }
      return list;
    }
  }

  /// <returns>Rows cancelled.</returns>
  public int CancelEmptyOpenOrders() {
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      // Only 'running' or 'printed' orders qualify ('pending' does not), and only when the bill
      // number is blank after trimming and the order has no lines at all, voided ones included.
      cmd.CommandText = """
        UPDATE orders SET status = 'cancelled'
        WHERE status IN ('running','printed')
          AND TRIM(COALESCE(order_no, '')) = ''
          AND NOT EXISTS (SELECT 1 FROM order_items oi WHERE oi.order_id = orders.id)
        """;
      return cmd.ExecuteNonQuery();
    }
  }

  /// <summary>Order id → lowercase type (dine_in, delivery, …).</summary>
  public Dictionary<int, string> LoadSalesOrderTypes() {
    // Keys are order ids; a null type becomes an empty string and casing is folded to lowercase,
    // so 'Dine_In' and 'dine_in' match.
    var map = new Dictionary<int, string>();
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = "SELECT id, lower(COALESCE(type, '')) FROM orders";
      using var r = cmd.ExecuteReader();
      while (r.Read()) {
        map[r.GetInt32(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
      }
    }
    return map;
  }

  /// <summary>Non-cancelled orders with at least one live line, for Sales.</summary>
  public List<SalesBill> LoadSalesBills(string? from = null, string? to = null) {
    var list = new List<SalesBill>();
    var f = (from ?? "").Trim();
    var t = (to ?? "").Trim();
    // The date filter is used only when both bounds have at least ten characters; otherwise every
    // non-cancelled order with a live line is returned.
    var rangeAll = f.Length < 10 || t.Length < 10;
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      // Dates are compared as text on the first ten characters of `opened_at`, which sorts
      // correctly for year-month-day prefixes.
      cmd.CommandText = """
        SELECT o.id,
               COALESCE(o.order_no, ''),
               substr(COALESCE(o.opened_at, ''), 1, 10),
               COALESCE(o.customer_name, ''),
               COALESCE(o.total, 0),
               COALESCE(o.tax_pct, 0),
               COALESCE(o.tax_amt, 0),
               o.tax_on,
               COALESCE(o.round_off, 0),
               COALESCE(o.delivery_charge, 0),
               lower(COALESCE(o.status, ''))
        FROM orders o
        WHERE lower(COALESCE(o.status, '')) != 'cancelled'
          AND EXISTS (
                SELECT 1 FROM order_items oi
                WHERE oi.order_id = o.id AND oi.is_void = 0)
        """ + (rangeAll ? "" : " AND substr(COALESCE(o.opened_at, ''), 1, 10) >= $from AND substr(COALESCE(o.opened_at, ''), 1, 10) <= $to")
        + " ORDER BY substr(COALESCE(o.opened_at, ''), 1, 10), o.id";
      if (!rangeAll) {
        // Bounds longer than ten characters are cut to ten, so a full timestamp is reduced to its
        // date part.
        cmd.Parameters.AddWithValue("$from", f[..10]);
        cmd.Parameters.AddWithValue("$to", t[..10]);
      }
      using var r = cmd.ExecuteReader();
      while (r.Read()) {
        var order = r.GetInt32(0);
        var orderNo = r.IsDBNull(1) ? "" : r.GetString(1);
        var day = r.IsDBNull(2) ? "" : r.GetString(2);
        var cust = r.IsDBNull(3) ? "" : r.GetString(3);
        var total = ReadMoney(r, 4);
        var keepTax = TaxKept(r);
        // When tax is not kept for the bill, both the rate and the amount read as zero, and
        // `SummaryTax` then returns zero.
        var taxPct = keepTax ? ReadMoney(r, 5) : 0m;
        var taxAmt = keepTax ? ReadMoney(r, 6) : 0m;
        var roundOff = ReadMoney(r, 8);
        var paid = PaidAmount(r, total, roundOff);
        var deliv = ReadMoney(r, 9);
        // A negative delivery charge is ignored. Example: total 250, delivery 30, no round-off
        // gives paid 250 and an amount of 220.
        var delivApplied = deliv < 0 ? 0m : deliv;
        var net = paid - delivApplied;
        // The delivery charge can exceed what was paid, so the net is floored at zero.
        if (net < 0) {
          net = 0m;
        }
        list.Add(new SalesBill {
          Id = order,
          BillNo = orderNo,
          OpenedOn = day,
          Customer = cust,
          Amount = Math.Round(net, 2, MidpointRounding.AwayFromZero),
          TaxPct = taxPct,
          TaxAmt = SummaryTax(paid, total, delivApplied, taxPct, taxAmt),
        });
      }
    }
    return list;
  }

  /// <summary>
  /// Only a 'paid' bill with a positive round-off smaller than the total is reduced. Example: total
  /// 100.40 with round-off 0.40 gives 100.00. Every other case returns the total, floored at zero.
  /// </summary>
  static decimal PaidAmount(SqliteDataReader reader, decimal total, decimal roundOff) {
    var status = reader.IsDBNull(10) ? "" : reader.GetString(10);
    if (status == "paid" && roundOff > 0m && roundOff < total) {
      return Math.Round(total - roundOff, 2, MidpointRounding.AwayFromZero);
    }
    return total > 0m ? total : 0m;
  }

  /// <summary>
  /// Works out the tax included in the net amount from the rate, as net × pct / (100 + pct).
  /// Example: paid 105, no delivery, 5% gives 105 × 5 / 105 = 5.00.
  /// </summary>
  static decimal SummaryTax(decimal paid, decimal total, decimal delivery, decimal taxPct, decimal taxAmt) {
    // With no rate, no stored tax or nothing paid there is nothing to recompute, so the stored
    // amount is returned, floored at zero.
    if (taxPct <= 0m || taxAmt <= 0m || paid <= 0m) {
      return taxAmt < 0m ? 0m : taxAmt;
    }
    var net = paid - (delivery < 0m ? 0m : delivery);
    if (net < 0m) {
      net = 0m;
    }
    var computed = Math.Round(net * taxPct / (100m + taxPct), 2, MidpointRounding.AwayFromZero);
    // The computed figure replaces the stored one when the paid amount is below the total by more
    // than rounding noise, or when it is more than 0.02 below the stored tax. Example: stored
    // 5.25, total 105.25, paid 105 gives 5.00. Otherwise the stored tax stands.
    return paid < total - 0.004m || computed < taxAmt - 0.02m ? computed : taxAmt;
  }

  /// <summary>
  /// A null `tax_on` counts as tax kept; only a stored zero drops the tax.
  /// </summary>
  static bool TaxKept(SqliteDataReader reader) =>
    reader.IsDBNull(7)
    || Convert.ToInt32(reader.GetValue(7), System.Globalization.CultureInfo.InvariantCulture) != 0;

  /// <summary>
  /// Returns one row per non-void line of every non-cancelled order, with no date filter; the
  /// order-level `discount_amt` is repeated on each line of that order.
  /// </summary>
  public List<SalesTaxLine> LoadSalesTaxLines() {
    var list = new List<SalesTaxLine>();
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      cmd.CommandText = """
        SELECT oi.order_id,
               COALESCE(oi.name, ''),
               COALESCE(oi.unit_price, 0),
               COALESCE(oi.qty, 0),
               COALESCE(o.discount_amt, 0)
        FROM order_items oi
        JOIN orders o ON o.id = oi.order_id
        WHERE oi.is_void = 0
          AND lower(COALESCE(o.status, '')) != 'cancelled'
        """;
      using var r = cmd.ExecuteReader();
      while (r.Read()) {
        list.Add(new SalesTaxLine {
          OrderId = r.GetInt32(0),
          Name = r.IsDBNull(1) ? "" : r.GetString(1),
          Price = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetValue(2)),
          Qty = r.IsDBNull(3) ? 0 : Convert.ToInt32(Convert.ToDecimal(r.GetValue(3))),
          DiscountAmt = r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4)),
        });
      }
    }
    return list;
  }

  /// <summary>
  /// Builds one flat row per non-void line of each non-cancelled order, carrying the order, table,
  /// section, payment and ticket details needed to group reports without further queries.
  /// </summary>
  public List<ReportFact> LoadReportFacts() {
    var list = new List<ReportFact>();
    lock (_gate) {
      using var conn = Open();
      using var cmd = conn.CreateCommand();
      // Category and group prefer the menu category's value when it is non-empty and fall back to
      // the name saved on the line. Payment is the method of the order's highest-id payment row.
      // Tokens are the order's distinct KOT ticket numbers joined with ", ".
      cmd.CommandText = """
        SELECT COALESCE(oi.name, ''),
               COALESCE(oi.variant_name, ''),
               COALESCE(NULLIF(c.name, ''), oi.category_name, ''),
               oi.qty,
               oi.unit_price,
               COALESCE(oi.note, ''),
               o.id,
               COALESCE(o.waiter_name, ''),
               COALESCE(o.collected_by, ''),
               COALESCE(o.channel, ''),
               COALESCE(o.type, ''),
               COALESCE(s.name, ''),
               COALESCE(t.seats, 0),
               COALESCE((SELECT p.method FROM order_payments p
                         WHERE p.order_id = o.id ORDER BY p.id DESC LIMIT 1), ''),
               COALESCE(NULLIF(c.group_name, ''), oi.group_name, ''),
               substr(COALESCE(o.opened_at, ''), 1, 10),
               COALESCE(o.total, 0),
               COALESCE(o.status, ''),
               COALESCE(o.elapsed, ''),
               COALESCE(o.order_no, ''),
               COALESCE(o.opened_at, ''),
               COALESCE((SELECT group_concat(ticket_no, ', ')
                         FROM (SELECT DISTINCT ticket_no FROM kot_tickets k
                               WHERE k.order_id = o.id ORDER BY ticket_no)), '')
        FROM order_items oi
        JOIN orders o ON o.id = oi.order_id
        LEFT JOIN menu_items mi ON mi.id = oi.item_id
        LEFT JOIN menu_categories c ON c.id = mi.category_id
        LEFT JOIN tables t ON t.id = o.table_id
        LEFT JOIN sections s ON s.id = t.section_id
        WHERE oi.is_void = 0 AND lower(COALESCE(o.status, '')) != 'cancelled'
        """;
      using var r = cmd.ExecuteReader();
      while (r.Read()) {
        // A null quantity or price reads as zero, so that line's amount is zero; the amount is
        // price × qty without rounding.
        var qty = r.IsDBNull(3) ? 0 : r.GetInt32(3);
        var price = r.IsDBNull(4) ? 0m : r.GetDecimal(4);
        list.Add(new ReportFact {
          Item = r.GetString(0),
          Variant = r.GetString(1),
          Category = r.GetString(2),
          Group = r.FieldCount > 14 && !r.IsDBNull(14) ? r.GetString(14) : "",
          Qty = qty,
          Price = price,
          Amount = price * qty,
          Note = r.GetString(5),
          OrderId = r.GetInt32(6),
          Waiter = r.GetString(7),
          CollectedBy = r.GetString(8),
          Channel = r.GetString(9),
          Type = r.GetString(10),
          Section = r.GetString(11),
          Seats = r.IsDBNull(12) ? 0 : r.GetInt32(12),
          Payment = r.GetString(13),
          OpenedOn = r.FieldCount > 15 && !r.IsDBNull(15) ? r.GetString(15) : "",
          OrderNo = r.FieldCount > 19 && !r.IsDBNull(19) ? r.GetString(19) : "",
          OpenedAt = r.FieldCount > 20 && !r.IsDBNull(20) ? r.GetString(20) : "",
          OrderTotal = r.FieldCount > 16 && !r.IsDBNull(16) ? r.GetDecimal(16) : 0m,
          Status = r.FieldCount > 17 && !r.IsDBNull(17) ? r.GetString(17) : "",
          Elapsed = r.FieldCount > 18 && !r.IsDBNull(18) ? r.GetString(18) : "",
          Tokens = r.FieldCount > 21 && !r.IsDBNull(21) ? r.GetString(21) : ""
        });
      }
    }
    return list;
  }

  // ---------- order lifecycle ----------

  /// <summary>Marks an order paid unless it was cancelled.</summary>
  public void ClearOpenOrder(int orderId) {
    lock (_gate) {
      using var conn = Open();
      // A cancelled order stays cancelled; any other status, including an already paid one,
      // becomes 'paid' with a new round-trip ("o") local timestamp.
      Exec(conn,
        "UPDATE orders SET status = 'paid', paid_at = $t WHERE id = $id AND status != 'cancelled'",
        ("$t", DateTime.Now.ToString("o")), ("$id", orderId));
      BumpSyncRevision(conn);
    }
  }

  public void CancelOrder(int orderId) {
    lock (_gate) {
      using var conn = Open();
      // The status is set with no check on its current value, so a paid order can also be
      // cancelled.
      Exec(conn, "UPDATE orders SET status = 'cancelled' WHERE id = $id", ("$id", orderId));
      BumpSyncRevision(conn);
    }
  }

  public void MarkOrderDeleted(int orderId) {
    lock (_gate) {
      using var conn = Open();
      Exec(conn, "UPDATE orders SET status = 'deleted' WHERE id = $id", ("$id", orderId));
      BumpSyncRevision(conn);
    }
  }

  /// <summary>Archive any live order on this table (or same table_no when no table id is given).</summary>
  public void SettleOpenOrdersOnTable(int tableId, int tableNo, string status) {
    // Any status other than exactly "cancelled" settles the order as paid; `paid_at` is written
    // only in the paid case.
    var next = status == "cancelled" ? "cancelled" : "paid";
    lock (_gate) {
      using var conn = Open();
      // A positive table id matches on `table_id`. A zero table id with a positive number matches
      // on `table_no`. A negative id, or zero for both, matches no rows.
      Exec(conn, """
        UPDATE orders
        SET status = $st,
            paid_at = CASE WHEN $st = 'paid' THEN $t ELSE paid_at END
        WHERE status IN ('running', 'printed', 'pending')
          AND (
                ($tid > 0 AND table_id = $tid)
             OR ($tid = 0 AND $no > 0 AND table_no = $no)
          )
        """,
        ("$st", next), ("$t", DateTime.Now.ToString("o")),
        ("$tid", tableId), ("$no", tableNo));
      BumpSyncRevision(conn);
    }
  }

  /// <summary>
  /// True when another local order for the same table is open and not yet synced,
  /// or is open or closed with changes still pending in the outbox.
  /// </summary>
  public bool CloudOrderBlockedByLocal(OrderDto cloud) {
    // A cloud order without an id is never blocked.
    if (cloud.Id == 0) {
      return false;
    }
    lock (_gate) {
      using var conn = Open();
      // The set of order ids with outbox entries is read first, on the same connection, and
      // checked against each candidate row below.
      var pending = PendingOutboxOrderIds(conn);
      using var cmd = conn.CreateCommand();
      // The table-number match applies only to local orders with no table id. The cloud order's
      // own id is also selected, but it is skipped in the loop.
      cmd.CommandText = """
        SELECT id, COALESCE(table_id, 0), COALESCE(table_no, 0), status
        FROM orders
        WHERE status IN ('running', 'printed', 'pending', 'paid', 'cancelled')
          AND (
                ($tid > 0 AND table_id = $tid)
             OR ($tid = 0 AND $no > 0 AND COALESCE(table_id, 0) = 0 AND table_no = $no)
             OR id = $id
          )
        """;
      cmd.Parameters.AddWithValue("$tid", cloud.TableId ?? 0);
      cmd.Parameters.AddWithValue("$no", cloud.TableNo ?? 0);
      cmd.Parameters.AddWithValue("$id", cloud.Id);
      using var r = cmd.ExecuteReader();
      while (r.Read()) {
        var localId = r.GetInt32(0);
        if (localId == cloud.Id) {
          continue;
        }
        var st = r.GetString(3);
        var openLocal = st is "running" or "printed" or "pending";
        var closedLocal = st is "paid" or "cancelled";
        // An open local order blocks when its id is zero or negative, or when it has pending
        // outbox entries; the first match ends the scan.
        if (openLocal && (localId <= 0 || pending.Contains(localId))) {
          return true;
        }
        // A closed local order blocks only while it still has pending outbox entries.
        if (closedLocal && pending.Contains(localId)) {
          return true;
        }
      }
    }
    return false;
  }
}
