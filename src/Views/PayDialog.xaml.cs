/*
 * Hosts a billing view in a modal window sized to the screen's work area. CloseRequested just
 * closes the window. OpenBillingRequested sets a flag before closing, so the Closed handler passes
 * the same table to the owning main window's billing screen. Escape goes to the view first and
 * closes the window only if the view did not handle it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

/// <summary>Modal window wrapping <see cref="BillingView"/> in pay-dialog mode.</summary>
public partial class PayDialog : Window
{
    private readonly BillingView _bill;
    private readonly FloorTable _table;
    private bool _openBilling;

    public PayDialog(FloorTable table)
    {
        InitializeComponent();
        _table = table;

        var area = SystemParameters.WorkArea;
        // The minimum stays within 480 to 720. For example, a 1000-wide area gives 720 and a
        // 600-wide area gives 600.
        MinWidth = Math.Min(720, Math.Max(480, area.Width));
        MinHeight = Math.Min(420, Math.Max(320, area.Height));
        MaxWidth = area.Width;
        MaxHeight = area.Height;
        // A 1920-wide area gives 0.94 × 1920 = 1804.8, capped to 1280. A 1000-wide area gives 940.
        Width = Math.Min(1280, Math.Max(MinWidth, Math.Min(area.Width, area.Width * 0.94)));
        Height = Math.Min(860, Math.Max(MinHeight, Math.Min(area.Height, area.Height * 0.96)));

        Loaded += (_, _) => KeepOnScreen();

        _bill = new BillingView(table);
        _bill.UsePayDialog();
        _bill.CloseRequested += () =>
        {
            if (IsVisible)
                Close();
        };
        _bill.OpenBillingRequested += () =>
        {
            // The flag must be set before Close because the Closed handler reads it.
            _openBilling = true;
            Close();
        };
        Closed += (_, _) =>
        {
            if (!_openBilling)
                return;
            // The billing screen opens only when the owner is a MainWindow; with any other owner
            // the request is dropped.
            if (Owner is MainWindow main)
                main.ShowBilling(_table, orderEdit: PosStore.Current.BillEditEnabled);
        };

        Host.Content = _bill;
    }

    /// <summary>Move/resize so the whole window stays inside the work area.</summary>
    private void KeepOnScreen()
    {
        var area = SystemParameters.WorkArea;
        // ActualWidth and ActualHeight are 0 before layout, so the requested size is used instead.
        var w = ActualWidth > 1 ? ActualWidth : Width;
        var h = ActualHeight > 1 ? ActualHeight : Height;

        if (w > area.Width)
            w = area.Width;
        if (h > area.Height)
            h = area.Height;
        if (w < MinWidth)
            w = MinWidth;
        if (h < MinHeight)
            h = MinHeight;

        if (Math.Abs(Width - w) > 0.5)
            Width = w;
        if (Math.Abs(Height - h) > 0.5)
            Height = h;

        var left = Left;
        var top = Top;
        // An unset Left or Top is NaN and is treated as the corner of the work area.
        if (double.IsNaN(left))
            left = area.Left;
        if (double.IsNaN(top))
            top = area.Top;

        if (left < area.Left)
            left = area.Left;
        if (top < area.Top)
            top = area.Top;
        // For example, with the right edge at 1920, w = 1280 and left = 800, the window would
        // reach 2080, so left becomes 640.
        if (left + w > area.Right)
            left = Math.Max(area.Left, area.Right - w);
        if (top + h > area.Bottom)
            top = Math.Max(area.Top, area.Bottom - h);

        Left = left;
        Top = top;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void PayDialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        if (_bill.TryHandleEscape())
        {
            e.Handled = true;
            return;
        }
        // Escape is marked handled in both branches, so nothing else in the window reacts to it.
        e.Handled = true;
        Close();
    }
}
