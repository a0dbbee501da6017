using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

/// <summary>POS side panel — history list with type filters.</summary>
public partial class OpenOrderPanel : System.Windows.Controls.UserControl
{
    /// <summary>Raised with the id of the order picked from the list.</summary>
    public event Action<int>? OrderPicked;

    private string _historyFilter = "dine_in";

    /// <summary>Ticks the elapsed time shown on each row.</summary>
    private readonly DispatcherTimer _elapsedClock =
        new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Last list bound into HistoryList — a fresh ItemsSource clears its scroll
    /// viewer, so the panel only rebinds when the rows actually change.
    /// </summary>
    private List<OrderHistoryRow> _historyRows = new();

    public OpenOrderPanel()
    {
        InitializeComponent();
        _elapsedClock.Tick += (_, _) =>
        {
            // Only the bound rows tick, so the rows kept after a skipped rebind stay the ones
            // shown on screen.
            foreach (var row in _historyRows) row.TickElapsed();
        };
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a repeated Loaded from subscribing twice, which would
            // refresh twice per store change.
            PosStore.Current.Changed -= OnStoreChanged;
            PosStore.Current.Changed += OnStoreChanged;
            Refresh();
            _elapsedClock.Start();
        };
        Unloaded += (_, _) =>
        {
            _elapsedClock.Stop();
            PosStore.Current.Changed -= OnStoreChanged;
        };
        OrderRail.Attach(
            lifetime: this,
            layout: () => Parent as Grid,
            column: () => Grid.GetColumn(this),
            slide: PanelTranslation);
    }

    private void CloseRail_Click(object sender, RoutedEventArgs e)
    {
        // The button wires both Click and PreviewMouseLeftButtonDown to this handler. Marking the
        // event handled on the preview stops the press from going any further.
        e.Handled = true;
        OrderPanelState.Close();
    }

    private void OnStoreChanged() => Refresh();

    // --- Cancel from the panel rows --------------------------------------

    /// <summary>Trash button on a panel order row.</summary>
    private void CancelRow_Click(object sender, RoutedEventArgs e)
    {
        PanelOrderCancel.Ask(sender);
    }

    // --- History filter --------------------------------------------------

    /// <summary>
    /// Row pick — raises OrderPicked; closing the panel is the caller's job.
    /// </summary>
    private void HistoryList_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on a row's own buttons are not row picks.
        if (FindParent<Button>(e.OriginalSource as DependencyObject) is not null) return;
        var item = FindParent<ListBoxItem>(e.OriginalSource as DependencyObject);
        // Rows with Id 0 are blank table cards with no order behind them, so there is nothing to
        // open.
        if (item?.DataContext is not OrderHistoryRow row || row.Id == 0) return;
        OrderPicked?.Invoke(row.Id);
    }

    private static T? FindParent<T>(DependencyObject? node) where T : DependencyObject
    {
        for (; node is not null; node = VisualTreeHelper.GetParent(node))
            if (node is T typed) return typed;
        return null;
    }

    private void HistoryFilter_Click(object sender, RoutedEventArgs e)
    {
        // A sender without a string Tag leaves the current filter unchanged and only refreshes.
        if (sender is Button b && b.Tag is string t) _historyFilter = t;
        Refresh();
    }

    public void ShowKind(string filter)
    {
        // A blank kind resets the panel to the dine tab.
        _historyFilter = string.IsNullOrWhiteSpace(filter) ? "dine_in" : filter;
        Refresh();
    }

    private void Refresh()
    {
        // dine list  = live orders of dine type, without a type, or on a table
        // pickup     = open counter orders
        // delivery   = live orders of delivery type
        // kot        = every live order
        var source = _historyFilter == "pickup"
            ? PickupRows()
            : LiveOpenRows();

        // Any filter value other than pickup, delivery or kot falls to the dine list. Dine keeps
        // untyped orders and any order on a table, even if it has another type.
        IEnumerable<OrderHistoryRow> rows = _historyFilter switch
        {
            "pickup" => source,
            "delivery" => source.Where(r => IsType(r.Type, "deliver")),
            "kot" => source,
            _ => source.Where(r =>
                IsType(r.Type, "dine") || string.IsNullOrWhiteSpace(r.Type) || r.TableNo > 0),
        };
        var list = rows.ToList();

        // Rebind only when the filtered list changed — a fresh ItemsSource
        // would send the list back to the scroll top.
        if (HistoryList.ItemsSource is null
            || !OrderHistoryRow.SameDisplayed(_historyRows, list))
        {
            _historyRows = list;
            HistoryList.ItemsSource = list;
        }
        HistoryCount.Text = list.Count.ToString();
        HistoryTotal.Text = $"₹{list.Sum(r => r.Total):0}";

        // Exactly one of the empty message and the list is ever visible.
        var empty = list.Count == 0;
        HistoryEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        HistoryBody.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;

        // The tab whose Tag equals the current filter is highlighted. A filter matching no Tag
        // leaves every tab unhighlighted.
        foreach (var tab in new[] { FilterDine, FilterPickup, FilterDelivery, FilterKot })
        {
            var on = tab.Tag as string == _historyFilter;
            tab.BorderBrush = on ? (Brush)FindResource("BbPurple") : Brushes.Transparent;
            tab.Foreground = on ? (Brush)FindResource("BbPurple") : (Brush)FindResource("BbMuted");
            tab.FontWeight = on ? FontWeights.Bold : FontWeights.SemiBold;
        }
    }

    private static List<OrderHistoryRow> PickupRows() => OpenPickupHistory.Rows();

    /// <summary>
    /// Every order still on a live table bill (or freshly opened, bill not yet
    /// printed), blank cards included — running first, lowest table number first.
    /// </summary>
    private static List<OrderHistoryRow> LiveOpenRows()
    {
        var openOrders = SqliteStore.Current.LoadOpenOrders()
            .Where(o => string.Equals(o.Status, "running", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(o.Status, "printed", StringComparison.OrdinalIgnoreCase))
            .ToList();

        var rows = new List<OrderHistoryRow>();
        var seenIds = new HashSet<int>();

        foreach (var room in PosStore.Current.Rooms)
        {
            foreach (var table in room.Tables)
            {
                if (table.Status is not (TableStatus.Running or TableStatus.Printed)) continue;
                // Resolution order is the table's OrderId, then an open order carrying this
                // table's Id, then a table number held by exactly one open order. A table with
                // none of these still gets a blank row, and its Id falls back to the table's
                // OrderId or 0.
                var order = openOrders.FirstOrDefault(o => table.OrderId is not null and not 0 && o.Id == table.OrderId)
                            ?? openOrders.FirstOrDefault(o => table.Id != 0 && o.TableId == table.Id)
                            ?? OrderForSoleNumber(openOrders, table.Number);
                // Matched orders are remembered so the sweep below does not list them a second
                // time as tableless rows.
                if (order is not null) seenIds.Add(order.Id);
                rows.Add(PanelRow(table, order));
            }
        }

        // Running or printed orders that no live table claims still appear, with no table
        // attached.
        foreach (var order in openOrders.Where(o => !seenIds.Contains(o.Id)))
            rows.Add(PanelRow(null, order));

        // Running rows sort before printed ones. Rows with no table number use int.MaxValue, so
        // they sit after every numbered table.
        return rows.OrderByDescending(r => string.Equals(r.Status, "running", StringComparison.OrdinalIgnoreCase))
            .ThenBy(r => r.TableNo ?? int.MaxValue)
            .ToList();
    }

    /// <summary>Fallback when the table lost its OrderId: match only unique open rows.</summary>
    private static OrderDto? OrderForSoleNumber(List<OrderDto> openOrders, int tableNo)
    {
        // Zero or negative table numbers are never matched, which keeps counter orders without a
        // table from being claimed.
        if (tableNo <= 0) return null;
        OrderDto? match = null;
        foreach (var order in openOrders)
        {
            if (order.TableNo != tableNo) continue;
            // Two open orders sharing this table number give no answer, so a guess cannot attach
            // the wrong bill to the table.
            if (match is not null) return null; // ambiguous
            match = order;
        }
        return match;
    }

    private static OrderHistoryRow PanelRow(FloorTable? table, OrderDto? order)
    {
        var status = (order?.Status ?? "").Trim().ToLowerInvariant();
        // Any status other than running or printed, including a missing order, is taken from the
        // table card. A table marked Printed gives "printed"; anything else defaults to "running".
        if (status is not ("running" or "printed"))
            status = table?.Status == TableStatus.Printed ? "printed" : "running";

        return new OrderHistoryRow
        {
            Id = order?.Id ?? table?.OrderId ?? 0,
            OrderNo = order?.OrderNo ?? "",
            Status = status,
            Type = string.IsNullOrWhiteSpace(order?.Type) ? "dine_in" : order!.Type,
            CashOnDelivery = order?.Type?.Contains("deliver", StringComparison.OrdinalIgnoreCase) == true
                             && SqliteStore.Current.IsCashOnDelivery(order.Id),
            Channel = order?.Channel ?? table?.Channel ?? "",
            Total = OrderKotAmount.Resolve(table, order),
            TableNo = (table?.Number ?? 0) > 0 ? table!.Number : order?.TableNo,
            OpenedAt = order?.OpenedAt ?? table?.OpenedAt ?? "",
            WaiterName = order?.WaiterName,
        };
    }

    private static bool IsType(string? type, params string[] parts)
    {
        var t = (type ?? "").ToLowerInvariant();
        // Matching is a lowercase substring test, so "deliver" matches both "delivery" and
        // "home_delivery".
        return parts.Any(t.Contains);
    }
}

