/*
 * Runs the home screen of the point of sale: the room and table floor, a side panel of open
 * orders, a column of incoming orders and notices, an optional direct-order mode that fills the
 * area with one bill, and an overlay for editing a section's tables. Every part reads shared state
 * from PosStore.Current, and the open-order panel also reads SqliteStore.Current. Store Changed
 * events are merged into one dispatcher pass that rebinds the incoming column, rebuilds the order
 * panel and reapplies the home mode. Loaded subscribes to the store and starts a one-second timer
 * that ticks elapsed times, and Unloaded undoes both. The incoming column and the section editor
 * rebuild their rows from current data after each action rather than patching single rows.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class TablesView : UserControl
{
    /// <summary>
    /// _incomingOpen is the slide state last requested from SlideIncoming; _incomingRailClosed
    /// records a manual close that BindIncomingCore honours until the queue grows, a notice is
    /// posted, the bell opens it or a forced reveal clears it.
    /// </summary>
    bool _incomingOpen, _incomingRailClosed;
    /// <summary>
    /// Keeps the column open while the queue and the notice feed are both empty after OpenFromBell;
    /// only IncomingDockClose_Click clears it.
    /// </summary>
    bool _bellHold;
    /// <summary>
    /// Order ids whose incoming cards are expanded; BindIncomingDock drops ids that are no longer
    /// in the queue before it builds rows.
    /// </summary>
    readonly HashSet<int> _incomingCards = new();
    /// <summary>
    /// Search text typed on each incoming card, keyed by order id, so that a rebuilt row gets its
    /// find text and hits back.
    /// </summary>
    readonly Dictionary<int, string> _incomingFind = new();
    /// <summary>
    /// Home notice feed with the newest at index 0, capped at twelve by PostNotice.
    /// </summary>
    readonly List<AppNotice> _homeNotices = new();
    /// <summary>
    /// Queue size seen at the previous bind; a larger count on the next bind reopens a manually
    /// closed column.
    /// </summary>
    int _incomingCount;
    /// <summary>
    /// Bill hosted in DirectHost while direct-order mode is on; null when the floor is shown.
    /// </summary>
    BillingView? _directBill;
    /// <summary>
    /// Section open in the edit overlay; null when the overlay is closed, and every add, remove and
    /// save handler for sections returns early on null.
    /// </summary>
    RoomSection? _editingSection;
    /// <summary>
    /// Compared with the string Tag of the filter buttons; "pickup", "delivery" and "kot" select
    /// their own branch in RefreshHistory and any other value, this default included, uses the
    /// dine-in branch.
    /// </summary>
    string _historyFilter = "dine_in";
    /// <summary>
    /// Rows bound to HistoryList; TickElapsed advances these same instances each second.
    /// </summary>
    List<OrderHistoryRow> _historyRows = new();

    public event Action<FloorTable>? OpenTableRequested;

    public TablesView()
    {
        InitializeComponent();
        // SetFloorGap is handed to OrderRail.Attach as a callback that takes a collapsed flag.
        OrderRail.Attach(this, () => LayoutRoot, () => 0, HistoryPanelTranslation, SetFloorGap);
        RoomsList.ItemsSource = PosStore.Current.Rooms;
        // Store subscriptions are made in Loaded and removed in Unloaded, so a view taken out of
        // the tree stops reacting to store changes.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The tick handler is attached once here; only Start and Stop are repeated on each load
        // and unload.
        _elapsedClock.Tick += (_, _) => TickElapsed();
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        PosStore.Current.Changed += OnStoreChanged;
        PosStore.Current.Incoming.CollectionChanged += OnIncomingChanged;
        // The first bind and tick run right away, so the incoming column, the order panel and the
        // elapsed labels do not wait for a store change or a timer tick.
        BindIncoming();
        RefreshHistory();
        ApplyHomeMode();
        TickElapsed();
        _elapsedClock.Start();
    }

    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _elapsedClock.Stop();
        PosStore.Current.Changed -= OnStoreChanged;
        PosStore.Current.Incoming.CollectionChanged -= OnIncomingChanged;
    }

    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so TickElapsed can touch bound objects
    /// directly.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _elapsedClock =
        new()
        {
            Interval = System.TimeSpan.FromSeconds(1),
        };

    /// <summary>
    /// Advances elapsed time on every table of every room and on every row now shown in the order
    /// panel.
    /// </summary>
    void TickElapsed()
    {
        foreach (var section in PosStore.Current.Rooms)
        {
            foreach (var table in section.Tables)
            {
                table.TickElapsed();
            }
        }

        foreach (var row in _historyRows)
        {
            row.TickElapsed();
        }
    }

    /// <summary>
    /// 0 or 1 gate used by OnStoreChanged; 1 means a refresh is already queued on the dispatcher.
    /// </summary>
    int _homeQueued;

    void OnStoreChanged()
    {
        // Only the call that flips the gate from 0 to 1 queues work. For example, three Changed
        // events raised before the dispatcher runs produce a single refresh.
        if (System.Threading.Interlocked.Exchange(ref _homeQueued, 1) == 1)
        {
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The gate is reopened before the refresh runs, so a change raised during the refresh
            // queues one more pass instead of being lost.
            System.Threading.Interlocked.Exchange(ref _homeQueued, 0);
            BindIncoming();
            RefreshHistory();
            ApplyHomeMode();
            // The open section editor is redrawn only in the square layout; with waiting enabled
            // its list rows, which hold capacity text boxes, are left as they are.
            if (SectionEditOverlay.Visibility == Visibility.Visible && !PosStore.Current.WaitingEnabled)
            {
                RenderSectionBoxes();
            }
        }));
    }

    /// Defers to the direct bill when one is open.
    public bool AllowLeave() => _directBill == null || _directBill.AllowLeave();

    /// <summary>
    /// Returns early while the named parts are not yet set, then shows either the floor or the
    /// direct-bill host according to DirectOrderView.
    /// </summary>
    void ApplyHomeMode()
    {
        if (FloorPane == null || DirectHost == null)
        {
            return;
        }

        if (!PosStore.Current.DirectOrderView)
        {
            // Leaving direct mode discards the hosted bill, so the next switch into direct mode
            // starts a new one.
            if (_directBill != null)
            {
                DirectHost.Content = null;
                _directBill = null;
            }

            DirectHost.Visibility = Visibility.Collapsed;
            FloorPane.Visibility = Visibility.Visible;
            return;
        }

        // Direct mode hands the whole home area to one open bill.
        FloorPane.Visibility = Visibility.Collapsed;
        DirectHost.Visibility = Visibility.Visible;
        // An existing bill is kept, so repeated store changes in direct mode do not replace a bill
        // that is in progress.
        if (_directBill != null)
        {
            return;
        }

        OpenDirectBill();
    }

    /// <summary>
    /// Builds a bill on a placeholder table with number 0 in zone "Direct"; when that bill asks to
    /// close, a new one opens at once if direct mode is still on, so the host is not left empty.
    /// </summary>
    void OpenDirectBill()
    {
        var bill = new BillingView(
            new FloorTable { Number = 0, Zone = "Direct", Status = TableStatus.Blank });
        bill.CloseRequested += () =>
        {
            _directBill = null;
            DirectHost.Content = null;
            if (PosStore.Current.DirectOrderView)
            {
                OpenDirectBill();
            }
        };
        _directBill = bill;
        DirectHost.Content = bill;
    }

    void CloseRail_Click(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so parent elements do not also handle it.
        e.Handled = true;
        OrderPanelState.Close();
    }

    void CancelRow_Click(object sender, RoutedEventArgs e)
    {
        PanelOrderCancel.Ask(sender);
    }

    void HistoryFilter_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag leaves the filter as it was, but the panel is still
        // refreshed.
        if (sender is Button b && b.Tag is string filter)
        {
            _historyFilter = filter;
        }

        RefreshHistory();
    }

    /// <summary>
    /// Changes only the left padding of the floor's first ScrollViewer: 8 when collapsed and 28
    /// otherwise. Returns early when the pane has no ScrollViewer.
    /// </summary>
    void SetFloorGap(bool collapsed)
    {
        var scroller = FloorPane.Children.OfType<ScrollViewer>().FirstOrDefault();
        if (scroller == null)
        {
            return;
        }

        var p = scroller.Padding;
        scroller.Padding = new Thickness(collapsed ? 8 : 28, p.Top, p.Right, p.Bottom);
    }

    /// <summary>
    /// Pickup rows come from OpenPickupHistory; the other filters narrow the live open rows.
    /// Delivery keeps types that contain "deliver"; the default keeps types that contain "dine",
    /// blank types and rows with a table number above 0, so a "delivery" row at table 5 appears
    /// under both filters.
    /// </summary>
    void RefreshHistory()
    {
        var openRows = LiveOpenRows();
        var filtered = _historyFilter switch
        {
            "pickup" => OpenPickupHistory.Rows(),
            "delivery" => openRows.Where(r => IsType(r.Type, "deliver")),
            "kot" => openRows,
            _ => openRows.Where(r => IsType(r.Type, "dine") || string.IsNullOrWhiteSpace(r.Type) || (r.TableNo ?? 0) > 0)
        };
        var displayed = filtered.ToList();
        // ItemsSource is replaced only on the first bind or when SameDisplayed reports a different
        // set of rows; count, total and the empty state are updated on every call.
        if (HistoryList.ItemsSource == null || !OrderHistoryRow.SameDisplayed(_historyRows, displayed))
        {
            _historyRows = displayed;
            HistoryList.ItemsSource = displayed;
        }

        HistoryCount.Text = displayed.Count.ToString();
        // The total is shown with no decimals, for example a sum of 1234.6 shows as ₹1235.
        HistoryTotal.Text = $"₹{displayed.Sum(r => r.Total):0}";
        var empty = displayed.Count == 0;
        HistoryEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        HistoryBody.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        PaintHistoryFilters();
    }

    /// <summary>
    /// Joins floor tiles in Running or Printed status with open orders from SQLite whose status is
    /// running or printed in any case. Each such tile yields one row, with or without a matched
    /// order; matched order ids go into used, and the orders left over are added as rows with no
    /// tile.
    /// </summary>
    static List<OrderHistoryRow> LiveOpenRows()
    {
        var openOrders = SqliteStore.Current.LoadOpenOrders()
            .Where(o => string.Equals(o.Status, "running", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(o.Status, "printed", StringComparison.OrdinalIgnoreCase))
            .ToList();
        var rows = new List<OrderHistoryRow>();
        var used = new HashSet<int>();

        foreach (var room in PosStore.Current.Rooms)
        {
            foreach (var t in room.Tables)
            {
                if (t.Status is not (TableStatus.Running or TableStatus.Printed))
                {
                    continue;
                }

                // Tries three matches in order: the tile's nonzero OrderId against the order Id,
                // then the tile's nonzero Id against the order's TableId, then the table number
                // when exactly one open order carries it.
                var order = openOrders.FirstOrDefault(o => t.OrderId is int orderId && orderId != 0 && o.Id == orderId)
                            ?? openOrders.FirstOrDefault(o => t.Id != 0 && o.TableId == t.Id)
                            ?? OrderForSoleNumber(openOrders, t.Number);
                if (order != null)
                {
                    used.Add(order.Id);
                }

                rows.Add(PanelRow(t, order));
            }
        }

        foreach (var order in openOrders)
        {
            if (!used.Contains(order.Id))
            {
                // Open orders that no tile claimed, such as orders that share a table number with
                // another open order, still appear as rows with no table.
                rows.Add(PanelRow(null, order));
            }
        }

        // Running rows first, then by table number.
        return rows
            .OrderByDescending(r => string.Equals(r.Status, "running", StringComparison.OrdinalIgnoreCase))
            .ThenBy(r => r.TableNo ?? int.MaxValue)
            .ToList();
    }

    /// Attach an open order by table number only when exactly one open order
    /// carries that number.
    static OrderDto? OrderForSoleNumber(
        List<OrderDto> openOrders,
        int tableNo)
    {
        // A table number of zero or less never matches any order.
        if (tableNo <= 0)
        {
            return null;
        }

        OrderDto? hit = null;
        foreach (var o in openOrders)
        {
            if (o.TableNo != tableNo)
            {
                continue;
            }

            if (hit != null)
            {
                // A second order with the same number makes the match ambiguous, so nothing is
                // attached. For example, with open orders at tables 4, 4 and 7, table 4 gets null
                // and table 7 gets its order.
                return null;
            }

            hit = o;
        }

        return hit;
    }

    /// Rail rows mirror floor status so the panel and tiles stay one list.
    static OrderHistoryRow PanelRow(FloorTable? table, OrderDto? order)
    {
        // The status is trimmed and lowercased; anything other than running or printed, including
        // a missing order, takes the tile's status instead: printed when the tile is Printed,
        // running otherwise.
        var status = (order?.Status ?? "").Trim().ToLowerInvariant();
        if (status != "running" && status != "printed")
        {
            status = table?.Status == TableStatus.Printed ? "printed" : "running";
        }

        // A blank order type becomes dine_in, which sends the row to the default dine-in filter.
        var type = string.IsNullOrWhiteSpace(order?.Type) ? "dine_in" : order!.Type;
        // Order values win over tile values for id, channel and opened time. The table number
        // prefers the tile's number when it is above 0 and falls back to the order's TableNo.
        // SQLite is asked about cash on delivery only for orders whose type contains "deliver".
        return new OrderHistoryRow
        {
            Id = order?.Id ?? table?.OrderId ?? 0,
            OrderNo = order?.OrderNo ?? "",
            Status = status,
            Type = type,
            CashOnDelivery = order?.Type?.Contains("deliver", StringComparison.OrdinalIgnoreCase) == true
                             && SqliteStore.Current.IsCashOnDelivery(order.Id),
            Channel = order?.Channel ?? table?.Channel ?? "",
            Total = OrderKotAmount.Resolve(table, order),
            TableNo = (table?.Number ?? 0) > 0 ? table!.Number : order?.TableNo,
            OpenedAt = order?.OpenedAt ?? table?.OpenedAt ?? "",
            WaiterName = order?.WaiterName,
        };
    }

    /// <summary>
    /// Lowercases the type and checks for each part as a substring; the parts given here are
    /// already lowercase, and a null type becomes empty and matches none of them.
    /// </summary>
    static bool IsType(string? type, params string[] parts)
    {
        var t = (type ?? "").ToLowerInvariant();
        return parts.Any(t.Contains);
    }

    /// <summary>
    /// The button whose Tag equals the current filter gets a purple border, purple text and bold
    /// weight; the others get no border, muted text and semi-bold weight.
    /// </summary>
    void PaintHistoryFilters()
    {
        foreach (var b in new[] { FilterDine, FilterPickup, FilterDelivery, FilterKot })
        {
            var on = (b.Tag as string) == _historyFilter;
            b.BorderBrush = on ? (Brush)FindResource("BbPurple") : Brushes.Transparent;
            b.Foreground = on ? (Brush)FindResource("BbPurple") : (Brush)FindResource("BbMuted");
            b.FontWeight = on ? FontWeights.Bold : FontWeights.SemiBold;
        }
    }

    void OnIncomingChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Rebinding is posted to the dispatcher rather than run inside the collection's change
        // notification.
        Dispatcher.BeginInvoke(new Action(BindIncoming));
    }

    void BindIncoming()
    {
        // Any exception from binding is shown as text in IncomingHint instead of leaving the event
        // handler.
        try
        {
            BindIncomingCore();
        }
        catch (Exception ex)
        {
            IncomingHint.Text = ex.Message;
        }
    }

    /// Rebinds the incoming column; force undoes a manual close.
    public void RevealIncomingRail(bool force)
    {
        if (force)
        {
            _incomingRailClosed = false;
        }

        BindIncoming();
    }

    /// Bell popup opens the Home column even when the queue is empty.
    public void OpenFromBell()
    {
        _incomingRailClosed = false;
        // _bellHold keeps the empty-queue check in BindIncomingCore from collapsing the column.
        _bellHold = true;
        BindIncoming();
    }

    /// Adds a notice to the Home feed, keeping the newest twelve.
    public void PostNotice(AppNotice notice)
    {
        // The newest notice goes first, and trimming removes from the end. For example, adding a
        // thirteenth notice drops the oldest one.
        _homeNotices.Insert(0, notice);
        while (_homeNotices.Count > 12)
        {
            _homeNotices.RemoveAt(_homeNotices.Count - 1);
        }

        // Posting a notice reopens a column the user had closed.
        _incomingRailClosed = false;
        BindIncoming();
    }

    void HomeNoticeDismiss_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The notice is found through the DataContext of the element that was clicked; Remove
        // takes out the first entry equal to it.
        if (sender is not FrameworkElement { DataContext: AppNotice n })
        {
            return;
        }

        _homeNotices.Remove(n);
        BindIncoming();
    }

    /// Toggle the Home incoming column without clearing live jobs.
    public void ToggleIncomingRail()
    {
        // Collapsed state is read from the column width, which ShowIncomingColumn sets to either 0
        // or 260.
        var collapsed = IncomingColumn.Width.Value <= 0;
        if (collapsed)
        {
            RevealIncomingRail(true);
            return;
        }

        _incomingRailClosed = true;
        ShowIncomingColumn(false);
    }

    void BindIncomingCore()
    {
        // Every bind first slides the incoming panel away.
        SlideIncoming(false);
        var count = PosStore.Current.Incoming.Count;
        // Only growth reopens a closed column: a count going from 2 to 3 clears the flag, but
        // going from 3 to 2 does not.
        if (count > _incomingCount)
        {
            // New jobs earn the column back after a manual close.
            _incomingRailClosed = false;
        }

        _incomingCount = count;
        var hasNotices = _homeNotices.Count > 0;
        // With no jobs, no notices and no bell hold, the column collapses and the manual-close
        // flag is reset, so the next job shows the column again.
        if (count == 0 && !hasNotices && !_bellHold)
        {
            _incomingRailClosed = false;
            ShowIncomingColumn(false);
            return;
        }

        if (_incomingRailClosed)
        {
            ShowIncomingColumn(false);
            return;
        }

        BindIncomingDock();
        // Clearing ItemsSource and binding a copy means later changes to _homeNotices do not touch
        // the list that is on screen.
        HomeNoticeList.ItemsSource = null;
        HomeNoticeList.ItemsSource = _homeNotices.ToList();
        if (count == 0)
        {
            // With an empty queue, the dock's empty placeholder stays hidden while notices are
            // present.
            IncomingDockEmpty.Visibility =
                hasNotices ? Visibility.Collapsed : Visibility.Visible;
        }

        // Replaces the title that BindIncomingDock has just set, on every path that shows the
        // column.
        IncomingDockTitle.Text = Loc.T("notifications");
        ShowIncomingColumn(true);
    }

    void ShowIncomingColumn(bool show)
    {
        // The column is 260 pixels wide when shown and 0 when hidden.
        IncomingColumn.Width = new GridLength(show ? 260 : 0);
        IncomingHome.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Card model for one incoming order. ItemsVisibility is derived from Expanded and raises no
    /// change notice, so expanding a card rebuilds the rows; Hits is observable so search results
    /// can change in place.
    /// </summary>
    sealed class IncomingDockRow
    {
        public int Id { get; set; }
        public string TableText { get; set; } = "";
        public string TotalText { get; set; } = "";
        public List<IncomingDockItem> Items { get; } = new();
        public bool Expanded { get; set; }
        public string Find { get; set; } = "";
        public ObservableCollection<IncomingDockHit> Hits { get; } = new();
        public Visibility ItemsVisibility => Expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One grouped line on an incoming card; MinusKey and PlusKey are "orderId:lineId:direction"
    /// tags that ChangeIncomingFromTag reads.
    /// </summary>
    sealed class IncomingDockItem
    {
        public string Name { get; set; } = "";
        public string Note { get; set; } = "";
        public string Qty { get; set; } = "";
        public string MinusKey { get; set; } = "";
        public string PlusKey { get; set; } = "";
        public Visibility NoteVisibility =>
            string.IsNullOrWhiteSpace(Note) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// One search suggestion; AddKey is an "orderId:menuItemId" tag that IncomingDockAdd_Click
    /// reads.
    /// </summary>
    sealed class IncomingDockHit
    {
        public string Label { get; set; } = "";
        public string AddKey { get; set; } = "";
    }

    void BindIncomingDock()
    {
        var jobs = PosStore.Current.Incoming;
        // Expanded ids for orders that have left the queue are dropped, so the set only holds
        // cards that are still shown.
        var live = jobs.Select(order => order.Id).ToHashSet();
        foreach (var gone in _incomingCards.Where(id => !live.Contains(id)).ToList())
        {
            _incomingCards.Remove(gone);
        }

        IncomingDockList.ItemsSource = null;
        IncomingDockList.ItemsSource = jobs.Select(order =>
        {
            var expanded = _incomingCards.Contains(order.Id);
            _incomingFind.TryGetValue(order.Id, out var find);
            // Cards are named by table label when TableNo is above 0, otherwise by order type,
            // with a QR suffix for orders whose channel PosStore.IsDmenu accepts.
            var name = order.TableNo is > 0
                ? Loc.TableLabel(order.TableNo)
                : Loc.OrderType(order.Type);
            if (PosStore.IsDmenu(order.Channel))
            {
                name += " · " + Loc.T("qr_order");
            }

            // Running or printed orders only list their held lines.
            var editable = order.Status is "running" or "printed";
            var amount = 0m;
            var lines = new List<(int i, OrderLineDto line)>();
            for (var i = 0; i < order.Items.Count; i++)
            {
                var line = order.Items[i];
                if (editable && !string.Equals(line.KitchenStatus, "held", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                lines.Add((i, line));
                amount += line.Price * line.Qty;
            }

            var row = new IncomingDockRow
            {
                Id = order.Id,
                TableText = name,
                TotalText = "₹" + amount.ToString("0"),
                Expanded = expanded,
                Find = find ?? "",
            };
            // Lines that share item, variant and note are merged into one row: quantities are
            // summed and the first non-blank note is shown. For example, two held lines of the
            // same item with quantities 1 and 2 show as one row with quantity 3.
            foreach (var group in lines.GroupBy(entry => HeldLineKey(entry.line)))
            {
                var first = group.First().line;
                var itemName =
                    string.IsNullOrWhiteSpace(first.VariantName)
                        ? first.Name
                        : $"{first.Name} · {first.VariantName}";
                var qty = group.Sum(entry => entry.line.Qty);
                var note = group
                    .Select(entry => entry.line.Note)
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "";
                // Both keys carry the Id of the group's last line, which ChangeIncomingFromTag
                // passes as the second argument of ChangeIncomingQty.
                var lineIndex = group.Last().line.Id;
                row.Items.Add(new IncomingDockItem
                {
                    Name = itemName,
                    Note = note,
                    Qty = qty.ToString(),
                    MinusKey = $"{order.Id}:{lineIndex}:-1",
                    PlusKey = $"{order.Id}:{lineIndex}:1",
                });
            }
            // Restores the suggestions for any search text saved for this order.
            FillIncomingHits(row, row.Find);
            return row;
        }).ToList();

        IncomingDockEmpty.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The title shows the queue size when it is above 0, for example "… · 3".
        IncomingDockTitle.Text = Loc.T("dmenu_orders") + (jobs.Count > 0 ? " · " + jobs.Count : "");
    }

    /// <summary>
    /// Clears the hits, then adds up to six menu items that match the query by code or by a
    /// case-insensitive part of the shown name. Inactive items, live items, live combos and combos
    /// are skipped, and a blank query leaves the list empty.
    /// </summary>
    static void FillIncomingHits(IncomingDockRow row, string query)
    {
        row.Hits.Clear();
        var q = (query ?? "").Trim();
        if (q.Length == 0)
        {
            return;
        }

        foreach (var item in PosStore.Current.Menu)
        {
            // The limit is checked before each item, so the scan stops as soon as six hits are
            // found.
            if (row.Hits.Count >= 6)
            {
                break;
            }

            if (!item.IsActive || item.IsLive || item.IsLiveCombo || item.IsCombo)
            {
                continue;
            }

            var label = item.ShownName ?? "";
            if (!item.MatchesCode(q)
                && label.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            row.Hits.Add(new IncomingDockHit
            {
                Label = item.Code > 0 ? item.CodeText + "  " + label : label,
                AddKey = $"{row.Id}:{item.Id}",
            });
        }
    }

    void IncomingDockClose_Click(object sender, RoutedEventArgs e)
    {
        // Keeps the queue; reopening restores the list.
        _incomingRailClosed = true;
        // Clearing the bell hold means an empty queue with no notices stays collapsed on the next
        // bind, even if the closed flag is reset later.
        _bellHold = false;
        ShowIncomingColumn(false);
    }

    void IncomingDockView_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDockOrderId(sender, out var id))
        {
            return;
        }

        // HashSet.Add returns false when the id is already present, so a second click collapses
        // the card.
        if (!_incomingCards.Add(id))
        {
            _incomingCards.Remove(id);
        }

        // Rebuilds only the dock cards; the column's visibility is not changed.
        BindIncomingDock();
    }

    /// <summary>
    /// Minus and plus share one handler; the direction comes from the button's tag.
    /// </summary>
    void IncomingDockMinus_Click(object sender, RoutedEventArgs e) =>
        ChangeIncomingFromTag(sender);

    void IncomingDockPlus_Click(object sender, RoutedEventArgs e) =>
        ChangeIncomingFromTag(sender);

    /// <summary>
    /// A missing variant id counts as 0, and variant name and note are trimmed, so notes that
    /// differ only in outer spaces group together.
    /// </summary>
    static string HeldLineKey(OrderLineDto line) =>
        $"{line.ItemId}|{line.VariantId ?? 0}|{(line.VariantName ?? "").Trim()}|{(line.Note ?? "").Trim()}";

    void ChangeIncomingFromTag(object sender)
    {
        if (sender is not FrameworkElement { Tag: string tag })
        {
            return;
        }

        var parts = tag.Split(':');
        // The tag must be exactly three integers separated by colons; anything else is ignored.
        if (parts.Length != 3 || !int.TryParse(parts[0], out var id)
            || !int.TryParse(parts[1], out var index) || !int.TryParse(parts[2], out var direction))
        {
            return;
        }

        if (direction == 0)
        {
            return;
        }

        try
        {
            // Any nonzero direction is reduced to one step, so a tag ending in -3 acts as -1.
            PosStore.Current.ChangeIncomingQty(id, index, direction > 0 ? 1 : -1);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Rebinds whether the change worked or failed, so the card matches the store.
        BindIncoming();
    }

    void IncomingDockFind_Changed(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox { DataContext: IncomingDockRow row } box)
        {
            return;
        }

        var find = box.Text ?? "";
        // The text is saved by order id and only this row's observable hits are refilled; no
        // rebind happens while typing.
        _incomingFind[row.Id] = find;
        FillIncomingHits(row, find);
    }

    void IncomingDockAdd_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag })
        {
            return;
        }

        var parts = tag.Split(':');
        // The tag must be exactly two integers: order id then menu item id.
        if (parts.Length != 2 || !int.TryParse(parts[0], out var id)
            || !int.TryParse(parts[1], out var itemId))
        {
            return;
        }

        try
        {
            PosStore.Current.AddIncomingMenuItem(id, itemId);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        BindIncoming();
    }

    void IncomingDockAccept_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDockOrderId(sender, out var id))
        {
            return;
        }

        try
        {
            // Accepts the order shown on this card; errors are shown in an alert and the column is
            // rebound either way.
            PosStore.Current.AcceptIncoming(id);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        BindIncoming();
    }

    void IncomingDockReject_Click(object sender, RoutedEventArgs e)
    {
        if (!TryDockOrderId(sender, out var id))
        {
            return;
        }

        try
        {
            // Rejects the order shown on this card; as with accept, the column is rebound after
            // success or failure.
            PosStore.Current.RejectIncoming(id);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        BindIncoming();
    }

    /// <summary>
    /// Converts the button's Tag to an order id; a missing tag, a failed conversion and an id of 0
    /// all return false.
    /// </summary>
    static bool TryDockOrderId(object sender, out int id)
    {
        id = 0;
        if (sender is not FrameworkElement { Tag: { } tag })
        {
            return false;
        }

        try
        {
            id = Convert.ToInt32(tag);
        }
        catch
        {
            return false;
        }

        return id != 0;
    }

    void SlideIncoming(bool show)
    {
        // Returns early when the requested state and the panel's visibility already agree, so
        // repeated hide calls do not restart the animation.
        if (show == _incomingOpen && IncomingPanel.Visibility == (show ? Visibility.Visible : Visibility.Collapsed))
        {
            return;
        }

        _incomingOpen = show;
        if (show)
        {
            IncomingPanel.Visibility = Visibility.Visible;
            // Showing makes the panel visible first, then slides it down from -160 to 0 over 280
            // ms with ease-out.
            var open = new System.Windows.Media.Animation.DoubleAnimation(-160, 0, TimeSpan.FromMilliseconds(280))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            IncomingSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, open);
            return;
        }

        var close = new System.Windows.Media.Animation.DoubleAnimation(0, -160, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };
        close.Completed += (_, _) =>
        {
            // The panel collapses only if no show was requested while the 200 ms slide-up ran, so
            // a quick hide then show leaves it visible.
            if (!_incomingOpen)
            {
                IncomingPanel.Visibility = Visibility.Collapsed;
            }
        };
        IncomingSlide.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, close);
    }

    void AcceptIncoming_Click(object sender, RoutedEventArgs e)
    {
        // Accepts the front job of the queue.
        var order = PosStore.Current.Incoming.FirstOrDefault();
        if (order == null)
        {
            return;
        }

        try
        {
            var warning = PosStore.Current.AcceptIncoming(order.Id);
            IncomingHint.Text = warning ?? "";
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        BindIncoming();
    }

    void RejectIncoming_Click(object sender, RoutedEventArgs e)
    {
        var order = PosStore.Current.Incoming.FirstOrDefault();
        if (order == null)
        {
            return;
        }

        try
        {
            // The hint is cleared only when the reject succeeds.
            PosStore.Current.RejectIncoming(order.Id);
            IncomingHint.Text = "";
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        BindIncoming();
    }

    /// <summary>
    /// Lets other views raise OpenTableRequested as if a tile had been clicked.
    /// </summary>
    public void RequestOpen(FloorTable table) => OpenTableRequested?.Invoke(table);

    public void FocusTable(FloorTable table)
    {
        // Waits until Loaded priority so the tiles exist in the visual tree before the search
        // starts.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => TryFocusTable(table)));
    }

    void TryFocusTable(FloorTable table, int attempt = 0)
    {
        // A table number of 0, as on the direct-mode placeholder, is never focused.
        if (table == null || table.Number == 0)
        {
            return;
        }

        foreach (var tile in FindVisualChildren<TableTile>(this))
        {
            // Matches the same instance, or a tile with the same number and zone.
            if (tile.DataContext is FloorTable t
                && (ReferenceEquals(t, table) || (t.Number == table.Number && t.Zone == table.Zone)))
            {
                tile.FocusTile();
                return;
            }
        }

        // Retries at ContextIdle priority up to eight more times, so the first try plus eight
        // retries make nine searches before it gives up.
        if (attempt < 8)
        {
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() => TryFocusTable(table, attempt + 1)));
        }
    }

    /// <summary>
    /// Walks the visual tree depth first and yields lazily; matches nested inside a match are
    /// returned as well.
    /// </summary>
    static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
        where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// True while the settings panel is shown.
    public bool LayoutEditing => SettingsPanel.Visibility == Visibility.Visible;

    /// Back: close the settings view first and stay on the home tables view.
    public bool CloseSettingsIfOpen()
    {
        if (SettingsPanel.Visibility != Visibility.Visible)
        {
            return false;
        }

        SettingsPanel.Visibility = Visibility.Collapsed;
        return true;
    }

    public void ToggleSettings()
    {
        SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    void CancelSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsPanel.Visibility = Visibility.Collapsed;
    }

    void OpenTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: FloorTable table })
        {
            OpenTableRequested?.Invoke(table);
        }
    }

    async void AddSection_Click(object sender, RoutedEventArgs e)
    {
        // A blank name shows an alert and adds nothing. A table count or column count that is not
        // a number, or is below 1, becomes 8.
        var name = SectionNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            AppAlert.Show(Loc.T("enter_section_name"), Loc.T("add_section"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!int.TryParse(TableCountBox.Text, out var tableCount) || tableCount < 1)
        {
            tableCount = 8;
        }

        if (!int.TryParse(ColsBox.Text, out var cols) || cols < 1)
        {
            cols = 8;
        }

        try
        {
            // The fields are reset and the settings panel closes only after the store call
            // succeeds; failures are shown in an alert, so this async void handler does not raise
            // them.
            await PosStore.Current.AddSectionAsync(name, tableCount, cols, NumberContinue.IsChecked == true);
            SectionNameBox.Text = "";
            NumberStartOne.IsChecked = true;
            SettingsPanel.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void EditSection_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: RoomSection room })
        {
            return;
        }

        // Remembers the section, draws its tables, shows the overlay and selects the name text for
        // quick retyping.
        _editingSection = room;
        SectionNameEdit.Text = room.Name;
        RenderSectionBoxes();
        SectionEditOverlay.Visibility = Visibility.Visible;
        SectionNameEdit.Focus();
        SectionNameEdit.SelectAll();
    }

    void CloseSectionEdit_Click(object sender, RoutedEventArgs e)
    {
        _editingSection = null;
        SectionEditOverlay.Visibility = Visibility.Collapsed;
    }

    async void SaveSectionEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_editingSection == null)
        {
            return;
        }

        try
        {
            // The overlay closes only when the rename succeeds; on failure it stays open with the
            // text the user typed.
            await PosStore.Current.RenameSectionAsync(_editingSection, SectionNameEdit.Text);
            CloseSectionEdit_Click(sender, e);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("edit_section"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void RenderSectionBoxes()
    {
        var room = _editingSection;
        if (room == null)
        {
            return;
        }

        // With waiting on, the card is 620 wide and shows list rows with capacity boxes; with
        // waiting off, it is 520 wide and shows number squares. Each layout ends with an add
        // control.
        var waiting = PosStore.Current.WaitingEnabled;
        if (SectionEditCard != null)
        {
            SectionEditCard.Width = waiting ? 620 : 520;
        }

        SectionTableBoxes.Visibility = waiting ? Visibility.Collapsed : Visibility.Visible;
        SectionTableList.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        if (waiting)
        {
            SectionTableList.Children.Clear();
            foreach (var table in room.Tables)
            {
                SectionTableList.Children.Add(MakeTableListRow(table));
            }

            SectionTableList.Children.Add(MakeListAddRow());
            return;
        }

        SectionTableBoxes.Children.Clear();
        foreach (var table in room.Tables)
        {
            SectionTableBoxes.Children.Add(MakeTableSquare(table));
        }

        SectionTableBoxes.Children.Add(MakeAddSquare());
    }

    /// <summary>
    /// Builds one list row: remove and add buttons plus the table label on the left, and a capacity
    /// box on the right that shows 4 when the table has no seat count and saves on lost focus.
    /// </summary>
    UIElement MakeTableListRow(FloorTable table)
    {
        var label = new TextBlock
        {
            Text = Loc.T("table_n", table.Number),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("BbPurple"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 10, 0),
        };
        var capacity = new TextBox
        {
            Style = TryFindResource("FieldBox") as Style,
            Width = 88,
            Text = (table.Seats > 0 ? table.Seats : 4).ToString(),
            Tag = table,
        };
        // Blocks typed input that contains any non-digit; deleting is not affected.
        capacity.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(c => !char.IsDigit(c));
        DataObject.AddPastingHandler(capacity, CapacityPaste);
        capacity.LostFocus += (_, _) => SaveRowCapacity(table, capacity);
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("table_capacity"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("BbMuted"),
            Margin = new Thickness(0, 0, 0, 4),
        });
        stack.Children.Add(capacity);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Minus removes this table, while plus adds a new table numbered by NextTableNumber rather
        // than one placed after this row.
        var minus = MakeListRoundButton("−", Hex("#B91C1C"), Brushes.White,
            Loc.T("fewer_tables"));
        minus.Click += (_, _) => RemoveEditingTable(table);
        var plus = MakeListRoundButton("+", (Brush)FindResource("BbPurple"), Brushes.White,
            Loc.T("more_tables"));
        plus.Click += (_, _) => AddEditingTable();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        minus.Margin = new Thickness(0, 0, 6, 0);
        plus.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(minus);
        actions.Children.Add(plus);
        actions.Children.Add(label);
        Grid.SetColumn(actions, 0);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(actions);
        grid.Children.Add(stack);
        var row = new Border
        {
            Background = Hex("#F7FAFF"),
            BorderBrush = Hex("#C5D8F6"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid,
        };
        return row;
    }

    UIElement MakeListAddRow()
    {
        var button = new Button
        {
            Content = "+",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Height = 44,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.White,
            Foreground = (Brush)FindResource("BbPurple"),
            BorderBrush = (Brush)FindResource("BbPurple"),
            BorderThickness = new Thickness(1.5),
            ToolTip = Loc.T("more_tables"),
            Template = SquareTemplate(),
        };
        button.Click += (_, _) => AddEditingTable();
        return button;
    }

    Button MakeListRoundButton(string text, Brush background, Brush foreground, string tip)
    {
        var button = new Button
        {
            Content = text,
            Width = 26,
            Height = 26,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Background = background,
            Foreground = foreground,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            ToolTip = tip,
            Template = CircleTemplate(),
        };
        return button;
    }

    static void CapacityPaste(object sender, DataObjectPastingEventArgs e)
    {
        // Cancels a paste unless the data has text made only of digits.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text)
            || (e.SourceDataObject.GetData(DataFormats.Text) as string ?? "").Any(c => !char.IsDigit(c)))
        {
            e.CancelCommand();
        }
    }

    void SaveRowCapacity(FloorTable table, TextBox box)
    {
        // A value that is not a number or is below 1 is replaced by the stored seat count, or 4
        // when there is none, and nothing is saved.
        if (!int.TryParse(box.Text.Trim(), out var tableSeats) || tableSeats < 1)
        {
            box.Text = (table.Seats > 0 ? table.Seats : 4).ToString();
            return;
        }

        try
        {
            PosStore.Current.SetTableSeats(table, tableSeats);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("edit_section"), MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a failed save, the box goes back to the stored value so it does not show a
            // count the store refused.
            box.Text = (table.Seats > 0 ? table.Seats : 4).ToString();
        }
    }

    /// <summary>
    /// A 56-pixel square with the table number, plus a remove button pinned to its top-right
    /// corner.
    /// </summary>
    UIElement MakeTableSquare(FloorTable table)
    {
        var inner = new Grid { Width = 56, Height = 56 };
        inner.Children.Add(new TextBlock
        {
            Text = table.Number.ToString(),
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("BbPurple"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        inner.Children.Add(MakeMinus(table));
        var border = new Border
        {
            Width = 56,
            Height = 56,
            Margin = new Thickness(10, 12, 8, 6),
            CornerRadius = new CornerRadius(12),
            Background = Hex("#E3EEFF"),
            BorderBrush = Hex("#C5D8F6"),
            BorderThickness = new Thickness(1.5),
            Child = inner,
        };
        return border;
    }

    Button MakeAddSquare()
    {
        var button = new Button
        {
            Width = 56,
            Height = 56,
            Margin = new Thickness(10, 12, 8, 6),
            Content = "+",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.White,
            Foreground = (Brush)FindResource("BbPurple"),
            BorderBrush = (Brush)FindResource("BbPurple"),
            BorderThickness = new Thickness(1.5),
            ToolTip = Loc.T("more_tables"),
            Template = SquareTemplate(),
        };
        button.Click += (_, _) => AddEditingTable();
        return button;
    }

    /// <summary>
    /// The negative top and right margins push the button 10 pixels past the square's corner, so it
    /// sits on the edge.
    /// </summary>
    Button MakeMinus(FloorTable table)
    {
        var button = new Button
        {
            Content = "−",
            Width = 22,
            Height = 22,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -10, -10, 0),
            Background = Hex("#B91C1C"),
            Foreground = Brushes.White,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(2),
            ToolTip = Loc.T("fewer_tables"),
            Template = CircleTemplate(),
        };
        button.Click += (_, _) => RemoveEditingTable(table);
        return button;
    }

    void AddEditingTable()
    {
        if (_editingSection == null)
        {
            return;
        }

        try
        {
            // The new table gets NextTableNumber for this section, and the overlay is redrawn only
            // if the store accepts it.
            PosStore.Current.AddSectionTable(_editingSection, NextTableNumber(_editingSection));
            RenderSectionBoxes();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("edit_section"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void RemoveEditingTable(FloorTable table)
    {
        if (_editingSection == null)
        {
            return;
        }

        try
        {
            // The overlay is redrawn only after a successful removal; errors are shown in an
            // alert.
            PosStore.Current.RemoveSectionTable(_editingSection, table);
            RenderSectionBoxes();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("edit_section"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A bare button template: a border that takes the button's background, border brush and
    /// thickness, a fixed radius of 9, and centred content.
    /// </summary>
    static ControlTemplate CircleTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    /// <summary>
    /// Same as CircleTemplate but with a radius of 10, used for the add controls.
    /// </summary>
    static ControlTemplate SquareTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    static SolidColorBrush Hex(string color)
    {
        // Freezing makes the brush read-only, so it can be shared; an unparseable colour string
        // throws from ConvertFromString.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns one more than the highest number in the section, and at least 1. For example, {3, 5}
    /// gives 6, an empty section gives 1, and {-2} gives -1, which is lifted to 1.
    /// </summary>
    static int NextTableNumber(RoomSection room)
    {
        var taken = room.Tables.Select(t => t.Number).ToHashSet();
        var next = taken.DefaultIfEmpty(0).Max() + 1;
        while (next < 1)
        {
            next = 1;
        }

        // Steps past numbers already taken, which can only happen after the lift to 1.
        while (taken.Contains(next))
        {
            next++;
        }

        return next;
    }

    void ModalRemove_Click(object sender, RoutedEventArgs e)
    {
        if (_editingSection == null)
        {
            return;
        }

        // Only an explicit Yes removes the section.
        if (AppAlert.Show(
                Loc.T("remove_section_q"),
                Loc.T("remove_section"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The overlay closes only when removal succeeds.
            PosStore.Current.RemoveSection(_editingSection);
            CloseSectionEdit_Click(sender, e);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("remove_section"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// Returns true when the tap was consumed as a layout edit.
    public async Task<bool> TryEditLayoutAsync(FloorTable table)
    {
        // Taps are consumed only while the settings panel is shown and only for tables with a
        // positive number; otherwise false lets the caller treat the tap as usual.
        if (!LayoutEditing || table.Number <= 0)
        {
            return false;
        }

        var value = Prompt(Loc.T("rename_table"), table.Number.ToString());
        if (value == null)
        {
            // Cancelling the prompt still counts as handled, so the tap does not also open the
            // table.
            return true;
        }

        // Text that is not an integer, including an empty answer, shows an alert and renames
        // nothing.
        if (!int.TryParse(value, out var newNumber))
        {
            AppAlert.Show(Loc.T("table_number_invalid"), Loc.T("rename_table"), MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        try
        {
            await PosStore.Current.RenameTableAsync(table, newNumber);
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, Loc.T("rename_table"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        return true;
    }

    /// <summary>
    /// Shows a modal dialog owned by the main window. Enter or Save sets DialogResult to true,
    /// which closes it and returns the trimmed text; any other close returns null.
    /// </summary>
    static string? Prompt(string title, string value)
    {
        var window = new Window
        {
            Title = title,
            Width = 360,
            Height = 170,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = Application.Current.MainWindow,
        };

        var box = new TextBox
        {
            Style = Application.Current.FindResource("FieldBox") as Style,
            Margin = new Thickness(16),
            Text = value,
        };

        Button saveButton = new()
        {
            Content = Loc.T("save"),
            Style = Application.Current.FindResource("PrimaryButton") as Style,
            Margin = new Thickness(16, 0, 16, 16),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        saveButton.Click += (_, _) =>
        {
            window.DialogResult = true;
        };
        box.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Return)
            {
                return;
            }

            window.DialogResult = true;
            e.Handled = true;
        };

        var stack = new StackPanel();
        stack.Children.Add(box);
        stack.Children.Add(saveButton);
        window.Content = stack;
        window.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        return window.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
