using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views
{
    public partial class OrdersView : System.Windows.Controls.UserControl
    {
        // ---------------------------------------------------------------
        // Running / held orders rail
        //
        // Lists open work (running orders and held bills) so the cashier can
        // pick one up and resume it. A running order has no bill number yet,
        // so the plain history query would never return it.
        //
        // Held rows come from SQLite's own hold list; running rows are the
        // open orders matched against the floor's busy tables.
        // ---------------------------------------------------------------

        // Which kind of open work this rail shows: dine-in, pickup, delivery,
        // every KOT or holds. An unknown tag falls back to the dine-in view.
        string _historyFilter = "dine_in";

        /// <summary>The rows the rail currently shows; the elapsed clock ticks
        /// these, and a refresh only rebinds when they changed.</summary>
        List<OrderHistoryRow> _historyRows = new List<OrderHistoryRow>();

        void Back_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.Window.GetWindow(this) is MainWindow main)
                main.ShowTables(true, false);
        }

        void HistoryFilter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button b && b.Tag is string f) _historyFilter = f;
            RefreshSidePanel();
        }

        void RefreshSidePanel()
        {
            RefreshCaptains();
            List<OrderHistoryRow> rows;
            if (_historyFilter == "hold") rows = HeldRows(period: false, search: false);
            else
            {
                var live = LiveOpenRows();
                rows = (_historyFilter switch
                {
                    "pickup"   => OpenPickupHistory.Rows(),
                    "delivery" => live.Where(r => IsType(r.Type, "deliver")),
                    "kot"      => live,
                    _          => live.Where(r => IsType(r.Type, "dine") || string.IsNullOrWhiteSpace(r.Type) || r.TableNo > 0),
                }).ToList();
            }

            rows = WithoutSeparate(rows);
            if (HistoryList.ItemsSource == null || !OrderHistoryRow.SameDisplayed(_historyRows, rows))
            {
                _historyRows = rows;
                HistoryList.ItemsSource = rows;
            }
            HistoryCount.Text = rows.Count.ToString();
            HistoryTotal.Text = $"₹{rows.Sum(r => r.Total):0}";
            if (HistoryKind != null) HistoryKind.Text = Loc.T(_historyFilter == "hold" ? "status_hold" : "running_order");

            var empty = rows.Count == 0;
            HistoryEmpty.Visibility = empty ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            HistoryBody.Visibility  = empty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            foreach (var btn in new[] { FilterDine, FilterPickup, FilterDelivery, FilterKot, FilterHold })
            {
                bool active = (btn.Tag as string) == _historyFilter;
                btn.BorderBrush = active ? FindResource("BbPurple") as System.Windows.Media.Brush : System.Windows.Media.Brushes.Transparent;
                btn.Foreground  = active ? FindResource("BbPurple") as System.Windows.Media.Brush : FindResource("BbMuted") as System.Windows.Media.Brush;
                btn.FontWeight  = active ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold;
            }
        }

        /// <summary>Running and printed orders from SQLite, matched to the floor's busy tables.</summary>
        static List<OrderHistoryRow> LiveOpenRows()
        {
            // Only running and printed orders count as open here; holds come from their own list.
            var openOrders = SqliteStore.Current.LoadOpenOrders()
                .Where(o => string.Equals(o.Status, "running", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(o.Status, "printed", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var rows = new List<OrderHistoryRow>();
            var known = new HashSet<int>();
            foreach (var room in PosStore.Current.Rooms)
                foreach (var table in room.Tables)
                {
                    if (table.Status is not (TableStatus.Running or TableStatus.Printed)) continue;
                    // Match by the table's order id first, then by table id, and only then by
                    // table number when exactly one order carries it.
                    var order = openOrders.FirstOrDefault(o => table.OrderId is { } id && id != 0 && o.Id == id)
                        ?? openOrders.FirstOrDefault(o => table.Id != 0 && o.TableId == table.Id)
                        ?? OrderForSoleNumber(openOrders, table.Number);
                    // Remember every matched order so the sweep below adds only the unmatched
                    // ones, and none twice.
                    if (order != null) known.Add(order.Id);
                    rows.Add(PanelRow(table, order));
                }

            // Open orders that matched no busy table (pickup and the like).
            foreach (var o in openOrders)
                if (!known.Contains(o.Id)) rows.Add(PanelRow(null, o));

            // Running rows come before printed ones, then by table number; rows without a table
            // sort last through int.MaxValue.
            return rows.OrderByDescending(r => string.Equals(r.Status, "running",
                StringComparison.OrdinalIgnoreCase)).ThenBy(r => r.TableNo ?? int.MaxValue).ToList();
        }

        /// <summary>The open order on this table number, only when exactly one matches.</summary>
        static OrderDto OrderForSoleNumber(List<OrderDto> openOrders, int tableNo)
        {
            // Zero or negative means no table, so no number match is attempted.
            if (tableNo <= 0) return null;
            OrderDto only = null;
            foreach (var o in openOrders)
            {
                if (o.TableNo != tableNo) continue;
                // A second order on the same number makes the match ambiguous, so neither is
                // returned.
                if (only != null) return null;
                only = o;
            }
            return only;
        }

        static OrderHistoryRow PanelRow(FloorTable table, OrderDto order)
        {
            // Normalise the label to the three open states (running/printed/
            // hold); anything else follows the table card.
            var status = (order?.Status ?? "").Trim().ToLowerInvariant();
            // An empty or unknown order status takes the table card's state; with no table it
            // reads as running.
            if (status is not ("running" or "printed" or "hold"))
                status = table?.Status == TableStatus.Printed ? "printed" : "running";
            return new OrderHistoryRow
            {
                Id = order?.Id ?? table?.OrderId ?? 0,
                OrderNo = order?.OrderNo ?? "",
                Status = status,
                Type = string.IsNullOrWhiteSpace(order?.Type) ? "dine_in" : order.Type,
                CashOnDelivery = (order?.Type ?? "").Contains("deliver", StringComparison.OrdinalIgnoreCase)
                                 && SqliteStore.Current.IsCashOnDelivery(order!.Id),
                Channel = order?.Channel ?? table?.Channel ?? "",
                Total = OrderKotAmount.Resolve(table, order),
                TableNo = (table?.Number ?? 0) > 0 ? table!.Number : order?.TableNo,
                TableId = table != null && table.Id > 0 ? table.Id : order?.TableId,
                OpenedAt = order?.OpenedAt ?? table?.OpenedAt ?? "",
                WaiterName = order?.WaiterName,
                CaptainCode = order?.CaptainCode,
            };
        }

        static bool IsType(string type, params string[] parts)
        {
            var t = (type ?? "").ToLowerInvariant();
            // Substring match, so "deliver" also matches "delivery" and "home_delivery".
            return parts.Any(t.Contains);
        }

        string StatusFilter =>
            (StatusBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";

        void ApplyPeriod(string period)
        {
            _period = period;
            var today = DateTime.Today;
            // The "week" period covers seven days including today, for example today minus six
            // days through today.
            if (period == "today") { _from = _to = today.ToString("yyyy-MM-dd"); }
            else if (period == "week") { _from = today.AddDays(-6).ToString("yyyy-MM-dd"); _to = today.ToString("yyyy-MM-dd"); }
            else if (period == "month") { _from = new DateTime(today.Year, today.Month, 1).ToString("yyyy-MM-dd"); _to = today.ToString("yyyy-MM-dd"); }

            PeriodToday.Tag = period == "today" ? "active" : null;
            PeriodWeek.Tag = period == "week" ? "active" : null;
            PeriodMonth.Tag = period == "month" ? "active" : null;
            PeriodCustom.Tag = period == "custom" ? "active" : null;
            PaintPeriodCaption();
        }

        void PaintPeriodCaption()
        {
            if (PeriodCaption == null) return;

            // A week or month reads better as the band it actually covers than
            // as "Week"/"Month" alone; today and a custom range read from
            // their own chip instead, so the caption stays off for those.
            if (_period == "week" && DateTime.TryParse(_from, out var wf) && DateTime.TryParse(_to, out var wt))
            {
                PeriodCaption.Text = $"{wf:d MMM} – {wt:d MMM yyyy}";
                PeriodCaption.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            if (_period == "month" && DateTime.TryParse(_from, out var mf))
            {
                PeriodCaption.Text = mf.ToString("MMMM yyyy");
                PeriodCaption.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            PeriodCaption.Text = "";
            PeriodCaption.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Height changes can arrive in bursts while layout settles.
        // Coalesce them so a resize cannot enqueue a stale count/load
        // sequence behind a newer request.
        void OnListSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            if (!e.HeightChanged) return; // width-only relayout
            _fitTimer.Stop();
            _fitTimer.Start();
        }

        /// <summary>Report whether the visible window capacity changed.</summary>
        bool SyncPageSize()
        {
            int fit = VisiblePageSize();
            if (fit == _pageSize) return false;   // same capacity: keep loaded rows

            _pageSize = fit;
            return true;
        }

        int VisiblePageSize()
        {
            // Use the actual scroll viewport, not the outer window: the rail,
            // chrome and pager already consume the rest of the height.
            // While the grid is temporarily collapsed the last real capacity
            // is better than 1.
            var viewport = OrderListScroll?.ActualHeight ?? 0;
            // Below 40 px the viewport is collapsed or still laying out, so keep the last page
            // size (at least 1).
            if (viewport < 40) return Math.Max(1, _pageSize);
            // Subtract 32 px for the header, then fit 26 px rows, between 1 and 80. For example, a
            // 300 px viewport gives floor(268/26) = 10 rows.
            return Math.Clamp((int)Math.Floor((viewport - 32) / 26), 1, 80);
        }

        async System.Threading.Tasks.Task LoadAsync()
        {
            // Take the ticket before any await, so a later request supersedes this one.
            var ticket = ++_listLoad;     // only the newest request may touch the UI
            RefreshCaptains();
            // The return value is ignored here; a change only alters the page size used for this
            // load.
            SyncPageSize();               // re-fit each reload: the list height can shift
            OrderLoader.Visibility = System.Windows.Visibility.Visible;
            EmptyText.Visibility = System.Windows.Visibility.Collapsed;

            string status = string.IsNullOrWhiteSpace(StatusFilter) ? null : StatusFilter;
            string q = SearchBox.Text.Trim();

            // Held rows are SQLite's own hold list — the same book the table
            // page's Hold filter and the rail show, so they can never disagree.
            if (status == "hold")
            {
                if (ticket != _listLoad) return;
                var held = FilterSplit(HeldRows(period: true, search: true));
                // At least one page even with no holds, so _page never drops to 0 and Skip never
                // goes negative.
                var totalHolds = Math.Max(1, (int)Math.Ceiling(held.Count / (double)_pageSize));
                if (_page > totalHolds) _page = totalHolds;
                var rowsHolds = held.Skip((_page - 1) * _pageSize).Take(_pageSize).ToList();
                // Zero tenders mean the profit panel shows zero collection for holds.
                ShowRows(rowsHolds, 0, 0, 0, 0);      // a hold has no tender yet
                PaintPager(held.Count);
                return;
            }
            HistoryPage page;
            try
            {
                if (_splitCaptains.Count > 0)
                {
                    // With captains on the roster, rows and totals are split together.
                    var sel = _splitCaptains.FirstOrDefault(c => c.Id == _captainId);
                    // With a split roster in place, this call runs synchronously and receives the
                    // roster and the selected captain, which may be null when none is picked.
                    page = PosStore.Current.SplitHistoryPage(status, _from, _to, q, _page, _pageSize, _splitCaptains, sel);
                }
                else
                    page = await PosStore.Current.RefreshHistoryPageAsync(status, _from, _to, q, _page, _pageSize);
            }
            catch
            {
                if (ticket != _listLoad) return;  // superseded: leave the UI to the live load
                OrderLoader.Visibility = System.Windows.Visibility.Collapsed;
                EmptyText.Visibility = System.Windows.Visibility.Visible;
                PaintPager(0);
                return;
            }

            if (ticket != _listLoad) return;      // a newer request finished while ours was in flight

            var pages = Math.Max(1, (int)Math.Ceiling(page.Total / (double)_pageSize));
            // Past the last page, for example after deletes or a larger page size: clamp and
            // reload once, since the clamped page is then within range.
            if (_page > pages) { _page = pages; await LoadAsync(); return; }

            OrderLoader.Visibility = System.Windows.Visibility.Collapsed;

            var rows = page.Rows.ToList();
            // With no status filter, merge this PC's held bills into the page
            // so open work stays in one list.
            if (string.IsNullOrWhiteSpace(status)) rows = OverlayHeld(rows);
            // Apply the captain split to the merged rows.
            if (_splitCaptains.Count > 0) rows = FilterSplit(rows);
            // A running (unbilled) row reads zero off its sidecar total; for a
            // local order resolve the live KOT now, the same total the bill uses.
            foreach (var row in rows)
                if (row.Total <= 0 && string.Equals(row.Status, "running", StringComparison.OrdinalIgnoreCase))
                {
                    var live = OrderKotAmount.Resolve(null, row.Id);
                    if (live > 0) row.Total = live;
                }

            // Payment totals come from the whole page query, not just the rows shown after the
            // merge and filter.
            _collection = page.Amount;
            PayCash.Text = Money(page.Cash);
            PayUpi.Text = Money(page.Upi);
            PayBank.Text = Money(page.Bank);
            PayTotal.Text = Money(_collection);
            PaintPager(page.Total);
            UpdateProfit();

            // One flat list: day headers and their rows in a single
            // ItemsControl, not one ListBox per day.
            var entries = new List<OrderListEntry>();
            // GroupBy keeps first-seen order, so the day groups follow the row order.
            foreach (var grp in rows.GroupBy(r => r.DateKey))
            {
                var label = grp.First().DateLabel;
                entries.Add(new OrderListEntry
                {
                    IsGroup    = true,
                    GroupTitle = label,
                    GroupCount = grp.Count() == 1 ? Loc.T("order_one") : Loc.T("orders_n", grp.Count()),
                });
                entries.AddRange(grp.Select(o => new OrderListEntry { Order = o, ShowView = false, ShowDelete = LocalBillEdit() }));
            }
            BindOrderList(entries, rows.Count);
        }

        void UpdateProfit()
        {
            // Text that fails to parse leaves entered at 0, so the expense is 0 and profit equals
            // collection.
            decimal.TryParse(ExpenseBox.Text, out var entered);
            // In percent mode, for example, a collection of 2000 and 15 gives an expense of 300
            // and a profit of 1700.
            var expense = _expenseMode == "percent" ? _collection * entered / 100 : entered;
            var profit = _collection - expense;
            // With no collection the margin is 0, which avoids a division by zero.
            var margin = _collection > 0 ? profit / _collection * 100 : 0;
            var positive = profit >= 0;

            ExpenseComputed.Text = _expenseMode == "percent"
                ? $"{Money(expense)} ({entered:0.##}%)"
                : Money(expense);
            ProfitValue.Text = Money(profit);
            ProfitValue.Foreground = new System.Windows.Media.SolidColorBrush(
                positive ? System.Windows.Media.Color.FromRgb(15, 118, 110)    // #0F766E teal
                         : System.Windows.Media.Color.FromRgb(159, 18, 57));   // #9F1239 rose

            var tint = new System.Windows.Media.SolidColorBrush(
                positive ? System.Windows.Media.Color.FromRgb(232, 238, 236)
                         : System.Windows.Media.Color.FromRgb(243, 232, 232));
            ProfitIcon.Background = tint;
            ProfitGlyph.Foreground = ProfitValue.Foreground;
            MarginChip.Background = tint;
            MarginText.Foreground = ProfitValue.Foreground;
            // The sign is dropped from the margin text; loss or gain shows only through the rose
            // or teal colour.
            MarginText.Text = Loc.T("margin", Math.Abs(margin).ToString("0.0"));
        }

        static string Bucket(string method)
        {
            var m = (method ?? "").ToLowerInvariant();
            if (m.Contains("cash")) return "cash";
            if (m.Contains("upi")) return "upi";
            // Checked in order: any method containing "cash" wins over "upi".
            return "bank";   // card, NEFT, cheque and anything unrecognised
        }
        static string Money(decimal n) => $"₹{n:0.00}";

        // ---------------------------------------------------------------
        // Search and period buttons both restart from page 1, the same as the
        // status filter.
        // ---------------------------------------------------------------

        async void Period_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button b)) return;

            if (b == PeriodCustom)
            {
                // A picker, not a fixed window.
                FromDate.SelectedDate = DateTime.TryParse(_from, out var f) ? f : DateTime.Today;
                ToDate.SelectedDate = DateTime.TryParse(_to, out var t) ? t : DateTime.Today;
                DateDlg.Visibility = System.Windows.Visibility.Visible;
                return;
            }

            if (b == PeriodToday) ApplyPeriod("today");
            else if (b == PeriodWeek) ApplyPeriod("week");
            else if (b == PeriodMonth) ApplyPeriod("month");
            _page = 1;
            await LoadAsync();
        }

        async void ApplyDates_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _from = (FromDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            _to = (ToDate.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            ApplyPeriod("custom");
            PeriodCustom.Content = $"{FromDate.SelectedDate:d MMM} – {ToDate.SelectedDate:d MMM}";
            DateDlg.Visibility = System.Windows.Visibility.Collapsed;
            _page = 1;
            await LoadAsync();
        }

        void CloseDateDlg(object sender, System.Windows.RoutedEventArgs e)
            => DateDlg.Visibility = System.Windows.Visibility.Collapsed;

        // ---------------------------------------------------------------
        // Debounced filter + paging.

        /// <summary>
        /// Coalesces keystroke bursts before asking for a fresh page.
        /// Every filter change sets <see cref="_page"/> back to 1; arrow
        /// changes use paging directly so browsing a result set remains smooth.
        /// </summary>
        void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _page = 1;
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>The captains on the split roster; the filter falls back to
        /// "all" if the one being filtered left the roster.</summary>
        private List<SeparateCaptain> _splitCaptains = new List<SeparateCaptain>();

        /// <summary>Rebuild one chip per captain on the split roster.</summary>
        void RefreshCaptains()
        {
            _splitCaptains = SqliteStore.Current.SeparateCaptains();
            // A selected captain who has left the roster falls back to all captains (0).
            if (_captainId != 0 && _splitCaptains.All(c => c.Id != _captainId)) _captainId = 0;

            if (CaptainFilterRow == null) return;
            CaptainFilterRow.Children.Clear();
            foreach (var c in _splitCaptains)
            {
                var chip = new System.Windows.Controls.Button
                {
                    Content = string.IsNullOrWhiteSpace(c.Name) ? c.Code : c.Name,
                    CommandParameter = c.Id,
                    Style = (System.Windows.Style)FindResource("PeriodChip"),
                    Margin = new System.Windows.Thickness(0, 4, 8, 0),
                };
                if (c.Id == _captainId) chip.Tag = "active";
                chip.Click += CaptainFilter_Click;
                CaptainFilterRow.Children.Add(chip);
            }
            // built fresh each call, so no stale chips accumulate; the row
            // simply hides when the roster is empty.
            CaptainFilterRow.Visibility = _splitCaptains.Count > 0
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        async void CaptainFilter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button b) || !(b.CommandParameter is int id)) return;
            // Clicking the active chip again clears the filter back to all.
            _captainId = _captainId == id ? 0 : id;     // tap an active chip to clear it
            _page = 1;
            // Rebuild the chips so the active tag moves to the new selection.
            RefreshCaptains();
            await LoadAsync();
        }

        /// <summary>Drop the rows that belong to a split captain.</summary>
        List<evvoVik.Models.OrderHistoryRow> WithoutSeparate(List<evvoVik.Models.OrderHistoryRow> rows)
        {
            if (_splitCaptains.Count == 0) return rows;
            return rows.Where(r => !_splitCaptains.Any(cap => BelongsTo(r, cap))).ToList();
        }

        /// <summary>With a captain picked, only that captain's rows; otherwise
        /// the rows that belong to no split captain.</summary>
        List<evvoVik.Models.OrderHistoryRow> FilterSplit(List<evvoVik.Models.OrderHistoryRow> rows)
        {
            var only = _splitCaptains.FirstOrDefault(c => c.Id == _captainId);
            if (only != null) return rows.Where(r => BelongsTo(r, only)).ToList();
            // With no captain picked, rows of every split captain are removed, leaving the main
            // book.
            if (_splitCaptains.Count == 0) return rows;
            return rows.Where(r => !_splitCaptains.Any(cap => BelongsTo(r, cap))).ToList();
        }

        /// <summary>Match a bill to a captain by code, or by waiter name when
        /// the bill carries no code.</summary>
        static bool BelongsTo(evvoVik.Models.OrderHistoryRow row, SeparateCaptain cap)
        {
            var bill = (row.CaptainCode ?? "").Trim();
            var wname = (row.WaiterName ?? "").Trim();
            var tag = (cap.Code ?? "").Trim();
            // An empty captain code never matches, even a bill with no code.
            if (tag.Length > 0 && string.Equals(bill, tag, StringComparison.Ordinal)) return true;
            // The waiter name is used only when the bill has no code; a bill whose code differs
            // never matches by name.
            if (bill.Length == 0 && wname.Length > 0)
                return string.Equals(wname, (cap.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            return false;
        }

        async void StatusBox_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged fires during XAML load because of SelectedIndex, before the view is
            // ready.
            if (!IsLoaded) return;
            _page = 1;
            await LoadAsync();
        }

        async void PagePrev_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_page <= 1) return;
            _page--;
            await LoadAsync();
        }

        async void PageNext_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // No upper bound here; the next button is disabled on the last page, and LoadAsync
            // clamps an overrun.
            _page++;
            await LoadAsync();
        }

        void PaintPager(int total)
        {
            var pages = Math.Max(1, (int)Math.Ceiling(total / (double)_pageSize));
            PageLabel.Text = Loc.T("page_of", _page, null, pages);
            PagePrev.IsEnabled = _page > 1;
            // With no rows there is no next page, even though pages is 1.
            PageNext.IsEnabled = _page < pages && total > 0;
            PageBar.Visibility = total > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        void ExpenseMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            _expenseMode = sender == ExpPercent ? "percent" : "value";
            ExpValue.Tag = _expenseMode == "value" ? "active" : null;
            ExpPercent.Tag = _expenseMode == "percent" ? "active" : null;
            UpdateProfit();
        }

        void ExpenseBox_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsLoaded) UpdateProfit();
        }

        void CancelRow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            e.Handled = true;            // the row's OrderRow_Click must not also fire
            PanelOrderCancel.Ask(sender); // owns the running-vs-bill confirms for every panel
        }

        /// <summary>The page with this PC's held bills merged in: a row that is
        /// also held shows as the hold, and page 1 adds every hold not already listed.</summary>
        List<OrderHistoryRow> OverlayHeld(List<OrderHistoryRow> rows)
        {
            var held = HeldRows(period: true, search: true);
            if (held.Count == 0) return rows;

            var merged = new List<OrderHistoryRow>();
            // When two rows map to the same hold, for example by id and by order number, the hold
            // is listed only once.
            var emitted = new HashSet<int>(); // a sale may duplicate a held order id
            foreach (var row in rows)
            {
                var h = held.FirstOrDefault(x => SameHeld(x, row));
                if (h == null) merged.Add(row);
                else if (emitted.Add(h.Id)) merged.Add(h);
            }
            // Unlisted holds are added only on page 1, so later pages don't repeat them.
            if (_page == 1)
                foreach (var hold in held)
                    if (!emitted.Contains(hold.Id)
                        && !merged.Any(r => SameHeld(hold, r)))
                        merged.Add(hold);

            // OpenedAt sorts as a string, so chronological order holds only if its text format
            // sorts that way.
            return merged.OrderByDescending(r => r.OpenedAt).ToList();
        }

        /// <summary>Same bill: the same local id or the same order number.</summary>
        static bool SameHeld(OrderHistoryRow held, OrderHistoryRow row) =>
            held.Id != 0 && held.Id == row.Id
            || evvoVik.Models.OrderNumbers.Same(held.OrderNo, row.OrderNo);

        List<OrderHistoryRow> HeldRows(bool period, bool search)
        {
            var q = search ? SearchBox.Text.Trim() : "";
            var rows = SqliteStore.Current.LoadHeldOrders()
                .Select(HistoryRow)
                .Where(row => (!period || InPeriod(row)) && (q.Length == 0 || Matches(row, q)))
                .ToList();
            return rows.OrderByDescending(r => r.OpenedAt).ToList();
        }

        static OrderHistoryRow HistoryRow(OrderDto order) => new OrderHistoryRow
        {
            Id = order.Id,
            OrderNo = order.OrderNo,
            Status = "hold",
            Type = string.IsNullOrWhiteSpace(order.Type) ? "dine_in" : order.Type,
            Channel = order.Channel,
            Total = order.Total,
            TableNo = order.TableNo,
            TableId = order.TableId,
            ItemCount = order.Items.Count,
            OpenedAt = order.OpenedAt ?? "",
            WaiterName = order.WaiterName,
            CaptainCode = order.CaptainCode,
            PaymentMethod = order.PaymentMethod,
        };

        bool InPeriod(OrderHistoryRow row)
        {
            var k = row.DateKey;
            // A row with no date is never hidden by the period.
            if (k.Length == 0) return true;
            // Ordinal comparison of yyyy-MM-dd strings follows date order; an empty bound is
            // open-ended.
            return (string.IsNullOrWhiteSpace(_from) || string.CompareOrdinal(k, _from) >= 0)
                && (string.IsNullOrWhiteSpace(_to) || string.CompareOrdinal(k, _to) <= 0);
        }

        static bool Matches(OrderHistoryRow row, string q)
        {
            return row.OrderNo.Contains(q, StringComparison.OrdinalIgnoreCase)
                || row.SeriesText.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (row.TableNo?.ToString() ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        void ShowRows(IReadOnlyList<OrderHistoryRow> rows, decimal cash, decimal upi, decimal bank, decimal amount)
        {
            // the column headers follow the bill-edit setting on this page too
            PaintBillEditColumns();
            OrderLoader.Visibility = System.Windows.Visibility.Collapsed;

            _collection = amount;
            PayCash.Text = Money(cash);
            PayUpi.Text = Money(upi);
            PayBank.Text = Money(bank);
            PayTotal.Text = Money(_collection);
            // Holds are already paged in memory, so this count is one page of rows and not the
            // whole set.
            PaintPager(rows.Count);
            UpdateProfit();

            // Same flat, day-grouped list as LoadAsync.
            var entries = new List<OrderListEntry>();
            bool showDelete = LocalBillEdit();
            foreach (var grp in rows.GroupBy(r => r.DateKey))
            {
                var label = grp.First().DateLabel;
                entries.Add(new OrderListEntry
                {
                    IsGroup    = true,
                    GroupTitle = label,
                    GroupCount = grp.Count() == 1 ? Loc.T("order_one") : Loc.T("orders_n", grp.Count()),
                });
                entries.AddRange(grp.Select(o => new OrderListEntry { Order = o, ShowView = false, ShowDelete = showDelete }));
            }
            BindOrderList(entries, rows.Count);
        }

        // ---------------------------------------------------------------
        // The one place the day-grouped rows are handed to the view.
        //
        // Rebind only when the displayed rows actually changed, so a reload
        // that returns the same rows leaves the list untouched.
        // ---------------------------------------------------------------
        void BindOrderList(List<OrderListEntry> entries, int rowCount)
        {
            // Keep the bound list when the rows are unchanged, so the scroll position and the
            // rows' visual elements stay as they are.
            if (!(OrderList.ItemsSource is IReadOnlyList<OrderListEntry> bound)
                || !OrderListEntry.SameDisplayed(bound, entries))
                OrderList.ItemsSource = entries;
            EmptyText.Visibility = rowCount == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        OrderHistoryRow LocalHold(OrderHistoryRow row) =>
            HeldRows(false, false).FirstOrDefault(held => SameHeld(held, row));

        /// <summary>Bills can be deleted here only on a local-only outlet with bill editing turned on.</summary>
        static bool LocalBillEdit() => PosStore.Current.LocalOnly && PosStore.Current.BillEditEnabled;

        void PaintBillEditColumns()
        {
            // the view column is always hidden
            if (ViewHead != null) ViewHead.Visibility = System.Windows.Visibility.Collapsed;
            if (ViewHeadCol != null) ViewHeadCol.Width = new System.Windows.GridLength(0);

            var showDel = LocalBillEdit();
            if (DeleteHead != null) DeleteHead.Visibility = showDel ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (DeleteHeadCol != null) DeleteHeadCol.Width = showDel
                ? System.Windows.GridLength.Auto : new System.Windows.GridLength(0);
        }

        /// <summary>Re-open a held bill from the local store.</summary>
        void OpenHeld(OrderHistoryRow row)
        {
            var order = PosStore.Current.GetLocalOrder(row.Id);
            if (order == null) return;
            if (System.Windows.Window.GetWindow(this) is MainWindow main)
                main.OpenHeldOrder(order);
        }

        /// <summary>A held row resumes the hold; any other row opens its bill.</summary>
        async void OrderRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.Handled) return;
            if (!(sender is System.Windows.FrameworkElement f) || !(f.Tag is OrderHistoryRow row)) return;

            // Swallow the single MouseUp that follows a delete-button press, then clear the flag.
            if (_ignoreRowId != 0 && row.Id == _ignoreRowId)
            {
                _ignoreRowId = 0;               // the MouseUp after a delete press
                return;
            }

            var held = LocalHold(row);
            // A row that is held on this PC resumes as a hold, even if the server lists it
            // otherwise.
            if (held != null || string.Equals(row.Status, "hold", StringComparison.OrdinalIgnoreCase))
            {
                OpenHeld(held ?? row);
                return;
            }
            await OpenHistoryBillAsync(row);
        }

        /// <summary>Open a bill from the list; paid or printed bills open for
        /// editing when bill editing is on.</summary>
        async System.Threading.Tasks.Task OpenHistoryBillAsync(OrderHistoryRow row)
        {
            var st = (row.Status ?? "").Trim().ToLowerInvariant();
            if (st == "cancelled") return;                 // dead row - nothing to open
            bool edit = PosStore.Current.BillEditEnabled && (st == "paid" || st == "printed");
            // With editing off, only running and printed bills open; paid bills stay read-only.
            if (!edit && st != "running" && st != "printed" && !PosStore.Current.BillEditEnabled) return;

            var order = PosStore.Current.GetLocalOrder(row.Id);
            if (order == null)
            {
                // Fall back to the remote store; a failure simply leaves the bill unopened.
                try { order = await PosStore.Current.GetOrderAsync(row.Id); }
                catch { order = null; }
            }
            if (order == null) return;
            if (System.Windows.Window.GetWindow(this) is not MainWindow main) return;
            // A delete-locked outlet asks the owner before a bill opens for editing.
            if (edit && PosStore.Current.DeleteLock
                && !await evvoVik.Views.OwnerPasswordWindow.ConfirmAsync()) return;
            main.OpenHistoryBill(order, edit);
        }

        /// <summary>Close the rail; handled so the press goes no further.</summary>
        void CloseRail_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            e.Handled = true;
            OrderPanelState.Close();
        }
    }
}
