/*
 * Keeps dated book-section entries as rows of JSON value maps in SQLite, and maintains the ledger
 * postings, stock rows, remembered names and account cards tied to them. Most public methods take
 * the shared _gate lock, open a connection for that call alone, run the matching Ensure step so
 * tables are created on first use, and then run their own SQL. Entries and postings are linked
 * through entry_id, and DeleteEntryEffects clears everything keyed to an entry before it is
 * rewritten. The cash methods rewrite two existing posting rows in place: a cash-side row and an
 * opposite party row with mirrored debit and credit.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data;

public sealed partial class SqliteStore
{
    private static void EnsureColumn(SqliteConnection db, string table, string column, string definition)
    {
        using var check = db.CreateCommand();
        check.CommandText = $"PRAGMA table_info({table})";
        using var r = check.ExecuteReader();
        while (r.Read())
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return;
        r.Close();
        Exec(db, $"ALTER TABLE {table} ADD COLUMN {column} {definition}");
    }

    /// <summary>
    /// Both bounds are inclusive and compared as text, so dates must be stored in a sortable form
    /// such as yyyy-MM-dd. A null or empty categories collection means no category filter, not
    /// "match nothing".
    /// </summary>
    public List<BookEntry> ListBookEntries(string section, string? from = null, string? to = null,
        IReadOnlyCollection<string>? categories = null)
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookEntries(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
SELECT id, section, entry_date, category, values_json
FROM book_entries
WHERE section = $s
  AND entry_date >= $from
  AND entry_date <= $to
""";
            cmd.Parameters.AddWithValue("$s", section);
            // A null lower bound becomes "", which sorts before every date string, and a null
            // upper bound becomes "9999-12-31", which sorts after any four-digit-year date.
            cmd.Parameters.AddWithValue("$from", from ?? "");
            cmd.Parameters.AddWithValue("$to", to ?? "9999-12-31");
            // Each category gets its own numbered parameter. For example, ["Rent","Tea"] adds
            // $cat0 and $cat1 and appends "AND category IN ($cat0,$cat1)" before the ORDER BY is
            // added.
            if (categories is { Count: > 0 })
            {
                var names = new List<string>();
                int i = 0;
                foreach (var cat in categories)
                {
                    var param = $"$cat{i++}";
                    names.Add(param);
                    cmd.Parameters.AddWithValue(param, cat);
                }

                cmd.CommandText += " AND category IN (" + string.Join(",", names) + ")";
            }

            // Newest date first; id DESC orders entries that share the same date, latest inserted
            // first.
            cmd.CommandText += " ORDER BY entry_date DESC, id DESC";
            using var r = cmd.ExecuteReader();
            var list = new List<BookEntry>();
            while (r.Read())
            {
                // A NULL values_json is read as "{}", and a JSON literal null falls back to an
                // empty map. Any non-string JSON value makes the deserializer throw.
                var vals = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    r.IsDBNull(4) ? "{}" : r.GetString(4)) ?? new Dictionary<string, string>();
                list.Add(new BookEntry
                {
                    Id = r.GetInt32(0),
                    Section = r.GetString(1),
                    EntryDate = r.IsDBNull(2) ? "" : r.GetString(2),
                    Category = r.IsDBNull(3) ? "" : r.GetString(3),
                    Values = vals
                });
            }

            return list;
        }
    }

    /// <summary>
    /// Returns the new row's id. Section is stored as given, and a null category is stored as "".
    /// </summary>
    public int InsertBookEntry(string section, string date, string category,
        Dictionary<string, string> values)
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookEntries(db);
            Exec(db, """
INSERT INTO book_entries (section, entry_date, category, values_json)
VALUES ($s, $d, $c, $v)
""", ("$s", section), ("$d", date), ("$c", category ?? ""),
                ("$v", JsonSerializer.Serialize(values)));
            // last_insert_rowid is per connection, so it must be read on this same connection
            // before it is disposed. The 64-bit rowid is narrowed to int.
            using var q = db.CreateCommand();
            q.CommandText = "SELECT last_insert_rowid()";
            return Convert.ToInt32(q.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Section is left unchanged, and the whole values map is replaced, not merged. An id with no
    /// matching row updates nothing and raises no error.
    /// </summary>
    public void UpdateBookEntry(int id, string date, string category,
        Dictionary<string, string> values)
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookEntries(db);
            Exec(db, """
UPDATE book_entries
SET entry_date = $d, category = $c, values_json = $v
WHERE id = $id
""", ("$d", date), ("$c", category ?? ""), ("$v", JsonSerializer.Serialize(values)), ("$id", id));
        }
    }

    public void DeletePostings(IEnumerable<int> ids)
    {
        // Non-positive ids are dropped and duplicates collapsed, so [3, 0, 3, 7] becomes "3,7" in
        // the IN list. Because only ints reach the text, splicing them in directly is confined to
        // digits and commas.
        var keep = ids.Where(id => id > 0).Distinct().ToList();
        // With nothing left to delete, no connection is opened.
        if (keep.Count == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            Exec(db, $"DELETE FROM book_postings WHERE id IN ({string.Join(",", keep)})");
        }
    }

    /// <summary>
    /// Rewrites an existing cash-slip posting pair using the fixed "Cash counter" account as the
    /// cash side. A blank group defaults to Sundry Creditors for payments and Sundry Debtors for
    /// receipts.
    /// </summary>
    public void ReplaceCashPair(int cashId, int pairId, string date, string opposite, string group,
        decimal amount, string note, bool payment)
    {
        // A zero amount, a non-positive cash row id or a blank opposite account leaves everything
        // unchanged, including the account saves below.
        if (cashId <= 0 || amount == 0 || string.IsNullOrWhiteSpace(opposite)) return;
        var account = opposite.Trim();
        var accountGroup = string.IsNullOrWhiteSpace(group)
            ? (payment ? "Sundry Creditors" : "Sundry Debtors")
            : group.Trim();
        SaveAccount(account, accountGroup);
        SaveAccount("Cash counter", "Cash-in-hand");
        var section = payment ? "cash_pay" : "cash_receive";
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            // The two rows mirror each other. A payment of 500 sets the cash row to debit 0 and
            // credit 500, and the party row to debit 500 and credit 0; a receipt swaps the sides.
            Exec(db, """
UPDATE book_postings
SET entry_date = $d, account_name = $a, group_name = $g, section = $s,
    debit = $dr, credit = $cr, note = $n
WHERE id = $id
""", ("$d", date ?? ""), ("$a", "Cash counter"), ("$g", "Cash-in-hand"),
                ("$s", section), ("$dr", payment ? 0m : amount),
                ("$cr", payment ? amount : 0m), ("$n", note ?? ""), ("$id", cashId));
            // Without a pair id, only the cash row is rewritten and the opposite account row is
            // left alone.
            if (pairId <= 0) return;
            Exec(db, """
UPDATE book_postings
SET entry_date = $d, account_name = $a, group_name = $g, section = $s,
    debit = $dr, credit = $cr, note = $n
WHERE id = $id
""", ("$d", date ?? ""), ("$a", account), ("$g", accountGroup), ("$s", section),
                ("$dr", payment ? amount : 0m),
                ("$cr", payment ? 0m : amount), ("$n", note ?? ""), ("$id", pairId));
        }
    }

    /// <summary>
    /// Behaves like ReplaceCashPair except that the drawer names the cash-side account. A blank
    /// drawer falls back to "Cash counter", which makes the two methods behave the same.
    /// </summary>
    public void ReplaceCashSlip(int cashId, int pairId, string date, string opposite, string group,
        decimal amount, string note, bool payment, string drawer)
    {
        if (cashId <= 0 || amount == 0 || string.IsNullOrWhiteSpace(opposite)) return;
        var account = opposite.Trim();
        var accountGroup = string.IsNullOrWhiteSpace(group)
            ? (payment ? "Sundry Creditors" : "Sundry Debtors")
            : group.Trim();
        var cashRow = string.IsNullOrWhiteSpace(drawer) ? "Cash counter" : drawer.Trim();
        SaveAccount(account, accountGroup);
        SaveAccount(cashRow, "Cash-in-hand");
        var section = payment ? "cash_pay" : "cash_receive";
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            Exec(db, """
UPDATE book_postings
SET entry_date = $d, account_name = $a, group_name = $g, section = $s,
    debit = $dr, credit = $cr, note = $n
WHERE id = $id
""", ("$d", date ?? ""), ("$a", cashRow), ("$g", "Cash-in-hand"),
                ("$s", section), ("$dr", payment ? 0m : amount),
                ("$cr", payment ? amount : 0m), ("$n", note ?? ""), ("$id", cashId));
            if (pairId <= 0) return;
            Exec(db, """
UPDATE book_postings
SET entry_date = $d, account_name = $a, group_name = $g, section = $s,
    debit = $dr, credit = $cr, note = $n
WHERE id = $id
""", ("$d", date ?? ""), ("$a", account), ("$g", accountGroup), ("$s", section),
                ("$dr", payment ? amount : 0m),
                ("$cr", payment ? 0m : amount), ("$n", note ?? ""), ("$id", pairId));
        }
    }

    /// <summary>
    /// Removes only the entry rows. Postings and stock keyed to these ids are cleared separately,
    /// by DeleteEntryEffects.
    /// </summary>
    public void DeleteBookEntries(IEnumerable<int> ids)
    {
        var keep = ids.Where(id => id > 0).Distinct().ToList();
        if (keep.Count == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureBookEntries(db);
            Exec(db, $"DELETE FROM book_entries WHERE id IN ({string.Join(",", keep)})");
        }
    }

    /// <summary>Ids of bill rows carrying this bill number in a section.</summary>
    public List<int> FindBillIds(string section, string bill)
    {
        // A blank bill number returns an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(bill)) return new List<int>();
        lock (_gate)
        {
            using var db = Open();
            EnsureBookEntries(db);
            using var cmd = db.CreateCommand();
            // json_extract reads the Bill key from the stored map. The argument is trimmed but the
            // stored value is compared exactly, so a stored " 12" or a different letter case does
            // not match. Ids come back ascending.
            cmd.CommandText = """
SELECT id FROM book_entries
WHERE section = $s AND json_extract(values_json, '$.Bill') = $b
ORDER BY id
""";
            cmd.Parameters.AddWithValue("$s", section);
            cmd.Parameters.AddWithValue("$b", bill.Trim());
            using var r = cmd.ExecuteReader();
            var ids = new List<int>();
            while (r.Read()) ids.Add(r.GetInt32(0));
            return ids;
        }
    }

    /// <summary>
    /// First clears postings linked to the entry id. It then removes loose postings (entry_id 0) on
    /// the same date in the expense section that match one of three shapes: the category debit
    /// carrying this note; when paid, the cash credit whose note holds the category; or the party's
    /// Sundry Creditors row on either side for this amount.
    /// </summary>
    public void DeleteExpensePostings(int entryId, string date, string category, string cash,
        decimal amount, string note, bool paid, string party = "")
    {
        if (entryId > 0) DeleteEntryEffects(new[] { entryId });
        // With no positive amount or no category, only the entry-linked effects are removed.
        if (amount <= 0 || string.IsNullOrWhiteSpace(category)) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            Exec(db, """
DELETE FROM book_postings
WHERE section = 'expense' AND entry_id = 0 AND entry_date = $d
  AND (
    (account_name = $cat AND debit = $amt AND credit = 0 AND note = $note)
    OR ($paid = 1 AND account_name = $cash AND credit = $amt AND debit = 0 AND note = $cat)
    OR (account_name = $party AND group_name = $creditors AND ((credit = $amt AND debit = 0) OR (debit = $amt AND credit = 0)))
  )
""", ("$d", date ?? ""), ("$cat", category.Trim()), ("$amt", amount),
                    ("$note", note ?? ""), ("$paid", paid ? 1 : 0),
                    ("$cash", cash ?? ""), ("$party", (party ?? "").Trim()),
                    ("$creditors", "Sundry Creditors"));
        }
    }

    /// <summary>
    /// Reconciles each expense entry that names a party with its Sundry Creditors posting. Entries
    /// are first read into memory under the lock, then each is processed under its own lock, with
    /// SaveAccount and AddPosting called outside it.
    /// </summary>
    public void RepairExpensePartyPostings()
    {
        var rows = new List<(int Id, string Date, string Category, Dictionary<string, string> Values)>();
        lock (_gate)
        {
            using var db = Open();
            EnsureBookEntries(db);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id, entry_date, category, values_json FROM book_entries WHERE section = 'expense'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var raw = reader.IsDBNull(3) ? "{}" : reader.GetString(3);
                rows.Add((reader.GetInt32(0),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2),
                    JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? new Dictionary<string, string>()));
            }
        }
        foreach (var row in rows)
        {
            var party = row.Values.GetValueOrDefault("Party")?.Trim() ?? "";
            // Amount must parse with invariant culture and NumberStyles.Number, which accepts
            // thousands separators, so "1,250.50" reads as 1250.50. A missing, unparsable or
            // non-positive amount skips the entry.
            if (party.Length == 0 || !decimal.TryParse(
                    row.Values.GetValueOrDefault("Amount"),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var amount) || amount <= 0)
            {
                continue;
            }

            // A missing Pay key counts as paid; only "Unpaid", in any letter case, marks the entry
            // unpaid.
            var paid = !row.Values.TryGetValue("Pay", out var pay)
                       || !pay.Equals("Unpaid", StringComparison.OrdinalIgnoreCase);
            var note = row.Values.GetValueOrDefault("Note") ?? "";

            var present = false;
            lock (_gate)
            {
                using var db = Open();
                EnsureBookLedger(db);
                // Removes the party row on the wrong side for this entry's state. A paid entry
                // should carry a party debit, so a matching credit is deleted; an unpaid entry
                // should carry a credit, so a matching debit is deleted. Rows linked to this entry
                // and loose rows with entry_id 0 are both considered.
                Exec(db, """
DELETE FROM book_postings
WHERE section = 'expense' AND account_name = $p AND group_name = $g
  AND entry_date = $d AND (entry_id = $id OR entry_id = 0)
  AND (
    ($paid = 1 AND credit = $amt AND debit = 0)
    OR ($paid = 0 AND debit = $amt AND credit = 0)
  )
""", ("$p", party), ("$g", "Sundry Creditors"), ("$d", row.Date),
                    ("$id", row.Id), ("$paid", paid ? 1 : 0), ("$amt", amount));
                using var countCmd = db.CreateCommand();
                // Counts party rows already on the expected side, using the same date, amount and
                // entry scope as the delete above.
                countCmd.CommandText = """
SELECT COUNT(*) FROM book_postings
WHERE section = 'expense' AND account_name = $p AND group_name = $g
  AND entry_date = $d AND (entry_id = $id OR entry_id = 0)
  AND (($paid = 1 AND debit = $amt AND credit = 0) OR ($paid = 0 AND credit = $amt AND debit = 0))
""";
                countCmd.Parameters.AddWithValue("$p", party);
                countCmd.Parameters.AddWithValue("$g", "Sundry Creditors");
                countCmd.Parameters.AddWithValue("$d", row.Date);
                countCmd.Parameters.AddWithValue("$amt", amount);
                countCmd.Parameters.AddWithValue("$id", row.Id);
                countCmd.Parameters.AddWithValue("$paid", paid ? 1 : 0);
                var isPresent = Convert.ToInt32(countCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                // Stamps the party name into ref on the matching category debit under Various
                // Expenses, filling only rows whose ref is empty or NULL so an existing ref is
                // kept.
                Exec(db, """
UPDATE book_postings
SET ref = $party
WHERE section = 'expense' AND account_name = $cat AND group_name = $eg
  AND entry_date = $d AND debit = $amt AND credit = 0
  AND (ref = '' OR ref IS NULL)
  AND (entry_id = $id OR entry_id = 0)
""", ("$party", party), ("$cat", row.Category.Trim()), ("$eg", "Various Expenses"), ("$d", row.Date), ("$amt", amount), ("$id", row.Id));
                present = isPresent > 0;
            }
            // When no correct-side party row exists, the party account is saved and a posting is
            // added on the expected side, linked to the entry id. The ref stamp is then repeated,
            // now under a fresh lock.
            if (!present)
            {
                SaveAccount(party, "Sundry Creditors");
                if (paid)
                    AddPosting(row.Date, party, "Sundry Creditors", "expense", amount, 0m,
                        row.Category.Trim(), note, row.Id);
                else
                    AddPosting(row.Date, party, "Sundry Creditors", "expense", 0m, amount,
                        row.Category.Trim(), note, row.Id);
                lock (_gate)
                {
                    using var db = Open();
                    EnsureBookLedger(db);
                    Exec(db, """
UPDATE book_postings
SET ref = $party
WHERE section = 'expense' AND account_name = $cat AND group_name = $eg
  AND entry_date = $d AND debit = $amt AND credit = 0
  AND (ref = '' OR ref IS NULL)
  AND (entry_id = $id OR entry_id = 0)
""", ("$party", party), ("$cat", row.Category.Trim()), ("$eg", "Various Expenses"), ("$d", row.Date), ("$amt", amount), ("$id", row.Id));
                }
            }
        }
    }

    /// <summary>
    /// Removes everything a book entry posted elsewhere (ledger, stock) so
    /// the entry can be rewritten without leaving ghost lines behind.
    /// </summary>
    public void DeleteEntryEffects(IEnumerable<int> ids)
    {
        // Non-positive ids are dropped and duplicates collapsed; with none left, nothing is
        // opened.
        var keep = ids.Where(id => id > 0).Distinct().ToList();
        if (keep.Count == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            // The same digit-only id list is used for both tables so ledger and stock lines are
            // cleared together.
            var list = string.Join(",", keep);
            Exec(db, $"DELETE FROM book_postings WHERE entry_id IN ({list})");
            Exec(db, $"DELETE FROM book_stock WHERE entry_id IN ({list})");
        }
    }

    /// <summary>Dated entries for the book sections.</summary>
    private static void EnsureBookEntries(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        // AUTOINCREMENT keeps SQLite from reusing ids of deleted rows. The '{}' default matches
        // the fallback that readers use for a missing values map.
        c.CommandText = """
CREATE TABLE IF NOT EXISTS book_entries (
  id INTEGER PRIMARY KEY AUTOINCREMENT,
  section TEXT NOT NULL,
  entry_date TEXT NOT NULL,
  category TEXT NOT NULL DEFAULT '',
  values_json TEXT NOT NULL DEFAULT '{}'
)
""";
        c.ExecuteNonQuery();
        // Ledger tables are ensured here too, so entry methods can also touch postings and stock
        // on the same connection.
        EnsureBookLedger(db);
    }

    public List<string> ListBookNames(string kind)
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookNames(db);
            using var cmd = db.CreateCommand();
            // Names are sorted case-insensitively for display; NULL names are skipped when
            // reading.
            cmd.CommandText = "SELECT name FROM book_names WHERE kind = $k ORDER BY name COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$k", kind);
            using var r = cmd.ExecuteReader();
            var list = new List<string>();
            while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
            return list;
        }
    }

    /// <summary>
    /// Each name is trimmed, and blanks or nulls are skipped. INSERT OR IGNORE with the (kind,
    /// name) key drops names already stored. Because the key compares exactly, "tea" and "Tea" are
    /// kept as separate names.
    /// </summary>
    public void RememberBookNames(string kind, IEnumerable<string?> names)
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookNames(db);
            foreach (var name in names)
            {
                var keep = (name ?? "").Trim();
                if (keep.Length == 0) continue;
                Exec(db, "INSERT OR IGNORE INTO book_names (kind, name) VALUES ($k, $n)",
                    ("$k", kind), ("$n", keep));
            }
        }
    }

    private static void EnsureBookNames(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        // The composite primary key lets the same name be remembered under different kinds.
        c.CommandText = """
CREATE TABLE IF NOT EXISTS book_names (
  kind TEXT NOT NULL,
  name TEXT NOT NULL,
  PRIMARY KEY (kind, name)
)
""";
        c.ExecuteNonQuery();
    }

    /// <summary>All account groups, top-level groups first.</summary>
    public List<string> ListAccountGroups()
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            // Sorts top-level groups (empty parent) first, then child groups clustered by parent
            // name, then by name. For example, A (top), B (parent A) and C (top) come back as A,
            // C, B.
            return ReadStrings(db, """
SELECT name FROM book_groups ORDER BY CASE WHEN parent = '' THEN 0 ELSE 1 END, parent, name
""");
        }
    }

    public List<string> ListAccountNames()
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            // DISTINCT collapses any repeated account names into one entry.
            return ReadStrings(db, "SELECT DISTINCT name FROM book_accounts ORDER BY name COLLATE NOCASE");
        }
    }

    public string AccountGroupOf(string name)
    {
        var keep = (name ?? "").Trim();
        if (keep.Length == 0) return "";
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            using var cmd = db.CreateCommand();
            // Matching ignores letter case, and LIMIT 1 takes a single row. With no ORDER BY, the
            // row chosen among several matches is not fixed. A missing row yields "".
            cmd.CommandText = "SELECT group_name FROM book_accounts WHERE name = $n COLLATE NOCASE LIMIT 1";
            cmd.Parameters.AddWithValue("$n", keep);
            return cmd.ExecuteScalar() as string ?? "";
        }
    }

    public List<string> ListAccounts(string group)
    {
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            using var cmd = db.CreateCommand();
            // The group must match exactly; names come back sorted case-insensitively with NULLs
            // skipped.
            cmd.CommandText = "SELECT name FROM book_accounts WHERE group_name = $g ORDER BY name COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$g", group);
            using var r = cmd.ExecuteReader();
            var list = new List<string>();
            while (r.Read()) if (!r.IsDBNull(0)) list.Add(r.GetString(0));
            return list;
        }
    }

    /// <summary>Saves an account's master card: tag, mobile and address.</summary>
    public void SaveAccountCard(string name, string group, string tag, string mobile, string address)
    {
        // SaveAccount receives the untrimmed arguments. The card update below matches the trimmed
        // name and group, and is skipped when either is blank.
        SaveAccount(name, group);
        var keepName = (name ?? "").Trim();
        var keepGroup = (group ?? "").Trim();
        if (keepName.Length == 0 || keepGroup.Length == 0) return;
        lock (_gate)
        {
            using var db = Open();
            EnsureBookLedger(db);
            // Null tag, mobile or address values are stored as "". A name and group pair with no
            // account row updates nothing.
            Exec(db, """
UPDATE book_accounts
SET tag = $t, mobile = $m, address = $a
WHERE name = $n AND group_name = $g
""", ("$t", tag ?? ""), ("$m", mobile ?? ""), ("$a", address ?? ""),
                ("$n", keepName), ("$g", keepGroup));
        }
    }

    /// <summary>A sensible default tag for a group when none is stored.</summary>
    public static string AccountTag(string? tag, string group) =>
        !string.IsNullOrWhiteSpace(tag) ? tag.Trim() : group switch
        {
            "Cash-in-hand" => "Cash",
            "Various Expenses" or "Indirect Expenses" => "Expense",
            "Sundry Creditors" => "Purchase party",
            "Sundry Debtors" => "Party",
            "Purchase Accounts" => "Purchase",
            "Sales Accounts" => "Sales",
            "Stock-in-hand" => "Stock",
            "Workers" => "Worker",
            "Owner" => "Owner",
            _ => ""
        };
}
