/*
 * Runs the reports screen: a menu of report kinds, a period bar (today, a week starting Monday,
 * month to date or a custom range) and a detail grid. Opening a report stores its kind and range
 * and refreshes the store's report history. It then loads line-level facts from the local SQLite
 * store, keeps those dated inside the range, and folds them into generic Name/Qty/Orders/Amount
 * rows whose headers change with the kind. The sales kind hands off to the per-bill GST table in
 * the other partial file. Searches, store change events and period changes rebuild or re-filter
 * the rows, and print and CSV export write out exactly the rows the grid holds.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace evvoVik.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Set while the sales dropdowns are refilled so their selection handlers ignore programmatic
    /// changes; FillGstChoices restores it rather than clearing it.
    /// </summary>
    bool _salesFilling;

    public ReportsView()
    {
        InitializeComponent();
        // Rebuild a visible report when new orders arrive (Changed fires off the UI thread).
        Loaded += (_, _) =>
        {
            // Removing the handler before adding it keeps a single subscription when the control
            // is loaded more than once.
            Data.PosStore.Current.Changed -= OnStoreChanged;
            Data.PosStore.Current.Changed += OnStoreChanged;
        };
        // Detaching on unload stops store changes from rebuilding a view that is no longer shown.
        Unloaded += (_, _) => Data.PosStore.Current.Changed -= OnStoreChanged;
    }

    /// <summary>
    /// BeginInvoke queues the reload on this control's dispatcher instead of running it on the
    /// thread that raised the event.
    /// </summary>
    void OnStoreChanged() => Dispatcher.BeginInvoke(ReloadFromStore);

    /// <summary>New POS lines → recount whichever report is open (menu stays as is unless viewing it).</summary>
    public void ReloadFromStore()
    {
        // Does nothing until a report has been opened.
        if (string.IsNullOrEmpty(_kind)) return;
        try
        {
            _rows = Build(_kind);
        }
        catch
        {
            _rows = [];
        }
        // Build has already refreshed _rows; the grid is redrawn only while the detail pane is
        // open, and ApplyFilter keeps the current search text.
        if (DetailPane.Visibility == Visibility.Visible) ApplyFilter();
    }

    /// <summary>
    /// _kind stays empty until a report is opened; _from and _to hold yyyy-MM-dd text that InPeriod
    /// compares as strings; _period is "today", "week", "month" or "custom".
    /// </summary>
    string _kind = "", _title = "", _period = "today", _from = "", _to = "";
    /// <summary>
    /// The last rows built for the open kind; search filtering always starts again from this full
    /// list.
    /// </summary>
    List<ReportRow> _rows = [];

    void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow main) main.ShowTables();
    }

    async void OpenReport_Click(object sender, RoutedEventArgs e)
    {
        // The report kind comes from the button's Tag, and the title is looked up under "report_"
        // followed by that kind.
        if (sender is not Button { Tag: string kind } || string.IsNullOrWhiteSpace(kind)) return;
        _kind = kind;
        _title = Loc.T("report_" + kind);
        if (Window.GetWindow(this) is MainWindow main) main.SetHeading(_title);
        SearchBox.Text = "";
        ReportTitle.Text = _title;
        // The first report opened starts on today; later ones keep the last period, where a preset
        // is recomputed against today and a custom range keeps its stored days.
        if (string.IsNullOrEmpty(_from)) ApplyPeriod("today");
        else ApplyPeriod(_period);
        ApplyHeaders();
        // Loader only over the data table — the menu/period row and filter controls stay usable.
        MenuPane.Visibility = Visibility.Collapsed;
        DetailPane.Visibility = Visibility.Visible;
        // Clearing the grid first keeps the previous report's rows from showing under the new
        // headers while the history refresh is awaited.
        ShowRows([]);
        SetLoading(true);
        try
        {
            // A failed history refresh is ignored, so the report is still built from what is
            // stored locally.
            try { await Data.PosStore.Current.RefreshReportHistoryAsync(); }
            catch { }
            // Builds for the kind captured at the start of this click.
            try { _rows = Build(kind); }
            catch { _rows = []; }
            ShowRows(_rows);
        }
        finally
        {
            SetLoading(false);
        }
    }

    void DetailBack_Click(object sender, RoutedEventArgs e)
    {
        // The loader is hidden even if a load is still running; that load still finishes and fills
        // the grid in the hidden pane.
        SetLoading(false);
        DetailPane.Visibility = Visibility.Collapsed;
        MenuPane.Visibility = Visibility.Visible;
        SearchBox.Text = "";
        if (Window.GetWindow(this) is MainWindow main) main.SetHeading(Loc.T("nav_reports"));
    }

    async void Period_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (button == PeriodCustom)
        {
            // The dialog opens on the current range, or on today where a stored day does not
            // parse; the report is not reloaded until the dates are applied.
            FromDate.SelectedDate = DateTime.TryParse(_from, out var a) ? a : DateTime.Today;
            ToDate.SelectedDate = DateTime.TryParse(_to, out var b) ? b : DateTime.Today;
            DateDlg.Visibility = Visibility.Visible;
            return;
        }
        if (button == PeriodToday) ApplyPeriod("today");
        else if (button == PeriodWeek) ApplyPeriod("week");
        else if (button == PeriodMonth) ApplyPeriod("month");
        await ReloadReport();
    }

    async void ApplyDates_Click(object sender, RoutedEventArgs e)
    {
        // A missing start means today, a missing end means the start, and a reversed pair is
        // swapped, so the stored range is always in order.
        var from = FromDate.SelectedDate ?? DateTime.Today;
        var to = ToDate.SelectedDate ?? from;
        if (to < from) (from, to) = (to, from);
        _from = from.ToString("yyyy-MM-dd");
        _to = to.ToString("yyyy-MM-dd");
        // Called after _from and _to are set, because "custom" leaves them as they are.
        ApplyPeriod("custom");
        // The custom pill then shows this range (same as the common period pills).
        PeriodCustom.Content = from.Date == to.Date
            ? from.ToString("d MMM")
            : $"{from:d MMM} – {to:d MMM}";
        DateDlg.Visibility = Visibility.Collapsed;
        await ReloadReport();
    }

    void CloseDateDlg(object sender, RoutedEventArgs e) => DateDlg.Visibility = Visibility.Collapsed;

    void ApplyPeriod(string period)
    {
        // Preset periods overwrite _from and _to from today's date; "custom" keeps whatever
        // ApplyDates_Click stored.
        _period = period;
        var today = DateTime.Today;
        if (period == "today")
        {
            _from = _to = today.ToString("yyyy-MM-dd");
        }
        else if (period == "week")
        {
            // DayOfWeek counts Sunday as 0, so adding 6 and taking mod 7 gives Monday 0 through
            // Sunday 6; on a Wednesday (3) it steps back 2 days.
            var back = ((int)today.DayOfWeek + 6) % 7; // Monday-start week
            _from = today.AddDays(-back).ToString("yyyy-MM-dd");
            _to = today.ToString("yyyy-MM-dd");
        }
        else if (period == "month")
        {
            // From the first day of the current month through today.
            _from = new DateTime(today.Year, today.Month, 1).ToString("yyyy-MM-dd");
            _to = today.ToString("yyyy-MM-dd");
        }
        // Exactly one period pill gets "active" in its Tag and the others are cleared.
        PeriodToday.Tag = period == "today" ? "active" : null;
        PeriodWeek.Tag = period == "week" ? "active" : null;
        PeriodMonth.Tag = period == "month" ? "active" : null;
        PeriodCustom.Tag = period == "custom" ? "active" : null;
        // Leaving custom puts the pill's plain label back in place of the range shown for a custom
        // period.
        if (period != "custom") PeriodCustom.Content = Loc.T("custom");
        ShowPeriodLabel();
    }

    /// <summary>Covers only the data area (menu header + filters stay interactive).</summary>
    void SetLoading(bool on) => ReportLoader.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Same load sequence as opening a report, but the rows go through ApplyFilter so the current
    /// search stays applied.
    /// </summary>
    async Task ReloadReport()
    {
        if (string.IsNullOrEmpty(_kind)) return;
        SetLoading(true);
        try
        {
            // New orders (cart/mobile/kiosk) may have landed since the report opened.
            try { await Data.PosStore.Current.RefreshReportHistoryAsync(); }
            catch { }
            try { _rows = Build(_kind); }
            catch { _rows = []; }
            ApplyFilter();
        }
        finally
        {
            SetLoading(false);
        }
    }

    void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Returns while either control is still null.
        if (SearchHint is null || SearchBox is null) return;
        // The placeholder hint shows only while the search box is empty, even when no report is
        // open.
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        if (DetailPane.Visibility != Visibility.Visible) return;
        ApplyFilter();
    }

    void ApplyFilter()
    {
        // The sales view ignores _rows, reloads its bills and does its own search inside
        // ApplySalesView.
        if (_kind == "sales")
        {
            ShowSalesBills();
            return;
        }
        var q = SearchBox.Text.Trim();
        if (q.Length == 0)
        {
            ShowRows(_rows);
            return;
        }
        if (_kind == "items")
        {
            ShowRows(FilterItemRows(_rows, q));
            return;
        }
        // Flat reports keep any row with a matching cell, so the total row stays only if its own
        // text matches the query.
        ShowRows(_rows.Where(r => RowMatches(r, q)).ToList());
    }

    /// <summary>Item report: match category and item rows, keeping totals and group headers in place.</summary>
    static List<ReportRow> FilterItemRows(IReadOnlyList<ReportRow> rows, string q)
    {
        // Rows arrive as a category row followed by its items, as BuildItemRows emits them;
        // headers keep the whole category's totals even when only some items remain. With the
        // query "tea", a category whose name does not match but holds "Green Tea" and "Coffee"
        // keeps its header and "Green Tea" only.
        var result = new List<ReportRow>();
        ReportRow? header = null;
        var items = new List<ReportRow>();
        void Flush()
        {
            if (header is null) return;
            // A header whose name matches brings all its items; otherwise only matching items
            // stay, and a group with none is dropped whole.
            if (header.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(header);
                result.AddRange(items);
            }
            else
            {
                var matched = items.Where(r => RowMatches(r, q)).ToList();
                if (matched.Count > 0)
                {
                    result.Add(header);
                    result.AddRange(matched);
                }
            }
            // Reset so the next category starts with an empty item list.
            header = null;
            items.Clear();
        }
        foreach (var row in rows)
        {
            if (row.IsCategory)
            {
                Flush();
                header = row;
            }
            else
            {
                items.Add(row);
            }
        }
        // The last category has no following header to trigger its flush.
        Flush();
        return result;
    }

    /// <summary>
    /// Matches the formatted cell text, so a query such as "250" can hit a quantity, an order count
    /// or an amount like "₹250.00".
    /// </summary>
    static bool RowMatches(ReportRow row, string q) =>
        row.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
        || row.Qty.Contains(q, StringComparison.OrdinalIgnoreCase)
        || row.Orders.Contains(q, StringComparison.OrdinalIgnoreCase)
        || row.Amount.Contains(q, StringComparison.OrdinalIgnoreCase);

    void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_kind == "sales")
        {
            PrintSalesBills();
            return;
        }
        // Prints the rows currently bound to the grid, so an active search shapes the printout.
        var rows = VisibleRows();
        var doc = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 12,
            PagePadding = new Thickness(36)
        };
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_title))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        // The period line is added only when the date label is visible and not blank.
        if (ReportDate.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(ReportDate.Text))
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(ReportDate.Text))
            {
                FontSize = 12,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12)
            });
        var table = new System.Windows.Documents.Table { CellSpacing = 0 };
        // Star widths of 3 : 1.2 : 1.2 : 1.4, with the orders column left out for the category
        // report so the column count matches the cells below.
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        if (!CategoryOnly)
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });

        var group = new System.Windows.Documents.TableRowGroup();
        // Header cells reuse the grid's current column headers, so the printout carries the same
        // per-kind labels set by ApplyHeaders.
        group.Rows.Add(CategoryOnly
            ? Line(true, Head(ColName), Head(ColQty), Head(ColAmount))
            : Line(true, Head(ColName), Head(ColQty), Head(ColOrders), Head(ColAmount)));
        foreach (var r in rows)
        {
            // Data rows are never shaded here; only the heading row is drawn as a header.
            group.Rows.Add(CategoryOnly
                ? Line(false, r.Name, r.Qty, r.Amount)
                : Line(false, r.Name, r.Qty, r.Orders, r.Amount));
        }
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        // Same page setup as the sales printout: one flow column across the printable width minus
        // padding, at least 200 wide.
        doc.ColumnWidth = Math.Max(200, dialog.PrintableAreaWidth - 72);
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, _title);
    }

    void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_kind == "sales")
        {
            ExportSalesBills();
            return;
        }
        // Csv quotes every cell, and the header row uses the grid's current column labels.
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = SafeFile(_title) + ".csv" };
        if (dialog.ShowDialog() != true) return;
        List<string> lines = [];
        if (CategoryOnly)
        {
            lines.Add(Csv(Head(ColName), Head(ColQty), Head(ColAmount)));
            foreach (var r in VisibleRows()) lines.Add(Csv(r.Name, r.Qty, r.Amount));
        }
        else
        {
            lines.Add(Csv(Head(ColName), Head(ColQty), Head(ColOrders), Head(ColAmount)));
            foreach (var r in VisibleRows()) lines.Add(Csv(r.Name, r.Qty, r.Orders, r.Amount));
        }
        // UTF8Encoding(true) writes a byte-order mark, which marks the file as UTF-8 for the rupee
        // sign and other non-ASCII text.
        File.WriteAllLines(dialog.FileName, lines, new System.Text.UTF8Encoding(true));
    }

    /// <summary>
    /// The grid has four fixed columns bound to ReportRow's Name, Qty, Orders and Amount; each kind
    /// only relabels them to match what its builder puts in each property, for example the group
    /// report stores the category in Qty and the quantity in Orders.
    /// </summary>
    void ApplyHeaders()
    {
        // Reset first, because only the category report hides the orders column.
        ColOrders.Visibility = Visibility.Visible;
        if (_kind == "items")
        {
            SetColumns(Loc.T("item"), Loc.T("qty"), Loc.T("report_col_orders"), Loc.T("amount"), starFirst: true);
            return;
        }
        if (_kind == "sales")
        {
            SetColumns(Loc.T("report_col_date"), Loc.T("qty"), Loc.T("report_col_orders"), Loc.T("amount"), starFirst: true);
            return;
        }
        if (_kind == "category")
        {
            SetColumns(Loc.T("report_col_category"), Loc.T("qty"), "", Loc.T("amount"), starFirst: true);
            ColOrders.Visibility = Visibility.Collapsed;
            return;
        }
        if (_kind == "group")
        {
            SetColumns(Loc.T("report_col_group"), Loc.T("report_col_category"), Loc.T("qty"), Loc.T("amount"), starFirst: false);
            return;
        }
        if (_kind == "tip")
        {
            // For tips, Orders holds the paid amount and Amount the tip, matching ToRow and
            // TotalRow.
            SetColumns(Loc.T("name"), Loc.T("report_col_orders"), Loc.T("amount"), Loc.T("report_col_tip"), starFirst: true);
            return;
        }
        if (_kind == "timing")
        {
            SetColumns(Loc.T("order_no"), Loc.T("report_col_date"), Loc.T("report_col_time"), Loc.T("amount"), starFirst: true);
            return;
        }
        if (_kind is "density" or "weekday")
        {
            SetColumns(Loc.T(_kind == "density" ? "report_col_time" : "report_col_day"),
                Loc.T("report_level"), Loc.T("report_col_orders"), Loc.T("amount"), starFirst: true);
            return;
        }
        if (_kind == "customers")
        {
            // For customers, Qty holds the phone, Orders the date, day and arrival time, and
            // Amount the wait, as ToCustomerRow fills them.
            SetColumns(Loc.T("name"), Loc.T("report_col_mobile"), Loc.T("report_col_date") + " / " + Loc.T("report_col_day"),
                Loc.T("report_col_wait"), starFirst: true);
            return;
        }
        SetColumns(Loc.T("name"), Loc.T("qty"), Loc.T("report_col_orders"), Loc.T("amount"), starFirst: true);
    }

    /// <summary>
    /// With starFirst the name column takes the spare width and quantity is fixed at 140; otherwise
    /// the name is fixed at 180 and the second column, which holds category names in the group
    /// report, stretches.
    /// </summary>
    void SetColumns(string name, string qty, string orders, string amount, bool starFirst)
    {
        ColName.Header = name;
        ColQty.Header = qty;
        ColOrders.Header = orders;
        ColAmount.Header = amount;
        ColName.Width = starFirst ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(180);
        ColQty.Width = starFirst ? new DataGridLength(140) : new DataGridLength(1, DataGridLengthUnitType.Star);
        ColOrders.Width = new DataGridLength(120);
        ColAmount.Width = new DataGridLength(150);
    }

    void ShowRows(IReadOnlyList<ReportRow> rows)
    {
        // Any sales call goes to the bill table, whatever rows were passed in.
        if (_kind == "sales")
        {
            ShowSalesBills();
            return;
        }
        HideSalesBills();
        // A new List copy is bound, which VisibleRows relies on when it reads ItemsSource back as
        // List<ReportRow>.
        ReportGrid.ItemsSource = rows.ToList();
    }

    /// <summary>
    /// Falls back to the full, unfiltered rows when the grid holds no list.
    /// </summary>
    List<ReportRow> VisibleRows() => ReportGrid.ItemsSource as List<ReportRow> ?? _rows;

    /// <summary>Counts every order, kiosk, web and POS alike, for the chosen day range.</summary>
    List<ReportRow> Build(string kind)
    {
        // Customer analysis reads visit records for the range directly and skips report facts.
        if (kind == "customers")
        {
            ShowPeriodLabel();
            return BuildCustomerRows();
        }
        // Facts are line-level, one per order line, so an order usually contributes several.
        var facts = Data.SqliteStore.Current.LoadReportFacts().Where(InPeriod).ToList();
        // The label is refreshed after loading so it shows the range the rows were built for.
        ShowPeriodLabel();
        if (kind == "items") return BuildItemRows(facts);
        if (kind == "category") return BuildCategoryRows(facts);
        if (kind == "group") return BuildGroupRows(facts);
        if (kind == "timing") return BuildTimingRows(facts);
        if (kind == "density") return BuildDensityRows(facts);
        if (kind == "weekday") return BuildWeekdayRows(facts);
        // The NC and tip reports narrow the facts first and then carry on: NC goes to the per-line
        // buckets below, and tip to the per-order report.
        if (kind == "nc") facts = facts.Where(IsNc).ToList();
        if (kind == "tip") facts = facts.Where(f => string.Equals(f.Status, "paid", StringComparison.OrdinalIgnoreCase)).ToList();
        // Order-level kinds count each order's total once per bucket instead of adding up line
        // amounts.
        if (IsOrderReport(kind)) return BuildOrderReport(kind, facts);
        var buckets = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
        foreach (var fact in facts)
        {
            var key = KeyFor(kind, fact);
            // Lines with no key are left out; kinds that KeyFor does not know give empty keys,
            // leaving only a zero total row.
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (!buckets.TryGetValue(key, out var acc)) buckets[key] = acc = new Acc();
            acc.Qty += fact.Qty;
            acc.Amount += fact.Amount;
            // A set, so an order with several lines in one bucket counts once.
            acc.Orders.Add(fact.OrderId);
        }
        // Highest amount first, with ties sorted by name, ignoring case.
        var result = buckets
            .OrderByDescending(p => p.Value.Amount).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => ToRow(kind, p.Key, p.Value))
            .ToList();
        result.Add(TotalRow(kind, buckets.Values));
        return result;
    }

    /// <summary>Keeps an order only if its calendar day (kept as written) falls inside the range.</summary>
    bool InPeriod(Data.ReportFact fact)
    {
        var day = (fact.OpenedOn ?? "").Trim();
        // Stamps shorter than a full day, or an unset range, exclude the fact.
        if (day.Length < 10 || _from.Length < 10 || _to.Length < 10) return false;
        day = day.Substring(0, 10);
        // Ordinal comparison of yyyy-MM-dd text follows calendar order, and both ends of the range
        // are included.
        return string.CompareOrdinal(day, _from) >= 0 && string.CompareOrdinal(day, _to) <= 0;
    }

    void ShowPeriodLabel()
    {
        // With no range the label is blank; a one-day range shows a single formatted day.
        if (string.IsNullOrEmpty(_from)) { ReportDate.Text = ""; return; }
        ReportDate.Text = _from == _to ? FormatDay(_from) : FormatDay(_from) + "  –  " + FormatDay(_to);
    }

    /// <summary>
    /// Text that is not in yyyy-MM-dd form is returned unchanged.
    /// </summary>
    static string FormatDay(string ymd) =>
        DateTime.TryParseExact(ymd, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd MMM yyyy") : ymd;

    static List<ReportRow> BuildItemRows(List<Data.ReportFact> facts)
    {
        var categories = new Dictionary<string, Dictionary<string, Acc>>(StringComparer.OrdinalIgnoreCase);
        foreach (var fact in facts)
        {
            // Blank category or item names are grouped under the localized "other" label.
            var category = Blank(fact.Category, Loc.T("report_other"));
            var item = Blank(fact.Item, Loc.T("report_other"));
            if (!categories.TryGetValue(category, out var items)) categories[category] = items = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
            if (!items.TryGetValue(item, out var acc)) items[item] = acc = new Acc();
            acc.Qty += fact.Qty;
            acc.Amount += fact.Amount;
            acc.Orders.Add(fact.OrderId);
        }
        var rows = new List<ReportRow>();
        // Category totals are summed from their items, and the orders count is distinct across
        // those items, so an order buying two items of one category counts once. Categories and
        // items both sort by quantity descending, then by name.
        foreach (var cat in categories.Select(p => (Name: p.Key, Items: p.Value,
                     Qty: p.Value.Values.Sum(a => a.Qty), Amount: p.Value.Values.Sum(a => a.Amount),
                     Orders: p.Value.Values.SelectMany(a => a.Orders).Distinct().Count()))
                     .OrderByDescending(p => p.Qty).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Category rows carry IsCategory, which FilterItemRows uses to find group boundaries;
            // this report adds no total row.
            rows.Add(new ReportRow { Name = cat.Name, Qty = cat.Qty.ToString(), Orders = cat.Orders.ToString(), Amount = Money(cat.Amount), IsCategory = true });
            foreach (var item in cat.Items.OrderByDescending(p => p.Value.Qty).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                rows.Add(new ReportRow { Name = item.Key, Qty = item.Value.Qty.ToString(), Orders = item.Value.Orders.Count.ToString(), Amount = Money(item.Value.Amount) });
        }
        return rows;
    }

    /// <summary>Customer analysis from the stored visit log — covers phone, walk-in tokens and dine-in.</summary>
    List<ReportRow> BuildCustomerRows()
    {
        // The store loads visits for the current range itself; they do not pass through InPeriod.
        var visits = Data.SqliteStore.Current.LoadCustomerVisits(_from, _to);
        // Sorted by the wait read back from its formatted text, longest first, then by the stamp
        // text compared as strings.
        var rows = visits
            .Select(ToCustomerRow)
            .OrderByDescending(r => ParseWaitSeconds(r.Amount))
            .ThenByDescending(r => r.Orders)
            .ToList();
        if (rows.Count > 0)
        {
            // Totals use the live clock too, like the rows above (the visit's final length lands when it closes).
            var totalWait = visits.Sum(LiveWaitSeconds);
            // Qty counts the visits, and Amount is the average wait: total seconds divided by the
            // visit count with integer division, so three visits totalling 1000 seconds give 333,
            // shown as "5m 33s".
            rows.Add(new ReportRow
            {
                Name = Loc.T("total"),
                Qty = rows.Count.ToString(),
                Orders = "",
                Amount = FormatWait(totalWait / rows.Count),
                IsCategory = true
            });
        }
        return rows;
    }

    /// <summary>One visit: who, how they joined, the day + arrival stamp, and the waiting time so far.</summary>
    ReportRow ToCustomerRow(Bridge.CustomerVisitDto visit)
    {
        var when = ParseStamp(visit.ArrivedAt);
        // A stored weekday wins; otherwise it comes from the parsed arrival, and it is empty when
        // neither exists.
        var weekday = string.IsNullOrWhiteSpace(visit.Weekday)
            ? (when?.ToString("dddd") ?? "")
            : visit.Weekday;
        // Without a readable arrival the stamp is the stored visit date plus any weekday;
        // otherwise it is the day, the weekday and the 24-hour arrival time.
        var stamp = (when is null
            ? Blank(visit.VisitDate, "") + (string.IsNullOrWhiteSpace(weekday) ? "" : " · " + weekday)
            : when.Value.ToString("dd MMM yyyy") + " · " + weekday + " · " + when.Value.ToString("HH:mm"));
        // Only "dine" and the two spellings of cancelled are named; every other status, blank
        // included, reads as waiting.
        var state = visit.Status.Trim().ToLowerInvariant() switch
        {
            "dine" => Loc.T("report_wait_dine"),
            "cancelled" or "canceled" => Loc.T("report_wait_cancelled"),
            _ => Loc.T("report_wait_waiting"),
        };
        // Party sizes of 0 or 1 both show as 1.
        var party = visit.PartySize > 1 ? visit.PartySize.ToString() : "1";
        // A visit without a name is shown by its phone number.
        var name = string.IsNullOrWhiteSpace(visit.Name) ? visit.Phone : visit.Name;
        return new ReportRow
        {
            Name = name + " · " + party + " · " + state,
            Qty = visit.Phone,
            Orders = stamp,
            Amount = FormatWait(LiveWaitSeconds(visit))
        };
    }

    /// <summary>
    /// A waiting visit still in the queue right now, measured against this machine's clock —
    /// the visit closes (and its final length lands) only once it seats or cancels. The arrival
    /// is sent as this machine's own clock, so local-to-local time is the honest basis; dine-in
    /// keeps its recorded length.
    /// </summary>
    static int LiveWaitSeconds(Bridge.CustomerVisitDto visit)
    {
        // The result depends on the current time, so it grows each time the report is rebuilt
        // while a visit is waiting or live.
        var state = (visit.Status ?? "").Trim().ToLowerInvariant();
        if (state is "waiting" or "live")
        {
            var arrived = ParseStamp(visit.ArrivedAt);
            // Clamped at zero, so an arrival stamp ahead of this machine's clock never gives a
            // negative wait.
            if (arrived is { } t)
                return Math.Max(0, (int)(DateTime.Now - t).TotalSeconds);
        }
        // Other states, and waiting visits whose arrival cannot be read, use the stored seconds,
        // also clamped at zero.
        return Math.Max(0, visit.WaitSeconds);
    }

    static DateTime? ParseStamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Tries the invariant culture first, treating stamps without an offset as local time, then
        // the current culture; anything else gives null.
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out var invariant)) return invariant;
        return DateTime.TryParse(value, out var local) ? local : null;
    }

    /// <summary>Hours/minutes display, for totals where the h/m/s string is comfortable.</summary>
    static string FormatWait(int seconds)
    {
        // From one hour up the text shows hours and two-digit minutes, so 3725 seconds reads "1h
        // 02m"; below that it shows minutes and two-digit seconds, so 125 reads "2m 05s".
        seconds = Math.Max(0, seconds);
        var span = TimeSpan.FromSeconds(seconds);
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}h {span.Minutes:00}m"
            : $"{span.Minutes}m {span.Seconds:00}s";
    }

    /// <summary>
    /// Reverses FormatWait for sorting: "1h 02m" gives 3720, since FormatWait dropped the seconds,
    /// and "2m 05s" gives 125.
    /// </summary>
    static int ParseWaitSeconds(string wait)
    {
        var text = (wait ?? "").Trim();
        int h = 0, m = 0, s = 0;
        int a = text.IndexOf('h'), b = text.IndexOf('m'), c = text.IndexOf('s');
        if (a >= 0) int.TryParse(text.Substring(0, a).Trim(), out h);
        // Minutes are read after the 'h' when there is one, otherwise from the start of the text.
        int bStart = a >= 0 ? a + 1 : 0;
        if (b > bStart) int.TryParse(text.Substring(bStart, b - bStart).Trim(), out m);
        // Seconds are read only between an 'm' and a later 's'.
        if (c > b && b >= 0) int.TryParse(text.Substring(b + 1, c - b - 1).Trim(), out s);
        return h * 3600 + m * 60 + s;
    }

    /// <summary>
    /// Only the category report drops the orders column in print and export.
    /// </summary>
    bool CategoryOnly => _kind == "category";

    /// <summary>Category wise qty/amount only — one row per category with its grand total.</summary>
    static List<ReportRow> BuildCategoryRows(List<Data.ReportFact> facts)
    {
        // No order set is kept; category rows show only quantity and amount.
        var buckets = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
        foreach (var fact in facts)
        {
            var category = Blank(fact.Category, Loc.T("report_other"));
            if (!buckets.TryGetValue(category, out var acc)) buckets[category] = acc = new Acc();
            acc.Qty += fact.Qty;
            acc.Amount += fact.Amount;
        }
        var rows = buckets
            .OrderByDescending(p => p.Value.Qty).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => new ReportRow { Name = p.Key, Qty = p.Value.Qty.ToString(), Amount = Money(p.Value.Amount) })
            .ToList();
        // The total row sums every bucket and is marked IsCategory like the other pinned totals.
        rows.Add(new ReportRow
        {
            Name = Loc.T("total"),
            Qty = buckets.Values.Sum(a => a.Qty).ToString(),
            Amount = Money(buckets.Values.Sum(a => a.Amount)),
            IsCategory = true
        });
        return rows;
    }

    /// <summary>Group wise category qty and amount — one block per group, all its categories, then a grand total.</summary>
    static List<ReportRow> BuildGroupRows(List<Data.ReportFact> facts)
    {
        var groups = new Dictionary<string, Dictionary<string, Acc>>(StringComparer.OrdinalIgnoreCase);
        foreach (var fact in facts)
        {
            // Blank group and category names fall under "other".
            var group = Blank(fact.Group, Loc.T("report_other"));
            var category = Blank(fact.Category, Loc.T("report_other"));
            if (!groups.TryGetValue(group, out var cats)) groups[group] = cats = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
            if (!cats.TryGetValue(category, out var acc)) cats[category] = acc = new Acc();
            acc.Qty += fact.Qty;
            acc.Amount += fact.Amount;
            acc.Orders.Add(fact.OrderId);
        }
        var rows = new List<ReportRow>();
        foreach (var grp in groups.Select(p => (Name: p.Key, Cats: p.Value,
                     Qty: p.Value.Values.Sum(a => a.Qty), Amount: p.Value.Values.Sum(a => a.Amount)))
                     .OrderByDescending(p => p.Qty).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            // The group heading row puts the "all categories" label in Qty and the group's
            // quantity in Orders, matching the headers set for this kind.
            rows.Add(new ReportRow { Name = grp.Name, Qty = Loc.T("report_all_categories"), Orders = grp.Qty.ToString(), Amount = Money(grp.Amount), IsCategory = true });
            // Each category row repeats the group name in Name and puts the category in Qty, the
            // category's quantity in Orders and its amount in Amount.
            foreach (var cat in grp.Cats.OrderByDescending(p => p.Value.Qty).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                rows.Add(new ReportRow { Name = grp.Name, Qty = cat.Key, Orders = cat.Value.Qty.ToString(), Amount = Money(cat.Value.Amount) });
        }
        rows.Add(new ReportRow
        {
            Name = Loc.T("total"),
            Qty = Loc.T("report_all_categories"),
            Orders = groups.Values.Sum(g => g.Values.Sum(a => a.Qty)).ToString(),
            Amount = Money(groups.Values.Sum(g => g.Values.Sum(a => a.Amount))),
            IsCategory = true
        });
        return rows;
    }

    /// <summary>
    /// Order timing: one line per order (number, tokens, day, time and total), latest first,
    /// with the whole-period total pinned as the last row.
    /// </summary>
    List<ReportRow> BuildTimingRows(List<Data.ReportFact> facts)
    {
        // One entry per order — several lines can carry the same order. Latest first, ties by id.
        var moments = Moments(facts)
            .OrderByDescending(m => m.When ?? DateTime.MinValue).ThenByDescending(m => m.Id)
            .ToList();
        // Orders whose opening time could not be read sorted last as DateTime.MinValue and show
        // the "other" label for both date and time.
        var rows = moments
            .Select(m => new ReportRow
            {
                Name = string.IsNullOrWhiteSpace(m.Tokens) ? m.No : m.No + "  " + Loc.T("token_no") + " " + m.Tokens,
                Qty = m.When?.ToString("dd MMM yyyy", Loc.Current.Culture) ?? Loc.T("report_other"),
                Orders = ClockText(m),
                Amount = Money(m.Total)
            })
            .ToList();
        // A period with no orders gives no rows at all, not even a total.
        if (rows.Count == 0) return rows;
        // The total counts the orders and sums their totals.
        rows.Add(new ReportRow
        {
            Name = Loc.T("total"),
            Qty = "",
            Orders = moments.Count.ToString(),
            Amount = Money(moments.Sum(m => m.Total)),
            IsCategory = true
        });
        return rows;
    }

    /// <summary>
    /// Busy hours: every hour of the day that actually had an order in the period, each one
    /// graded High / Low against the busiest and quietest hour, so a shift can be planned
    /// straight off the list. The whole-period total stays pinned as the last row.
    /// </summary>
    List<ReportRow> BuildDensityRows(List<Data.ReportFact> facts)
    {
        // Hours nobody ordered in aren't rows at all.
        var buckets = new Dictionary<int, Acc>();
        foreach (var m in Moments(facts))
        {
            // Orders with only a date, or no readable time, stay out of the hourly buckets.
            if (!m.HasTime || m.When is not { } when) continue;
            if (!buckets.TryGetValue(when.Hour, out var acc)) buckets[when.Hour] = acc = new Acc();
            acc.Orders.Add(m.Id);
            acc.Qty += m.Qty;
            acc.Amount += m.Total;
        }
        if (buckets.Count == 0) return [];
        // The busiest and quietest hour counts drive Level; hours with 5, 2 and 2 orders are
        // graded High, Low and Low.
        int max = buckets.Values.Max(a => a.Orders.Count), min = buckets.Values.Min(a => a.Orders.Count);
        // Hours run up from midnight; a row is highlighted only when it is the busiest and the
        // counts are not all equal.
        var result = buckets.OrderBy(p => p.Key).Select(p => new ReportRow
        {
            Name = HourLabel(p.Key),
            Qty = Level(p.Value.Orders.Count, max, min, buckets.Count),
            Orders = p.Value.Orders.Count.ToString(),
            Amount = Money(p.Value.Amount),
            IsCategory = max != min && p.Value.Orders.Count == max
        }).ToList();
        result.Add(new ReportRow
        {
            Name = Loc.T("total"),
            Qty = "",
            Orders = buckets.Values.Sum(a => a.Orders.Count).ToString(),
            Amount = Money(buckets.Values.Sum(a => a.Amount)),
            IsCategory = true
        });
        return result;
    }

    /// <summary>Busy days-of-week — every day the period spans joins in even with no orders (shows 0).</summary>
    List<ReportRow> BuildWeekdayRows(List<Data.ReportFact> facts)
    {
        var buckets = new Dictionary<int, Acc>();
        // Every weekday the range touches starts with an empty bucket, so it shows zero orders.
        foreach (var day in DaysInPeriod()) buckets[day] = new Acc();
        foreach (var m in Moments(facts))
        {
            // Unlike the hourly report, a date-only stamp is enough here.
            if (m.When is not { } when) continue;
            var day = ((int)when.DayOfWeek + 6) % 7; // Monday-first, same order as the picker
            if (!buckets.TryGetValue(day, out var acc)) buckets[day] = acc = new Acc();
            acc.Orders.Add(m.Id);
            acc.Qty += m.Qty;
            acc.Amount += m.Total;
        }
        // A period with no orders at all returns no rows instead of a list of zeros.
        if (buckets.Count == 0 || buckets.Values.All(a => a.Orders.Count == 0)) return [];
        int max = buckets.Values.Max(a => a.Orders.Count), min = buckets.Values.Min(a => a.Orders.Count);
        var rows = buckets.OrderBy(p => p.Key).Select(p => new ReportRow
        {
            Name = DayLabel(p.Key),
            Qty = Level(p.Value.Orders.Count, max, min, buckets.Count),
            Orders = p.Value.Orders.Count.ToString(),
            Amount = Money(p.Value.Amount),
            IsCategory = max != min && p.Value.Orders.Count == max
        }).ToList();
        rows.Add(new ReportRow
        {
            Name = Loc.T("total"),
            Qty = "",
            Orders = buckets.Values.Sum(a => a.Orders.Count).ToString(),
            Amount = Money(buckets.Values.Sum(a => a.Amount)),
            IsCategory = true
        });
        return rows;
    }

    /// <summary>Every weekday at least one day of the chosen period falls on (at most a full week).</summary>
    System.Collections.Generic.IEnumerable<int> DaysInPeriod()
    {
        // Both ends must parse as yyyy-MM-dd; otherwise no weekdays are produced.
        if (!DateTime.TryParseExact(_from, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var from)
            || !DateTime.TryParseExact(_to, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var to)) yield break;
        if (to < from) yield break;
        var seen = new HashSet<int>();
        // Stops once seven distinct weekdays are seen, which any range of a week or more reaches
        // within its first seven days; a Friday-to-Sunday range yields 4, 5 and 6.
        for (var day = from; day <= to && seen.Count < 7; day = day.AddDays(1))
        {
            var index = ((int)day.DayOfWeek + 6) % 7;
            if (seen.Add(index)) yield return index;
        }
    }

    /// <summary>One entry per order: the first line's opening time and total, quantities summed over all its lines.</summary>
    static List<OrderMoment> Moments(List<Data.ReportFact> facts)
    {
        var byOrder = new Dictionary<int, OrderMoment>();
        foreach (var fact in facts)
        {
            // The first line of each order fixes its number, tokens, time and total; later lines
            // only add their quantity.
            bool first = !byOrder.TryGetValue(fact.OrderId, out var m);
            if (first)
            {
                var opened = (fact.OpenedAt ?? "").Trim();
                // Never set to "now": an order whose opened time can't be read must not look live.
                var when = evvoVik.Models.OrderClock.StartedAt(opened);
                // HasTime needs a stamp longer than a bare 10-character day, so a date-only
                // opening keeps When but has no clock time.
                byOrder[fact.OrderId] = m = new OrderMoment
                {
                    Id = fact.OrderId,
                    No = string.IsNullOrWhiteSpace(fact.OrderNo) ? fact.OrderId.ToString() : fact.OrderNo.Trim(),
                    Tokens = fact.Tokens ?? "",
                    When = when,
                    HasTime = when is not null && opened.Length > 10
                };
            }
            m.Qty += fact.Qty;
            // The order total is used when positive, otherwise the first line's own amount.
            if (first) m.Total = fact.OrderTotal > 0 ? fact.OrderTotal : fact.Amount;
        }
        return byOrder.Values.ToList();
    }

    /// <summary>
    /// A 12-hour clock with a two-digit hour in the current UI culture, or the "other" label when
    /// no time is known.
    /// </summary>
    static string ClockText(OrderMoment moment) =>
        moment.HasTime && moment.When is { } when
            ? when.ToString("hh:mm tt", Loc.Current.Culture)
            : Loc.T("report_other");

    static string HourLabel(int hour)
    {
        var culture = Loc.Current.Culture;
        // The date part is fixed and only serves to format the hour; hour 23 runs to midnight of
        // the next day, so with an English culture it reads "11:00 PM – 12:00 AM".
        var start = new DateTime(2000, 1, 1, hour, 0, 0);
        return start.ToString("h:mm tt", culture) + " – " + start.AddHours(1).ToString("h:mm tt", culture);
    }

    /// <summary>
    /// Converts back from Monday-first: index 0 gives DayOfWeek 1 (Monday) and index 6 gives 0
    /// (Sunday).
    /// </summary>
    static string DayLabel(int mondayIndex) =>
        Loc.Current.Culture.DateTimeFormat.GetDayName((DayOfWeek)((mondayIndex + 1) % 7));

    /// <summary>High = the busiest bucket, Low = the quietest — eg running staff across busy hours.</summary>
    static string Level(int count, int max, int min, int buckets) =>
        max == min
            ? (buckets == 1 ? Loc.T("report_highest") : "")
            : count == max
                ? Loc.T("report_highest")
                : count == min
                    ? Loc.T("report_lowest")
                    : "";

    /// <summary>
    /// These kinds count per order: each order's total is added once per bucket rather than each
    /// line's amount.
    /// </summary>
    static bool IsOrderReport(string kind) =>
        kind is "sales" or "cover" or "employee" or "assignee" or "locality" or "captain" or "counter" or "tip";

    static List<ReportRow> BuildOrderReport(string kind, List<Data.ReportFact> facts)
    {
        var buckets = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
        foreach (var fact in facts)
        {
            var key = KeyFor(kind, fact);
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (!buckets.TryGetValue(key, out var acc)) buckets[key] = acc = new Acc();
            // HashSet.Add returns true only for the first line of an order within this bucket.
            bool firstLine = acc.Orders.Add(fact.OrderId);
            // The cover report counts seats once per order; zero or negative seat counts add
            // nothing.
            if (kind == "cover") { if (firstLine) acc.Qty += fact.Seats > 0 ? fact.Seats : 0; }
            else acc.Qty += fact.Qty;
            // An order of three lines with a total of 500 adds 500 once, not the sum of its lines;
            // when the total is not positive the first line's amount is used.
            if (firstLine) acc.Amount += fact.OrderTotal > 0 ? fact.OrderTotal : fact.Amount;
        }
        // Sales days sort by key as plain text, which is chronological for yyyy-MM-dd; other kinds
        // sort by amount descending, then by name.
        var rows = (kind == "sales"
                ? buckets.OrderBy(p => p.Key, StringComparer.Ordinal)
                : (IEnumerable<KeyValuePair<string, Acc>>)buckets
                    .OrderByDescending(p => p.Value.Amount)
                    .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            .Select(p => ToRow(kind, p.Key, p.Value))
            .ToList();
        rows.Add(TotalRow(kind, buckets.Values));
        return rows;
    }

    static ReportRow TotalRow(string kind, IEnumerable<Acc> values)
    {
        // Built into a list once, since it is enumerated several times below.
        var list = values.ToList();
        // Tip totals follow the tip row layout: order count in Qty, paid amount in Orders and zero
        // in Amount.
        if (kind == "tip")
            return new ReportRow
            {
                Name = Loc.T("total"),
                Qty = list.Sum(a => a.Orders.Count).ToString(),
                Orders = Money(list.Sum(a => a.Amount)),
                Amount = Money(0),
                IsCategory = true
            };
        // The order count is distinct across buckets, so an order that appears under two keys
        // counts once here, while its amount is in both bucket sums.
        return new ReportRow
        {
            Name = Loc.T("total"),
            Qty = list.Sum(a => a.Qty).ToString(),
            Orders = list.SelectMany(a => a.Orders).Distinct().Count().ToString(),
            Amount = Money(list.Sum(a => a.Amount)),
            IsCategory = true
        };
    }

    /// <summary>Comp lines the same way Reports counts them: free items and notes carrying NC.</summary>
    static bool IsNc(Data.ReportFact fact)
    {
        // Any line priced at zero or less counts as NC, whatever its note.
        if (fact.Price <= 0) return true;
        var note = fact.Note ?? "";
        var item = fact.Item ?? "";
        // The note test looks for "nc" anywhere in the text; the item test needs "nc" alone or
        // followed by a space.
        return note.Contains("nc", StringComparison.OrdinalIgnoreCase)
               || note.Contains("compliment", StringComparison.OrdinalIgnoreCase)
               || item.StartsWith("nc ", StringComparison.OrdinalIgnoreCase)
               || item.Equals("nc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Calendar day of the order: the first 10 chars of its opening stamp.</summary>
    static string SalesDay(string? opened)
    {
        var raw = (opened ?? "").Trim();
        // Stamps shorter than a full day are grouped under the "other" label.
        return raw.Length >= 10 ? raw.Substring(0, 10) : Loc.T("report_other");
    }

    /// <summary>
    /// Employee keys use the waiter first, then the collector, then the POS label when both are
    /// blank; locality uses the section, or the order type label from TypeLabel when that is blank.
    /// </summary>
    static string KeyFor(string kind, Data.ReportFact fact) => kind switch
    {
        "category" => Blank(fact.Category, Loc.T("report_other")),
        "employee" => Blank(First(fact.Waiter, fact.CollectedBy), Loc.T("report_pos")),
        "locality" => Blank(fact.Section, TypeLabel(fact.Type)),
        "assignee" => Blank(fact.CollectedBy, Loc.T("report_unassigned")),
        "group" => Blank(fact.Group, Loc.T("report_other")),
        "items" => Blank(fact.Item, Loc.T("report_other")),
        "cover" => fact.Seats > 0 ? fact.Seats.ToString() : Loc.T("report_other"),
        "sales" => SalesDay(fact.OpenedOn),
        "counter" => ChannelLabel(fact.Channel),
        "captain" => Blank(fact.Waiter, Loc.T("report_no_captain")),
        "variation" => Blank(fact.Variant, Loc.T("report_no_variation")),
        "nc" => Blank(fact.Item, Loc.T("report_other")),
        // No tip carried on the facts yet; bills are grouped by how they were paid instead.
        "tip" => Blank(fact.Payment, Loc.T("report_other")),
        _ => ""
    };

    /// <summary>
    /// Sales keys are days turned into display dates; the tip layout mirrors TotalRow.
    /// </summary>
    static ReportRow ToRow(string kind, string name, Acc acc) => kind == "tip"
        ? new ReportRow { Name = name, Qty = acc.Orders.Count.ToString(), Orders = Money(acc.Amount), Amount = Money(0) }
        : new ReportRow { Name = kind == "sales" ? FormatDay(name) : name, Qty = acc.Qty.ToString(), Orders = acc.Orders.Count.ToString(), Amount = Money(acc.Amount) };

    /// <summary>Label order sales by where it entered — walk-in POS vs online/web.</summary>
    static string ChannelLabel(string? channel)
    {
        var raw = (channel ?? "").Trim();
        var key = raw.ToLowerInvariant();
        // Blank and counter-like channels all count as POS; unrecognised channels show as their
        // trimmed text.
        if (key is "" or "pos" or "counter" or "billing") return Loc.T("report_pos");
        if (key == "captain") return Loc.T("report_channel_captain");
        if (key is "online" or "web") return Loc.T("report_channel_online");
        return raw;
    }

    static string TypeLabel(string? type)
    {
        var key = (type ?? "").Trim().ToLowerInvariant();
        // Three spellings of dine-in and three pickup-style types are folded together; anything
        // else shows trimmed, or as "other" when blank.
        if (key is "dine_in" or "dine-in" or "dinein") return Loc.T("dine_in");
        if (key is "pickup" or "takeaway" or "parcel") return Loc.T("pickup");
        if (key == "delivery") return Loc.T("delivery");
        return string.IsNullOrWhiteSpace(type) ? Loc.T("report_other") : type!.Trim();
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null or blank.
    /// </summary>
    static string Blank(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    /// <summary>
    /// Checks only a; when both are blank, the caller's Blank supplies the fallback.
    /// </summary>
    static string First(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;
    /// <summary>
    /// Two decimals in the current culture after a rupee sign, so 1234.5 reads "₹1234.50" where the
    /// culture uses a dot.
    /// </summary>
    static string Money(decimal n) => "₹" + n.ToString("0.00");

    /// <summary>
    /// The column's header text, or empty when none is set.
    /// </summary>
    static string Head(DataGridColumn column) => column.Header?.ToString() ?? "";
    static System.Windows.Documents.TableRow Line(bool header, params string[] cells)
    {
        var row = new System.Windows.Documents.TableRow();
        // Header and total rows get a light grey background, and Cell makes their text bold.
        if (header) row.Background = new SolidColorBrush(Color.FromRgb(243, 244, 246));
        foreach (var c in cells) row.Cells.Add(Cell(c, header));
        return row;
    }
    static System.Windows.Documents.TableCell Cell(string text, bool header)
    {
        var run = new System.Windows.Documents.Run(text);
        if (header) run.FontWeight = FontWeights.Bold;
        var para = new System.Windows.Documents.Paragraph(run) { Margin = new Thickness(4, 3, 4, 3) };
        return new System.Windows.Documents.TableCell(para);
    }
    static string Csv(params string[] cells) => string.Join(",", cells.Select(Quote));
    /// <summary>
    /// Every cell is wrapped in quotes and inner quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    static string Quote(string value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// Characters not allowed in file names become underscores, and a blank title gives "report".
    /// </summary>
    static string SafeFile(string title)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(((string.IsNullOrWhiteSpace(title) ? "report" : title.Trim()))
            .Select(ch => bad.Contains(ch) ? '_' : ch)
            .ToArray());
    }

    /// <summary>
    /// Running totals for one bucket; Orders is a set, so repeated lines of one order are counted
    /// once.
    /// </summary>
    sealed class Acc
    {
        public int Qty;
        public decimal Amount;
        public HashSet<int> Orders { get; } = [];
    }

    /// <summary>One order plus where it stands in time (for the orders-hours / busy-days analysis).</summary>
    sealed class OrderMoment
    {
        public int Id;
        public string No = "";
        public string Tokens = "";
        public DateTime? When;
        /// <summary>
        /// True only when the opening stamp included a time of day, not just the date.
        /// </summary>
        public bool HasTime;
        public int Qty;
        public decimal Total;
    }

    /// <summary>One bill line for the sales tax table below (amounts already split halves).</summary>
    sealed class SalesBillRow
    {
        public string Sr { get; init; } = "";
        public string BillNo { get; init; } = "";
        public string Date { get; init; } = "";
        public string Customer { get; init; } = "";
        public string Amount { get; init; } = "";
        public string GstRate { get; init; } = "";
        public string Sgst { get; init; } = "";
        public string Cgst { get; init; } = "";
        /// <summary>
        /// Marks the pinned total row, which print draws like the heading row.
        /// </summary>
        public bool IsTotal { get; init; }
    }

    /// <summary>Name/Qty/Orders/Amount cells; IsCategory highlights the row accent.</summary>
    sealed class ReportRow
    {
        public string Name { get; init; } = "";
        public string Qty { get; init; } = "";
        public string Orders { get; init; } = "";
        public string Amount { get; init; } = "";
        /// <summary>
        /// Also marks pinned totals and category or group headings, which FilterItemRows treats as
        /// the start of a group.
        /// </summary>
        public bool IsCategory { get; init; }
    }
}
