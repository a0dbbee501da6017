/*
 * Turns the books tables in the SQLite store into the owner's report sheets, sets up and migrates
 * those tables, imports records from another evvoVik database, and keeps start-PIN,
 * operator-session and POS-operator data. OwnerBooks calls one builder per sheet; each builder
 * reads rows, formats numbers with MoneyText and dates with DayOf, sorts where dates apply, and
 * numbers rows last with NumberRows. EnsureBookLedger creates and seeds the ledger tables before
 * StockRollup queries them. ImportRestaurantRecords attaches the backup as the schema "incoming"
 * and copies shared columns inside one transaction. The public methods that touch the database
 * take _gate first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data
{
    public sealed partial class SqliteStore
    {
        /// <summary>
        /// Sums stock movements per item between two dates, comparing them as text, so the bounds
        /// and entry_date must share one sortable format. A null from becomes an empty string,
        /// which sorts before every date and so sets no lower bound. A blank to becomes a
        /// far-future upper bound. For an item with 12.5 in and 4 out, InQty is "12.5", OutQty is
        /// "4" and Balance is "8.5". A zero In or Out shows as blank, but a zero Balance shows as
        /// "0".
        /// </summary>
        public List<StockRoll> StockRollup(string from, string to)
        {
            lock (_gate)
            {
                using var c = Open();
                // The tables must exist before the query runs, or the SELECT fails on a new
                // install.
                EnsureBookLedger(c);
                using var cmd = c.CreateCommand();
                cmd.CommandText = @"SELECT item, COALESCE(SUM(qty_in), 0), COALESCE(SUM(qty_out), 0),
       COALESCE(MAX(unit), '')
FROM book_stock
WHERE entry_date >= $from AND entry_date <= $to
GROUP BY item
ORDER BY item COLLATE NOCASE";
                cmd.Parameters.AddWithValue("$from", from ?? "");
                cmd.Parameters.AddWithValue("$to", string.IsNullOrEmpty(to) ? "9999-12-31" : to);
                using var r = cmd.ExecuteReader();
                var list = new List<StockRoll>();
                while (r.Read())
                {
                    decimal qi = ReadMoney(r, 1), qo = ReadMoney(r, 2);
                    list.Add(new StockRoll { Item = r.GetString(0), Unit = r.IsDBNull(3) ? "" : r.GetString(3), InQty = MoneyText(qi), OutQty = MoneyText(qo), Balance = MoneyText(qi - qo, false) });
                }
                return list;
            }
        }

        /// <summary>
        /// Blank bounds widen to the full date range, and surrounding spaces are trimmed. The cash
        /// balance uses only the end date, not the start. The sheets always come back in this fixed
        /// order, with the ledger sheet last.
        /// </summary>
        public object OwnerBooks(string from, string to, string ledger)
        {
            var start = string.IsNullOrWhiteSpace(from) ? "0001-01-01" : from.Trim();
            var end = string.IsNullOrWhiteSpace(to) ? "9999-12-31" : to.Trim();
            var account = (ledger ?? "").Trim();
            return new
            {
                cash_balance = MoneyText(CashOnHand(end), false),
                books = new List<OwnerBookSheet>
                {
                    TradeSheet("purchase", "Purchase", start, end),
                    SalesSheet(start, end),
                    ExpenseSheet(start, end),
                    CashSheet(start, end),
                    StockSheet(start, end),
                    LedgerSheet(start, end, account)
                }
            };
        }

        /// <summary>
        /// Builds a sheet from book entries of one section. Each row puts the day at index 1 and
        /// keeps slot 0 empty for the serial number. Rows sort newest day first by ordinal string
        /// comparison, and then get their serials so Sr follows the shown order. List.Sort is not
        /// stable, so rows on the same day may come out in any order.
        /// </summary>
        private OwnerBookSheet TradeSheet(string section, string title, string from, string to)
        {
            var rows = new List<List<string>>();
            foreach (var e in ListBookEntries(section, from, to, null))
            {
                var f = BookLine.From(e);
                rows.Add(new List<string> { "", DayOf(f.Date), f.Bill, f.Party, f.Item, f.Qty, f.Unit, f.Rate, f.Amount, f.Tax });
            }
            rows.Sort((a, b) => string.Compare(b[1], a[1], StringComparison.Ordinal));
            NumberRows(rows);
            return new OwnerBookSheet
            {
                Key = section,
                Title = title,
                Columns = new List<string> { "Sr", "Date", "Bill", "Party", "Item", "Qty", "Unit", "Rate", "Amount", "Tax" },
                Rows = rows
            };
        }

        /// <summary>
        /// Starts from the sales entries and adds one row per sales bill, then sorts and numbers
        /// the combined list again. The bill's tax names go in the Item column and the summed tax
        /// quantity in Qty, while Unit and Rate stay blank. If a bill has no bill number, its Id is
        /// shown instead.
        /// </summary>
        private OwnerBookSheet SalesSheet(string from, string to)
        {
            var sheet = TradeSheet("sales", "Sales", from, to);
            // Groups tax lines by order id so each bill finds its lines with one lookup. A bill
            // with no tax lines gets a null list, which gives an empty name and a zero quantity.
            var taxByBill = LoadSalesTaxLines().GroupBy(line => line.OrderId).ToDictionary(group => group.Key, group => group.ToList());
            foreach (var order in LoadSalesBills(from, to))
            {
                taxByBill.TryGetValue(order.Id, out var taxes);
                var taxName = taxes == null ? "" : string.Join(", ", taxes.Select(line => line.Name).Where(name => name.Length > 0).Distinct());
                var taxQty = taxes == null ? 0 : taxes.Sum(line => line.Qty);
                sheet.Rows.Add(new List<string>
                {
                    "",
                    DayOf(order.OpenedOn),
                    string.IsNullOrWhiteSpace(order.BillNo) ? order.Id.ToString(CultureInfo.InvariantCulture) : order.BillNo.Trim(),
                    order.Customer.Trim(),
                    taxName,
                    taxQty > 0 ? taxQty.ToString(CultureInfo.InvariantCulture) : "",
                    "",
                    "",
                    MoneyText(order.Amount, false),
                    order.TaxPct <= 0 ? "No tax" : order.TaxPct.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                });
            }
            // The new bill rows were appended after the sorted entries, so the whole list has to
            // be sorted and numbered again.
            sheet.Rows.Sort((a, b) => string.Compare(b[1], a[1], StringComparison.Ordinal));
            NumberRows(sheet.Rows);
            return sheet;
        }

        private OwnerBookSheet ExpenseSheet(string from, string to)
        {
            var rows = new List<List<string>>();
            foreach (var e in ListBookEntries("expense", from, to, null))
            {
                var f = BookLine.From(e);
                rows.Add(new List<string> { "", DayOf(f.Date), f.Category, f.Party, f.Note, f.Amount });
            }
            rows.Sort((a, b) => string.Compare(b[1], a[1], StringComparison.Ordinal));
            NumberRows(rows);
            return new OwnerBookSheet
            {
                Key = "expense",
                Title = "Expense",
                Columns = new List<string> { "Sr", "Date", "Category", "Party", "Note", "Amount" },
                Rows = rows
            };
        }

        /// <summary>
        /// Merges manual cash entries with cash from sales and orders them by the full Date value,
        /// not just its day. LINQ's OrderByDescending is stable, so when two rows share a date, the
        /// manual entry stays ahead of the sales cash.
        /// </summary>
        private OwnerBookSheet CashSheet(string from, string to)
        {
            var rows = ListCashEntries(from, to).Concat(ListSalesCash(from, to)).OrderByDescending(x => x.Date).Select(x => new List<string>
            {
                "", DayOf(x.Date), x.Account, x.Opposite, x.Kind, x.Amount, x.Note
            }).ToList();
            NumberRows(rows);
            return new OwnerBookSheet
            {
                Key = "cash",
                Title = "Cash",
                Columns = new List<string> { "Sr", "Date", "Account", "Opposite", "Paid / Receive", "Amount", "Note" },
                Rows = rows
            };
        }

        private OwnerBookSheet StockSheet(string from, string to)
        {
            // Keeps StockRollup's order, which is the item name without regard to case, so this
            // sheet is not sorted by date.
            var rows = StockRollup(from, to).Select(r => new List<string> { "", r.Item, r.Unit, r.InQty, r.OutQty, r.Balance }).ToList();
            NumberRows(rows);
            return new OwnerBookSheet
            {
                Key = "stock",
                Title = "Stock",
                Columns = new List<string> { "Sr", "Item", "Unit", "In", "Out", "Balance" },
                Rows = rows
            };
        }

        /// <summary>
        /// A non-empty account name that matches an account without regard to case gives a detail
        /// sheet of that account's lines. Its title uses the stored spelling of the name, and its
        /// note joins tag, mobile and address. A blank or unmatched name gives the summary list of
        /// every account instead. The account list takes only the end date.
        /// </summary>
        private OwnerBookSheet LedgerSheet(string from, string to, string account)
        {
            var accounts = ListLedgerAccounts(to);
            var selected = account.Length == 0 ? null : accounts.FirstOrDefault(r => r.Name.Equals(account, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                var lines = ListLedgerLines(selected.Name, selected.Group, from, to).Select(r => new List<string>
                {
                    "", DayOf(r.Date), r.Bill, r.Type, r.Debit, r.Credit, r.Balance
                }).ToList();
                NumberRows(lines);
                // Blank parts are dropped, so an account with only a mobile number shows just that
                // number with no separators.
                var meta = string.Join("  ·  ", new[] { selected.Tag, selected.Mobile, selected.Address }.Where(t => !string.IsNullOrWhiteSpace(t)));
                return new OwnerBookSheet
                {
                    Key = "ledger",
                    Title = selected.Name,
                    Mode = "detail",
                    Note = meta,
                    Columns = new List<string> { "Sr", "Date", "Bill", "Type", "Debit", "Credit", "Closing balance" },
                    Rows = lines
                };
            }
            var rows = accounts.Select(r => new List<string> { "", r.Name, r.Tag, r.Balance }).ToList();
            NumberRows(rows);
            return new OwnerBookSheet
            {
                Key = "ledger",
                Title = "Ledger",
                Columns = new List<string> { "Sr", "Name", "Tag", "Closing balance" },
                Rows = rows
            };
        }

        /// <summary>
        /// Writes serials starting at 1 into column 0. An empty row is left alone but still uses up
        /// its number, so the serials after it skip one.
        /// </summary>
        private static void NumberRows(List<List<string>> rows)
        {
            for (var i = 0; i < rows.Count; i++)
                if (rows[i].Count > 0) rows[i][0] = (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps at most the first ten characters, which is the date part of an ISO date-time
        /// value. Shorter or null input comes back trimmed, or empty.
        /// </summary>
        private static string DayOf(string value)
        {
            var text = (value ?? "").Trim();
            return text.Length >= 10 ? text.Substring(0, 10) : text;
        }

        private static List<string> ReadStrings(SqliteConnection db, string sql)
        {
            using var c = db.CreateCommand();
            c.CommandText = sql;
            using var r = c.ExecuteReader();
            var list = new List<string>();
            while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
            return list;
        }

        private static decimal ReadMoney(SqliteDataReader reader, int index)
        {
            // SQLite REAL columns come back as double, and Convert turns them into decimal. A null
            // becomes zero.
            return reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);
        }

        private static string MoneyText(decimal value, bool emptyZero = true)
        {
            if (emptyZero && value == 0m) return "";
            // A whole value prints with no decimals, and any other value prints with at most two.
            // For example, 7.0 gives "7", 12.50 gives "12.5" and 3.456 gives "3.46".
            return value == Math.Truncate(value) ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Older ledgers seeded a "Cash" account, yet every screen files the counter
        /// balance as "Cash counter". Renames it in place, history and all, unless a counter
        /// account already exists; saved entries naming "Cash" are pointed at "Cash counter".</summary>
        private static void RenameCashCounter(SqliteConnection db)
        {
            using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT COUNT(*) FROM book_accounts WHERE name = $n AND group_name = $g";
                c.Parameters.AddWithValue("$n", "Cash counter");
                c.Parameters.AddWithValue("$g", "Cash-in-hand");
                var both = c.ExecuteScalar();
                // The rename happens only when no "Cash counter" row exists in Cash-in-hand. If it
                // ran otherwise, it would hit the UNIQUE(name, group_name) constraint on
                // book_accounts.
                if (both == null || both == DBNull.Value || Convert.ToInt32(both, CultureInfo.InvariantCulture) == 0)
                {
                    Exec(db, "UPDATE book_accounts SET name = $n WHERE name = 'Cash' AND group_name = $g",
                        ("$n", "Cash counter"), ("$g", "Cash-in-hand"));
                    Exec(db, "UPDATE book_postings SET account_name = $n WHERE account_name = 'Cash' AND group_name = $g",
                        ("$n", "Cash counter"), ("$g", "Cash-in-hand"));
                }
            }
            // book_entries may not exist, and this method does not create it, so the JSON rewrite
            // runs only when the table is there.
            using var probe = db.CreateCommand();
            probe.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'book_entries'";
            if (probe.ExecuteScalar() == null) return;
            // Only the exact pair "Cash":"Cash" inside values_json is replaced, and LIKE limits
            // the UPDATE to rows that contain it.
            Exec(db, "UPDATE book_entries SET values_json = replace(values_json, $old, $new) WHERE values_json LIKE $like",
                ("$old", "\"Cash\":\"Cash\""), ("$new", "\"Cash\":\"Cash counter\""), ("$like", "%\"Cash\":\"Cash\"%"));
        }

        /// <summary>Idempotent setup of the books ledger (groups, accounts, postings, stock),
        /// seeded with the default groups and accounts.</summary>
        private static void EnsureBookLedger(SqliteConnection db)
        {
            // INSERT OR IGNORE relies on the name primary key for groups and on UNIQUE(name,
            // group_name) for accounts, so seeding again adds nothing.
            void Group(string name, string parent) => Exec(db, "INSERT OR IGNORE INTO book_groups (name, parent) VALUES ($n, $p)", ("$n", name), ("$p", parent));
            void Account(string name, string group) => Exec(db, "INSERT OR IGNORE INTO book_accounts (name, group_name) VALUES ($n, $g)", ("$n", name), ("$g", group));

            Exec(db, @"CREATE TABLE IF NOT EXISTS book_groups (
  name TEXT PRIMARY KEY,
  parent TEXT NOT NULL DEFAULT ''
)");
            Exec(db, @"CREATE TABLE IF NOT EXISTS book_accounts (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  name TEXT NOT NULL,
  group_name TEXT NOT NULL,
  UNIQUE(name, group_name)
)");
            Exec(db, @"CREATE TABLE IF NOT EXISTS book_postings (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  entry_date TEXT NOT NULL,
  account_name TEXT NOT NULL,
  group_name TEXT NOT NULL,
  section TEXT NOT NULL,
  debit REAL NOT NULL DEFAULT 0,
  credit REAL NOT NULL DEFAULT 0,
  ref TEXT NOT NULL DEFAULT '',
  note TEXT NOT NULL DEFAULT ''
)");
            Exec(db, @"CREATE TABLE IF NOT EXISTS book_stock (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  entry_date TEXT NOT NULL,
  item TEXT NOT NULL,
  qty_in REAL NOT NULL DEFAULT 0,
  qty_out REAL NOT NULL DEFAULT 0,
  amount REAL NOT NULL DEFAULT 0,
  ref TEXT NOT NULL DEFAULT '',
  section TEXT NOT NULL,
  unit TEXT NOT NULL DEFAULT ''
)");
            // Account rows gain a unit, a tag and contact details; stock rows gain a unit.
            EnsureColumn(db, "book_accounts", "unit", "TEXT NOT NULL DEFAULT ''");
            // EnsureColumn runs after the CREATE statements, so tables from older installs gain
            // the same columns that a new table would have.
            EnsureColumn(db, "book_accounts", "tag", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(db, "book_accounts", "mobile", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(db, "book_accounts", "address", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(db, "book_stock", "unit", "TEXT NOT NULL DEFAULT ''");
            EnsureColumn(db, "book_stock", "entry_id", "INTEGER NOT NULL DEFAULT 0");
            EnsureColumn(db, "book_postings", "entry_id", "INTEGER NOT NULL DEFAULT 0");

            // Parents are seeded with an empty parent, and child groups name their parent by its
            // text.
            Group("Current Assets", "");
            Group("Current Liabilities", "");
            Group("Purchase Accounts", "");
            Group("Sales Accounts", "");
            Group("Indirect Expenses", "");
            Group("Sundry Creditors", "Current Liabilities");
            Group("Sundry Debtors", "Current Assets");
            Group("Cash-in-hand", "Current Assets");
            Group("Stock-in-hand", "Current Assets");
            Group("Various Expenses", "Indirect Expenses");

            // Older installs opened the books as simply "Cash" while every list in the app calls
            // it "Cash counter". Fold the old one in, history and all.
            RenameCashCounter(db);
            // This must come after RenameCashCounter. If the counter account were seeded first,
            // the count check would find it and the old "Cash" account would never be merged.
            Account("Cash counter", "Cash-in-hand");
            Account("Purchase", "Purchase Accounts");
            Account("Sales", "Sales Accounts");
            foreach (var c in BookColumns.ExpenseCategories) Account(c, "Various Expenses");
            // Retire the separate Dairy and Colddrinks accounts, carrying their postings on to
            // Dairy & Cold Drinks.
            Exec(db, @"UPDATE book_postings
SET account_name = 'Dairy & Cold Drinks'
WHERE group_name = $g AND account_name IN ('Dairy', 'Colddrinks')", ("$g", "Various Expenses"));
            // The postings are moved before the accounts are deleted, so no posting is left naming
            // a deleted account.
            Exec(db, @"DELETE FROM book_accounts
WHERE group_name = $g AND name IN ('Dairy', 'Colddrinks')", ("$g", "Various Expenses"));
        }

        /// <summary>Takes the restaurant's own records from a evvoVik backup and makes this
        /// install match them: the shared tables are replaced, captains are merged in and the
        /// chosen settings are copied over, all in one transaction.</summary>
        public void ImportRestaurantRecords(string sourcePath)
        {
            // A missing path, an invalid path and a file that is not an evvoVik database all raise
            // the same localized error.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                throw new InvalidOperationException(Loc.T("data_import_failed"));

            string source;
            try { source = Path.GetFullPath(sourcePath); }
            catch { throw new InvalidOperationException(Loc.T("data_import_failed")); }
            if (!IsEvvovikDatabase(source)) throw new InvalidOperationException(Loc.T("data_import_failed"));

            lock (_gate)
            {
                var target = Path.GetFullPath(_path);
                // Importing the live file into itself is refused. Paths are compared without
                // regard to case.
                if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Loc.T("data_import_same"));

                using var db = Open();
                // Moves this install's write-ahead log into its main file before any import
                // changes start.
                Exec(db, "PRAGMA wal_checkpoint(TRUNCATE);");
                // SQLite does not allow ATTACH or DETACH inside a transaction, so both happen
                // outside BEGIN and COMMIT.
                Exec(db, "ATTACH DATABASE $p AS incoming", ("$p", source));
                try
                {
                    Exec(db, "BEGIN");
                    try
                    {
                        // Tables are replaced first, then captains are merged, then settings are
                        // copied. A failure at any step rolls all of them back.
                        foreach (var table in ImportTables) ReplaceSharedTable(db, table);
                        ImportCaptains(db);
                        CopyImportSettingKeys(db);
                        Exec(db, "COMMIT");
                    }
                    catch
                    {
                        // If ROLLBACK itself fails, that error is swallowed so the first exception
                        // reaches the caller.
                        try { Exec(db, "ROLLBACK"); } catch { }
                        throw;
                    }
                }
                finally
                {
                    // Runs on success and on failure, so the connection does not keep the backup
                    // attached.
                    try { Exec(db, "DETACH DATABASE incoming"); } catch { }
                }
            }
        }

        /// <summary>
        /// Replaces the table's rows with the backup's rows, copying only columns that exist in
        /// both. Columns found only in the live table get their defaults. If the table is missing
        /// on either side, or no columns are shared, the live rows are left as they are rather than
        /// deleted.
        /// </summary>
        private static void ReplaceSharedTable(SqliteConnection db, string table)
        {
            var columns = SharedImportColumns(db, table);
            if (columns.Count == 0) return;
            var names = string.Join(", ", columns.Select(Quote));
            Exec(db, "DELETE FROM " + Quote(table));
            Exec(db, "INSERT INTO " + Quote(table) + " (" + names + ") SELECT " + names + " FROM incoming." + Quote(table));
        }

        private static void ImportCaptains(SqliteConnection db)
        {
            // The live install keeps its own can_edit_order rights; the other shared columns
            // come from the backup.
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "can_edit_order" };
            var columns = SharedImportColumns(db, "users", skip);
            // The upsert conflicts on id, so nothing is merged unless both sides have that column.
            if (!columns.Any(column => column.Equals("id", StringComparison.OrdinalIgnoreCase))) return;
            var names = string.Join(", ", columns.Select(Quote));
            // Captains in the backup overwrite live rows with the same id, and live captains
            // missing from the backup are kept. can_edit_order is left out of both the insert and
            // the update, so new rows get the column default.
            var updates = columns.Where(column => !column.Equals("id", StringComparison.OrdinalIgnoreCase))
                .Select(column => Quote(column) + " = excluded." + Quote(column)).ToList();
            // SQLite reads an upsert after INSERT … SELECT only when the SELECT has a WHERE.
            var sql = "INSERT INTO " + Quote("users") + " (" + names + ") SELECT " + names + " FROM incoming." + Quote("users") + " WHERE true";
            // If id is the only shared column, existing rows are left unchanged.
            sql += updates.Count == 0 ? " ON CONFLICT(id) DO NOTHING" : " ON CONFLICT(id) DO UPDATE SET " + string.Join(", ", updates);
            Exec(db, sql);
        }

        /// <summary>
        /// Copies only the listed settings keys. A key missing from the backup leaves the live
        /// value as it is, and keys not on the list are never touched.
        /// </summary>
        private static void CopyImportSettingKeys(SqliteConnection db)
        {
            if (!IncomingHasTable(db, "kv") || !HasTable(db, "kv")) return;
            foreach (var key in ImportSettingKeyNames)
                Exec(db, @"INSERT INTO kv (key, value)
SELECT key, value FROM incoming.kv WHERE key = $k
ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$k", key));
        }

        /// <summary>
        /// Returns columns in the live table's order, matched by name without regard to case.
        /// Columns in skip are dropped.
        /// </summary>
        private static List<string> SharedImportColumns(SqliteConnection db, string table, HashSet<string> skip = null)
        {
            if (!HasTable(db, table) || !IncomingHasTable(db, table)) return new List<string>();
            var incoming = new HashSet<string>(ColumnsOn(db, "incoming", table), StringComparer.OrdinalIgnoreCase);
            var columns = new List<string>();
            foreach (var column in ColumnsOn(db, "main", table))
                if ((skip == null || !skip.Contains(column)) && incoming.Contains(column)) columns.Add(column);
            return columns;
        }

        private static bool IncomingHasTable(SqliteConnection db, string table)
        {
            using var c = db.CreateCommand();
            // This reads the attached schema, so it only works while "incoming" is attached.
            c.CommandText = "SELECT 1 FROM incoming.sqlite_master WHERE type = 'table' AND name = $t";
            c.Parameters.AddWithValue("$t", table);
            return c.ExecuteScalar() != null;
        }

        private static List<string> ColumnsOn(SqliteConnection db, string schema, string table)
        {
            var columns = new List<string>();
            using var c = db.CreateCommand();
            // The schema name is added to the SQL unquoted, so callers pass only "main" or
            // "incoming". Field 1 of table_info is the column name.
            c.CommandText = "PRAGMA " + schema + ".table_info(" + Quote(table) + ")";
            using var r = c.ExecuteReader();
            while (r.Read()) columns.Add(r.GetString(1));
            return columns;
        }

        // ---- Optional start-window PIN (kv keys start_pin, start_lock, operator_*) ----
        public bool HasStartPin() => !string.IsNullOrWhiteSpace(GetAppKv("start_pin"));

        /// <summary>
        /// The start window is locked whenever a PIN is set, unless start_lock is exactly "0". A
        /// missing start_lock therefore means locked.
        /// </summary>
        public bool IsStartLocked()
        {
            if (GetAppKv("start_lock") == "0") return false;
            return HasStartPin();
        }

        public void SetStartLock(bool on)
        {
            lock (_gate) SetAppKvUnlocked("start_lock", on ? "1" : "0");
        }

        public bool CheckStartPin(string pin)
        {
            var stored = GetAppKv("start_pin") ?? "";
            // The "pin:" prefix and the digit-only form must match what SetStartPin hashes, or a
            // correct PIN would fail. With no stored PIN, every check fails.
            return stored.Length > 0 && SecretMatches(stored, "pin:" + Digits(pin));
        }

        public void SetStartPin(string pin)
        {
            lock (_gate)
            {
                using var db = OpenApp();
                var d = Digits(pin);
                // A PIN with no digits removes the stored PIN. HasStartPin then returns false, and
                // IsStartLocked returns false with it.
                if (d.Length == 0)
                {
                    Exec(db, "DELETE FROM kv WHERE key = 'start_pin'");
                    return;
                }

                Exec(db, @"INSERT INTO kv (key, value) VALUES ('start_pin', $v)
ON CONFLICT(key) DO UPDATE SET value = excluded.value", ("$v", HashSecret("pin:" + d)));
            }
        }

        /// <summary>The operator kind stored for the current session, or empty.</summary>
        public string OperatorKind => GetAppKv("operator_kind") ?? "";
        /// <summary>
        /// Unlike OperatorKind, this can return null, which tells an unset kind apart from an empty
        /// one.
        /// </summary>
        public string OperatorKindRaw => GetAppKv("operator_kind");
        public string OperatorName => GetAppKv("operator_name") ?? "";

        /// <summary>
        /// Kind and name are written during one hold of _gate, and null values are stored as empty
        /// strings.
        /// </summary>
        public void SetOperatorSession(string kind, string name)
        {
            lock (_gate)
            {
                SetAppKvUnlocked("operator_kind", kind ?? "");
                SetAppKvUnlocked("operator_name", name ?? "");
            }
        }

        public void ClearOperatorSession() => SetOperatorSession("", "");

        // ---- POS operators (per-operator page and menu rights) ----
        public IReadOnlyList<PosOperator> ListOperators()
        {
            lock (_gate)
            {
                using var db = Open();
                // The operator columns are ensured before the SELECT, because the query reads
                // label and lock_pin.
                EnsureOperatorColumns(db);
                using var c = db.CreateCommand();
                c.CommandText = @"SELECT username, COALESCE(label, ''), pages, menus,
       CASE WHEN COALESCE(lock_pin, '') = '' THEN 0 ELSE 1 END
FROM pos_operators
ORDER BY username";
                var list = new List<PosOperator>();
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    var pages = ParseRights(r.GetString(2));
                    var menus = ParseRights(r.GetString(3));
                    var hasPin = r.GetInt32(4) == 1;
                    list.Add(new PosOperator
                    {
                        Username = r.GetString(0),
                        Label = r.GetString(1),
                        HasLockPin = hasPin,
                        PinText = hasPin ? "••••" : "—",
                        PageAccess = pages,
                        MenuAccess = menus,
                        Pages = pages.Keys.ToArray(),
                        Menus = menus.Keys.ToArray()
                    });
                }
                return list;
            }
        }
    }
}
