/*
 * Builds the stock view's voucher entry grid and the book page's bill rows, and handles editing
 * and deleting book rows. AddVoucherLine creates one row of item, qty, unit, rate, amount and tax
 * cells using the same column layout as the header built by BuildVoucherHead. It chains focus
 * along the row through Enter keys and lookup Accepted events. BillRows groups saved entries into
 * one display row per bill and stores each bill in _billCache under its first id. EditBill_Click
 * later finds the bill there using the ids parsed from the clicked element's Tag, so a bill can
 * only be reopened after BillRows has listed it. The delete handlers choose cash, expense or bill
 * deletion from the clicked row's DataContext and _section, then rebind the book.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using evvoVik.Data;

namespace evvoVik.Views;

public partial class StockView : UserControl
{
    // ===== Voucher-style entry grid ======================================================

    private void AddVoucherLine()
    {
        // The new line is added to _lines only at the end of this method, so the renumbering loop
        // below includes it.
        var l = new VoucherLine();
        // Every row gets its own grid with the header's column widths, so each cell sits under its
        // heading.
        var g = LineGrid();

        l.Sr.VerticalAlignment = VerticalAlignment.Center;
        l.Sr.Margin = new Thickness(4, 0, 0, 0);
        l.Sr.FontSize = 16;
        l.Sr.Foreground = Brushes.Black;

        // ItemChoices runs on each lookup, so names typed on other lines of this voucher show up
        // too.
        l.Item.LoadChoices = ItemChoices;    // existing accounts + items, not a fixed list
        l.Item.AsLine();
        // AfterItem may fill the Unit box and then moves focus to Qty.
        l.Item.Accepted += (_, _) => AfterItem(l);

        // Unlike the item lookup, Unit and Tax have AcceptNew turned off and draw their choices
        // from the fixed Units and TaxSlabs lists.
        l.Unit.AcceptNew = false;
        l.Unit.LoadChoices = () => Units;
        l.Unit.AsLine();
        l.Unit.Accepted += (_, _) => l.Rate.Focus();

        l.Tax.AcceptNew = false;
        l.Tax.LoadChoices = () => TaxSlabs;
        l.Tax.UseTaxKind();
        l.Tax.AsLine();
        // AfterTax either jumps to the note, adds a new line, or focuses the next line's item.
        l.Tax.Accepted += (_, _) => AfterTax(l);

        StyleBox(l.Qty);
        StyleBox(l.Rate);
        // The amount is repainted before focus leaves, so it is current even if the text did not
        // change.
        l.Qty.PreviewKeyDown += (_, e) => EnterNext(e, () =>
        {
            // Enter moves through the line in the order it is typed:
            // qty > unit > rate > tax > next line.
            PaintAmount(l);
            l.Unit.FocusInput();
        });
        l.Rate.PreviewKeyDown += (_, e) => EnterNext(e, () =>
        {
            PaintAmount(l);
            l.Tax.FocusInput();
        });
        // Repainting on every text change keeps Amount live while digits are typed, not only on
        // Enter.
        l.Qty.TextChanged += (_, _) => PaintAmount(l);
        l.Rate.TextChanged += (_, _) => PaintAmount(l);

        l.Amount.VerticalAlignment = VerticalAlignment.Center;
        l.Amount.Margin = new Thickness(8, 0, 0, 0);
        l.Amount.FontSize = 16;
        l.Amount.Foreground = Brushes.Black;

        // These column indexes follow the header order in BuildVoucherHead (0 Sr through 6 Tax);
        // changing one order without the other misaligns cells and headings.
        Put(g, l.Sr, 0);
        Put(g, l.Item, 1);
        Put(g, l.Qty, 2);
        Put(g, l.Unit, 3);
        Put(g, l.Rate, 4);
        Put(g, l.Amount, 5);
        Put(g, l.Tax, 6);
        // The row's bottom border draws the line that separates one voucher row from the next.
        Border rowCell = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 1, 0, 1),
            Child = g
        };

        // Sr is the 1-based position in _lines, rewritten for every row; after a third call the
        // rows read 1, 2, 3. Because ApplySaved clears _lines first, numbering restarts at 1
        // there.
        _lines.Add(l);
        VoucherRows.Children.Add(rowCell);
        for (int i = 0; i < _lines.Count; i++)
            _lines[i].Sr.Text = (i + 1).ToString();
    }

    // An empty item row sends focus on to the note; otherwise the item's known unit
    // fills an empty Unit box and Qty comes next.
    private void AfterItem(VoucherLine line)
    {
        if (string.IsNullOrWhiteSpace(line.Item.Text))
        {
            VoucherNote.Focus();
            return;
        }
        // A Unit box that already has text keeps it, so a loaded or hand-typed unit is not
        // overwritten by the item's stored unit.
        string unit = SqliteStore.Current.ItemUnit(line.Item.Text);
        if (unit.Length > 0 && string.IsNullOrWhiteSpace(line.Unit.Text))
            line.Unit.SetText(unit);
        line.Qty.Focus();
    }

    // Tab on an empty line goes to the note; on the last filled line a new line is added.
    private void AfterTax(VoucherLine line)
    {
        if (string.IsNullOrWhiteSpace(line.Item.Text))
        {
            VoucherNote.Focus();
            return;
        }
        // idx is -1 when the line is no longer in _lines, for example after ApplySaved has rebuilt
        // the rows.
        int idx = _lines.IndexOf(line);
        if (idx < 0) return;
        if (idx == _lines.Count - 1) AddVoucherLine();
        _lines[idx + 1].Item.FocusInput();
    }

    // Autocomplete source for Item lookups: every stocked account and item already in the
    // books plus anything typed on the open voucher, listed alphabetically.
    private IEnumerable<string> ItemChoices()
    {
        // The set ignores case, so "Rice" and "rice" become one entry. Stock accounts are added
        // first, so their spelling wins.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string a in SqliteStore.Current.ListAccounts("Stock-in-hand"))
            names.Add(a);
        foreach (string i in SqliteStore.Current.ListBookNames("item"))
            names.Add(i);
        foreach (VoucherLine line in _lines)
            if (!string.IsNullOrWhiteSpace(line.Item.Text)) names.Add(line.Item.Text.Trim());
        // Sorting uses the same case-insensitive comparer as the set.
        return names.OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
    }

    private void BuildVoucherHead()
    {
        DefineLineColumns(VoucherHead);
        // This colour matches the header cell background that Put uses when header is true.
        VoucherHead.Background = new SolidColorBrush(Color.FromRgb(75, 85, 99));    // #4b5563
        VoucherRows.Background = Brushes.White;
        VoucherHead.MinHeight = 32;
        string[] heads = ["Sr", "Item name", "Qty", "Unit", "Rate", "Amount", "Tax"];
        for (int i = 0; i < heads.Length; i++)
        {
            var tb = new TextBlock
            {
                Text = heads[i],
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 8, 0)    // header glyph aligns with the box text below
            };
            // header: true gives the cell a lighter divider, wider padding and the dark fill.
            Put(VoucherHead, tb, i, header: true);
        }
    }

    private static Grid LineGrid()
    {
        // Rows share this column definition with VoucherHead through DefineLineColumns.
        var g = new Grid { Background = Brushes.White };    // entry-box fill (#fff)
        DefineLineColumns(g);
        return g;
    }

    private static void DefineLineColumns(Grid grid)
    {
        // Every column except Item has a fixed pixel width; the star column takes whatever width
        // remains.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });    // Sr.
        // Item cell yields space to the numeric cells — header/row column boundaries must match.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });   // Qty
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });    // Unit
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });   // Rate
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });   // Amount
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });   // Tax
    }

    /// <summary>
    /// Each child is wrapped in a Border that draws a 1-pixel left divider. Column 0 gets no
    /// divider, so the row's outer left edge stays plain.
    /// </summary>
    private static void Put(Grid grid, UIElement child, int column, bool header = false)
    {
        Border cell = new Border
        {
            BorderBrush = new SolidColorBrush(header ? Color.FromRgb(209, 213, 219) : Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(column == 0 ? 0 : 1, 0, 0, 0),
            Padding = new Thickness(header ? 4 : 1, 0, header ? 4 : 1, 0),
            Background = header ? new SolidColorBrush(Color.FromRgb(75, 85, 99)) : Brushes.White,
            Child = child
        };
        // The column is set on the Border, not the child, because the Border is what the grid lays
        // out.
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    // ===== Small UI helpers ================================================================

    private static BookLookup MakeLookup(bool acceptNew, Func<IEnumerable<string>> load) =>
        new BookLookup { AcceptNew = acceptNew, LoadChoices = load };

    /// <summary>
    /// The fixed 118-pixel label column makes the input boxes of stacked fields start at the same x
    /// position.
    /// </summary>
    private static void AddField(Panel panel, string label, FrameworkElement input, double boxWidth = 150)
    {
        Grid row = new Grid { Margin = new Thickness(0, 0, 0, 4), Height = 32 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        // The input's own width, height and margin are overwritten, so any values set before this
        // call are lost.
        input.Width = boxWidth;
        input.Height = 32;
        input.Margin = new Thickness(0);
        input.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        panel.Children.Add(row);
    }

    private static void StyleBox(TextBox box)
    {
        box.Height = 32;
        box.Margin = new Thickness(4, 0, 4, 0);
        box.Padding = new Thickness(1);
        box.FontSize = 16;
        box.Foreground = Brushes.Black;
        box.BorderThickness = new Thickness(0);
        // The box itself is transparent and borderless, so only the surrounding cell Border shows.
        box.Background = Brushes.Transparent;    // cell Border (#fff) draws the box
        box.VerticalContentAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// This is hooked to PreviewKeyDown, so marking Enter as handled stops the TextBox from
    /// processing it; any other key passes through untouched.
    /// </summary>
    private static void EnterNext(KeyEventArgs e, Action next)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        next();
    }

    /// <summary>
    /// Amount is blank unless both Qty and Rate parse. For example 3 × 4 shows "12", 2.5 × 3 shows
    /// "7.5", and 1.333 × 1 shows "1.33".
    /// </summary>
    private static void PaintAmount(VoucherLine line)
    {
        if (TryMoney(line.Qty.Text, out decimal qty) && TryMoney(line.Rate.Text, out decimal rate))
        {
            decimal amount = qty * rate;
            // A whole result is printed with no decimals; otherwise at most two decimals are
            // shown, and trailing zeros are dropped.
            line.Amount.Text = amount == decimal.Truncate(amount)
                ? amount.ToString("0", CultureInfo.InvariantCulture)
                : amount.ToString("0.##", CultureInfo.InvariantCulture);
        }
        else
            line.Amount.Text = "";
    }

    // Normalizes a typed unit to one of the known units (case-insensitive); otherwise empty.
    private static string NormUnit(string text)
        => Units.FirstOrDefault(unit => unit.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";

    // Culture first without group separators ("1234,50" on a comma machine), then invariant
    // "1,234.50" whatever the OS.
    private static bool TryMoney(string text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
        || decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    // BOOK page: one displayed row per saved bill. Entries sharing a bill number are grouped
    // together; entries without one stay on their own. A bill's item lines come from its
    // Lines document, or from per-item entry rows in older book data.
    private List<BookLine> BillRows(IEnumerable<BookEntry> rows)
    {
        // The cache is rebuilt on every listing, so edit clicks only find bills from the latest
        // call.
        _billCache.Clear();
        // groups keeps bills in first-seen order. byHeader ignores case, so entries marked "B12"
        // and "b12" join one group.
        var groups = new List<List<BookEntry>>();
        var byHeader = new Dictionary<string, List<BookEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (BookEntry r in rows)
        {
            string voucher = r.Values.GetValueOrDefault("Bill") ?? "";
            // An entry with no Bill value becomes a group of its own.
            if (voucher.Length == 0)
            {
                groups.Add([r]);
                continue;
            }
            if (!byHeader.TryGetValue(voucher, out List<BookEntry>? group))
            {
                group = [];
                byHeader[voucher] = group;
                groups.Add(group);
            }
            group.Add(r);
        }
        var lines = new List<BookLine>();
        foreach (List<BookEntry> group in groups)
        {
            // Only the first entry supplies header fields such as date, party and note; later
            // entries add only item lines and ids.
            BookEntry first = group[0];
            string Value(string key) => first.Values.GetValueOrDefault(key) ?? "";
            var items = new List<BillItem>();    // a bill's Lines document plus any
            foreach (BookEntry e in group)       // per-item rows (older book data)
            {
                // A Lines value that starts with '[' is read as the whole item list. Otherwise a
                // non-blank Item turns the entry itself into one line, and an entry that has both
                // uses only Lines.
                if (e.Values.TryGetValue("Lines", out string? doc) && doc.StartsWith('['))
                    items.AddRange(JsonSerializer.Deserialize<List<BillItem>>(doc) ?? []);
                else if (!string.IsNullOrWhiteSpace(e.Values.GetValueOrDefault("Item")))
                    items.Add(new BillItem {
                        Item = e.Values.GetValueOrDefault("Item") ?? "",
                        Qty = e.Values.GetValueOrDefault("Qty") ?? "",
                        Unit = e.Values.GetValueOrDefault("Unit") ?? "",
                        Rate = e.Values.GetValueOrDefault("Rate") ?? "",
                        Amount = e.Values.GetValueOrDefault("Amount") ?? "",
                        Tax = e.Values.GetValueOrDefault("Tax") ?? ""});
            }
            // Ids of zero or below are dropped and duplicates removed, keeping first-seen order.
            var ids = group.Select(row => row.Id).Where(id => id > 0).Distinct().ToList();
            // Party falls back to the Supplier value when Party is blank.
            var saved = new SavedBill {
                Ids = ids,
                Date = first.EntryDate, Bill = Value("Bill"),
                Party = string.IsNullOrWhiteSpace(Value("Party")) ? Value("Supplier") : Value("Party"),
                Account = Value("Account"), Cash = Value("Cash"), Pay = Value("Pay"), Note = Value("Note"),
                Lines = items};
            // A group with no positive id is not cached, so EditBill_Click cannot reopen it.
            if (ids.Count > 0) _billCache[ids[0]] = saved;
            // only is set just for single-line bills. A bill with two or more lines shows blank
            // Qty, Unit and Rate.
            BillItem? only = items.Count == 1 ? items[0] : null;
            lines.Add(new BookLine
            {
                Id = ids.FirstOrDefault(),
                EntryIds = string.Join(",", ids),    // the bill's group delete key
                SelectionKey = $"book:{string.Join(",", ids)}",  // unique per row
                Date = first.EntryDate,
                Bill = saved.Bill,
                Party = saved.Party,
                Item = string.Join(", ", items.Select(line => line.Item)),
                Qty = only?.Qty ?? "",     // Qty/Unit/Rate describe a single-line bill only
                Unit = only?.Unit ?? "",
                Rate = only?.Rate ?? "",
                Amount = SumText(items.Select(line => line.Amount)),
                Tax = TaxRateText(items),
                Cgst = MoneyText(TaxMoney(items, "cgst")),
                Sgst = MoneyText(TaxMoney(items, "sgst")),
                Igst = MoneyText(TaxMoney(items, "igst")),
                CanEdit = true,
                HasItems = items.Count > 0
            });
        }
        return lines;
    }

    // Grid edit: cash rows open the cash dialog, expense rows the expense dialog, and
    // any other row loads its whole bill back into the voucher.
    private void EditBill_Click(object sender, RoutedEventArgs e)
    {
        // Cash rows are checked first, then expense rows (only in the expense section); anything
        // else is treated as a bill.
        if (sender is FrameworkElement fe && fe.DataContext is CashEntry cash) { EditCash(cash); return; }
        if (_section == "expense" && sender is FrameworkElement feExp && feExp.DataContext is BookLine expenseLine)
        {
            EditExpense(expenseLine);
            return;
        }
        var ids = IdsOf(sender);
        // The click does nothing when the Tag gives no ids or the first id was not cached by
        // BillRows.
        if (ids.Count == 0 || !_billCache.TryGetValue(ids[0], out SavedBill? bill)) return;
        // _editIds is replaced with the clicked bill's ids before the voucher opens.
        _editIds.Clear();
        _editIds.AddRange(ids);
        OpenVoucher();
        // ApplySaved runs after OpenVoucher, so the saved values are written over whatever
        // OpenVoucher sets up.
        ApplySaved(bill);
    }

    // Opens the Expense dialog pre-filled to change an existing expense.
    private void EditExpense(BookLine line)
    {
        // An expense row's EntryIds must be a single number; a comma list fails int.TryParse and
        // no dialog opens.
        if (!int.TryParse(line.EntryIds, out int id) || !_expenseById.TryGetValue(id, out BookEntry? entry)) return;
        OpenExpenseDlg();
        // The edit id is assigned after the dialog has been opened.
        _expenseEditId = id;
        Dictionary<string, string> v = entry.Values;
        string category = BookColumns.NormalizeExpenseCategory(entry.Category);
        // The stored category is selected only if it is one of the dialog's items; otherwise the
        // selection is left alone.
        if (ExpenseDlgCategory.Items.Contains(category)) ExpenseDlgCategory.SelectedItem = category;
        if (DateTime.TryParse(entry.EntryDate, out DateTime day)) ExpenseDlgDate.SelectedDate = day;
        _expenseParty?.SetText(v.GetValueOrDefault("Party") ?? "");
        ExpenseNote.Text = v.GetValueOrDefault("Note") ?? "";
        ExpenseAmount.Text = v.GetValueOrDefault("Amount") ?? "";
        // The expense counts as paid unless Pay is "Unpaid" in any case. A missing Pay also counts
        // as paid, and "unpaid" gives false.
        _expensePaid = !v.TryGetValue("Pay", out string? pay)
                       || !pay.Equals("Unpaid", StringComparison.OrdinalIgnoreCase);
        PaintExpensePay();
        string cash = v.GetValueOrDefault("Cash") ?? "";
        // A paid expense with no cash account is shown against "Cash counter".
        if (_expensePaid && cash.Length == 0) cash = "Cash counter";
        _expenseCash?.SetText(cash);
        // A length above 2 skips "[]" and shorter values, so only a non-empty list is parsed.
        if (v.TryGetValue("Lines", out string? linesDoc) && linesDoc.Length > 2)
            try
            {
                if (JsonSerializer.Deserialize<List<ExpenseLine>>(linesDoc) is { } lines)
                    _expenseItems.AddRange(lines);
            }
            catch (JsonException)
            { // corrupt line doc — keep the header amount
            }
        // Without item lines, the item section is not shown and the amount box stays editable.
        if (_expenseItems.Count == 0) return;
        ExpenseItemSection.Visibility = Visibility.Visible;
        // The grid is bound to a copied list rather than to _expenseItems itself.
        ExpenseItemGrid.ItemsSource = _expenseItems.ToList();
        ExpenseAmount.IsReadOnly = true;    // the total follows the grid
    }

    // Opens the in/out cash dialog pre-filled to change (date / amount / note) or delete
    // one CASH page entry and its customer / supplier counterpart.
    private void EditCash(CashEntry cash)
    {
        // Both ids are stored before the dialog opens, tying the edit to this cash entry and its
        // counterpart.
        _cashEditId = cash.CashId;
        _cashPairId = cash.PairId;
        // The first argument is true only when Kind is exactly "Paid".
        OpenCashDialog(cash.Kind == "Paid", cash.Opposite, cash.Account);
        // A date that does not parse falls back to today.
        CashDate.SelectedDate = DateTime.TryParse(cash.Date, out var d) ? d : DateTime.Today;
        CashAmount.Text = cash.Amount;
        CashNote.Text = cash.Note;
    }

    private void DeleteBill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: CashEntry })
        {
            if (MessageBox.Show("Delete this entry?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;
            // Cash entries are removed by the ids parsed from the clicked element's Tag.
            SqliteStore.Current.DeletePostings(IdsOf(sender));
            BindBook();
            return;
        }
        if (_section == "expense" && sender is FrameworkElement { DataContext: BookLine expenseLine })
        {
            if (MessageBox.Show("Delete this expense?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes) return;
            if (int.TryParse(expenseLine.EntryIds, out int expenseId) &&
                _expenseById.TryGetValue(expenseId, out BookEntry? expense))
            {
                // This uses the same paid and cash rule as EditExpense, so the reversal uses the
                // values the dialog would show.
                bool expPaid = !expense.Values.TryGetValue("Pay", out string? pay)
                               || !pay.Equals("Unpaid", StringComparison.OrdinalIgnoreCase);
                string expCash = expense.Values.TryGetValue("Cash", out string? cashName) ? cashName : "";
                if (expPaid && expCash.Length == 0) expCash = "Cash counter";
                // expAmount is 0 when the stored amount does not parse.
                TryMoney(expense.Values.GetValueOrDefault("Amount") ?? "", out decimal expAmount);
                // The expense's postings are removed before the book entry itself.
                SqliteStore.Current.DeleteExpensePostings(
                    expenseId, expense.EntryDate, expense.Category, expCash, expAmount,
                    expense.Values.GetValueOrDefault("Note") ?? "", expPaid,
                    expense.Values.GetValueOrDefault("Party") ?? "");
                SqliteStore.Current.DeleteBookEntries([expenseId]);
            }
            // The book is rebound even when the expense id was not found.
            BindBook();
            return;
        }
        // The bill path gets its ids from the Tag, and nothing happens without them.
        List<int> ids = IdsOf(sender);
        if (ids.Count == 0) return;
        if (MessageBox.Show("Delete this bill?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;
        // The entries' effects are deleted before the entries themselves.
        SqliteStore.Current.DeleteEntryEffects(ids);
        SqliteStore.Current.DeleteBookEntries(ids);
        BindBook();
    }

    // Loads a saved bill back into the voucher: Paid/Unpaid first, then party, accounts,
    // date, bill number, note and the item lines, padded to at least ten rows.
    private void ApplySaved(SavedBill bill)
    {
        // Any value other than "Paid" (in any case) is loaded as "Unpaid".
        string pay = bill.Pay.Equals("Paid", StringComparison.OrdinalIgnoreCase) ? "Paid" : "Unpaid";
        _pay?.SetText(pay);
        // ApplyPaid runs before the party and accounts are filled, and the cash account is set
        // only for paid bills.
        ApplyPaid();
        _party?.SetText(bill.Party);
        _account?.SetText(bill.Account);
        if (pay == "Paid") _cash?.SetText(bill.Cash);
        if (DateTime.TryParse(bill.Date, out DateTime d))
        {
            _voucherDate = d;
            // The date box shows the day, a short month name and a four-digit year.
            if (_dateBox != null) _dateBox.Text = d.ToString("dd MMM yyyy");
        }
        if (_billBox != null) _billBox.Text = bill.Bill;
        VoucherNote.Text = bill.Note;
        // Rows and _lines are cleared together so they stay parallel, and AddVoucherLine then
        // numbers from 1.
        VoucherRows.Children.Clear();
        _lines.Clear();
        foreach (BillItem l in bill.Lines)
        {
            AddVoucherLine();
            // ^1 is the line that AddVoucherLine just appended.
            VoucherLine line = _lines[^1];
            line.Item.SetText(l.Item);
            line.Qty.Text = l.Qty;
            line.Unit.SetText(l.Unit);
            line.Rate.Text = l.Rate;
            line.Tax.SetTaxKind(l.TaxKind);
            // A blank tax is shown as "No tax". The tax kind is set before the text.
            line.Tax.SetText(string.IsNullOrWhiteSpace(l.Tax) ? "No tax" : l.Tax);
            PaintAmount(line);
        }
        while (_lines.Count < 10) AddVoucherLine();
    }

    /// <summary>
    /// Reads the element's Tag as a comma list and drops anything non-numeric or not above zero.
    /// For example "12,abc,0,15" gives [12, 15], and a missing Tag gives an empty list.
    /// </summary>
    private static List<int> IdsOf(object sender) =>
        ((sender as FrameworkElement)?.Tag as string ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out int i) ? i : 0)
            .Where(i => i > 0)
            .ToList();
}
