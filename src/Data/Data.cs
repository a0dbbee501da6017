using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace evvoVik.Data
{
    // One row of a bill grid. Values are keyed by column key.
    public sealed class BookLine
    {
        public int Id { get; init; }
        public string Date { get; init; } = "";
        public string Supplier { get; init; } = "";
        public string Item { get; init; } = "";
        public string Qty { get; init; } = "";
        public string Unit { get; init; } = "";
        public string Rate { get; init; } = "";
        public string Amount { get; init; } = "";
        public string StockIn { get; init; } = "";
        public string StockOut { get; init; } = "";
        public string Balance { get; init; } = "";
        public string Particular { get; init; } = "";
        public string Debit { get; init; } = "";
        public string Credit { get; init; } = "";
        public string Category { get; init; } = "";
        public string Note { get; init; } = "";
        public string Sr { get; set; } = "";
        public string EntryIds { get; init; } = "";
        public string SelectionKey { get; init; } = "";
        public string Bill { get; init; } = "";
        public string Party { get; init; } = "";
        public string Tax { get; init; } = "";
        public string Cgst { get; init; } = "";
        public string Sgst { get; init; } = "";
        public string Igst { get; init; } = "";
        public bool CanEdit { get; init; } = true;
        public bool IsMarked { get; set; }

        // True when the row carries an attached item breakdown.
        public bool HasItems { get; init; }

        /// <summary>
        /// The Category column on the row wins over the value in the key map. Only expense rows
        /// have legacy spellings mapped to the current dropdown names.
        /// </summary>
        public static BookLine From(BookEntry row)
        {
            // Missing keys read as empty, so rows saved under an older column layout still load.
            string V(string key) => row.Values.TryGetValue(key, out var v) ? v : "";
            string party = V("Party");
            // Older rows stored the counterparty only under Supplier, so it stands in when Party
            // is blank.
            if (string.IsNullOrWhiteSpace(party)) party = V("Supplier");
            return new BookLine
            {
                Id = row.Id,
                EntryIds = row.Id.ToString(),
                Date = row.EntryDate,
                Supplier = V("Supplier"),
                Bill = V("Bill"),
                Party = party,
                Tax = V("Tax"),
                Cgst = V("Cgst"),
                Sgst = V("Sgst"),
                Igst = V("Igst"),
                Item = V("Item"),
                Qty = V("Qty"),
                Unit = V("Unit"),
                Rate = V("Rate"),
                Amount = V("Amount"),
                StockIn = V("StockIn"),
                StockOut = V("StockOut"),
                Balance = V("Balance"),
                Particular = V("Particular"),
                Debit = V("Debit"),
                Credit = V("Credit"),
                Category = row.Section == "expense" ? BookColumns.NormalizeExpenseCategory(string.IsNullOrWhiteSpace(row.Category) ? V("Category") : row.Category) : (string.IsNullOrWhiteSpace(row.Category) ? V("Category") : row.Category),
                Note = V("Note"),
            };
        }
    }

    // Column layout per section. The field keys stay in SQLite; this only changes
    // how each section is displayed and edited, in the order of its paper register.
    public static class BookColumns
    {
        // Option list for the Expense category column.
        public static readonly string[] ExpenseCategories =
            ["General", "Staff", "Rent", "Waterbill", "Electricity", "Vegetables", "Grocery", "Gas", "Dairy & Cold Drinks"];

        // Legacy rows may carry the old stale values, which never match the dropdown.
        public static string NormalizeExpenseCategory(string category)
            => category switch
            {
                "Other" => "General",
                "Water" => "Waterbill",
                "Veg" => "Vegetables",
                "Dairy" or "Colddrinks" => "Dairy & Cold Drinks",
                _ => category,
            };

        // An expense category also owns its legacy spellings, so filtering a FY by
        // category still totals every row stored under the old bucket name.
        public static IReadOnlyList<string> ExpenseStorageCategories(string category)
            => category switch
            {
                "General" => new[] { "General", "Other" },
                "Waterbill" => new[] { "Waterbill", "Water" },
                "Vegetables" => new[] { "Vegetables", "Veg" },
                "Dairy & Cold Drinks" => new[] { "Dairy & Cold Drinks", "Dairy", "Colddrinks" },
                _ => new[] { category },
            };

        /// <summary>
        /// An unknown section gets no columns rather than an error. Computed columns are filled by
        /// FillComputed and are never asked of the user.
        /// </summary>
        public static IReadOnlyList<BookColumn> For(string section) => section switch
        {
            "purchase" or "sales" => Columns(
                Col("Date", "Date", 110),
                Col("Bill", "Bill", 110),
                Col("Party", "Party", 160),
                Col("Item", "Item", 180),
                Col("Qty", "Qty", 80),
                Col("Unit", "Unit", 80),
                Col("Rate", "Rate", 90),
                Col("Amount", "Amount", 110, computed: true),
                Col("Tax", "Tax", 90),
                Col("Cgst", "CGST", 90),
                Col("Sgst", "SGST", 90),
                Col("Igst", "IGST", 90)),
            "cash_manage" => Columns(
                Col("Date", "Date", 110),
                Col("Item", "Item", 180),
                Col("Qty", "Qty", 80),
                Col("Unit", "Unit", 80),
                Col("Rate", "Rate", 90),
                Col("Amount", "Amount", 110, computed: true)),
            "stock" => Columns(
                Col("Date", "Date", 110),
                Col("Item", "Item", 180),
                Col("Unit", "Unit", 80),
                Col("StockIn", "In", 90),
                Col("StockOut", "Out", 90),
                Col("Balance", "Balance", 110, computed: true)),
            "ledger" => Columns(
                Col("Date", "Date", 110),
                Col("Particular", "Particular", 220),
                Col("Debit", "Debit", 110),
                Col("Credit", "Credit", 110),
                Col("Balance", "Balance", 110, computed: true)),
            "expense" => Columns(
                Col("Date", "Date", 110),
                Col("Category", "Category", 120),
                Col("Party", "Party", 160),
                Col("Note", "Note", 220),
                Col("Amount", "Amount", 110)),
            _ => System.Array.Empty<BookColumn>(),
        };

        private static BookColumn Col(string key, string title, double width, bool computed = false)
            => new() { Key = key, Title = title, Width = width, Computed = computed };

        private static IReadOnlyList<BookColumn> Columns(params BookColumn[] columns) => columns;

        // Money in the running balance. Localized separators would otherwise break
        // decimal parsing ("10,5" is 105, not 10.5).
        private static decimal Num(Dictionary<string, string> values, string key)
        {
            values.TryGetValue(key, out var s);
            // A plain invariant number with a dot decimal and no group separators is tried first, so
            // stored values read correctly; the current culture then reads a locally typed "1.234,5"
            // as the user meant, and the full invariant parse is the last fallback.
            if (decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n)) return n;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out n)) return n;
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
            // Blank, missing or unparsable fields count as zero, so a half-filled row still gets a
            // computed field instead of failing.
            return 0;
        }

        /// <summary>
        /// Whole values print with no decimals and fractions with up to two, always with an
        /// invariant dot: 12.50 becomes "12.5", 3.00 becomes "3", and 2.345 rounds to "2.35".
        /// </summary>
        private static string Text(decimal value)
            => value == decimal.Truncate(value)
                ? value.ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.##", CultureInfo.InvariantCulture);

        // Fields a section fills in itself, so the user is never asked for them.
        public static void FillComputed(string section, Dictionary<string, string> values)
        {
            // Expense rows get nothing computed, because their Amount is entered directly; unknown
            // sections are left untouched.
            if (section is "purchase" or "sales" or "cash_manage")
            {
                // Amount is Qty times Rate and overwrites whatever the user typed, for example Qty
                // "2.5" and Rate "40" give "100".
                values["Amount"] = Text(Num(values, "Qty") * Num(values, "Rate"));
                return;
            }
            if (section == "stock")
            {
                // This balance covers only the row's own In minus Out, for example In 10 and Out 3
                // give "7"; it is not a running total across rows.
                values["Balance"] = Text(Num(values, "StockIn") - Num(values, "StockOut"));
                return;
            }
            if (section == "ledger")
            {
                // A credit-heavy row gives a negative balance such as "-50", with no Dr/Cr suffix.
                values["Balance"] = Text(Num(values, "Debit") - Num(values, "Credit"));
            }
        }
    }

    // The double entry core. Every bill and every cash entry becomes postings here:
    // bills pair stock with the party or cash, money entries pair cash with a person
    // or an expense head.
    public static class BookEngine
    {
        public const string CashAccount = "Cash counter";
        public const string PurchaseAccount = "Purchase";
        public const string SalesAccount = "Sales";
        public const string Creditors = "Sundry Creditors";
        public const string Debtors = "Sundry Debtors";
        public const string CashGroup = "Cash-in-hand";
        public const string PurchaseGroup = "Purchase Accounts";
        public const string SalesGroup = "Sales Accounts";
        public const string ExpenseGroup = "Various Expenses";
        public const string StockGroup = "Stock-in-hand";

        /// <summary>
        /// Each non-blank line posts an equal debit and credit, so the trial balance stays even
        /// line by line. Lines with an empty item are skipped entirely and post nothing.
        /// </summary>
        public static void PostBill(string section, string date, string party, string account,
            string cash, bool paid, string bill, int entryId,
            IEnumerable<(string Item, decimal Qty, decimal Amount, string Unit)> lines)
        {
            var store = SqliteStore.Current;
            // Sales parties are filed as debtors and any other section's parties as creditors, so
            // this is the only place the section decides the group.
            string partyGroup = section == "sales" ? Debtors : Creditors;
            string mainGroup = section == "sales" ? SalesGroup : PurchaseGroup;
            if (party.Length > 0) store.SaveAccount(party, partyGroup);
            if (account.Length > 0) store.SaveAccount(account, mainGroup);
            // The cash account is saved only when the bill is paid, since an unpaid bill never
            // touches the drawer.
            if (paid && cash.Length > 0) store.SaveAccount(cash, CashGroup);
            foreach (var line in lines)
            {
                if (line.Item.Length == 0) continue;
                store.SaveAccount(line.Item, StockGroup);
                if (line.Unit.Length > 0) store.SaveItemUnit(line.Item, line.Unit);
                if (section == "sales")
                {
                    // On a sale, the debit goes to cash when paid and to the party otherwise, and
                    // Sales is credited; the stock move is an outward quantity.
                    if (paid) store.AddPosting(date, cash, CashGroup, section, line.Amount, 0, bill, line.Item, entryId);
                    else store.AddPosting(date, party, partyGroup, section, line.Amount, 0, bill, line.Item, entryId);
                    store.AddPosting(date, account, mainGroup, section, 0, line.Amount, bill, line.Item, entryId);
                    store.AddStockMove(date, line.Item, 0, line.Qty, line.Amount, bill, section, line.Unit, entryId);
                }
                else
                {
                    // On a purchase the sides swap: Purchase is debited, cash or the party is
                    // credited, and the stock move is an inward quantity.
                    store.AddPosting(date, account, mainGroup, section, line.Amount, 0, bill, line.Item, entryId);
                    if (paid) store.AddPosting(date, cash, CashGroup, section, 0, line.Amount, bill, line.Item, entryId);
                    else store.AddPosting(date, party, partyGroup, section, 0, line.Amount, bill, line.Item, entryId);
                    store.AddStockMove(date, line.Item, line.Qty, 0, line.Amount, bill, section, line.Unit, entryId);
                }
            }
        }

        // A cash payment (money out) or receipt (money in) against a person. The
        // drawer defaults to the plain cash counter but can be any cash account.
        public static void PostCash(string date, string opposite, decimal amount, string note, bool payment)
            => PostCash(date, opposite, amount, note, payment, CashAccount);

        public static void PostCash(string date, string opposite, decimal amount, string note, bool payment, string drawer)
        {
            // A zero amount or a blank person posts nothing, so no half-empty pair is ever
            // written. A negative amount is still posted as given.
            if (amount == 0 || string.IsNullOrWhiteSpace(opposite)) return;
            var store = SqliteStore.Current;
            string name = opposite.Trim();
            // An existing account keeps its group. Only a new name is filed as a creditor for a
            // payment or a debtor for a receipt.
            string group = store.AccountGroupOf(name);
            if (group.Length == 0) group = payment ? Creditors : Debtors;
            string cash = string.IsNullOrWhiteSpace(drawer) ? CashAccount : drawer.Trim();
            store.SaveAccount(name, group);
            store.SaveAccount(cash, CashGroup);
            var kind = payment ? "cash_pay" : "cash_receive";
            // A payment debits the person and credits the drawer; a receipt does the reverse. Both
            // postings carry entry id 0, so they are tied to no bill row.
            if (payment)
            {
                store.AddPosting(date, name, group, kind, amount, 0, "", note, 0);
                store.AddPosting(date, cash, CashGroup, kind, 0, amount, "", note, 0);
                return;
            }
            store.AddPosting(date, cash, CashGroup, kind, amount, 0, "", note, 0);
            store.AddPosting(date, name, group, kind, 0, amount, "", note, 0);
        }

        public static void PostExpense(string date, string category, decimal amount, string note)
        {
            // This always draws on the default cash counter. Use PostExpenseTo to pick another
            // drawer or to link the postings to an entry.
            if (amount == 0 || string.IsNullOrWhiteSpace(category)) return;
            var store = SqliteStore.Current;
            store.SaveAccount(category.Trim(), ExpenseGroup);
            store.SaveAccount(CashAccount, CashGroup);
            store.AddPosting(date, category.Trim(), ExpenseGroup, "expense", amount, 0, "", note, 0);
            // The cash side carries the category as its note, so the cash book shows where the
            // money went.
            store.AddPosting(date, CashAccount, CashGroup, "expense", 0, amount, "", category.Trim(), 0);
        }

        // Expense with an explicit drawer. A paid one is a cash payment to the head;
        // an unpaid one with a vendor is a purchase recorded on credit.
        public static void PostExpenseTo(string date, string category, string cash, decimal amount, string note, bool paid, int entryId = 0, string party = "")
        {
            if (amount == 0 || string.IsNullOrWhiteSpace(category)) return;
            var store = SqliteStore.Current;
            string who = (party ?? "").Trim();
            store.SaveAccount(category.Trim(), ExpenseGroup);
            // The expense head is always debited, paid or not. The vendor name goes in the bill
            // slot so the head's ledger shows who was involved.
            store.AddPosting(date, category.Trim(), ExpenseGroup, "expense", amount, 0, who, note, entryId);
            if (who.Length > 0)
            {
                store.SaveAccount(who, Creditors);
                // With a paid vendor expense the vendor gets both a credit and a matching debit.
                // Otherwise the vendor is credited and left owed the amount, and no cash moves.
                if (paid) store.AddPosting(date, who, Creditors, "expense", amount, 0, category.Trim(), note, entryId);
                else store.AddPosting(date, who, Creditors, "expense", 0, amount, category.Trim(), note, entryId);
            }
            // Only a paid expense credits a drawer. An unpaid one without a vendor leaves just the
            // single expense debit.
            if (!paid) return;
            string drawer = string.IsNullOrWhiteSpace(cash) ? CashAccount : cash.Trim();
            store.SaveAccount(drawer, CashGroup);
            store.AddPosting(date, drawer, CashGroup, "expense", 0, amount, who, category.Trim(), entryId);
        }
    }

    // Trial balance row: per account totals over a whole fiscal year.
    public sealed class AccountBalance
    {
        public string Sr { get; set; } = "";
        public string Name { get; init; } = "";
        public string Group { get; init; } = "";
        public string Tag { get; init; } = "";   // Customer / Supplier / blank
        public string Mobile { get; init; } = "";
        public string Address { get; init; } = "";
        public string Debit { get; init; } = "";
        public string Credit { get; init; } = "";
        public string Balance { get; init; } = ""; // "1,200.00 Dr" or "1,500.00 Cr"

    }

    // One line of an account ledger.
    public sealed class LedgerLine
    {
        public string Sr { get; set; } = "";
        public string Date { get; init; } = "";
        public string Debit { get; init; } = "";
        public string Credit { get; init; } = "";
        public string Bill { get; init; } = "";
        public string Type { get; init; } = "";
        public string Balance { get; init; } = ""; // "1,200.00 Dr" / "1,500.00 Cr"
    }

    // One cash movement: Credit is money leaving, Debit money coming in.
    public sealed class CashMove
    {
        public string Date { get; init; } = "";
        public string Account { get; init; } = "";
        public string Note { get; init; } = "";
        public string Debit { get; init; } = "";
        public string Credit { get; init; } = "";
        public string Balance { get; init; } = "";
    }

    // A combined cash-book row: a payment, a receipt, or a money-contra between drawers.
    // For a contra (Kind "Contra") CashId is always the destination drawer's posting,
    // PairId its origin, and Account reads "Origin → Dest".
    public sealed class CashEntry
    {
        public string Sr { get; set; } = "";
        public string Date { get; init; } = "";
        public string Account { get; init; } = "";   // drawer being viewed
        public string Opposite { get; init; } = "";  // account paid or received
        public string Kind { get; init; } = "";      // Payment / Receipt / Contra
        public string Amount { get; init; } = "";    // always positive; Kind carries the sign
        public string Note { get; init; } = "";
        public string EntryIds { get; init; } = "";  // attachments follow the paired entry, not the cash posting
        public bool CanEdit { get; init; }           // false for opening-balance rows
        public int CashId { get; init; }             // 0 for an opening-balance row
        public int PairId { get; init; }             // the posting paired with it (contra only)
    }

    // One stock item-movement line with a rolling quantity balance.
    public sealed class StockRoll
    {
        public string Sr { get; set; } = "";
        public string Item { get; init; } = "";
        public string Unit { get; init; } = "";
        public string InQty { get; init; } = "";
        public string OutQty { get; init; } = "";
        public string Balance { get; init; } = "";
    }

    // Marks which menu dishes are live food stations.
    internal static class LiveCombos
    {
        public static void Apply(System.Collections.Generic.IEnumerable<evvoVik.Models.MenuItemModel> menu)
        {
            System.Collections.Generic.HashSet<int> ids;
            // If the live-combo list can't be loaded, the menu is left exactly as it was instead
            // of failing.
            try { ids = SqliteStore.Current.LoadLiveComboIds(); }
            catch { return; }
            foreach (var item in menu)
                item.IsLiveCombo = ids.Contains(item.Id);
        }
    }

    internal static class LiveItems
    {
        public static void Apply(System.Collections.Generic.IEnumerable<evvoVik.Models.MenuItemModel> menu)
        {
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>> map;
            try { map = SqliteStore.Current.LoadLiveMap(); }
            catch { return; }
            // Every dish is reset, so a dish removed from the live map stops being live. A mapped
            // dish is live even when every part name is blank.
            foreach (var item in menu)
            {
                if (!map.TryGetValue(item.Id, out var names))
                {
                    item.LiveParts = new System.Collections.Generic.List<evvoVik.Models.LivePart>();
                    item.IsLive = false;
                    continue;
                }
                item.LiveParts = names.Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => new evvoVik.Models.LivePart { Name = n.Trim() }).ToList();
                item.IsLive = true;
            }
        }
    }

    public sealed class LoosePick { public decimal Weight { get; init; } public decimal Money { get; init; } public decimal Rate { get; init; } public string Unit { get; init; } = ""; }
}
