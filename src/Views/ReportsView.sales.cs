/*
 * Shows the sales report as a per-bill GST table instead of the aggregated grid. Bills and their
 * order types come from the local SQLite store. Three dropdowns (month, GST rate and order mode)
 * and the shared search box narrow them, and the result is drawn with an SGST/CGST split and a
 * pinned total row. ShowSalesBills loads the data, FillSalesFilters rebuilds the dropdowns, and
 * ApplySalesView filters the bills and fills the grid. The _salesFilling flag, shared with the
 * other partial file, stops the dropdown handlers from reacting while lists are rebuilt. Print and
 * .xlsx export both reuse exactly the rows the grid currently holds.
 */
using System.Windows;
using System.Windows.Controls;
using evvoVik.Data;
using evvoVik.Print;

namespace evvoVik.Views;

public partial class ReportsView
{
    /// <summary>
    /// Every bill loaded for the sales report; the filters never shrink this list, they only decide
    /// what ApplySalesView shows.
    /// </summary>
    List<SalesBill> _salesBills = [];
    /// <summary>
    /// Empty means all months; otherwise a seven-character yyyy-MM prefix as produced by MonthKey.
    /// </summary>
    string _salesMonthKey = "";
    /// <summary>
    /// Either "all", "none" (bills without GST) or a rate string produced by RateKey, such as "5"
    /// or "12.5".
    /// </summary>
    string _salesGstKey = "all";
    /// <summary>
    /// One of "all", "pickup", "delivery" or "service", matching the Tag values that FillSalesMode
    /// creates.
    /// </summary>
    string _salesModeKey = "all";
    /// <summary>
    /// Maps a bill id to the raw order-type text from the store; a bill with no entry here passes
    /// only the "all" mode filter.
    /// </summary>
    Dictionary<int, string> _salesTypes = [];

