/*
 * A WPF user control that moves between a menu of tiles and book, expense and voucher pages,
 * keeping its place in plain fields such as _section, _showBook and the _ledger* strings rather
 * than in a navigation stack. Tile and category clicks set those fields and call Paint, and
 * Back_Click undoes them one level at a time. For sales, a month filter is built from stored sales
 * entries and bills; RestoreSalesPeriod puts back the period held in the _salesMonthPrevious*
 * fields when the month is cleared. Ticked sales rows are kept by key in _markedSalesKeys, apart
 * from the grid rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using evvoVik.Data;

namespace evvoVik.Views;

public partial class StockView : UserControl
{
    /// <summary>
    /// _section holds the Tag of the clicked tile, and is empty while the menu shows; a non-empty
    /// _ledgerName means one ledger account is open, and Back_Click clears it to return to the
    /// account list.
    /// </summary>
    string _section = "", _ledgerName = "", _ledgerGroup = "", _ledgerTag = "", _ledgerMobile = "", _ledgerAddress = "", _period = "today";
    string _taxFilter = "all";
    /// <summary>
    /// _salesMonth is a "yyyy-MM" tag, or empty for all months; the Previous fields are the period,
    /// range and custom label that RestoreSalesPeriod writes back.
    /// </summary>
    string _salesMonth = "", _salesMonthPreviousPeriod = "", _salesMonthPreviousFrom = "", _salesMonthPreviousTo = "", _salesMonthPreviousCustomLabel = "";
    /// <summary>
    /// Set while the month combo is filled or selected from code, and cleared in finally blocks so
    /// an exception cannot leave it set.
    /// </summary>
    bool _loadingSalesMonths;
    bool _showBook;
    string _boundBookSection = "";
    /// <summary>
    /// Holds the SelectionKey of each sales row the user ticked, compared ordinally.
    /// </summary>
    readonly HashSet<string> _markedSalesKeys = new(StringComparer.Ordinal);
    string _from = "", _to = "";
    readonly List<string> _expenseCats = new();
    readonly Dictionary<string, TextBox> _boxes = new();
    DatePicker _datePick;
    ComboBox _categoryPick;
    BookLookup _pay;
    BookLookup _party;
    BookLookup _account;
    BookLookup _cash;
    StackPanel _cashHost;
    TextBox _billBox;
    TextBox _dateBox;
    System.Windows.Controls.Primitives.Popup _datePopup;
    bool _pickingDate;
    bool _saving;
    BookLookup _cashAccount;
    BookLookup _cashFrom;
    bool _cashPickFill;
    bool _cashPay;
    int _cashEditId;
    int _cashPairId;
    /// <summary>
    /// A zero-width space: the heading shows nothing but is not an empty string.
    /// </summary>
    const string BlankHead = "\u200B";
    BookLookup _outItem;
    int _expenseEditId;
    BookLookup _expenseCash;
    BookLookup _expenseParty;
    DateTime _voucherDate = DateTime.Today;
    readonly List<VoucherLine> _lines = new();
    readonly List<int> _editIds = new();
    readonly Dictionary<int, SavedBill> _billCache = new();
    string _cashDrawer = "";
    readonly Dictionary<int, BookEntry> _expenseById = new();
    bool _expensePaid = true;
    readonly List<ExpenseLine> _expenseItems = new();
    /// <summary>
    /// The expense picks and voucher head are built before the key handlers are attached, and the
    /// period starts at today.
    /// </summary>
    public StockView()
    {
        InitializeComponent();
        BuildExpensePicks();
        BuildVoucherHead();
        VoucherNote.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) // last field of voucher → straight to Save
            {
                e.Handled = true;
                VoucherSave.Focus();
            }
        };
        VoucherSave.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) // Enter on Save saves the voucher
            {
                e.Handled = true;
                SaveVoucher_Click(VoucherSave, e);
            }
        };
        VoucherPage.PreviewKeyDown += (_, e) =>
        {
            // Escape asks to leave only in the purchase section; in other sections the key passes
            // on.
            if (e.Key == Key.Escape && _section == "purchase")
            {
                e.Handled = true;
                AskLeaveVoucher();
            }
        };
        // The voucher table is refitted on every size change of its page.
        VoucherPage.SizeChanged += (_, _) => FitVoucherTable();
        ApplyPeriod("today");
    }
    /// <summary>
    /// Steps back one level in a fixed order: the open voucher asks first, then an open ledger
    /// account returns to the list, then an expense book returns to the category tiles, then any
    /// book or expense page returns to the menu, and otherwise the main window's tables are shown.
    /// </summary>
    void Back_Click(object sender, RoutedEventArgs e)
    {
        if (VoucherPage.Visibility == Visibility.Visible) { AskLeaveVoucher(); return; }
        if (_section == "ledger" && _ledgerName.Length > 0)
        {
            _ledgerName = ""; _ledgerGroup = ""; _ledgerTag = ""; _ledgerMobile = ""; _ledgerAddress = "";
            PaintLedgerHead();
            PageTitle.Text = "Ledger";
            NewAccountBtn.Visibility = Visibility.Visible;
            LedgerSearch.Visibility = Visibility.Visible;
            BindBook();
            return;
        }
        if (_section == "expense" && _showBook)
        {
            _showBook = false;
            Paint();
            return;
        }
        if (BookPage.Visibility == Visibility.Visible ||
            ExpensePage.Visibility == Visibility.Visible) { ShowMenu(); return; }
        // If the host window is not a MainWindow, nothing happens.
        if (Window.GetWindow(this) is MainWindow main) main.ShowTables();
    }
    /// <summary>
    /// Clears every navigation field and hides all pages and dialogs, so the menu can be reached
    /// from any state; the date popup is closed only if it was ever created.
    /// </summary>
    void ShowMenu()
    {
        _section = "";
        _ledgerName = ""; _ledgerGroup = ""; _ledgerTag = ""; _ledgerMobile = ""; _ledgerAddress = "";
        PaintLedgerHead();
        _showBook = false;
        _expenseCats.Clear();
        ExpenseHeaderFilter.Visibility = Visibility.Collapsed;
        ExpenseCategoryToggle.IsChecked = false;
        MenuPage.Visibility = Visibility.Visible;
        BookPage.Visibility = Visibility.Collapsed;
        ExpensePage.Visibility = Visibility.Collapsed;
        VoucherPage.Visibility = Visibility.Collapsed;
        AccountDlg.Visibility = Visibility.Collapsed;
        CashDlg.Visibility = Visibility.Collapsed;
        CashActions.Visibility = Visibility.Collapsed;
        ItemsDlg.Visibility = Visibility.Collapsed;
        LeaveDlg.Visibility = Visibility.Collapsed;
        if (_datePopup != null) _datePopup.IsOpen = false;
        PageTitle.Text = Loc.T("nav_stock");
        BookFilters.Visibility = Visibility.Collapsed;
        ExpenseFilters.Visibility = Visibility.Collapsed;
        ExportExcelBtn.Visibility = Visibility.Collapsed;
        AddBookBtn.Visibility = Visibility.Collapsed;
        AddExpenseBtn.Visibility = Visibility.Collapsed;
        NewAccountBtn.Visibility = Visibility.Collapsed;
        CashActions.Visibility = Visibility.Collapsed;
        StockOutBtn.Visibility = Visibility.Collapsed;
        StockOutDlg.Visibility = Visibility.Collapsed;
        ExpenseDlg.Visibility = Visibility.Collapsed;
        LedgerSearch.Visibility = Visibility.Collapsed;
        PaintTiles();
    }
    /// <summary>
    /// Does nothing before the control is loaded; for sales the month list is rebuilt and keeps the
    /// current month selected if it still exists.
    /// </summary>
    public void ReloadFromStore()
    {
        if (!IsLoaded) return;
        if (_section == "sales") RefreshSalesMonthFilter(_salesMonth);
        BindBook();
    }
    /// <summary>
    /// Each category gets a checkbox and an image button, both tagged with the raw category name,
    /// while the text the user sees is normalised; any name not in the switch uses general.png.
    /// </summary>
    void BuildExpensePicks()
    {
        foreach (var cat in BookColumns.ExpenseCategories)
        {
            ExpenseChecks.Children.Add(new CheckBox
            {
                Content = BookColumns.NormalizeExpenseCategory(cat),
                Tag = cat,
                Margin = new Thickness(4, 2, 4, 2),
                Padding = new Thickness(8),
                FontSize = 15,
                VerticalContentAlignment = VerticalAlignment.Center
            });
            var iconFile = cat switch
            {
                "Vegetables" => "veg.png",
                "Dairy & Cold Drinks" => "dairy.png",
                "Grocery" => "grocery.png",
                "Gas" => "gas.png",
                "Waterbill" => "water.png",
                "Staff" => "staff.png",
                "Rent" => "rent.png",
                "Electricity" => "electricity.png",
                _ => "general.png"
            };
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("pack://application:,,,/Assets/stock-icons/" + iconFile, UriKind.Absolute);
            // OnLoad reads the file fully at EndInit, DecodePixelWidth decodes it at 192 pixels
            // wide instead of full size, and Freeze makes the bitmap read-only so it can be
            // shared.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 192;
            bitmap.EndInit();
            bitmap.Freeze();
            var icon = new Image
            {
                Source = bitmap,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 144,
                Height = 144
            };
            var btn = new Button
            {
                Tag = cat,
                Style = (Style)FindResource("ExpenseCat"),
                ToolTip = BookColumns.NormalizeExpenseCategory(cat),
                Content = icon
            };
            btn.Click += ExpenseCat_Click;
            ExpenseButtons.Children.Add(btn);
        }
    }
    void Tile_Click(object sender, RoutedEventArgs e)
    {
        // Senders without a string Tag are ignored.
        if (sender is not Button { Tag: string section }) return;
        _section = section;
        _ledgerName = ""; _ledgerGroup = ""; _ledgerTag = ""; _ledgerMobile = ""; _ledgerAddress = "";
        _expenseCats.Clear();
        _showBook = section != "expense"; // Expense opens on its own category tiles
        ApplyPeriod("today");
        // Opening sales always starts on all months.
        if (section == "sales")
        {
            _salesMonth = "";
            RefreshSalesMonthFilter();
        }
        // Any tag not listed, including "purchase", is titled Purchase.
        PageTitle.Text = section switch
        {
            "sales" => "Sales",
            "stock" => "Stock",
            "ledger" => "Ledger",
            "expense" => "Expense",
            "cash_manage" => "Cash Manage",
            _ => "Purchase",
        };
        MenuPage.Visibility = Visibility.Collapsed;
        BookPage.Visibility = section == "expense" ? Visibility.Collapsed : Visibility.Visible;
        ExpensePage.Visibility = section == "expense" ? Visibility.Visible : Visibility.Collapsed;
        Paint();
    }
    void ExpenseCat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string cat }) return;
        _section = "expense";
        _expenseCats.Clear();
        _expenseCats.Add(cat);
        SyncExpenseChecks();
        _showBook = true;
        Paint();
    }
    void ExpenseGo_Click(object sender, RoutedEventArgs e)
    {
        // Only checked boxes count; with none checked, the picker closes and the page stays as it
        // was.
        _expenseCats.Clear();
        foreach (var child in ExpenseChecks.Children)
            if (child is CheckBox { IsChecked: true, Tag: string c }) _expenseCats.Add(c);
        ExpenseCategoryToggle.IsChecked = false;
        if (_expenseCats.Count == 0) return;
        _section = "expense";
        _showBook = true;
        Paint();
    }
    void TaxFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TaxFilter == null) return;
        // Falls back to "all" when nothing is selected or the item's Tag is not a string.
        _taxFilter = (TaxFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        // Rebinds only while a book is showing; the expense tiles have no grid.
        if (_showBook) BindBook();
    }
    /// <summary>
    /// Takes sales book entry dates and bill opening dates, parses them with the invariant culture,
    /// drops any that fail, and cuts each to the first of its month; entries on the 2nd and the
    /// 15th of one month become a single item tagged "yyyy-MM" and shown as the month name and year
    /// in the user's culture, newest first.
    /// </summary>
    void RefreshSalesMonthFilter(string selectedMonth = "")
    {
        _loadingSalesMonths = true;
        try
        {
            SalesMonthFilter.Items.Clear();
            var allItem = new ComboBoxItem { Content = "All months", Tag = "" };
            SalesMonthFilter.Items.Add(allItem);

            var months = SqliteStore.Current.ListBookEntries("sales")
                .Select(entry => entry.EntryDate)
                .Concat(SqliteStore.Current.LoadSalesBills().Select(bill => bill.OpenedOn))
                .Select(value => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
                    ? new DateTime(date.Year, date.Month, 1) : (DateTime?)null)
                .OfType<DateTime>()
                .Distinct()
                .OrderByDescending(date => date);
            foreach (var month in months)
            {
                var value = month.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
                SalesMonthFilter.Items.Add(new ComboBoxItem
                {
                    Content = month.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
                    Tag = value
                });
            }

            // If the wanted month is no longer in the list, the "All months" item is chosen.
            var selected = SalesMonthFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(item.Tag as string, selectedMonth, StringComparison.Ordinal)) ?? allItem;
            SalesMonthFilter.SelectedItem = selected;
            var selectedTag = selected.Tag as string;
            // Falling back to all months while a month was active restores the earlier period
            // first; RestoreSalesPeriod also empties _salesMonth.
            if (string.IsNullOrEmpty(selectedTag) && _salesMonth.Length > 0)
                RestoreSalesPeriod();
            _salesMonth = selected.Tag as string ?? "";
        }
        finally
        {
            _loadingSalesMonths = false;
        }
    }
    /// <summary>
    /// The period is restored before the combo is moved to the empty-tag item, and that change is
    /// made under the loading guard.
    /// </summary>
    void ClearSalesMonthSelection()
    {
        RestoreSalesPeriod();
        _loadingSalesMonths = true;
        try
        {
            SalesMonthFilter.SelectedItem = SalesMonthFilter.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.IsNullOrEmpty(item.Tag as string));
        }
        finally
        {
            _loadingSalesMonths = false;
        }
    }
    void RestoreSalesPeriod()
    {
        // Does nothing when no month is active, so the Previous fields are only read after a month
        // was chosen.
        if (_salesMonth.Length == 0) return;
        _salesMonth = "";
        _period = _salesMonthPreviousPeriod;
        _from = _salesMonthPreviousFrom;
        _to = _salesMonthPreviousTo;
        PeriodCustom.Content = _salesMonthPreviousCustomLabel;
        PaintPeriods();
    }
    void RememberSalesMarks()
    {
        // Works only when the grid is bound to sales rows; rows without a key are skipped, and a
        // row seen unticked is removed from the set.
        if (_boundBookSection != "sales" || BookGrid.ItemsSource is not IEnumerable<BookLine> lines) return;
        foreach (var line in lines)
        {
            if (line.SelectionKey.Length == 0) continue;
            if (line.IsMarked) _markedSalesKeys.Add(line.SelectionKey);
            else _markedSalesKeys.Remove(line.SelectionKey);
        }
    }
    /// <summary>
    /// A checkbox left indeterminate counts as unmarked, and the row and the key set are updated
    /// together.
    /// </summary>
    void SalesMarkChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: BookLine line } checkBox || line.SelectionKey.Length == 0) return;
        line.IsMarked = checkBox.IsChecked == true;
        if (line.IsMarked) _markedSalesKeys.Add(line.SelectionKey);
        else _markedSalesKeys.Remove(line.SelectionKey);
    }
}
