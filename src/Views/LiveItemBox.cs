/*
 * Offers a modal picker for the sub items of a live item and turns the picks into a display
 * caption. Ask reads the item's LiveParts into MixRow records and builds one clickable row per
 * distinct name with Choice. On Add it copies the ticked names out of those records, and Caption
 * can then join an item name with such a list. The rows' On flags are the only state shared
 * between the row visuals and the Add handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Models;

namespace evvoVik.Views;

// Shown for a live item: pick any number of sub items - the sale still bills as one whole item at its whole price.
internal static class LiveItemBox
{
    /// <summary>
    /// Trims the name, with null becoming empty, drops blank picks and trims the rest; with nothing
    /// left the name stands alone. For example " Thali " with ["Dal", " ", "Rice "] gives "Thali
    /// (Dal, Rice)". picked itself must not be null.
    /// </summary>
    public static string Caption(string itemName, IReadOnlyList<string> picked)
    {
        string name = (itemName ?? "").Trim();
        List<string> chosen = picked.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        return chosen.Count == 0 ? name : name + " (" + string.Join(", ", chosen) + ")";
    }

    // null when cancelled, otherwise the ticked sub items (in the item's own order).
    public static IReadOnlyList<string>? Ask(Window? owner, MenuItemModel item)
    {
        Color ink     = Color.FromRgb(0x11, 0x18, 0x27);
        Color muted   = Color.FromRgb(0x6B, 0x72, 0x80);
        Color line    = Color.FromRgb(0xE5, 0xE7, 0xEB);
        Color primary = Color.FromRgb(0x1D, 0x4E, 0xD8);
        Color soft    = Color.FromRgb(0xF3, 0xF6, 0xFB);

        var rows = new List<MixRow>();
        // Names are deduplicated after trimming and without regard to case, and the first spelling
        // is kept: parts "Dal", "dal " and "" yield the single row "Dal".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LivePart p in item.LiveParts)
        {
            string nm = (p.Name ?? "").Trim();
            if (nm.Length == 0 || !seen.Add(nm))
                continue;
            rows.Add(new MixRow { Name = nm });
        }

        var dialog = new Window
        {
            Title = item.ShownName,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 640,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            Background = new SolidColorBrush(soft),
            FontFamily = new FontFamily("Segoe UI"),
        };

        var list = new StackPanel();
        foreach (MixRow row in rows)
            list.Children.Add(Choice(row));

        // IsDefault lets Enter press Add, and IsCancel lets Esc close the dialog without a result;
        // both end up in the ShowDialog call at the end.
        var add = ActionButton("Add", primary, Colors.White, new Thickness(10, 0, 0, 0));
        add.IsDefault = true;
        var cancel = ActionButton("Cancel", Colors.White, ink, new Thickness(0));
        cancel.IsCancel = true;
        cancel.BorderBrush = new SolidColorBrush(line);

        // Set only by Add, just before DialogResult closes the dialog. Where keeps the LiveParts
        // order, and with nothing ticked it becomes an empty list rather than null.
        IReadOnlyList<string>? picked = null;
        add.Click += (_, _) =>
        {
            picked = rows.Where(row => row.On).Select(row => row.Name).ToList();
            dialog.DialogResult = true;
        };

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        actions.Children.Add(cancel);
        actions.Children.Add(add);

        var card = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18),
            Margin = new Thickness(16),
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = item.ShownName, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(ink), TextWrapping = TextWrapping.Wrap });
        // 0.## drops trailing zeros, so a price of 120 shows as ₹120 and 99.5 as ₹99.5.
        stack.Children.Add(new TextBlock { Text = "Select any number of sub items. The price stays ₹" + item.Price.ToString("0.##") + ".", FontSize = 13, Foreground = new SolidColorBrush(muted), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });
        // With no usable parts the notice is shown, but Add still works and returns an empty list.
        if (rows.Count == 0)
            stack.Children.Add(new TextBlock { Text = "No sub items on this live item yet.", FontSize = 14, Foreground = new SolidColorBrush(muted), Margin = new Thickness(0, 0, 0, 8) });
        // The list scrolls past 360 units, so the dialog, sized to its content, stays under its
        // 640 MaxHeight.
        stack.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 360, Content = list });
        stack.Children.Add(actions);
        card.Child = stack;
        dialog.Content = card;

        // Null means cancelled, whether by Cancel, Esc or closing the window; a true result
        // returns the picks or an empty list, so callers can tell a cancel from an empty choice.
        return dialog.ShowDialog() != true ? null : picked ?? new List<string>();
    }

    /// <summary>
    /// Per-row state: the trimmed part name and whether it is ticked. Choice flips On and the Add
    /// handler reads it.
    /// </summary>
    private sealed class MixRow
    {
        public string Name { get; init; } = "";
        public bool On { get; set; }
    }

    /// <summary>
    /// Builds one tappable row bound to a MixRow: a click anywhere on it flips the row's On flag
    /// and repaints the box.
    /// </summary>
    private static Border Choice(MixRow row)
    {
        // A fixed-size box holds the tick, so the name next to it never slides.
        var mark = new TextBlock
        {
            Text = "",
            Width = 22,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var box = new Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.5),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD1, 0xD5, 0xDB)),
            Background = Brushes.White,
            Margin = new Thickness(0, 0, 12, 0),
            Child = mark,
        };
        var name = new TextBlock { Text = row.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(box);
        content.Children.Add(name);

        // The white Background makes the whole row, not just its text and box, respond to the
        // click.
        var item = new Border { Padding = new Thickness(4, 8, 4, 8), Margin = new Thickness(0, 0, 0, 4), CornerRadius = new CornerRadius(8), Background = Brushes.White, Cursor = System.Windows.Input.Cursors.Hand, Child = content };

        // Redraws the box from row.On. When on, it is filled with the same blue as the dialog's
        // primary colour and shows the glyph; when off, it is white with a grey border and no
        // text.
        void Paint()
        {
            mark.Text = row.On ? "\uE73E" : "";
            mark.FontFamily = new FontFamily("Segoe MDL2 Assets");
            box.Background = new SolidColorBrush(row.On ? Color.FromRgb(0x1D, 0x4E, 0xD8) : Colors.White);
            box.BorderBrush = new SolidColorBrush(row.On ? Color.FromRgb(0x1D, 0x4E, 0xD8) : Color.FromRgb(0xD1, 0xD5, 0xDB));
        }

        item.MouseLeftButtonUp += (_, _) => { row.On = !row.On; Paint(); };
        // Called once here so the row starts in the look that matches its initial On value.
        Paint();
        return item;
    }

    /// <summary>
    /// Replaces the Button's template with a rounded Border whose background, border brush and
    /// thickness are template-bound to the Button. The colours set below, and later changes such as
    /// the Cancel border brush, therefore show through. The template has no triggers, so the look
    /// does not change on hover or press.
    /// </summary>
    private static Button ActionButton(string text, Color background, Color foreground, Thickness margin)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new System.Windows.TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new System.Windows.TemplateBindingExtension(Control.BorderThicknessProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        border.AppendChild(presenter);

        return new Button
        {
            Content = text,
            Width = 112,
            Height = 40,
            Margin = margin,
            Cursor = System.Windows.Input.Cursors.Hand,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(background),
            Foreground = new SolidColorBrush(foreground),
            BorderBrush = new SolidColorBrush(background),
            BorderThickness = new Thickness(1),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border },
        };
    }
}
