/*
 * Pairs a filterable list of pickup and parcel orders on the left with one hosted BillingView on
 * the right. Store change events, filter buttons and date pickers all end in RefreshList, which
 * reloads rows from SqliteStore and reselects the order whose id is held in _openId. Picking a
 * row, the New button or StartNewOrder must first pass the bill's AllowLeave guard. Mount then
 * swaps in a fresh BillingView, either blank or bound to the chosen order. The _loading flag marks
 * selection changes made by the code itself, so the selection handler ignores them. When a bill
 * closes or advances, the list is refreshed and the desk either reopens the kept order or starts a
 * blank slip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views
{
    /// <summary>
    /// Takeaway / parcel desk. Every order keeps its own bill, so the busy
    /// senior waiter can take the next parcel while an earlier one is still
    /// printing. The left list works like the running-orders queue.
    /// </summary>
    public partial class PickupDeskView : UserControl
    {
        /// <summary>
        /// Set while the code itself changes the list's items or selection, so
        /// OrderList_SelectionChanged and OnStoreChanged do not treat those changes as cashier
        /// actions.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Holds a button tag: "running", "today" or "select"; LoadRows treats anything other than
        /// "running" as a date span, and SelectedSpan treats anything other than "today" as the
        /// range below.
        /// </summary>
        private string _filter = "running";
        /// <summary>
        /// Holds "week", "month" or "custom"; any other value falls through to the Monday-based
        /// week in SelectedSpan.
        /// </summary>
        private string _range = "week";
        /// <summary>
        /// Filter, range and all row signatures from the last rebuild; RefreshList compares against
        /// it so the list is replaced only when something visible changed.
        /// </summary>
        private string _signature = "";
        /// <summary>
        /// Id of the order shown in the bill, or 0 for a blank slip; every refresh uses it to
        /// restore the highlight.
        /// </summary>
        private int _openId;
        /// <summary>
        /// The mounted bill, replaced whole by Mount; it is null only until the first load.
        /// </summary>
        private BillingView? _bill;

        public event Action? CloseRequested;

        public PickupDeskView()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                // Subscribing on Loaded and removing on Unloaded means a hidden desk gets no store
                // events; showing it again re-subscribes and refreshes.
                PosStore.Current.Changed += OnStoreChanged;
                PaintFilters();
                RefreshList(_openId);
                // A blank slip is only created the first time, so a desk that is hidden and shown
                // again keeps the bill it had.
                if (_bill == null)
                {
                    ShowNew();
                }
            };
            Unloaded += (_, _) =>
            {
                PosStore.Current.Changed -= OnStoreChanged;
            };
        }

        /// <summary>
        /// The shell asks this before the desk is switched or hidden, so a
        /// dirty order being typed can never be thrown away silently.
        /// </summary>
        public bool AllowLeave()
        {
            return _bill == null || _bill.AllowLeave();
        }

        private void OnStoreChanged()
        {
            // Store changes may be raised off the UI thread, so the handler re-posts itself to the
            // dispatcher before it touches any control.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(OnStoreChanged));
                return;
            }
            if (!IsLoaded || _loading)
            {
                return;
            }
            // A bill mounted blank gets an id once its order is saved; copying it here keeps that
            // new order highlighted after the refresh.
            if (_bill != null && _bill.CurrentOrderId != 0)
            {
                _openId = _bill.CurrentOrderId;
            }
            RefreshList(_openId);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (!AllowLeave())
            {
                return;
            }
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// New always means a BLANK slip. Switching to a running order must
        /// not leave its lines sitting on the next parcel.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            if (_bill != null && !_bill.AllowLeave())
            {
                // The cashier chose to stay and finish the slip being typed;
                // the list must keep highlighting THAT order.
                return;
            }

            // With _loading false the selection handler still runs, but it returns at once because
            // nothing is selected.
            OrderList.SelectedItem = null;
            ShowNew();
        }

        private void OrderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }
            if (OrderList.SelectedItem is not PickupRow row)
            {
                return;
            }
            // Re-selecting the order already on screen is not a switch.
            if (row.Id == _openId)
            {
                return;
            }
            // Closed rows (paid or cancelled) cannot be opened, and a dirty bill can veto the
            // switch. Either way the previous highlight is put back under _loading so this handler
            // does not run again. When _openId is 0 no row matches and the selection clears.
            if (!row.IsOpen || (_bill != null && !_bill.AllowLeave()))
            {
                _loading = true;
                OrderList.SelectedItem = OrderList.Items.Cast<PickupRow>().FirstOrDefault(r => r.Id == _openId);
                _loading = false;
                return;
            }
            ShowOrder(row.Id);
        }

        /// <summary>The order-list filter: Running, Today or Select.</summary>
        private void OrderFilter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string tag })
            {
                return;
            }
            _filter = tag;
            PaintFilters();
            RefreshList(_openId);
        }

        /// <summary>The Select sub-range: Week, Month or Custom dates.</summary>
        private void Range_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string tag })
            {
                return;
            }
            // Choosing any range also switches the main filter to Select.
            _range = tag;
            _filter = "select";
            PaintFilters();
            RefreshList(_openId);
        }

        private void CustomDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Picker edits while another filter or range is active only store the dates;
            // SelectedSpan reads them once Custom is chosen.
            if (_filter != "select" || _range != "custom")
            {
                return;
            }
            // Both pickers assign their dates one after the other; refresh
            // only once the range is complete, never on a half-set range.
            if (!OrderFrom.SelectedDate.HasValue || !OrderTo.SelectedDate.HasValue)
            {
                return;
            }
            PaintFilters();
            RefreshList(_openId);
        }

        private void PaintFilters()
        {
            // FindResource throws if one of these keys is missing from the resources.
            var on = (Brush)FindResource("BbPurple");
            var soft = (Brush)FindResource("BbPurpleSoft");
            var off = (Brush)FindResource("BbGray");
            var line = new SolidColorBrush(Color.FromRgb(227, 238, 255));

            // Main filter buttons turn solid purple when active, while range buttons below get the
            // soft tint with purple text.
            Paint(FilterRunning, _filter == "running");
            Paint(FilterToday, _filter == "today");
            Paint(FilterSelect, _filter == "select");
            SelectBar.Visibility = _filter == "select" ? Visibility.Visible : Visibility.Collapsed;
            PaintRange(RangeWeek, _range == "week");
            PaintRange(RangeMonth, _range == "month");
            PaintRange(RangeCustom, _range == "custom");
            CustomDates.Visibility = _filter == "select" && _range == "custom" ? Visibility.Visible : Visibility.Collapsed;

            // The caption is set on every filter, including Running, and shows the span
            // SelectedSpan returns for the current settings.
            var span = SelectedSpan();
            RangeCaption.Text = span.From.ToString("d MMM") + "  –  " + span.To.ToString("d MMM yyyy");

            void Paint(Button button, bool active)
            {
                button.Background = active ? on : Brushes.White;
                button.Foreground = active ? Brushes.White : off;
                button.BorderBrush = active ? on : line;
            }
            void PaintRange(Button button, bool active)
            {
                button.Background = active ? soft : Brushes.White;
                button.Foreground = active ? on : off;
                button.BorderBrush = active ? on : line;
            }
        }

        /// <summary>
        /// The sales date span the current filter looks at. Today shows today
        /// only; otherwise the Week, Month or Custom range applies.
        /// </summary>
        private (DateTime From, DateTime To) SelectedSpan()
        {
            var today = DateTime.Today;
            if (_filter == "today")
            {
                return (today, today);
            }
            if (_range == "month")
            {
                return (new DateTime(today.Year, today.Month, 1), today);
            }
            // A picker left empty falls back to today. Reversed picks are swapped, so From is
            // never after To.
            if (_range == "custom")
            {
                var from = OrderFrom.SelectedDate ?? today;
                var to = OrderTo.SelectedDate ?? today;
                return from > to ? (to, from) : (from, to);
            }
            // Week: Monday start to today.
            var offset = ((int)today.DayOfWeek + 6) % 7;
            return (today.AddDays(-offset), today);
        }

        /// <summary>
        /// One row per pickup or parcel order for the current filter, newest first.
        /// </summary>
        private List<PickupRow> LoadRows()
        {
            if (_filter == "running")
            {
                // Running = not billed yet; the KOT wording comes from the
                // per-order queue state.
                var open = SqliteStore.Current.LoadOpenOrders()
                    .Where(o => o.Type == "pickup" || o.Type == "parcel")
                    .Where(o => o.Status == "running" || o.Status == "printed" || o.Status == "pending")
                    .OrderByDescending(o => o.Id)
                    .ToList();
                // KOT states come back in one lookup; an id with no entry gets an empty string,
                // which PickupRow shows as the plain status.
                var kot = SqliteStore.Current.LoadKotStates(open.Select(o => o.Id));
                return open.Select(o => new PickupRow(o, kot.GetValueOrDefault(o.Id) ?? "")).ToList();
            }

            var span = SelectedSpan();
            // The history result is grouped by id and only the first row of each group is kept, so
            // no order appears twice.
            var history = SqliteStore.Current.LoadHistory(
                    null, span.From.ToString("yyyy-MM-dd"), span.To.ToString("yyyy-MM-dd"),
                    null, 500, 0, "pickup,parcel", false)
                .GroupBy(o => o.Id)
                .Select(g => g.First())
                .OrderByDescending(o => o.Id)
                .ToList();
            var states = SqliteStore.Current.LoadKotStates(history.Select(o => o.Id));
            return history.Select(o => new PickupRow(o, states.GetValueOrDefault(o.Id) ?? "")).ToList();
        }

        private void RefreshList(int selectId)
        {
            var rows = LoadRows();
            // The empty-state text follows the filter and range; Custom falls back to the generic
            // message.
            OrderEmpty.Text = _filter == "today"
                ? Loc.T("no_orders_today")
                : _filter == "select"
                    ? (_range == "week" ? Loc.T("no_orders_week") : _range == "month" ? Loc.T("no_orders_month") : Loc.T("no_orders"))
                    : Loc.T("no_running_order");
            OrderEmptyHost.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Repainting under the cursor breaks the wheel, so the list
            // rebuilds only on change.
            var signature = _filter + "|" + _range + "|" + string.Join("\n", rows.Select(r => r.Signature));
            _loading = true;
            if (signature != _signature || OrderList.ItemsSource == null)
            {
                _signature = signature;
                OrderList.ItemsSource = rows;
            }
            // When the list is not rebuilt, its rows are different instances from the freshly
            // loaded ones, so the selection is looked up in what is already bound.
            var current = OrderList.ItemsSource as IEnumerable<PickupRow> ?? rows;
            // An id of 0, or one no longer in the list, leaves nothing selected.
            OrderList.SelectedItem = current.FirstOrDefault(r => r.Id == selectId);
            _loading = false;
        }

        private void ShowNew()
        {
            // _openId is cleared first so later refreshes do not reselect the previous order.
            _openId = 0;
            Mount(new FloorTable { Number = 0, Zone = "Pickup", Status = TableStatus.Blank });
        }

        private void ShowOrder(int id)
        {
            var order = PosStore.Current.GetLocalOrder(id);
            // An order missing locally, or already paid or cancelled, cannot be edited here, so
            // the desk drops to a blank slip.
            if (order == null || order.Status is "paid" or "cancelled")
            {
                ShowNew();
                return;
            }
            _openId = id;
            // A printed order is shown as Pending and can be edited only when BillEditEnabled is
            // on, while an unprinted order is always editable. For example, printed with the
            // setting off gives orderEdit false and editPrinted false.
            var printed = string.Equals(order.Status, "printed", StringComparison.OrdinalIgnoreCase);
            var pinEdit = PosStore.Current.BillEditEnabled;
            Mount(new FloorTable
            {
                Number = 0,
                Zone = "Pickup",
                OrderId = id,
                Amount = order.Total,
                Status = printed ? TableStatus.Pending : TableStatus.Running,
                OpenedAt = order.OpenedAt ?? "",
                PrintedAt = order.PrintedAt ?? ""
            }, orderEdit: !printed || pinEdit, editPrinted: printed && pinEdit);
        }

        /// <summary>
        /// New-order entry from outside the desk (the Parcel hotkey and the
        /// sidebar Parcel button). Switching to blank must pass the same
        /// dirty-slip guard as the New button.
        /// </summary>
        public void StartNewOrder()
        {
            // Same dirty-slip guard as New_Click, so an outside caller cannot discard a slip being
            // typed.
            if (_bill != null && !_bill.AllowLeave())
            {
                return;
            }

            OrderList.SelectedItem = null;
            ShowNew();
        }

        private void Mount(FloorTable table, bool orderEdit = false, bool editPrinted = false)
        {
            // The old bill's handlers are detached first, so a replaced bill can no longer close
            // or advance the desk.
            if (_bill != null)
            {
                _bill.CloseRequested -= OnBillClosed;
                _bill.AdvanceRequested -= OnAdvance;
            }
            var bill = new BillingView(table, editPrinted, orderEdit);
            bill.CloseRequested += OnBillClosed;
            bill.AdvanceRequested += OnAdvance;
            _bill = bill;
            BillHost.Content = bill;
        }

        /// <summary>
        /// A brand new order was just saved: refresh the list and start a
        /// blank slip for the next one.
        /// </summary>
        private void OnAdvance()
        {
            // The list is refreshed with nothing selected, because the new blank slip has no row.
            _openId = 0;
            RefreshList(0);
            ShowNew();
        }

        private void OnBillClosed()
        {
            // _openId is captured before RefreshList(0) clears the highlight. The order is
            // reopened only if it still exists locally with an open status; otherwise the desk
            // starts blank.
            var kept = _openId;
            RefreshList(0);
            if (kept != 0)
            {
                var order = PosStore.Current.GetLocalOrder(kept);
                if (order != null && order.Status is "running" or "printed" or "pending")
                {
                    _loading = true;
                    OrderList.SelectedItem = (OrderList.ItemsSource as IEnumerable<PickupRow>)
                        ?.FirstOrDefault(r => r.Id == kept);
                    _loading = false;
                    // ShowOrder mounts a fresh BillingView, so the reopened order shows its state
                    // as saved.
                    ShowOrder(kept);
                    return;
                }
            }
            ShowNew();
        }

        /// <summary>Display row for a takeaway order.</summary>
        private sealed class PickupRow
        {
            public PickupRow(OrderDto order, string kotState)
                : this(order.Id, order.OrderNo,
                    order.Status, order.Type, order.Channel,
                    order.Total,
                    string.Join(", ", order.Items.Where(i => i.Qty > 0).Select(i => i.Qty + "x " + i.Name)),
                    kotState)
            {
            }

            public PickupRow(OrderHistoryDto order, string kotState)
                : this(order.Id, order.OrderNo,
                    order.Status, order.Type, order.Channel,
                    order.Total, order.Items, kotState)
            {
            }

            private PickupRow(int id, string orderNo, string status, string type, string channel,
                decimal total, string items, string kotState)
            {
                Id = id;
                // A blank order number falls back to the id. Only the digits after the last hyphen
                // are kept: "PK-0042" gives "0042", while "A-B" has no digits and keeps "A-B".
                var raw = string.IsNullOrWhiteSpace(orderNo) ? id.ToString() : orderNo.Trim();
                var digits = new string((raw.Contains('-') ? raw[(raw.LastIndexOf('-') + 1)..] : raw)
                    .Where(char.IsDigit).ToArray());
                if (digits.Length == 0)
                {
                    digits = raw;
                }
                Title = Loc.T("order_no") + " " + digits;
                var ch = (channel ?? "").Trim().ToLowerInvariant();
                // Waiter, captain and lan channels are labelled captain; anything else, including
                // blank, shows as POS.
                Source = ch is "waiter" or "captain" or "lan" ? Loc.T("captain") : Loc.T("pos_channel");
                // A blank status counts as running.
                var s = string.IsNullOrWhiteSpace(status) ? "running" : status.Trim().ToLowerInvariant();
                IsOpen = s is "running" or "printed" or "pending";
                // The KOT wording replaces the status only on open rows; a paid or cancelled row
                // shows its own status whatever its KOT state.
                var display = IsOpen && kotState is "kot" or "kot_done" ? kotState : s;
                Status = display switch
                {
                    "kot" => Loc.T("kot"),
                    "kot_done" => Loc.T("kot_done"),
                    "printed" => Loc.T("status_printed"),
                    "pending" => Loc.T("status_pending"),
                    "paid" => Loc.T("paid"),
                    "cancelled" => Loc.T("cancelled"),
                    _ => Loc.T("status_running")
                };
                // The brush gets the raw display key, including values the switch above maps to
                // the running text.
                StatusBrush = PickupLook.StatusBrush(display);
                Label = (type ?? "").Trim().ToLowerInvariant() == "parcel" ? Loc.T("parcel") : Loc.T("pickup");
                // "0.##" drops trailing zeros: 120.50 shows as 120.5 and 120 shows as 120.
                AmountText = "₹" + total.ToString("0.##");
                var it = (items ?? "").Trim();
                // Text over 80 characters is cut to 77 plus "...", so the result is at most 80
                // characters.
                ItemsText = it.Length > 80 ? it[..77] + "..." : it;
                // The signature holds the shortened item text, so edits beyond the first 77
                // characters of a long list do not trigger a rebuild.
                Signature = id + "|" + s + "|" + kotState + "|" + AmountText + "|" + ItemsText;
            }
            public int Id { get; }
            public string Title { get; }
            public string Label { get; }
            public string Source { get; }
            public string Status { get; }
            public Brush StatusBrush { get; }
            public string AmountText { get; }
            public string ItemsText { get; }
            /// <summary>
            /// Hides the items line when the order has no listed items.
            /// </summary>
            public Visibility ItemsVisibility => string.IsNullOrWhiteSpace(ItemsText) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>Running / printed / pending; other rows cannot be opened.</summary>
            public bool IsOpen { get; }
            public string Signature { get; }
        }
    }
}
