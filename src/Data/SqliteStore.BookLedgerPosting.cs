/*
 * Keeps a double-entry book in SQLite and reports on it: postings, stock moves, accounts, units,
 * balances, ledgers and cash. Each public method takes `_gate`, opens its own connection and calls
 * `EnsureBookLedger` before touching the book tables. Account and cash reports also fold in sales
 * recorded outside the book: paid cash orders from `orders`/`order_payments`, and bills from
 * `LoadSalesBills`. As a result, the "Cash counter" and "Sales" figures differ from their raw
 * postings. All date filters compare text, so dates must be stored in a sortable form such as
 * yyyy-MM-dd; an empty `from` sorts before everything and so sets no lower bound.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    /// <summary>
    /// Registers an account under a group, creating the group as a top-level row (empty parent)
    /// first. Blank names or groups are ignored after trimming.
    /// </summary>
    public void SaveAccount(string name, string group)
    {
        var account = (name ?? "").Trim();
        var accountGroup = (group ?? "").Trim();
        if (account.Length == 0 || accountGroup.Length == 0) return;
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            // INSERT OR IGNORE makes repeat saves harmless: a row that would break a table
            // constraint is skipped rather than raising an error.
            Exec(conn,
                "INSERT OR IGNORE INTO book_groups (name, parent) VALUES ($n, '')",
                ("$n", accountGroup));
            Exec(conn,
                "INSERT OR IGNORE INTO book_accounts (name, group_name) VALUES ($n, $g)",
                ("$n", account), ("$g", accountGroup));
        }
    }

    /// <summary>
    /// Writes one posting row. Null text fields are stored as empty strings, so later equality
    /// filters such as those in `ListCashEntries` compare '' rather than NULL.
    /// </summary>
    public void AddPosting(string date, string account, string group, string section,
                           decimal debit, decimal credit, string reference, string note, int entryId = 0)
    {
        // A posting with neither a debit nor a credit would change no balance, so it is dropped; a
        // blank account is dropped too.
        if (string.IsNullOrWhiteSpace(account) || (debit == 0 && credit == 0)) return;
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            Exec(conn,
                "INSERT INTO book_postings (entry_date, account_name, group_name, section, debit, credit, ref, note, entry_id)\r\nVALUES ($d, $a, $g, $s, $dr, $cr, $r, $n, $e)",
                ("$d", date ?? ""), ("$a", account.Trim()), ("$g", group ?? ""), ("$s", section ?? ""),
                ("$dr", debit), ("$cr", credit),
                ("$r", reference ?? ""), ("$n", note ?? ""), ("$e", entryId));
        }
    }

    /// <summary>
    /// Records a stock movement for an item, the stock counterpart of `AddPosting`. The row is
    /// skipped when the item is blank or both quantities are zero; `amount` alone does not keep a
    /// row.
    /// </summary>
    public void AddStockMove(string date, string item, decimal qtyIn, decimal qtyOut, decimal amount,
                             string reference, string section, string unit = "", int entryId = 0)
    {
        if (string.IsNullOrWhiteSpace(item) || (qtyIn == 0 && qtyOut == 0)) return;
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            Exec(conn,
                "INSERT INTO book_stock (entry_date, item, qty_in, qty_out, amount, ref, section, unit, entry_id)\r\nVALUES ($d, $i, $in, $out, $a, $r, $s, $u, $e)",
                ("$d", date ?? ""), ("$i", item.Trim()), ("$in", qtyIn), ("$out", qtyOut),
                ("$a", amount), ("$r", reference ?? ""), ("$s", section ?? ""), ("$u", unit ?? ""), ("$e", entryId));
        }
    }

    /// <summary>
    /// Stores an item's unit on its account row in the "Stock-in-hand" group.
    /// </summary>
    public void SaveItemUnit(string item, string unit)
    {
        var name = (item ?? "").Trim();
        var u = (unit ?? "").Trim();
        if (name.Length == 0 || u.Length == 0) return;
        // The item account is created first (outside the lock), so the UPDATE below has a row to
        // change even for a new item.
        SaveAccount(name, "Stock-in-hand");
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            Exec(conn,
                "UPDATE book_accounts SET unit = $u WHERE name = $n AND group_name = $g",
                ("$u", u), ("$n", name), ("$g", "Stock-in-hand"));
        }
    }

    /// <summary>
    /// Reads the unit saved by `SaveItemUnit`. It returns an empty string for a blank item, an item
    /// with no "Stock-in-hand" account, or a NULL unit.
    /// </summary>
    public string ItemUnit(string item)
    {
        var name = (item ?? "").Trim();
        if (name.Length == 0) return "";
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT unit FROM book_accounts WHERE name = $n AND group_name = $g";
            cmd.Parameters.AddWithValue("$n", name);
            cmd.Parameters.AddWithValue("$g", "Stock-in-hand");
            return cmd.ExecuteScalar() as string ?? "";
        }
    }

    /// <summary>
    /// Returns per-account debit, credit and net balance (debit minus credit) for postings dated
    /// within the range. There is one row per account, including accounts with no postings in the
    /// range.
    /// </summary>
    public List<AccountBalance> AccountBalances(string from, string to)
    {
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            // The date filter sits in the ON clause, not in WHERE, so the LEFT JOIN keeps accounts
            // with no postings in the range. COALESCE then turns their NULL sums into 0. GROUP BY
            // a.id yields one row per account.
            cmd.CommandText =
@"SELECT a.name, a.group_name,
       COALESCE(SUM(p.debit), 0), COALESCE(SUM(p.credit), 0)
FROM book_accounts a
LEFT JOIN book_postings p
  ON p.account_name = a.name AND p.group_name = a.group_name
 AND p.entry_date >= $from AND p.entry_date <= $to
GROUP BY a.id
ORDER BY a.group_name, a.name COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$from", from ?? "");
            // An empty `to` becomes a far-future bound, so every posting on or after `from`
            // counts.
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            using var r = cmd.ExecuteReader();
            var list = new List<AccountBalance>();
            while (r.Read())
            {
                decimal dr = ReadMoney(r, 2);
                decimal cr = ReadMoney(r, 3);
                list.Add(new AccountBalance
                {
                    Name = r.GetString(0),
                    Group = r.GetString(1),
                    Debit = MoneyText(dr, true),
                    Credit = MoneyText(cr, true),
                    Balance = MoneyText(dr - cr, false)
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Lists every non-stock account with contact fields and a balance up to `to`. Two accounts are
    /// special-cased so their balances match the cash and sales reports.
    /// </summary>
    public List<AccountBalance> ListLedgerAccounts(string to)
    {
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT a.name, a.group_name, COALESCE(a.tag, ''), COALESCE(a.mobile, ''), COALESCE(a.address, ''),
       COALESCE(SUM(p.debit), 0), COALESCE(SUM(p.credit), 0)
FROM book_accounts a
LEFT JOIN book_postings p
  ON p.account_name = a.name AND p.group_name = a.group_name
 AND p.entry_date <= $to
WHERE a.group_name != $stock
GROUP BY a.id
ORDER BY a.group_name, a.name COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$stock", "Stock-in-hand");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            // Read once before the loop: the "Cash counter" balance includes cash order payments
            // that never appear in `book_postings`.
            decimal drawer = CashOnHand(to);
            using var r = cmd.ExecuteReader();
            var list = new List<AccountBalance>();
            while (r.Read())
            {
                var accountName = r.GetString(0);
                var group = r.GetString(1);
                var tag = r.IsDBNull(2) ? "" : r.GetString(2);
                decimal debit = ReadMoney(r, 5);
                decimal credit = ReadMoney(r, 6);
                // For the "Sales" account, bills from `LoadSalesBills` up to `to` count as
                // credits. For example, postings netting -200 plus bills of 1,000 give a balance
                // of -1,200.
                bool isSales = accountName.Equals("Sales", System.StringComparison.OrdinalIgnoreCase)
                    && group.Equals("Sales Accounts", System.StringComparison.OrdinalIgnoreCase);
                list.Add(new AccountBalance
                {
                    Name = accountName,
                    Group = group,
                    Tag = AccountTag(tag, group),
                    Mobile = r.IsDBNull(3) ? "" : r.GetString(3),
                    Address = r.IsDBNull(4) ? "" : r.GetString(4),
                    Balance = MoneyText(
                        accountName.Equals("Cash counter", System.StringComparison.OrdinalIgnoreCase)
                            && group.Equals("Cash-in-hand", System.StringComparison.OrdinalIgnoreCase)
                            ? drawer : isSales
                                ? debit - credit - PostedSalesTotal("0001-01-01", string.IsNullOrEmpty(to) ? "9999-12-31" : to)
                                : debit - credit, false)
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Builds a running-balance ledger for one account between `from` and `to`. Postings are merged
    /// with synthetic rows: daily cash sales for "Cash counter", and sales bills for "Sales".
    /// </summary>
    public List<LedgerLine> ListLedgerLines(string name, string group, string from, string to)
    {
        RepairExpensePartyPostings();
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            bool isCashAccount = name.Equals("Cash counter", System.StringComparison.OrdinalIgnoreCase)
                && group.Equals("Cash-in-hand", System.StringComparison.OrdinalIgnoreCase);
            bool isSalesAccount = name.Equals("Sales", System.StringComparison.OrdinalIgnoreCase)
                && group.Equals("Sales Accounts", System.StringComparison.OrdinalIgnoreCase);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT entry_date, debit, credit, ref, section
FROM book_postings
WHERE account_name = $n AND group_name = $g
  AND entry_date >= $from AND entry_date <= $to
ORDER BY entry_date, id";
            cmd.Parameters.AddWithValue("$n", name ?? "");
            cmd.Parameters.AddWithValue("$g", group ?? "");
            cmd.Parameters.AddWithValue("$from", from ?? "");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            // `Order` keeps the posting sequence within a date. Synthetic rows get int.MaxValue,
            // so on the same date they sort after every real posting.
            var rows = new List<(string Date, decimal Debit, decimal Credit, string Bill, string Section, int Order)>();
            using (var r = cmd.ExecuteReader())
            {
                int order = 0;
                while (r.Read())
                    rows.Add((r.IsDBNull(0) ? "" : r.GetString(0), ReadMoney(r, 1), ReadMoney(r, 2),
                              r.IsDBNull(3) ? "" : r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4), order++));
            }

            if (isCashAccount)
                foreach (var sale in ListSalesCash(from ?? "", to ?? ""))
                    rows.Add((sale.Date, System.Convert.ToDecimal(sale.Amount, System.Globalization.CultureInfo.InvariantCulture),
                              0, sale.Opposite, "cash_receive", int.MaxValue));
            if (isSalesAccount)
            {
                string ledgerFrom = string.IsNullOrWhiteSpace(from) ? "0001-01-01" : from;
                string ledgerTo = string.IsNullOrWhiteSpace(to) ? "9999-12-31" : to;
                // Each sales bill becomes a credit. Its bill number is shown, or its id when the
                // number is blank.
                foreach (var bill in LoadSalesBills(ledgerFrom, ledgerTo))
                    rows.Add((bill.OpenedOn, 0, bill.Amount,
                              string.IsNullOrWhiteSpace(bill.BillNo) ? bill.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : bill.BillNo.Trim(),
                              "sales", int.MaxValue));
            }

            decimal bal;
            if (isCashAccount)
            {
                // The cash opening balance is worked backwards so the last line equals
                // `CashOnHand(to)`. For example, cash on hand 500 with rows netting +200 gives an
                // opening of 300 and a final balance of 500.
                bal = CashOnHand(to ?? "") - rows.Sum(entry => entry.Debit - entry.Credit);
            }
            else
            {
                bal = 0m;
                using (var balCmd = conn.CreateCommand())
                {
                    // For other accounts, the opening balance is the net of all postings dated
                    // before `from`. With an empty `from` nothing is earlier, so it starts at
                    // zero.
                    balCmd.CommandText =
@"SELECT COALESCE(SUM(debit), 0) - COALESCE(SUM(credit), 0)
FROM book_postings
WHERE account_name = $n AND group_name = $g AND entry_date < $from";
                    balCmd.Parameters.AddWithValue("$n", name ?? "");
                    balCmd.Parameters.AddWithValue("$g", group ?? "");
                    balCmd.Parameters.AddWithValue("$from", from ?? "");
                    object? scalar = balCmd.ExecuteScalar();
                    if (scalar != null && scalar != System.DBNull.Value)
                        bal = System.Convert.ToDecimal(scalar, System.Globalization.CultureInfo.InvariantCulture);
                    // The sales opening also carries earlier bills as credits, matching what the
                    // in-range bill rows add.
                    if (isSalesAccount && !string.IsNullOrWhiteSpace(from))
                        bal -= PostedSalesBefore(from);
                }
            }
            var result = new List<LedgerLine>();
            // Ordinal text order on the date, then `Order`, gives a chronological ledger. Each
            // line's balance is the opening plus every row up to it.
            foreach (var e in rows.OrderBy(entry => entry.Date, System.StringComparer.Ordinal).ThenBy(entry => entry.Order))
            {
                bal += e.Debit - e.Credit;
                result.Add(new LedgerLine
                {
                    Date = e.Date,
                    Debit = MoneyText(e.Debit, true),
                    Credit = MoneyText(e.Credit, true),
                    Bill = e.Bill,
                    Type = e.Section switch
                    {
                        "purchase" => "Purchase", "sales" => "Sales", "expense" => "Expense",
                        "cash_pay" => "Payment", "cash_receive" => "Receive", _ => e.Section
                    },
                    Balance = MoneyText(bal, false)
                });
            }
            return result;
        }
    }

    /// <summary>
    /// Sum of all sales bill amounts within the date range.
    /// </summary>
    private decimal PostedSalesTotal(string from, string to)
    {
        return LoadSalesBills(from, to).Sum(bill => bill.Amount);
    }

    /// <summary>
    /// Sum of bill amounts whose opened date sorts before `from`, by ordinal text comparison. A
    /// blank `from` has no earlier bills, so the result is 0.
    /// </summary>
    private decimal PostedSalesBefore(string from)
    {
        if (string.IsNullOrWhiteSpace(from)) return 0m;
        return LoadSalesBills("0001-01-01", "9999-12-31")
            .Where(bill => string.Compare(bill.OpenedOn, from, System.StringComparison.Ordinal) < 0)
            .Sum(bill => bill.Amount);
    }

    /// <summary>
    /// Lists postings to any "Cash-in-hand" account in the range with a running balance. The
    /// balance starts at zero at `from`, not at the true opening, and includes no order cash sales.
    /// </summary>
    public List<CashMove> CashMoves(string from, string to)
    {
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT entry_date, account_name, note, debit, credit
FROM book_postings
WHERE group_name = $g
  AND entry_date >= $from AND entry_date <= $to
ORDER BY entry_date, id";
            cmd.Parameters.AddWithValue("$g", "Cash-in-hand");
            cmd.Parameters.AddWithValue("$from", from ?? "");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            using var r = cmd.ExecuteReader();
            var list = new List<CashMove>();
            decimal bal = 0;
            while (r.Read())
            {
                decimal dr = ReadMoney(r, 3);
                decimal cr = ReadMoney(r, 4);
                bal += dr - cr;
                list.Add(new CashMove
                {
                    Date = r.IsDBNull(0) ? "" : r.GetString(0),
                    Account = r.IsDBNull(1) ? "" : r.GetString(1),
                    Note = r.IsDBNull(2) ? "" : r.GetString(2),
                    Debit = MoneyText(dr, true),
                    Credit = MoneyText(cr, true),
                    Balance = MoneyText(bal, false)
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Turns cash postings into receive/paid entries, each paired with the posting on the other
    /// side of the same entry.
    /// </summary>
    public List<CashEntry> ListCashEntries(string from, string to)
    {
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT id, entry_date, account_name, group_name, section, debit, credit, ref, note, entry_id
FROM book_postings
WHERE entry_date >= $from AND entry_date <= $to
ORDER BY entry_date, id";
            cmd.Parameters.AddWithValue("$from", from ?? "");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            var rows = new List<PostingRow>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    rows.Add(new PostingRow
                    {
                        Id = r.GetInt32(0),
                        Date = r.IsDBNull(1) ? "" : r.GetString(1),
                        Account = r.IsDBNull(2) ? "" : r.GetString(2),
                        Group = r.IsDBNull(3) ? "" : r.GetString(3),
                        Section = r.IsDBNull(4) ? "" : r.GetString(4),
                        Debit = ReadMoney(r, 5),
                        Credit = ReadMoney(r, 6),
                        Ref = r.IsDBNull(7) ? "" : r.GetString(7),
                        Note = r.IsDBNull(8) ? "" : r.GetString(8),
                        EntryId = r.IsDBNull(9) ? 0 : r.GetInt32(9)
                    });
                }
            }

            var result = new List<CashEntry>();
            // Only cash-group rows produce entries; the other rows serve solely as candidates for
            // the opposite side.
            foreach (var cash in rows.Where(row => row.Group == "Cash-in-hand"))
            {
                // A match shares date, section, ref and entry id and carries the same amount on
                // the other side: a cash debit of 100 pairs with a credit of 100. Rows whose note
                // or account equals the cash note are preferred, then the lowest id. If nothing
                // matches, the entry has no opposite.
                var opposite = rows.Where(row => row.Id != cash.Id
                        && row.Date == cash.Date
                        && row.Section == cash.Section
                        && row.Ref == cash.Ref
                        && row.EntryId == cash.EntryId
                        && ((cash.Debit > 0 && row.Credit == cash.Debit)
                         || (cash.Credit > 0 && row.Debit == cash.Credit)))
                    .OrderBy(row => row.Note == cash.Note || row.Account == cash.Note ? 0 : 1)
                    .ThenBy(row => row.Id)
                    .FirstOrDefault();
                string note = cash.Note.Trim();
                // Notes are dropped for purchase, sales and expense postings, and when they only
                // repeat the opposite account's name.
                if (cash.Section is "purchase" or "sales" or "expense")
                    note = "";
                else if (opposite != null && note.Equals(opposite.Account, System.StringComparison.OrdinalIgnoreCase))
                    note = "";
                decimal amount = cash.Debit > 0 ? cash.Debit : cash.Credit;
                result.Add(new CashEntry
                {
                    Date = cash.Date,
                    Account = cash.Account,
                    Opposite = opposite?.Account ?? "",
                    Kind = cash.Debit > 0 ? "Receive" : "Paid",
                    Amount = MoneyText(amount, false),
                    Note = note,
                    CashId = cash.Id,
                    PairId = opposite?.Id ?? 0,
                    EntryIds = opposite == null ? cash.Id.ToString() : $"{cash.Id},{opposite.Id}",
                    CanEdit = cash.Section is "cash_pay" or "cash_receive"
                });
            }
            return result;
        }
    }

    /// <summary>
    /// Totals cash received on paid orders per day as read-only receive entries on "Cash counter".
    /// These rows come from the orders tables, not from book postings.
    /// </summary>
    public List<CashEntry> ListSalesCash(string from, string to)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The day is the first ten characters of the payment time, or the order's paid time,
            // or its opened time, with 'T' replaced by a space. A time in the form
            // yyyy-MM-ddTHH:mm therefore reduces to yyyy-MM-dd. The amount is the payment's own
            // amount when positive, otherwise the order total less round-off.
            cmd.CommandText =
@"SELECT day, SUM(amount) FROM (
    SELECT substr(replace(COALESCE(NULLIF(p.paid_at, ''), NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 1, 10) AS day,
           CASE WHEN COALESCE(p.amount, 0) > 0 THEN p.amount
                ELSE COALESCE(o.total, 0) - COALESCE(o.round_off, 0) END AS amount
    FROM order_payments p
    JOIN orders o ON o.id = p.order_id
    WHERE lower(COALESCE(o.status, '')) = 'paid'
      AND lower(trim(COALESCE(p.method, ''))) = 'cash'
)
WHERE day >= $from AND day <= $to
GROUP BY day
ORDER BY day";
            cmd.Parameters.AddWithValue("$from", from ?? "");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            using var r = cmd.ExecuteReader();
            var list = new List<CashEntry>();
            while (r.Read())
            {
                decimal amount = ReadMoney(r, 1);
                // Days that total zero or less are left out.
                if (amount <= 0) continue;
                list.Add(new CashEntry
                {
                    Date = r.IsDBNull(0) ? "" : r.GetString(0),
                    Account = "Cash counter",
                    Opposite = "Sales receive",
                    Kind = "Receive",
                    Amount = MoneyText(amount, false),
                    CanEdit = false
                });
            }
            return list;
        }
    }

    /// <summary>
    /// Cash in the counter up to `to`: the net of "Cash counter" postings plus all cash order
    /// payments paid by then.
    /// </summary>
    public decimal CashOnHand(string to)
    {
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT COALESCE(SUM(debit), 0) - COALESCE(SUM(credit), 0)
FROM book_postings
WHERE account_name = $a AND group_name = $g AND entry_date <= $to";
            cmd.Parameters.AddWithValue("$a", "Cash counter");
            cmd.Parameters.AddWithValue("$g", "Cash-in-hand");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            decimal value;
            using (var r = cmd.ExecuteReader())
                value = r.Read() ? ReadMoney(r, 0) : 0;
            using var salesCmd = conn.CreateCommand();
            // Uses the same day and amount rules as `ListSalesCash`, so the ledger and this total
            // agree on which payments count.
            salesCmd.CommandText =
@"SELECT COALESCE(SUM(CASE WHEN COALESCE(p.amount, 0) > 0 THEN p.amount
                         ELSE COALESCE(o.total, 0) - COALESCE(o.round_off, 0) END), 0)
FROM order_payments p
JOIN orders o ON o.id = p.order_id
WHERE lower(COALESCE(o.status, '')) = 'paid'
  AND lower(trim(COALESCE(p.method, ''))) = 'cash'
  AND substr(replace(COALESCE(NULLIF(p.paid_at, ''), NULLIF(o.paid_at, ''), o.opened_at), 'T', ' '), 1, 10) <= $to";
            salesCmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            using var salesReader = salesCmd.ExecuteReader();
            if (salesReader.Read()) value += ReadMoney(salesReader, 0);
            return value;
        }
    }

    /// <summary>
    /// Balance of one cash drawer up to `to`. A blank name means "Cash counter", which is routed to
    /// `CashOnHand` so order cash sales are included.
    /// </summary>
    public decimal CashDrawerBalance(string account, string to)
    {
        string drawer = string.IsNullOrWhiteSpace(account) ? "Cash counter" : account.Trim();
        if (drawer.Equals("Cash counter", System.StringComparison.OrdinalIgnoreCase))
            return CashOnHand(to);
        lock (_gate)
        {
            using var conn = Open();
            EnsureBookLedger(conn);
            using var cmd = conn.CreateCommand();
            // Any other drawer counts only its own postings in the "Cash-in-hand" group.
            cmd.CommandText =
@"SELECT COALESCE(SUM(debit), 0) - COALESCE(SUM(credit), 0)
FROM book_postings
WHERE account_name = $a AND group_name = $g AND entry_date <= $to";
            cmd.Parameters.AddWithValue("$a", drawer);
            cmd.Parameters.AddWithValue("$g", "Cash-in-hand");
            cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadMoney(r, 0) : 0;
        }
    }
}