/// <summary>Pickup tickets that are still open — not yet printed, or printed awaiting payment.</summary>
internal static class OpenPickupHistory
{
    public static List<OrderHistoryRow> Rows() =>
        SqliteStore.Current.LoadOpenCounterOrders()
            .Select(order => new OrderHistoryRow
            {
                Id = order.Id,
                OrderNo = order.OrderNo ?? "",
                Status = (order.Status ?? "").Trim().ToLowerInvariant(),
                Type = string.IsNullOrWhiteSpace(order.Type) ? "pickup" : order.Type,
                Channel = order.Channel ?? "",
                Total = order.Total > 0 ? order.Total : OrderKotAmount.Resolve(order, order.Id),
                TableNo = order.TableNo,
                OpenedAt = order.OpenedAt ?? "",
                WaiterName = order.WaiterName,
                CaptainCode = order.CaptainCode,
            })
            .ToList();
}

/// <summary>
/// The money behind a panel row — the order's own lines, else the table
/// card's amount, else the lines of the stored order.
/// </summary>
internal static class OrderKotAmount
{
    public static decimal Resolve(OrderDto? order, int orderId = 0)
    {
        // Order lines in memory win. For example, two lines at 120 × 2 and 60 × 1 give 300.
        if (order?.Items is { Count: > 0 })
            return order.Items.Sum(item => item.Price * item.Qty);
        var id = order?.Id is int ownId and not 0 ? ownId : orderId;
        // With no usable id there is nothing to look up, so the amount is 0.
        if (id == 0) return 0m;
        // A table card's amount wins over the stored lines.
        var table = PosStore.Current.Rooms
            .SelectMany(r => r.Tables)
            .FirstOrDefault(t => t.OrderId == id);
        if (table is { Amount: > 0m }) return table.Amount;
        var loaded = SqliteStore.Current.LoadOrder(id);
        // An order that cannot be loaded counts as 0 rather than failing the row.
        return loaded?.Items.Sum(item => item.Price * item.Qty) ?? 0m;
    }

    public static decimal Resolve(FloorTable? table, OrderDto? order)
    {
        // Precedence is the stored order total, then the table card amount, then a sum of the
        // order lines. For example, Total 0 with a card Amount of 450 gives 450.
        if (order is { Total: > 0m }) return order.Total;
        if (table is { Amount: > 0m }) return table.Amount;
        return Resolve(order, table?.OrderId ?? 0);
    }
}
