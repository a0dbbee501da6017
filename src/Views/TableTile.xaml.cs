/*
 * Shows a floor-plan table's accepted amount in rupees and routes clicks on the tile's booking
 * dot, pay icon, print icon and body to dialogs, printing, layout editing or billing. It follows
 * whichever FloorTable is its DataContext, moving its PropertyChanged handler from the old table
 * to the new one. It recomputes the amount on load, on a context change and when Amount or OrderId
 * change. The amount is read against the stored order, and lines whose kitchen status is "held"
 * are taken out of the table total in proportion. Booking and print actions go through PosStore,
 * and any failure is shown in an alert.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class TableTile : UserControl
{
    public TableTile()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => RefreshTileAmount();
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous table keeps a reused tile from refreshing for a table it no
        // longer shows.
        if (e.OldValue is FloorTable oldTable)
            oldTable.PropertyChanged -= OnTablePropertyChanged;
        if (e.NewValue is FloorTable newTable)
            newTable.PropertyChanged += OnTablePropertyChanged;
        RefreshTileAmount();
    }

    private void OnTablePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FloorTable.Amount) or nameof(FloorTable.OrderId))
            RefreshTileAmount();
    }

    private void RefreshTileAmount()
    {
        if (DataContext is not FloorTable table) return;
        var amount = AcceptedTableAmount(table);
        // Whole amounts drop the decimals, so 250.00 shows as ₹250 and 250.5 shows as ₹250.50.
        TileAmount.Text = amount == decimal.Truncate(amount)
            ? $"₹{amount:0}"
            : $"₹{amount:0.00}";
    }

    private static decimal AcceptedTableAmount(FloorTable table)
    {
        // With no open order, the table's own Amount is shown unchanged.
        if (table.OrderId is null or 0) return table.Amount;
        var order = SqliteStore.Current.LoadOrder(table.OrderId.Value);
        if (order == null || order.Items.Count == 0)
        {
            // When the order is missing or has no lines, a negative or zero stored amount shows as
            // 0.
            return table.Amount > 0m ? table.Amount : 0m;
        }

        // A printed table with a positive amount keeps that amount, and held lines are not
        // deducted.
        if (table.Status == TableStatus.Printed && table.Amount > 0m)
            return table.Amount;

        var waiting = order.Items.Where(IsWaitingLine).Sum(item => item.Price * item.Qty);
        var all = order.Items.Sum(item => item.Price * item.Qty);
        var accepted = all - waiting;
        if (accepted < 0m) accepted = 0m;

        // With nothing held, a positive stored amount wins; otherwise the sum of the lines is
        // used.
        if (waiting <= 0m) return table.Amount > 0m ? table.Amount : accepted;
        // The base total is taken in this order: the table amount, then the order total, then the
        // line sum, using the first one that is positive.
        var totalAmount = table.Amount > 0m
            ? table.Amount
            : order.Total > 0m ? order.Total : all;
        // Guards the division when the lines sum to zero or less.
        if (all <= 0m) return accepted;
        return decimal.Round(totalAmount * accepted / all, 2);
    }

    /// <summary>
    /// A line counts as held when its trimmed kitchen status equals "held" in any letter case; a
    /// null status counts as not held.
    /// </summary>
    private static bool IsWaitingLine(OrderLineDto line) =>
        string.Equals((line.KitchenStatus ?? "").Trim(), "held",
                      System.StringComparison.OrdinalIgnoreCase);

    public void FocusTile()
    {
        TileButton.Focus();
        BringIntoView();
    }

    // Dot on a booked, still-empty table. Clicking it shows the
    // guest's booking details (mobile / name / seats).
    private void BookDot_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;   // so the tile doesn't also open billing
        // Acts only while the table still reports ShowBookedDot; if no booking matches the table's
        // number and id, nothing happens.
        if (DataContext is not FloorTable table || !table.ShowBookedDot) return;
        var guest = SqliteStore.Current.FindBooking(table.Number, table.Id);
        if (guest == null) return;
        ShowBookingDialog(guest);
    }

    private void ShowBookingDialog(WaitlistEntryDto guest)
    {
        // A blank name falls back to the mobile number, which then also appears in the line below
        // it.
        var display = string.IsNullOrWhiteSpace(guest.Name) ? guest.Mobile : guest.Name;
        var dialog = new Window
        {
            Title = "Booking",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(this),
            Background = Brushes.White,
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = display,
            FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = Hex("#1F1B3A"), TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = guest.Mobile, Margin = new Thickness(0, 8, 0, 0),
            FontSize = 14, Foreground = Hex("#475569"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = guest.PartySize == 1 ? "1 person" : $"{guest.PartySize} persons",
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 14, Foreground = Hex("#475569"),
        });

        var actions = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        var release = new Button
        {
            Content = "Back to waiting", Height = 36, Margin = new Thickness(0, 0, 0, 8),
            Background = Hex("#1E88E5"), Foreground = Brushes.White,
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
        };
        release.Click += (_, _) =>
        {
            // The dialog closes only after the store call succeeds; on an exception it stays open
            // and shows the message.
            try { PosStore.Current.ReleaseWaitlist(guest.Id); dialog.Close(); }
            catch (System.Exception ex) { AppAlert.Show(ex.Message, "Booking", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        var cancel = new Button
        {
            Content = "Cancel guest", Height = 36,
            Background = Brushes.White, Foreground = Hex("#B91C1C"),
            BorderBrush = Hex("#B91C1C"), Cursor = Cursors.Hand,
        };
        cancel.Click += (_, _) =>
        {
            try { PosStore.Current.CancelWaitlistGuest(guest.Id); dialog.Close(); }
            catch (System.Exception ex) { AppAlert.Show(ex.Message, "Booking", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };
        actions.Children.Add(release);
        actions.Children.Add(cancel);
        panel.Children.Add(actions);

        dialog.Content = panel;
        // Blocks until a successful action or the user closes the dialog.
        dialog.ShowDialog();
    }

    private static System.Windows.Media.SolidColorBrush Hex(string color)
    {
        // Each call builds a new brush and freezes it, which makes it read-only.
        var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    // Pay icon — settle the bill without opening the editor.
    private void PayIcon_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;   // don't let the tile underneath also open billing
        if (DataContext is not FloorTable table) return;
        // The pay dialog is modal and owned by the tile's window.
        new PayDialog(table) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void PrintIcon_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (DataContext is not FloorTable table) return;
        // A table without an order has nothing to print, so a localized notice is shown instead.
        if (table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("no_open_print"), "Evvovik");
            return;
        }

        try
        {
            PosStore.Current.PrintLocalBill(table.OrderId.Value);
        }
        catch (System.Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Tile click first offers the table to layout editing; otherwise it opens billing.
    private async void OpenBilling_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FloorTable table) return;
        var tables = FindTablesView();
        // Layout editing gets the first chance at the click. ConfigureAwait(true) keeps the rest
        // of the method on the UI thread, where it reads the window.
        if (tables is not null && await tables.TryEditLayoutAsync(table).ConfigureAwait(true))
            return;
        // Inside the main window, billing opens there. Otherwise the request falls back to the
        // enclosing TablesView, and nothing happens if there is none.
        if (Window.GetWindow(this) is MainWindow main) { main.ShowBilling(table); return; }
        tables?.RequestOpen(table);
    }

    private TablesView? FindTablesView()
    {
        // Walks up the visual parents from the tile and returns the nearest TablesView.
        for (DependencyObject? cur = this; cur is not null;
             cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
        {
            if (cur is TablesView view) return view;
        }
        return null;
    }
}
