/*
 * Shows a modal split-payment window and hands back three amounts only when they add up to the
 * total. TryAsk builds a SplitWindow, picks an owner through ActiveOwner, and reads Cash, Upi and
 * Card once ShowDialog returns true. Inside the window every keystroke in a box repaints the
 * entered sum through Read and Money. Save_Click re-reads all three boxes and sets DialogResult
 * only when their sum is within 0.01 of the total.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace evvoVik.Views;

/// <summary>
/// Split payment: asks for cash, UPI and card amounts, pre-filled by the caller, that
/// must add up to the total. Cancel changes nothing. Modal, sized to its content,
/// owned by the active window when there is one.
/// </summary>
public static class SplitPayDialog
{
    public static bool TryAsk(decimal total, decimal cash, decimal upi, decimal card,
        out decimal payCash, out decimal payUpi, out decimal payCard)
    {
        // The out values are zeroed first, so a cancelled dialog returns false with all three at
        // 0.
        payCash = payUpi = payCard = 0;
        var dlg = new SplitWindow(total, cash, upi, card);
        var owner = ActiveOwner();
        if (owner is not null)
        {
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Cancel and the close box both leave a non-true result, and only a valid Save yields
        // true.
        if (dlg.ShowDialog() != true) return false;
        payCash = dlg.Cash;
        payUpi = dlg.Upi;
        payCard = dlg.Card;
        return true;
    }

    /// <summary>
    /// Prefers any window that is both active and visible, then falls back to a visible MainWindow.
    /// It returns null when there is no application or neither window qualifies.
    /// </summary>
    private static Window? ActiveOwner()
    {
        var app = Application.Current;
        if (app is null) return null;
        foreach (Window w in app.Windows)
            if (w.IsActive && w.IsVisible) return w;
        var mw = app.MainWindow;
        return mw is not null && mw.IsVisible ? mw : null;
    }

    private sealed class SplitWindow : Window
    {
        private readonly decimal _total;
        private readonly TextBox _cash, _upi, _card;
        private readonly TextBlock _entered;
        private readonly TextBlock _mismatch;

        public decimal Cash { get; private set; }
        public decimal Upi { get; private set; }
        public decimal Card { get; private set; }

        public SplitWindow(decimal total, decimal cash, decimal upi, decimal card)
        {
            // A negative total clamps to 0 and the total is rounded to two places, so 99.999
            // becomes 100.00. Validation and display both compare against this same figure.
            _total = decimal.Round(Math.Max(0, total), 2);
            Title = Loc.T("split");
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            Background = Brushes.White;
            ShowInTaskbar = false;

            // Box sets its initial text before subscribing to TextChanged, so PaintEntered never
            // runs before _entered is created below.
            _cash = Box(cash);
            _upi = Box(upi);
            _card = Box(card);
            _entered = new TextBlock
            {
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            _mismatch = new TextBlock
            {
                Text = Loc.T("split_mismatch"), TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)),
                FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };

            var save = new Button
            {
                Content = Loc.T("save"), MinWidth = 88, MinHeight = 34,
                Margin = new Thickness(8, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)),
                Foreground = Brushes.White, BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand
            };
            save.Click += Save_Click;
            var cancel = new Button
            {
                Content = Loc.T("cancel"), MinWidth = 88, MinHeight = 34,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand
            };
            // Setting DialogResult closes the modal window, and false makes TryAsk return false.
            cancel.Click += (_, _) => { DialogResult = false; };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(Row(Loc.T("cash"), _cash));
            root.Children.Add(Row(Loc.T("upi"), _upi));
            root.Children.Add(Row(Loc.T("card"), _card));
            root.Children.Add(Line(Loc.T("total"), Money(_total), bold: true));
            root.Children.Add(Line(Loc.T("split_entered"), _entered, bold: false));
            root.Children.Add(_mismatch);
            root.Children.Add(buttons);
            Content = root;
            // Paints the sum of the pre-filled amounts once, because no TextChanged fired during
            // construction.
            PaintEntered();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Every amount goes through Read, so a blank or unparsable box counts as 0 and a
            // negative one as 0.
            decimal c = Read(_cash), u = Read(_upi), cd = Read(_card);
            // The sum must be within less than 0.01 of the total. With a total of 500.00, entries
            // of 200, 150 and 150 pass. Entries of 200, 150 and 149.99 leave a gap of exactly
            // 0.01, so the mismatch note shows and the window stays open.
            if (Math.Abs(c + u + cd - _total) >= 0.01m)
            {
                _mismatch.Visibility = Visibility.Visible;
                return;
            }
            // These properties are set only on a valid save, before DialogResult closes the
            // window.
            Cash = c; Upi = u; Card = cd;
            DialogResult = true;
        }

        private void PaintEntered() => _entered.Text = Money(Read(_cash) + Read(_upi) + Read(_card));

        private TextBox Box(decimal amount)
        {
            var t = new TextBox
            {
                Text = amount > 0 ? amount.ToString("0.##", CultureInfo.InvariantCulture) : "",
                FontSize = 15, Padding = new Thickness(8, 6, 8, 6),
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 10)
            };
            t.TextChanged += (_, _) => PaintEntered();
            return t;
        }

        private static decimal Read(TextBox box)
        {
            // Strips the rupee sign and plain spaces, so "₹ 1 200" is read as 1200.
            var s = (box.Text ?? "").Trim().Replace("₹", "").Replace(" ", "");
            if (s.Length == 0) return 0;
            // The current culture is tried first without group separators; invariant culture comes
            // next so "12.50" parses even where the comma is the decimal separator or the dot groups
            // digits; grouped current-culture text is tried last.
            if (decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var d))
                return decimal.Round(Math.Max(0, d), 2);
            // In a culture that groups with commas, such as en-US, "1,200" fails the first pass
            // but parses here as 1200. Every successful pass clamps to 0 and rounds to even, so
            // 10.005 becomes 10.00.
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                return decimal.Round(Math.Max(0, d), 2);
            if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out d))
                return decimal.Round(Math.Max(0, d), 2);
            // Text that no pass can parse counts as 0 instead of raising an error, and the sum
            // check at save decides the outcome.
            return 0;
        }

        /// <summary>
        /// Stacks the label above its box in a two-row grid.
        /// </summary>
        private static UIElement Row(string label, TextBox box)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock
            {
                Text = label, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51)),
                Margin = new Thickness(0, 0, 0, 4)
            };
            Grid.SetRow(box, 1);
            g.Children.Add(lbl);
            g.Children.Add(box);
            return g;
        }

        /// <summary>
        /// Wraps a plain string in a right-aligned TextBlock, enlarging and bolding it when bold is
        /// set.
        /// </summary>
        private static UIElement Line(string label, string value, bool bold)
            => Line(label, new TextBlock
            {
                Text = value, FontSize = bold ? 16 : 14,
                FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right
            }, bold);

        /// <summary>
        /// Two equal star columns place the label on the left and the value on the right. The
        /// TextBlock passed in is added as is, which is why _entered can still be repainted after
        /// layout.
        /// </summary>
        private static UIElement Line(string label, TextBlock value, bool bold)
        {
            var g = new Grid { Margin = new Thickness(0, bold ? 8 : 4, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.ColumnDefinitions.Add(new ColumnDefinition());
            g.Children.Add(new TextBlock
            {
                Text = label, FontSize = bold ? 15 : 14,
                FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(value, 1);
            value.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(value);
            return g;
        }

        /// <summary>
        /// Rounds half to even and always shows two decimals with the current culture's separator
        /// and no grouping, so 1234.5 becomes ₹1234.50 under en-US.
        /// </summary>
        private static string Money(decimal n) => $"₹{Math.Round(n, 2):0.00}";
    }
}
