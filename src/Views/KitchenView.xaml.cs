/*
 * A WPF control shows kitchen work in two modes: running orders built from SqliteStore's open
 * orders, and kitchen tickets loaded from PosStore. Bind is the refresh path. It reloads both
 * lists, filters them by the search text and picks which pane is visible. Store and language
 * changes, mode switches, search edits, filter clicks and each successful button action all call
 * it. While the control is loaded, a one-second timer makes every displayed row re-announce its
 * elapsed time. Template buttons find their ticket, item or row through their DataContext, call
 * PosStore, then rebind.
 */
using evvoVik.Data;
using evvoVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace evvoVik.Views
{
public partial class KitchenView : UserControl
{
    /// <summary>
    /// Runs on the dispatcher thread, so Tick can touch the bound rows directly; it is started in
    /// OnLoaded and stopped in OnUnloaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };

    /// <summary>
    /// The lists last bound, already filtered; the timer ticks exactly these, and each Bind
    /// replaces them.
    /// </summary>
    private List<KitchenTicketVm> _tickets = new();
    private List<LiveOrderRow> _running = new();
    /// <summary>
    /// True shows the running-orders pane and false the kitchen-ticket pane; the view opens in
    /// running mode.
    /// </summary>
    private bool _runningMode = true;

    public KitchenView()
    {
        InitializeComponent();
        // Store and language subscriptions are made on Loaded and removed on Unloaded, so a view
        // off screen stops rebinding on every change.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        _clock.Tick += (_, _) => TickElapsed();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PosStore.Current.Changed += OnStoreChanged;
        Loc.Current.Changed += OnLangChanged;
        Bind();
        _clock.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _clock.Stop();
        PosStore.Current.Changed -= OnStoreChanged;
        Loc.Current.Changed -= OnLangChanged;
    }

    /// <summary>
    /// Bind is queued on the dispatcher, so it runs on the UI thread whatever thread raises
    /// Changed.
    /// </summary>
    private void OnStoreChanged() =>
        Dispatcher.BeginInvoke(new Action(Bind));

    private void OnLangChanged() =>
        Dispatcher.BeginInvoke(new Action(Bind));

    /// <summary>
    /// Any exception from a row is swallowed so the timer keeps firing, though the rest of that
    /// tick's rows are skipped.
    /// </summary>
    private void TickElapsed()
    {
        try
        {
            foreach (var t in _tickets) t.TickElapsed();
            foreach (var o in _running) o.TickElapsed();
        }
        catch { }
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        // The sending button decides the mode: ModeRunning selects running orders, and any other
        // sender selects tickets; Tag "active" moves to the chosen button.
        _runningMode = sender == ModeRunning;
        ModeRunning.Tag = _runningMode ? "active" : null;
        ModeKitchen.Tag = _runningMode ? null : "active";
        Bind();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Text changes before load are ignored; OnLoaded binds once anyway.
        if (!IsLoaded) return;
        Bind();
    }

    private void Filter_Click(object sender, RoutedEventArgs e) => Bind();

    private void Bind()
    {
        // Does nothing until the named list and pane elements exist.
        if (TicketList == null || RunningList == null || EmptyPane == null) return;
        try
        {
            // A blank or whitespace query means no filtering; " a1 " becomes "a1" and keeps order
            // "A12" but drops "B21", case-insensitively.
            var query = OrderSearch?.Text?.Trim() ?? "";
            _tickets = PosStore.Current.LoadKitchenTickets();
            if (query.Length > 0)
                _tickets = _tickets.Where(t => t.OrderNo.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            TicketList.ItemsSource = _tickets;

            var running = LoadRunningRows();
            if (query.Length > 0)
                running = running.Where(o => o.OrderNo.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
            _running = running;
            RunningList.ItemsSource = _running;

            // Only the current mode's list decides emptiness: in running mode with 0 running rows
            // and 3 tickets, the empty pane shows. Exactly one of the three panes ends up visible.
            var empty = _runningMode ? running.Count == 0 : _tickets.Count == 0;
            EmptyPane.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            RunningPane.Visibility = _runningMode && !empty ? Visibility.Visible : Visibility.Collapsed;
            KitchenPane.Visibility = !_runningMode && !empty ? Visibility.Visible : Visibility.Collapsed;
            // Reset on every successful bind, which also replaces an error message left by an
            // earlier failure.
            if (EmptyLabel != null) EmptyLabel.Text = Loc.T("no_orders_available");
        }
        catch (Exception ex)
        {
            // On any failure the empty pane shows the exception message instead of a list.
            EmptyPane.Visibility = Visibility.Visible;
            RunningPane.Visibility = Visibility.Collapsed;
            KitchenPane.Visibility = Visibility.Collapsed;
            if (EmptyLabel != null) EmptyLabel.Text = ex.Message;
        }
    }

    /// <summary>
    /// Keeps open orders whose Status is "running", ignoring case, and turns each into display
    /// strings.
    /// </summary>
    private static List<LiveOrderRow> LoadRunningRows() =>
        SqliteStore.Current.LoadOpenOrders()
            .Where(o => string.Equals(o.Status, "running", StringComparison.OrdinalIgnoreCase))
            .Select(order =>
            {
                var started = OrderClock.StartedAt(order.OpenedAt);
                var lines = order.Items
                    .Select(line =>
                    {
                        // Qty 2, Name "Dosa", VariantName "Masala" and Note "no onion" give "2 ×
                        // Dosa · Masala (no onion)".
                        var name = string.IsNullOrWhiteSpace(line.VariantName)
                            ? line.Name
                            : $"{line.Name} · {line.VariantName}";
                        var note = string.IsNullOrWhiteSpace(line.Note) ? "" : $" ({line.Note})";
                        return $"{line.Qty} × {name}{note}";
                    })
                    .ToList();
                // The table label is added only when TableNo is positive; otherwise only the order
                // type shows.
                var place = order.TableNo > 0
                    ? $"{Loc.OrderType(order.Type)} · {Loc.TableLabel(order.TableNo)}"
                    : Loc.OrderType(order.Type);
                // Precedence: a captain code gives its label, or the raw code when the label is
                // null; otherwise the waiter name; otherwise the channel label.
                var whoKey = string.IsNullOrWhiteSpace(order.CaptainCode)
                    ? (string.IsNullOrWhiteSpace(order.WaiterName) ? ChannelLabel(order.Channel) : order.WaiterName)
                    : (PosStore.OrderCaptainLabel(order) ?? order.CaptainCode);
                var who = whoKey;
                // Blank values show "—"; a blank order number becomes "#" plus the id, and the
                // total is shown with no decimals, so 249.4 shows "₹249".
                return new LiveOrderRow
                {
                    OrderId = order.Id,
                    OrderNo = string.IsNullOrWhiteSpace(order.OrderNo) ? "#" + order.Id : OrderNumbers.Series(order.OrderNo),
                    TimeText = started?.ToString("HH:mm") ?? "—",
                    OpenedAt = order.OpenedAt ?? "",
                    Place = string.IsNullOrWhiteSpace(place) ? "—" : place,
                    ItemsText = lines.Count == 0 ? "—" : string.Join("\n", lines),
                    Amount = "₹" + order.Total.ToString("0"),
                    Status = Loc.StatusWord(order.Status),
                    Who = string.IsNullOrWhiteSpace(who) ? "—" : who,
                };
            })
            .ToList();

    /// <summary>
    /// Matches on the trimmed lowercase channel; null or whitespace gives the POS label, and an
    /// unknown channel is returned as given, untrimmed.
    /// </summary>
    private static string ChannelLabel(string? channel)
    {
        return (channel ?? "").Trim().ToLowerInvariant() switch
        {
            "waiter" or "captain" or "lan" => Loc.T("captain"),
            "zomato" or "zometo" => "Zomato",
            "swiggy" => "Swiggy",
            "online" => "Evvovik",
            "pos" or "" => Loc.T("pos_channel"),
            _ => channel ?? "",
        };
    }

    private void ItemCancel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: KitchenItemVm item }) return;
        var order = PosStore.Current.GetLocalOrder(item.OrderId);
        // An order that is not found counts as not the last line, so the ordinary question is
        // asked.
        var lastLine = order != null && order.Items.Count <= 1;
        var msg = lastLine
            ? Loc.T("kitchen_cancel_item_last", item.Name)
            : Loc.T("kitchen_cancel_item_q", item.Name);
        if (AppAlert.Show(msg, Loc.T("kitchen_cancel_item_title"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            PosStore.Current.VoidKitchenItem(item.OrderId, item.Id);
            Bind();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: KitchenTicketVm t }) return;
        // A reprint is refused while KOT is off.
        if (!PosStore.Current.KotEnabled)
        {
            AppAlert.Show(Loc.T("kot_status_off"), "Evvovik");
            return;
        }
        try
        {
            PosStore.Current.ReprintKitchenTicket(t.OrderId);
            Bind();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: KitchenTicketVm t }) return;
        try
        {
            // Completes one dispatch of the order, identified by both ids.
            PosStore.Current.CompleteKitchenTicket(t.OrderId, t.DispatchId);
            Bind();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RunningCancel_Click(object sender, RoutedEventArgs e)
    {
        // Rows with OrderId 0 are ignored.
        if (sender is not FrameworkElement { DataContext: LiveOrderRow row } || row.OrderId == 0) return;
        if (AppAlert.Show(Loc.T("cancel_order_q"), Loc.T("cancel_order_title"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            PosStore.Current.CancelLocalOrder(row.OrderId);
            Bind();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: KitchenTicketVm t }) return;
        if (AppAlert.Show(Loc.T("kitchen_cancel_ticket"), Loc.T("kitchen_cancel_ticket_title"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // Cancelling a ticket cancels the whole local order, through the same call as a
            // running-order cancel.
            PosStore.Current.CancelLocalOrder(t.OrderId);
            Bind();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Has an effect only when this control is hosted in a MainWindow.
        if (Window.GetWindow(this) is MainWindow mw)
            mw.ShowTables();
    }
}

/// <summary>Row for the running-orders mode.</summary>
public class LiveOrderRow : ObservableObject
{
    public int OrderId { get; init; }
    public string OrderNo { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string OpenedAt { get; init; } = "";
    public string Place { get; init; } = "";
    public string ItemsText { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Status { get; init; } = "";
    public string Who { get; init; } = "";
    /// <summary>
    /// Recomputed from OpenedAt on every read; TickElapsed raises the change so bindings read it
    /// again.
    /// </summary>
    public string Elapsed => OrderClock.Elapsed(OpenedAt);

    public void TickElapsed() => Raise(nameof(Elapsed));
}
}
