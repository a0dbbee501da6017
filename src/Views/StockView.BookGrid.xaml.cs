/*
 * Fills the book grid or the expense grid for the current section, then sizes the grid to its
 * scroll viewer and draws a totals bar beneath it. BindBook is the entry point. Ledger, stock and
 * cash sections go through ShowGrid with fixed column tuples. Sales, purchase and expense sections
 * build BookColumn lists and rebuild the grid only when the wanted titles differ from the current
 * ones. FitScroll pads the grid with a filler column whose header is a zero-width space, and then
 * calls PaintTotal, which copies each live column width into the totals bar and sums chosen
 * numeric properties by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Data;

namespace evvoVik.Views;

public partial class StockView
{
    void BindBook()
    {
        // Nothing is bound while the book is hidden or before a section is chosen.
        if (!_showBook || _section.Length == 0) return;
        RememberSalesMarks();
        _boundBookSection = _section;
        PaintLedgerHead();
        // Only the expense section uses ExpenseGrid. The ledger, stock and cash branches below
        // write to BookGrid directly.
        var grid = _section == "expense" ? ExpenseGrid : BookGrid;
        var empty = _section == "expense" ? ExpenseEmpty : BookEmpty;

        if (_section == "ledger")
        {
            // A chosen account name shows that account's lines. Otherwise the branch lists all
            // accounts, which BookGrid_Click can drill into.
            if (_ledgerName.Length > 0)
            {
            var lines = SqliteStore.Current.ListLedgerLines(_ledgerName, _ledgerGroup, _from, _to);
            StampSr(lines);
            BookGrid.Cursor = Cursors.Arrow;
            PaintLedgerHead();
                // ShowGrid tints the Debit and Credit columns. Because a Debit binding is present,
                // PaintTotal leaves the running Balance column without a total.
                ShowGrid(BookGrid, BookEmpty, new[] { ("Sr", "Sr", 60.0), ("Date", "Date", 120.0), ("Bill", "Bill", 120.0), ("Type", "Type", 130.0), ("Debit", "Debit", 110.0), ("Credit", "Credit", 110.0), ("Closing balance", "Balance", 140.0) },
                    lines);
                return;
            }
            PaintLedgerHead();
            var query = LedgerSearchBox.Text.Trim();
            var accounts = SqliteStore.Current.ListLedgerAccounts(_to);
            // The filter is a case-insensitive substring match, and an empty query keeps every
            // account. Sr is stamped after filtering, so numbering stays continuous.
            if (query.Length > 0)
                accounts = accounts.Where(account => account.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase)).ToList();
            StampSr(accounts);
            BookGrid.Cursor = Cursors.Hand;
            ShowGrid(BookGrid, BookEmpty, new[] { ("Sr", "Sr", 60.0), ("Name", "Name", 220.0), ("Tag", "Tag", 160.0), ("Closing balance", "Balance", 150.0) },
                accounts);
            return;
        }
        BookGrid.Cursor = Cursors.Arrow;
        if (_section == "stock")
        {
            var rolls = SqliteStore.Current.StockRollup(_from, _to);
            StampSr(rolls);
            ShowGrid(BookGrid, BookEmpty, new[] { ("Sr", "Sr", 60.0), ("Item", "Item", 220.0), ("Unit", "Unit", 80.0), ("In", "InQty", 110.0), ("Out", "OutQty", 110.0), ("Balance", "Balance", 110.0) },
                rolls);
            return;
        }
        if (_section == "cash_manage")
        {
            var drawer = FillCashDrawers();
            // Only the drawer named "Cash counter" also receives sales cash rows, merged into the
            // drawer's own entries.
            var cashCounter = drawer.Equals("Cash counter", System.StringComparison.OrdinalIgnoreCase);
            var cashRows = SqliteStore.Current.ListCashEntries(_from, _to)
                .Where(row => row.Account.Equals(drawer, System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (cashCounter) cashRows.AddRange(SqliteStore.Current.ListSalesCash(_from, _to));
            // Ordinal comparison orders dates chronologically only when they are stored in
            // sortable text form. List.Sort is unstable, so rows sharing a date have no fixed
            // order.
            cashRows.Sort((a, b) => string.Compare(a.Date, b.Date, System.StringComparison.Ordinal));
            StampSr(cashRows);
            CashBalanceText.Text = "Balance " + Rupee(SqliteStore.Current.CashDrawerBalance(drawer, _to));
            ShowGrid(BookGrid, BookEmpty, new[] { ("Sr", "Sr", 60.0), ("Date", "Date", 120.0), ("Account", "Account", 160.0), ("Opposite", "Opposite", 180.0), ("Paid / Receive", "Kind", 140.0), ("Amount", "Amount", 120.0), ("Note", "Note", 220.0) },
                cashRows);
            // ShowGrid counts this Operation column against its seven titles, so it rebuilds the
            // cash columns on every bind and AddOps re-adds the column. Widen and FitScroll run
            // again here to account for the extra 110 width.
            AddOps(BookGrid);
            BookGrid.IsReadOnly = false;
            Widen(BookGrid);
            FitScroll(BookHScroll, BookGrid);
            return;
        }

        // Sr is always the first column and reads "Sr No" for bill sections.
        var columns = new List<BookColumn>
        {
            new()
            {
                Key = "Sr",
                Title = _section is "sales" or "purchase" ? "Sr No" : "Sr",
                Width = 60
            }
        };
        // Sales alone gets a fixed 30-wide mark column, placed straight after Sr.
        if (_section is "sales" or "purchase")
        {
            if (_section == "sales")
                columns.Add(new BookColumn { Key = "IsMarked", Title = "", Width = 30 });
            columns.AddRange(
            [
                new() { Key = "Date", Title = "Date", Width = 110 },
                new() { Key = "Bill", Title = "Bill", Width = 110 },
                new() { Key = "Party", Title = _section == "sales" ? "Customer" : "Party", Width = 160 },
                new() { Key = "Item", Title = "Item", Width = 180 },
                new() { Key = "Amount", Title = "Amount", Width = 110, Computed = true },
                new() { Key = "Tax", Title = "Tax", Width = 90 },
                new() { Key = "Cgst", Title = "CGST", Width = 90 },
                new() { Key = "Sgst", Title = "SGST", Width = 90 },
                new() { Key = "Igst", Title = "IGST", Width = 90 }
            ]);
        }
        else
        {
            columns.AddRange(BookColumns.For(_section));
        }

        var billSection = _section is "purchase" or "sales";
        var buttons = billSection || _section == "expense";
        // The wanted header list includes "Operation" when buttons show. Existing headers are
        // compared without the filler column, so a rebind with the same layout keeps the current
        // columns.
        var names = columns.Select(column => column.Title).ToList();
        if (buttons) names.Add("Operation");
        var existing = grid.Columns.Where(column => !IsBlank(column)).Select(column => column.Header as string);
        if (!existing.SequenceEqual(names))
        {
            grid.Columns.Clear();
            // The grid is editable only when the Operation buttons exist. TextCol still makes
            // every text column read-only.
            grid.IsReadOnly = !buttons;
            foreach (var column in columns)
            {
                if (column.Key == "IsMarked")
                {
                    grid.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = column.Title,
                        Width = new DataGridLength(column.Width),
                        MinWidth = column.Width,
                        MaxWidth = column.Width,
                        CanUserResize = false,
                        CanUserSort = false,
                        CellTemplate = (DataTemplate)FindResource("SalesExportMark")
                    });
                    continue;
                }
                // In bill sections the Item column uses the BookItems template at 110 wide,
                // ignoring the 180 given in the column list.
                if (column.Key == "Item" && _section is "purchase" or "sales")
                {
                    grid.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = column.Title,
                        Width = new DataGridLength(110),
                        MinWidth = 110,
                        CellTemplate = (DataTemplate)FindResource("BookItems")
                    });
                    continue;
                }
                grid.Columns.Add(TextCol(column.Title, column.Key, column.Width));
            }
            if (buttons)
                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = "Operation",
                    Width = new DataGridLength(110),
                    MinWidth = 110,
                    CellTemplate = (DataTemplate)FindResource("BookOps")
                });
        }

        // Expense categories are expanded to their storage categories and de-duplicated. Every
        // other section passes null.
        var expenseCategories = _section == "expense"
            ? _expenseCats.SelectMany(BookColumns.ExpenseStorageCategories).Distinct().ToList()
            : null;
        var fromDate = _from;
        var toDate = _to;
        // A parseable sales month replaces the range with that calendar month.
        // AddMonths(1).AddDays(-1) gives its last day, including February in leap years, while an
        // unparseable value keeps _from and _to.
        if (_section == "sales"
            && DateTime.TryParseExact(
                _salesMonth,
                "yyyy-MM",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var salesMonthStart))
        {
            var monthStart = new DateTime(salesMonthStart.Year, salesMonthStart.Month, 1);
            fromDate = monthStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            toDate = monthStart.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        var rows = SqliteStore.Current.ListBookEntries(_section, fromDate, toDate, expenseCategories);

        // The expense index is rebuilt on each bind so it matches the rows on screen. A repeated
        // Id keeps the last row.
        if (_section == "expense")
        {
            _expenseById.Clear();
            foreach (var row in rows) _expenseById[row.Id] = row;
        }

        // Bill sections go through BillRows, and every other section maps each entry to one line.
        var lineRows = billSection ? BillRows(rows) : rows.Select(BookLine.From).ToList();
        if (_section == "sales")
        {
            // Shop bills are merged in and the list is re-sorted by Date and then Bill. Marks are
            // restored by SelectionKey so they survive the rebuild.
            lineRows.AddRange(ShopBills(fromDate, toDate));
            lineRows = lineRows
                .OrderBy(row => row.Date)
                .ThenBy(row => row.Bill)
                .ToList();
            foreach (var row in lineRows)
                row.IsMarked = _markedSalesKeys.Contains(row.SelectionKey);
        }
        // FilterTax runs after marking, and Sr is stamped last, so numbers follow the final
        // filtered order.
        if (billSection) lineRows = FilterTax(lineRows);
        StampSr(lineRows);
        grid.ItemsSource = lineRows;
        empty.Visibility = lineRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Widen(grid);
        FitScroll(grid == ExpenseGrid ? ExpenseHScroll : BookHScroll, grid);
    }

    /// <summary>
    /// The columns are rebuilt when the non-blank count or the titles differ. Only text columns
    /// supply titles, so any template column left over from another section forces a rebuild.
    /// </summary>
    void ShowGrid(DataGrid grid, TextBlock empty,
        (string Title, string Key, double Width)[] columns, System.Collections.ICollection rows)
    {
        var titles = columns.Select(column => column.Title).ToArray();
        var existing = grid.Columns.Where(column => !IsBlank(column)).ToList();
        var existingTitles = existing.OfType<DataGridTextColumn>().Select(column => column.Header as string);
        grid.IsReadOnly = true;
        if (existing.Count != titles.Length || !existingTitles.SequenceEqual(titles))
        {
            grid.Columns.Clear();
            foreach (var (title, key, width) in columns)
                grid.Columns.Add(title == "Debit"
                    ? TintCol(title, key, width, Color.FromRgb(231, 248, 238))
                    : title == "Credit"
                        ? TintCol(title, key, width, Color.FromRgb(253, 236, 236))
                        : TextCol(title, key, width));
        }
        // The rows are replaced on every call, even when the columns are kept.
        grid.ItemsSource = rows;
        empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Widen(grid);
        FitScroll(grid == ExpenseGrid ? ExpenseHScroll : BookHScroll, grid);
    }

    void BookGrid_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks act only on the ledger's account list, not inside one account.
        if (_section != "ledger" || _ledgerName.Length > 0) return;
        var source = e.OriginalSource as DependencyObject;
        if (source == null) return;
        DependencyObject? parent = source;
        // The walk climbs from the clicked element to its row. Clicks on headers or empty space
        // find no row and exit.
        while (parent != null && parent is not DataGridRow)
            parent = VisualTreeHelper.GetParent(parent);
        if (parent is not DataGridRow row || row.Item is not AccountBalance account
            || account.Name.Length == 0) return;
        // The account details are stored before rebinding, so BindBook now takes the account-lines
        // branch. The new-account and search controls are hidden for that view.
        _ledgerName = account.Name;
        _ledgerGroup = account.Group;
        _ledgerTag = account.Tag;
        _ledgerMobile = account.Mobile;
        _ledgerAddress = account.Address;
        PageTitle.Text = account.Name;
        NewAccountBtn.Visibility = Visibility.Collapsed;
        LedgerSearch.Visibility = Visibility.Collapsed;
        BindBook();
    }

    /// <summary>
    /// MinWidth equals the starting width, so a user can widen a column but not shrink it below
    /// that.
    /// </summary>
    static DataGridTextColumn TextCol(string header, string path, double width) => new()
    {
        Header = header,
        Binding = new Binding(path),
        Width = new DataGridLength(width),
        MinWidth = width,
        IsReadOnly = true
    };

    DataGridTextColumn TintCol(string header, string path, double width, Color tint)
    {
        // The style is based on the existing DataGridCell style so the tint layers on top of it.
        // The trigger makes a cell transparent when its bound value equals an empty string, so
        // blank debit and credit cells stay plain.
        var cell = new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)));
        cell.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(tint)));
        var blank = new DataTrigger { Binding = new Binding(path), Value = "" };
        blank.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        cell.Triggers.Add(blank);
        var column = TextCol(header, path, width);
        column.CellStyle = cell;
        return column;
    }

    /// <summary>
    /// Whole values print with no decimals and others with up to two. For example, 7.00 gives "7"
    /// and 7.256 gives "7.26".
    /// </summary>
    static string Rupee(decimal value) =>
        value == decimal.Truncate(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes a 1-based string into each row's writable Sr property by reflection. The counter
    /// advances even for null rows or rows without Sr, so each number matches the row's position.
    /// </summary>
    static void StampSr(System.Collections.IEnumerable rows)
    {
        var number = 1;
        foreach (var row in rows)
        {
            var property = row?.GetType().GetProperty("Sr");
            if (property != null && property.CanWrite) property.SetValue(row, number.ToString());
            number++;
        }
    }

    void BookHScroll_SizeChanged(object sender, SizeChangedEventArgs e) => FitScroll(BookHScroll, BookGrid);
    void ExpenseHScroll_SizeChanged(object? sender, SizeChangedEventArgs e) => FitScroll(ExpenseHScroll, ExpenseGrid);

    /// <summary>
    /// The filler column is recognised only by its zero-width-space header.
    /// </summary>
    static bool IsBlank(DataGridColumn column) => column.Header as string == "\u200B";

    void FitScroll(ScrollViewer scroll, DataGrid grid)
    {
        // the grid takes whatever height the page has left
        if (scroll.ViewportHeight > 40) grid.Height = Math.Max(40, scroll.ViewportHeight - 36);
        var wanted = ColumnWidth(grid);
        // ActualWidth is the fallback while the viewport has not yet been measured.
        var viewport = scroll.ViewportWidth > 40 ? scroll.ViewportWidth : scroll.ActualWidth;
        DataGridColumn? blank = null;
        foreach (var column in grid.Columns) if (IsBlank(column)) blank = column;
        // the vertical scrollbar takes room when the rows outgrow the grid's height
        var scrolling = 0.0;
        if (grid.Items.Count > 0)
        {
            // A default RowHeight, which is not positive, falls back to 34. When the rows would
            // overflow the grid height, the scrollbar width is reserved.
            var rowHeight = grid.RowHeight > 0 ? grid.RowHeight : 34;
            if (grid.Items.Count * rowHeight + grid.ColumnHeaderHeight > grid.Height - 4)
                scrolling = SystemParameters.VerticalScrollBarWidth;
        }
        // For example, a viewport of 1000, a scrollbar of 17 and columns of 800 give a filler of
        // 183 and a grid 1000 wide.
        var extra = viewport - scrolling - wanted;
        // When the columns already fill or overflow the viewport, the filler is removed and the
        // grid takes its column sum, with 200 as the minimum.
        if (viewport < 40 || extra < 1)
        {
            if (blank != null) grid.Columns.Remove(blank);
            grid.Width = Math.Max(wanted, 200);
            PaintTotal(grid);
            return;
        }
        if (blank == null)
        {
            blank = new DataGridTemplateColumn { Header = "\u200B", CellTemplate = new DataTemplate(), IsReadOnly = true, CanUserSort = false, CanUserResize = false };
            grid.Columns.Add(blank);
        }
        blank.MinWidth = extra;
        blank.Width = new DataGridLength(extra);
        grid.Width = viewport;
        PaintTotal(grid);
    }

    /// <summary>
    /// Builds one bar column per grid column at the same width, so each total sits under its
    /// column. The first cell always reads "Total" in place of any Sr sum.
    /// </summary>
    void PaintTotal(DataGrid grid)
    {
        var bar = grid == ExpenseGrid ? ExpenseTotal : BookTotal;
        bar.ColumnDefinitions.Clear();
        bar.Children.Clear();
        bar.Width = grid.Width;
        var rows = grid.ItemsSource;
        // A Debit binding marks the ledger's account-lines view, where Balance is a running
        // figure.
        var runningBalance = grid.Columns.OfType<DataGridTextColumn>().Any(column =>
            column.Binding is System.Windows.Data.Binding bound
            && bound.Path?.Path == "Debit");
        var column = 0;
        foreach (var live in grid.Columns)
        {
            // Absolute widths are mirrored as they are, including the filler's width. Star or auto
            // widths fall back to MinWidth.
            var wide = live.Width.IsAbsolute ? live.Width.Value : live.MinWidth;
            if (wide <= 0) wide = live.MinWidth;
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(wide, 0)) });

            var text = "";
            if (column == 0) text = "Total";
            else if (!IsBlank(live))
                if (live is DataGridTextColumn bound
                    && bound.Binding is System.Windows.Data.Binding binding
                    && TotalPath(binding.Path.Path, runningBalance))
                    text = Rupee(SumPath(rows, binding.Path.Path));
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(cell, column);
            bar.Children.Add(cell);
            column++;
        }
    }

    /// <summary>
    /// Only these money and quantity paths are summed. Balance is summed only when no Debit column
    /// exists, for example in the account list and the stock rollup.
    /// </summary>
    static bool TotalPath(string path, bool runningBalance) => path switch
    {
        "Amount" or "Debit" or "Credit" or "InQty" or "OutQty" => true,
        // a ledger balance keeps rising with the rows, adding it up means nothing
        "Balance" => !runningBalance,
        _ => false
    };

    /// <summary>
    /// Each row's property is read by reflection, turned into text and parsed by TryMoney. Missing,
    /// null or unparseable values are skipped, and a null source sums to zero.
    /// </summary>
    static decimal SumPath(System.Collections.IEnumerable? rows, string path)
    {
        var total = 0m;
        if (rows == null) return total;
        foreach (var row in rows)
        {
            var value = row?.GetType().GetProperty(path)?.GetValue(row)?.ToString() ?? "";
            if (TryMoney(value, out var amount)) total += amount;
        }
        return total;
    }

    static void Widen(DataGrid grid) => grid.Width = Math.Max(ColumnWidth(grid), 200);

    /// <summary>
    /// Sums the widths of every column except the filler. A width below MinWidth is raised to it,
    /// and a column with neither width nor minimum counts as 80.
    /// </summary>
    static double ColumnWidth(DataGrid grid)
    {
        var total = 0.0;
        foreach (var column in grid.Columns)
        {
            if (IsBlank(column)) continue;
            var wide = column.Width.IsAbsolute ? column.Width.Value : column.MinWidth;
            if (wide < column.MinWidth) wide = column.MinWidth;
            if (wide <= 0) wide = 80;
            total += wide;
        }
        return total;
    }

    /// <summary>
    /// The header check stops the Operation column being added twice when the columns were kept.
    /// </summary>
    void AddOps(DataGrid grid)
    {
        if (grid.Columns.Any(column => column.Header as string == "Operation")) return;
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Operation",
            Width = new DataGridLength(110),
            MinWidth = 110,
            CellTemplate = (DataTemplate)FindResource("BookOps")
        });
    }
}
