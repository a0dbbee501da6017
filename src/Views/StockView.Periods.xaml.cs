/*
 * Drives the stock view's toolbar. It picks a date period (today, week, month, a custom range or a
 * single sales month), exports the sales or purchase book to Excel, and shows or hides controls
 * for the current section. The handlers share fields: `_period`, the `_from`/`_to` strings in
 * yyyy-MM-dd form, `_section`, `_showBook`, `_salesMonth` and the saved pre-month period. Each
 * handler updates that state, then calls `PaintPeriods` to mark the active period button and
 * `BindBook` to refresh the grid. `Paint` calls `BindBook` itself when the book is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;

namespace evvoVik.Views
{
    public partial class StockView
    {
        void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Only the sales and purchase books can be exported. Any other section, or a grid not
            // bound to `BookLine` rows, does nothing.
            if (_section != "sales" && _section != "purchase") return;
            if (BookGrid.ItemsSource is not IEnumerable<BookLine> source) return;
            // Commits any cell still being edited before the rows are read, so the in-progress
            // value is included in the export.
            BookGrid.CommitEdit();
            if (_section == "sales") RememberSalesMarks();
            // Sales rows with `IsMarked` set are left out, while purchase exports every row. Sr No
            // counts the filtered list, so five rows with the second one marked export as 1 to 4.
            var rows = source
                .Where(row => _section != "sales" || !row.IsMarked)
                .ToList();

            // The suggested file name is the section name plus today's date in invariant
            // yyyy-MM-dd form.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = _section + "-" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true
            };
            // A cancelled or closed dialog returns false or null, so nothing is written.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // Ten headers; only the fourth changes between purchase and sales.
            var headers = new[] {"Sr No", "Date", "Bill", _section == "purchase" ? "Party" : "Customer", "Item", "Amount", "Tax", "CGST", "SGST", "IGST"};
            // Each row array must keep the same order and count as the headers.
            var lines = rows.Select((row, index) => new[] {
                (index + 1).ToString(CultureInfo.InvariantCulture), row.Date, row.Bill, row.Party, row.Item,
                row.Amount, row.Tax, row.Cgst, row.Sgst, row.Igst
            }).ToList<string[]>();
            // The last argument is the sheet name.
            SalesExcel.Save(dlg.FileName, headers, lines, _section == "purchase" ? "Purchase" : "Sales");
        }
        void SalesMonthFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes while `_loadingSalesMonths` is set.
            if (_loadingSalesMonths) return;
            if (SalesMonthFilter.SelectedItem is not ComboBoxItem item) return;
            // A missing or empty Tag means no month is selected. Otherwise the Tag holds a yyyy-MM
            // month.
            var month = item.Tag as string ?? "";
            if (month.Length == 0)
            {
                RestoreSalesPeriod();
            }
            else
            {
                // Saves the current period only when moving from no month to a month. Switching
                // from one month to another keeps the first saved state, so restoring returns to
                // the range used before any month was chosen.
                if (_salesMonth.Length == 0)
                {
                    _salesMonthPreviousPeriod = _period;
                    _salesMonthPreviousFrom = _from;
                    _salesMonthPreviousTo = _to;
                    _salesMonthPreviousCustomLabel = PeriodCustom.Content as string ?? Loc.T("custom");
                }
                _salesMonth = month;
                // `ParseExact` throws if the Tag is not exactly yyyy-MM. `_from` and `_to` are not
                // changed here; the month lives in `_salesMonth`, and the custom button just shows
                // its full name.
                var dt = DateTime.ParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture);
                _period = "custom";
                PeriodCustom.Content = dt.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
                PaintPeriods();
            }
            // Rebinds only when the sales book is on screen.
            if (_showBook && _section == "sales") BindBook();
        }
        void Period_Click(object sender, RoutedEventArgs e) =>
            PickPeriod(sender, PeriodToday, PeriodWeek, PeriodMonth, PeriodCustom);
        void ExpensePeriod_Click(object sender, RoutedEventArgs e) =>
            PickPeriod(sender, ExpenseToday, ExpenseWeek, ExpenseMonth, ExpenseCustom);

        /// <summary>
        /// Shared by the book toolbar and the expense toolbar, which pass their own four buttons.
        /// </summary>
        void PickPeriod(object sender, Button today, Button week, Button month, Button custom)
        {
            // The custom button opens the date dialog instead of changing the period. It is
            // prefilled from `_from` and `_to`, or with today when either does not parse.
            if (sender == custom)
            {
                if (_section == "sales")
                {
                    // In sales, the month filter is cleared and the book rebound right away,
                    // before the dialog is applied.
                    ClearSalesMonthSelection();
                    BindBook();
                }
                FromDate.SelectedDate = DateTime.TryParse(_from, out var from) ? from : DateTime.Today;
                ToDate.SelectedDate = DateTime.TryParse(_to, out var toDate) ? toDate : DateTime.Today;
                DateDlg.Visibility = Visibility.Visible;
                return;
            }
            if (_section == "sales") ClearSalesMonthSelection();
            if (sender == today) ApplyPeriod("today");
            else if (sender == week) ApplyPeriod("week");
            else if (sender == month) ApplyPeriod("month");
            // `Paint` rebinds the book when it is shown.
            Paint();
        }
        void ApplyDates_Click(object sender, RoutedEventArgs e)
        {
            if (_section == "sales") ClearSalesMonthSelection();
            // Falls back to today when a date picker is empty.
            _from = (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            _to = (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            _period = "custom";
            // The label uses the raw picker values as day and short month, and both toolbars get
            // the same text.
            var label = $"{FromDate.SelectedDate:d MMM} – {ToDate.SelectedDate:d MMM}";
            PeriodCustom.Content = label;
            ExpenseCustom.Content = label;
            DateDlg.Visibility = Visibility.Collapsed;
            PaintPeriods();
            BindBook();
        }
        void CloseDateDlg(object sender, RoutedEventArgs e) => DateDlg.Visibility = Visibility.Collapsed;
        /// <summary>
        /// With "week", the range is today and the six days before it, seven days inclusive. With
        /// "month", it runs from the first of the current month to today. Any other value changes
        /// only `_period`.
        /// </summary>
        void ApplyPeriod(string period)
        {
            _period = period;
            var now = DateTime.Today;
            if (period == "today") _from = _to = now.ToString("yyyy-MM-dd");
            else if (period == "week") { _from = now.AddDays(-6).ToString("yyyy-MM-dd"); _to = now.ToString("yyyy-MM-dd"); }
            else if (period == "month") { _from = new DateTime(now.Year, now.Month, 1).ToString("yyyy-MM-dd"); _to = now.ToString("yyyy-MM-dd"); }
            // Preset periods reset both custom buttons to the localized default label.
            PeriodCustom.Content = Loc.T("custom");
            ExpenseCustom.Content = Loc.T("custom");
            PaintPeriods();
        }
        void PaintPeriods()
        {
            // Both toolbars share one `_period`, so each button pair gets the same Tag.
            PeriodToday.Tag = ExpenseToday.Tag = _period == "today" ? "active" : null;
            PeriodWeek.Tag = ExpenseWeek.Tag = _period == "week" ? "active" : null;
            PeriodMonth.Tag = ExpenseMonth.Tag = _period == "month" ? "active" : null;
            PeriodCustom.Tag = ExpenseCustom.Tag = _period == "custom" ? "active" : null;
        }
        /// <summary>
        /// Sets each toolbar control's visibility from `_section` and `_showBook`, then rebinds the
        /// book.
        /// </summary>
        void Paint()
        {
            PaintTiles();
            var expenseHeader = _section == "expense";
            ExpenseHeaderFilter.Visibility = expenseHeader ? Visibility.Visible : Visibility.Collapsed;
            ExpensePick.Visibility = expenseHeader && !_showBook ? Visibility.Visible : Visibility.Collapsed;
            ExpenseCard.Visibility = expenseHeader && _showBook ? Visibility.Visible : Visibility.Collapsed;
            var isLedger = _section == "ledger" || _section == "stock" || _section == "cash_manage";
            // While the voucher page is visible, book actions and filters are hidden even if
            // `_showBook` is set.
            var manageCashVoucher = VoucherPage.Visibility == Visibility.Visible;
            var showBook = _showBook && !manageCashVoucher;
            // Purchase, and any section not listed, gets "Add purchase".
            AddBookBtn.Content = _section switch { "sales" => "Add sales", "stock" => "Add stock", "ledger" => "Add ledger", "cash_manage" => "Add cash manage", _ => "Add purchase" };
            if (expenseHeader) PageTitle.Text = _showBook && _expenseCats.Count > 0
                ? "Expense - " + string.Join(", ", _expenseCats.Select(BookColumns.NormalizeExpenseCategory))
                : "Expense";
            // Sales, expense and the ledger-like sections never show the generic add button.
            AddBookBtn.Visibility = showBook && !expenseHeader && !isLedger && _section != "sales" ? Visibility.Visible : Visibility.Collapsed;
            ExportExcelBtn.Visibility = showBook && (_section == "sales" || _section == "purchase") ? Visibility.Visible : Visibility.Collapsed;
            AddExpenseBtn.Visibility = showBook && expenseHeader ? Visibility.Visible : Visibility.Collapsed;
            // New account and the search box appear only on the ledger list, when no ledger is
            // open.
            NewAccountBtn.Visibility = showBook && _section == "ledger" && _ledgerName.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            LedgerSearch.Visibility = NewAccountBtn.Visibility;
            StockOutBtn.Visibility = showBook && _section == "stock" ? Visibility.Visible : Visibility.Collapsed;
            TaxFilter.Visibility = _section == "purchase" || _section == "sales" ? Visibility.Visible : Visibility.Collapsed;
            SalesMonthFilter.Visibility = _section == "sales" ? Visibility.Visible : Visibility.Collapsed;
            CashActions.Visibility = showBook && _section == "cash_manage" ? Visibility.Visible : Visibility.Collapsed;
            BookFilters.Visibility = showBook && !expenseHeader ? Visibility.Visible : Visibility.Collapsed;
            ExpenseFilters.Visibility = showBook && expenseHeader ? Visibility.Visible : Visibility.Collapsed;
            if (expenseHeader) SyncExpenseChecks();
            // Rebinds only when a section is chosen and its book is shown.
            if (_showBook && _section.Length > 0) BindBook();
        }
        void PaintTiles()
        {
            // The tile whose Tag equals `_section` gets a 2-pixel blue border; the others get
            // none.
            foreach (var tile in new[] { TilePurchase, TileSales, TileStock, TileExpense, TileLedger, TileCashManage })
            {
                var on = tile.Tag as string == _section;
                tile.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(47, 128, 237)) : Brushes.Transparent;
                tile.Background = Brushes.Transparent;
                tile.BorderThickness = new Thickness(on ? 2 : 0);
            }
        }
        /// <summary>
        /// Matches the expense checkboxes, the summary label and the category buttons to
        /// `_expenseCats`. Only children whose Tag is a string are touched.
        /// </summary>
        void SyncExpenseChecks()
        {
            foreach (var child in ExpenseChecks.Children)
                if (child is CheckBox check && check.Tag is string name) check.IsChecked = _expenseCats.Contains(name);
            ExpenseCategoryLabel.Text = _expenseCats.Count == 0 ? "Select categories" : string.Join(", ", _expenseCats.Select(BookColumns.NormalizeExpenseCategory));
            foreach (var child in ExpenseButtons.Children)
                if (child is Button button && button.Tag is string name)
                {
                    var selected = _expenseCats.Contains(name);
                    button.BorderBrush = selected ? new SolidColorBrush(Color.FromRgb(47, 128, 237)) : Brushes.Transparent;
                    button.BorderThickness = new Thickness(selected ? 2 : 0);
                }
        }
        void LedgerSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint shows only while the search box is empty.
            if (LedgerSearchHint != null) LedgerSearchHint.Visibility = LedgerSearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Typing rebinds only the ledger account list, not an open ledger.
            if (_section != "ledger" || _ledgerName.Length > 0) return;
            BindBook();
        }
    }
}