    /// <summary>
    /// The month key is stored before FillGstChoices runs, because the GST list is built from
    /// MonthBills, which reads that key; the grid is refreshed last so it sees both keys.
    /// </summary>
    void SalesMonth_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised while the dropdowns are being refilled, or while
        // another report kind is open.
        if (_salesFilling || _kind != "sales") return;
        if (SalesMonthPick.SelectedItem is not ComboBoxItem item) return;
        _salesMonthKey = item.Tag as string ?? "";
        FillGstChoices();
        ApplySalesView();
    }

    void SalesGst_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_salesFilling || _kind != "sales") return;
        if (SalesGstPick.SelectedItem is not ComboBoxItem item) return;
        var key = item.Tag as string ?? "all";
        // Reselecting the current rate does nothing, so the grid is not rebuilt when nothing has
        // changed.
        if (key == _salesGstKey) return;
        _salesGstKey = key;
        ApplySalesView();
    }

    void SalesMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_salesFilling || _kind != "sales") return;
        if (SalesModePick.SelectedItem is not ComboBoxItem item) return;
        var key = item.Tag as string ?? "all";
        if (key == _salesModeKey) return;
        _salesModeKey = key;
        ApplySalesView();
    }

    /// <summary>Local SQLite bill list — API offline never empties the sales list.</summary>
    void ShowSalesBills()
    {
        // If loading or tax filling throws, both lists become empty and the view still opens, with
        // only a zero total row.
        try
        {
            _salesBills = InvoiceTax.FillSales(SqliteStore.Current.LoadSalesBills("", ""));
            _salesTypes = SqliteStore.Current.LoadSalesOrderTypes();
        }
        catch
        {
            _salesBills = [];
            _salesTypes = [];
        }
        // The filters are rebuilt before the view is applied, because ApplySalesView reads keys
        // that FillSalesFilters may reset.
        FillSalesFilters();
        ApplySalesView();
    }

    /// <summary>Restore the period-report layout for other POS report types.</summary>
    void HideSalesBills()
    {
        PeriodBar.Visibility = Visibility.Visible;
        ReportTitle.Visibility = Visibility.Visible;
        SalesFilterBar.Visibility = Visibility.Collapsed;
        SalesBillGrid.Visibility = Visibility.Collapsed;
        ReportGrid.Visibility = Visibility.Visible;
    }

    void FillSalesFilters()
    {
        // The flag is held for the whole rebuild, because clearing and refilling the combo boxes
        // changes their selection and would otherwise run the handlers halfway through.
        _salesFilling = true;
        PeriodBar.Visibility = Visibility.Collapsed;
        ReportTitle.Visibility = Visibility.Collapsed;
        SalesFilterBar.Visibility = Visibility.Visible;
        ReportGrid.Visibility = Visibility.Collapsed;
        SalesBillGrid.Visibility = Visibility.Visible;

        SalesMonthPick.Items.Clear();
        // Default view starts at the first month bucket output (All months).
        SalesMonthPick.Items.Add(new ComboBoxItem { Content = Loc.T("report_all_months"), Tag = "" });
        // Only keys exactly seven characters long become months, so bills with short or missing
        // stamps appear only under All months; the keys sort as text, which is chronological for
        // yyyy-MM.
        foreach (var key in _salesBills.Select(MonthKey).Where(key => key.Length == 7).Distinct().OrderBy(key => key))
            SalesMonthPick.Items.Add(new ComboBoxItem { Content = MonthLabel(key), Tag = key });
        // The previous month stays selected if it still exists among the loaded bills; otherwise
        // All months is chosen and the key is reset to match it.
        SalesMonthPick.SelectedItem = SalesMonthPick.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (item.Tag as string) == _salesMonthKey)
            ?? SalesMonthPick.Items[0];
        _salesMonthKey = (SalesMonthPick.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        FillSalesMode();
        FillGstChoices();
        _salesFilling = false;
    }

    /// <summary>GST dropdown mirrors the POS: All / Non-GST / one item per tax rate in the month.</summary>
    void FillGstChoices()
    {
        // The previous flag value is restored at the end rather than cleared, because
        // FillSalesFilters calls this while already holding the flag and clears it itself
        // afterwards.
        bool was = _salesFilling;
        _salesFilling = true;
        SalesGstPick.Items.Clear();
        SalesGstPick.Items.Add(new ComboBoxItem { Content = Loc.T("report_all_gst"), Tag = "all" });
        SalesGstPick.Items.Add(new ComboBoxItem { Content = Loc.T("report_non_gst"), Tag = "none" });
        // Rates come only from taxed bills of the chosen month, so a rate seen only in other
        // months is not offered.
        foreach (var rate in MonthBills().Where(HasGst).Select(b => b.TaxPct).Distinct().OrderBy(rate => rate))
        {
            var key = RateKey(rate);
            SalesGstPick.Items.Add(new ComboBoxItem { Content = Loc.T("report_gst_n", key), Tag = key });
        }
        // If the chosen rate is not among the new choices, for example after switching to a month
        // without it, the filter falls back to all GST.
        var match = SalesGstPick.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (item.Tag as string) == _salesGstKey);
        if (match is null)
        {
            _salesGstKey = "all";
            match = (ComboBoxItem)SalesGstPick.Items[0];
        }
        SalesGstPick.SelectedItem = match;
        _salesFilling = was;
    }

    /// <summary>All types first, then pickup (incl. takeaway/parcel), delivery, then pickup+delivery.</summary>
    void FillSalesMode()
    {
        // The same four entries every time; only the selection carries over from the previous key.
        SalesModePick.Items.Clear();
        SalesModePick.Items.Add(new ComboBoxItem { Content = Loc.T("report_all_types"), Tag = "all" });
        SalesModePick.Items.Add(new ComboBoxItem { Content = Loc.T("pickup"), Tag = "pickup" });
        SalesModePick.Items.Add(new ComboBoxItem { Content = Loc.T("delivery"), Tag = "delivery" });
        SalesModePick.Items.Add(new ComboBoxItem { Content = Loc.T("report_pickup_delivery"), Tag = "service" });
        SalesModePick.SelectedItem = SalesModePick.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (item.Tag as string) == _salesModeKey)
            ?? SalesModePick.Items[0];
        _salesModeKey = (SalesModePick.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
    }

    bool SalesModeMatch(SalesBill bill)
    {
        // A missing entry leaves raw null, which becomes an empty key that is neither pickup nor
        // delivery.
        _salesTypes.TryGetValue(bill.Id, out var raw);
        // After trimming and lower-casing, hyphens and spaces become underscores, so " Pickup "
        // compares as "pickup".
        var key = (raw ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        bool pickup = key is "pickup" or "takeaway" or "parcel";
        bool delivery = key == "delivery";
        // Unknown mode keys let every bill through, the same as "all".
        return _salesModeKey switch
        {
            "" or "all" => true,
            "pickup" => pickup,
            "delivery" => delivery,
            "service" => pickup || delivery,
            _ => true
        };
    }

    /// <summary>
    /// Used only to choose which GST rates are offered; the grid applies its own month test in
    /// ApplySalesView.
    /// </summary>
    IEnumerable<SalesBill> MonthBills() => _salesBills.Where(bill =>
        _salesMonthKey.Length == 0 || MonthKey(bill) == _salesMonthKey);

    void ApplySalesView()
    {
        // The keys are copied to locals once, so the filter lambda reads fixed values for the
        // whole pass.
        var month = _salesMonthKey;
        var gst = _salesGstKey;
        // A null search box gives an empty query, which turns off the bill-number and customer
        // text match.
        var q = SearchBox?.Text.Trim() ?? "";
        var view = _salesBills.Where(bill =>
            (month.Length == 0 || MonthKey(bill) == month)
            && GstMatch(bill, gst) && SalesModeMatch(bill)
            && (q.Length == 0
                || bill.BillNo.Contains(q, StringComparison.OrdinalIgnoreCase)
                || bill.Customer.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();

        // The date line above the grid covers only the filtered bills.
        SalesDate.Text = SalesSpan(view);

        var rows = new List<SalesBillRow>();
        decimal grand = 0, grandSgst = 0, grandCgst = 0;
        int sr = 1;
        foreach (var bill in view)
        {
            // SGST (state) + CGST (central) are equal halves of the bill's GST.
            var taxHalves = BillRates.Halves(bill.TaxPct, bill.TaxAmt);
            // The first half returned by BillRates.Halves goes to CGST and the second to SGST; any
            // half not returned counts as zero.
            var cgst = taxHalves.Count > 0 ? taxHalves[0].Amount : 0;
            var sgst = taxHalves.Count > 1 ? taxHalves[1].Amount : 0;
            grand += bill.Amount;
            grandSgst += sgst;
            grandCgst += cgst;
            // A blank bill number falls back to the bill id, and the rate cell uses RateKey, so
            // 5.00 shows as "5%" and 12.50 as "12.5%".
            rows.Add(new SalesBillRow
            {
                Sr = sr.ToString(),
                BillNo = string.IsNullOrWhiteSpace(bill.BillNo) ? bill.Id.ToString() : bill.BillNo.Trim(),
                Date = FormatDay(bill.OpenedOn),
                Customer = bill.Customer.Trim(),
                Amount = Money(bill.Amount),
                GstRate = RateKey(bill.TaxPct) + "%",
                Sgst = Money(sgst),
                Cgst = Money(cgst)
            });
            sr++;
        }
        // Pinned total line under the grid — combined, with the SGST/CGST split, not just sales.
        rows.Add(new SalesBillRow
        {
            BillNo = Loc.T("total"),
            Amount = Money(grand),
            Sgst = Money(grandSgst),
            Cgst = Money(grandCgst),
            IsTotal = true
        });
        // The new list replaces ItemsSource; VisibleSalesRows later reads it back, total row
        // included.
        SalesBillGrid.ItemsSource = rows;
    }

    /// <summary>
    /// Takes the first and last bills in list order as the ends of the range; one day prints once,
    /// otherwise both days are joined by a dash.
    /// </summary>
    static string SalesSpan(IReadOnlyList<SalesBill> bills)
    {
        if (bills.Count == 0) return "";
        var min = bills[0].OpenedOn;
        var max = bills[^1].OpenedOn;
        return min == max ? FormatDay(min) : FormatDay(min) + "  –  " + FormatDay(max);
    }

    /// <summary>
    /// Tax of 0.004 or less counts as no GST, so a tax amount of 0.004 is non-GST while 0.005 is
    /// GST.
    /// </summary>
    static bool HasGst(SalesBill bill) => bill.TaxAmt > 0.004m;

    /// <summary>
    /// A specific rate key matches only bills that carry tax and whose rate formats to the same
    /// text, so "18" matches 18.00 but not a zero-tax bill at 18.
    /// </summary>
    static bool GstMatch(SalesBill bill, string gst) =>
        gst switch
        {
            "none" => !HasGst(bill),
            "all" => true,
            _ => HasGst(bill) && RateKey(bill.TaxPct) == gst
        };

    /// <summary>
    /// The first seven characters of the trimmed opening stamp; stamps shorter than that give an
    /// empty key.
    /// </summary>
    static string MonthKey(SalesBill bill)
    {
        var text = (bill.OpenedOn ?? "").Trim();
        return text.Length >= 7 ? text.Substring(0, 7) : "";
    }

    /// <summary>
    /// Appends "-01" so a yyyy-MM key parses as the first day of that month, then shows the short
    /// month name and year in the current culture; keys that do not parse are shown as they are.
    /// </summary>
    static string MonthLabel(string key) =>
        DateTime.TryParseExact(key + "-01", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("MMM yyyy")
            : key;

    /// <summary>
    /// Drops trailing zeros and uses invariant digits, so 18.00 gives "18" and 12.50 gives "12.5".
    /// </summary>
    static string RateKey(decimal pct) =>
        pct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Falls back to an empty list when the grid has no list bound yet.
    /// </summary>
    List<SalesBillRow> VisibleSalesRows() =>
        SalesBillGrid.ItemsSource as List<SalesBillRow> ?? [];

    void PrintSalesBills()
    {
        // The rows include the total line, which Line draws like the heading row because IsTotal
        // is passed as its header flag.
        var rows = VisibleSalesRows();
        var doc = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 11,
            PagePadding = new Thickness(36)
        };
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(_title))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        if (!string.IsNullOrWhiteSpace(SalesDate.Text))
            doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(SalesDate.Text))
            {
                FontSize = 12,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12)
            });
        var table = new System.Windows.Documents.Table { CellSpacing = 0 };
        // Eight equal star-width columns, one for each cell every row supplies.
        for (int i = 0; i < 8; i++)
            table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new System.Windows.Documents.TableRowGroup();
        group.Rows.Add(Line(true, Loc.T("report_sr"), Loc.T("report_bill_no"), Loc.T("report_col_date"),
            Loc.T("report_customer"), Loc.T("amount"), Loc.T("report_gst_rate"), Loc.T("report_sgst"), Loc.T("report_cgst")));
        foreach (var row in rows)
            group.Rows.Add(Line(row.IsTotal,
                row.Sr, row.BillNo, row.Date, row.Customer, row.Amount, row.GstRate, row.Sgst, row.Cgst));
        table.RowGroups.Add(group);
        doc.Blocks.Add(table);

        var dialog = new System.Windows.Controls.PrintDialog();
        // Cancelling the print dialog throws away the built document.
        if (dialog.ShowDialog() != true) return;
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        // The flow column is set to the printable width minus the 36-unit padding on each side,
        // with a floor of 200, so the table runs in one column instead of being split into
        // several.
        doc.ColumnWidth = Math.Max(200, dialog.PrintableAreaWidth - 72);
        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, _title);
    }

    void ExportSalesBills()
    {
        // The suggested file name is the report title with characters that are invalid in file
        // names replaced.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = SafeFile(_title) + ".xlsx"
        };
        if (dialog.ShowDialog() != true) return;
        string[] headers =
        {
            Loc.T("report_sr"), Loc.T("report_bill_no"), Loc.T("report_col_date"),
            Loc.T("report_customer"), Loc.T("amount"), Loc.T("report_gst_rate"),
            Loc.T("report_sgst"), Loc.T("report_cgst")
        };
        // Each row is exported as the same eight display strings shown in the grid, in header
        // order, with the total row last.
        var rows = VisibleSalesRows()
            .Select(row => new[] { row.Sr, row.BillNo, row.Date, row.Customer, row.Amount, row.GstRate, row.Sgst, row.Cgst })
            .ToList();
        SalesExcel.Save(dialog.FileName, headers, rows, "Sales");
    }
}
