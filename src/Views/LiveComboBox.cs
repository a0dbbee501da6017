/*
 * Shows a modal dialog for building a combo out of other menu items, and returns the packed result
 * as a Pick, or null when the dialog is cancelled. Ask filters the catalogue and builds the entry
 * row, the table of packed lines and the footer. Its local functions share one list of rows, the
 * panel that shows them and the total label. Typing in the search box fills a popup with matching
 * items; clicking one adds a Row together with its visual line, then resets the entry boxes. Each
 * visual line edits its Row in place and can remove itself. Pressing Add to bill turns the rows
 * into a caption, a summed price and a key.
 */
using evvoVik.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace evvoVik.Views;

/// <summary>
/// A combo made of unit items. You search a product, type the quantity and the rate, and add the
/// line to a pack; the combo is the sum of what is packed. Other combos, inactive items and the
/// combo itself are not offered.
/// </summary>
internal static class LiveComboBox {
    /// <summary>
    /// owner may be null, in which case the dialog opens centred on the screen. The method returns
    /// a Pick only when ShowDialog reports true; Cancel, Escape or closing the window yields null.
    /// </summary>
    public static Pick? Ask(Window owner, MenuItemModel combo, IEnumerable<MenuItemModel> menu) {
        // Sorting by ShownName here means the popup's first eight matches come out in alphabetical
        // order.
        var choices = menu.Where(item => item.IsActive && item.Id != combo.Id && !item.IsLiveCombo)
                          .OrderBy(item => item.ShownName).ToList();
        // Rows are appended to this list and to the lines panel together, so the two stay in the
        // same order. AddLine, PaintTotal, each row's remove button and the OK handler all share
        // this one list.
        var picked = new List<Row>();
        var ink = Color.FromRgb(0x11, 0x18, 0x27);
        var muted = Color.FromRgb(0x6B, 0x72, 0x80);
        var line = Color.FromRgb(0xE5, 0xE7, 0xEB);
        var background = Color.FromRgb(0xF5, 0xF3, 0xFF);
        var violet = Color.FromRgb(0x4C, 0x1D, 0x95);

        // --- the packed lines ---
        var lines = new StackPanel();
        var total = new TextBlock {
            FontSize = 18, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(ink),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The sum is recomputed from the list on every call, so edits and removals only need to
        // call this. For example, rows 2 × 40 and 1 × 25.5 give 105.5, shown as "₹105.5", and a
        // total of 100 shows as "₹100".
        void PaintTotal() {
            var sum = picked.Sum(row => row.Price * row.Qty);
            total.Text = $"₹{sum:0.##}";
        }

        // --- entry box: search | quantity | rate, same widths as a packed line ---
        var search = CellBox("");
        search.MinWidth = 180;
        var entryQty = CellBox("1");
        entryQty.HorizontalContentAlignment = HorizontalAlignment.Center;
        var entryRate = CellBox("");
        var hits = new StackPanel();
        // With StaysOpen false, a click outside the popup closes it.
        var popup = new Popup {
            PlacementTarget = search, Placement = PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade
        };
        popup.Child = new Border {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(line), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(4), MaxHeight = 220, MinWidth = 280,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = hits }
        };

        // If the quantity fails to parse, qty stays 0 and is raised to 1, so "", "abc", "0" and
        // "-3" all pack one unit. A keyed rate such as "₹45" replaces the catalogue price only
        // when it parses and is not negative.
        void AddLine(MenuItemModel item) {
            int.TryParse(entryQty.Text.Trim(), out var qty);
            if (qty < 1) {
                qty = 1;
            }
            // Rate defaults to the catalogue price.
            var price = item.Price;
            if (Money(entryRate.Text, out var keyed) && keyed >= 0) {
                price = keyed;
            }
            picked.Add(new Row { Id = item.Id, Name = item.ShownName, Qty = qty, Price = price });
            // picked[^1] is the row just added. Passing the list and the panel lets that row's
            // remove button take itself out of both.
            lines.Children.Add(DataRow(picked[^1], picked, lines, PaintTotal, ink, line));
            // Clearing the search text raises TextChanged, so Suggest runs again and closes the
            // popup through its empty-query branch.
            search.Text = "";
            entryQty.Text = "1";
            entryRate.Text = "";
            popup.IsOpen = false;
            PaintTotal();
            search.Focus();
        }

        // Rebuilds the popup on every keystroke. An empty trimmed query closes the popup and
        // clears the rate box; a query with no hits still opens the popup, showing "No item".
        void Suggest() {
            hits.Children.Clear();
            string q = search.Text.Trim();
            if (q.Length == 0) {
                popup.IsOpen = false;
                entryRate.Text = "";
                return;
            }
            // Take(8) caps the list of suggestions.
            var matches = choices.Where(item => Matches(item, q)).Take(8).ToList();
            if (matches.Count == 0) {
                hits.Children.Add(new TextBlock {
                    Text = "No item", Foreground = new SolidColorBrush(muted), Margin = new Thickness(8, 8, 8, 8)
                });
            }
            foreach (var item in matches) {
                var row = new Button {
                    Content = (item.Code > 0 ? item.CodeText + "  " : "") + item.ShownName + "     ₹" + item.Price.ToString("0.##"),
                    HorizontalContentAlignment = HorizontalAlignment.Left, Height = 34, Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(0, 1, 0, 1), Cursor = Cursors.Hand, Background = Brushes.White,
                    BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(ink), FontSize = 13.5
                };
                // Each button's handler captures its own item, so clicking it packs exactly that
                // item.
                row.Click += (_, _) => AddLine(item);
                hits.Children.Add(row);
            }
            popup.IsOpen = true;
        }

        search.TextChanged += (_, _) => Suggest();

        // The widths 88, 110 and 40 match HeadRow and DataRow, which keeps the columns aligned; a
        // width changed in one of these grids must be changed in all three. The fourth column
        // stays empty here, under the remove buttons.
        var entry = new Grid();
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        Put(entry, Cell(search, line), 0);
        Put(entry, Cell(entryQty, line), 1);
        Put(entry, Cell(entryRate, line), 2);

        // Stack order is header, then packed lines, then the entry row, so each newly packed line
        // appears just above the entry row.
        var table = new Border {
            BorderBrush = new SolidColorBrush(line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Child = new StackPanel {
                Children = { HeadRow(background, violet), lines, entry }
            }
        };

        // SizeToContent on height lets the window grow as lines are added, up to MaxHeight.
        var window = new Window {
            Title = combo.ShownName, Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 680,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, ResizeMode = ResizeMode.NoResize, Background = Brushes.White,
            FontFamily = new FontFamily("Segoe UI")
        };
        // Only the OK handler assigns this.
        Pick? result = null;

        var cancel = FootButton("Cancel", Colors.White, ink, line);
        cancel.IsCancel = true;
        var ok = FootButton("Add to bill", violet, Colors.White, violet);
        ok.IsDefault = true;
        ok.Margin = new Thickness(10, 0, 0, 0);
        ok.Click += (_, _) => {
            if (picked.Count == 0) {
                // Nothing packed - do not close the dialog and hand back an empty key.
                return;
            }
            // A quantity of 1 adds no suffix: rows Tea × 2 and Samosa × 1 give "Tea x2, Samosa".
            var caption = string.Join(", ", picked.Select(row => row.Qty > 1 ? row.Name + " x" + row.Qty : row.Name));
            result = new Pick {
                Caption = combo.ShownName + " (" + caption + ")",
                Price = picked.Sum(row => row.Price * row.Qty),
                Key = combo.Id + "|mix|" + string.Join(",", picked.Select(row =>
                    row.Id + "x" + row.Qty + "@" + row.Price.ToString("0.##", CultureInfo.InvariantCulture)))
            };
            // Setting DialogResult closes the window and makes ShowDialog return true.
            window.DialogResult = true;
        };

        // Painting once before the window opens makes the label read "₹0" instead of staying
        // blank.
        PaintTotal();
        var totalColumn = new StackPanel {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Children = {
                new TextBlock {
                    Text = "Total", FontSize = 13, Foreground = new SolidColorBrush(muted),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
                },
                total
            }
        };

        // The star column holds the total and the auto column holds the buttons; totalColumn stays
        // in column 0 by default.
        var rule = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        rule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rule.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, ok }
        };
        Grid.SetColumn(buttons, 1);
        rule.Children.Add(totalColumn);
        rule.Children.Add(buttons);

        window.Content = new StackPanel {
            Margin = new Thickness(18),
            Children = {
                new TextBlock {
                    Text = combo.ShownName, FontSize = 18, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(ink)
                },
                new TextBlock {
                    Text = "Search an item, then set the quantity and rate.", FontSize = 12.5,
                    Foreground = new SolidColorBrush(muted), Margin = new Thickness(0, 4, 0, 14)
                },
                table, rule
            }
        };

        // Focusing the search box after Loaded lets the user start typing at once.
        window.Loaded += (_, _) => search.Focus();
        return window.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Header of the packed-lines table. The same widths as every data row, so Item, Qty and
    /// Rate line up above the columns they name.
    /// </summary>
    private static Grid HeadRow(Color background, Color ink) {
        var grid = new Grid { Background = new SolidColorBrush(background), Height = 36 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        // The fourth column has no heading; it sits above the remove buttons.
        Put(grid, Head("Item", ink), 0);
        Put(grid, Head("Qty", ink), 1);
        Put(grid, Head("Rate", ink), 2);
        return grid;
    }

    private static TextBlock Head(string text, Color ink) {
        return new TextBlock {
            Text = text, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(ink)
        };
    }

    /// <summary>
    /// Builds the visual line for one Row. Its boxes write straight into that Row object, and the
    /// total is repainted after each accepted change.
    /// </summary>
    private static Border DataRow(
        Row row,
        List<Row> picked,
        StackPanel lines,
        System.Action paintTotal,
        Color ink,
        Color line) {
        var name = new TextBlock {
            Text = row.Name, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(ink), FontSize = 13.5
        };
        var qty = CellBox(row.Qty.ToString());
        qty.HorizontalContentAlignment = HorizontalAlignment.Center;
        var rate = CellBox(row.Price.ToString("0.##"));
        // Text that is not a whole number of at least 1 is ignored, and the Row keeps its last
        // valid quantity until the box holds a valid one again.
        qty.TextChanged += (_, _) => {
            if (Whole(qty.Text) >= 1) {
                row.Qty = Whole(qty.Text);
                paintTotal();
            }
        };
        // A rate that is blank, unparsable or negative is ignored in the same way, and the Row
        // keeps its previous price.
        rate.TextChanged += (_, _) => {
            if (Money(rate.Text, out var keyed) && keyed >= 0) {
                row.Price = keyed;
                paintTotal();
            }
        };

        var remove = new Button {
            Content = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11,
            Width = 28, Height = 28, Cursor = Cursors.Hand, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var grid = new Grid { MinHeight = 42 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(88) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        Put(grid, name, 0);
        Put(grid, Cell(qty, line), 1);
        Put(grid, Cell(rate, line), 2);
        Put(grid, remove, 3);
        var box = new Border {
            BorderBrush = new SolidColorBrush(line), BorderThickness = new Thickness(0, 1, 0, 0),
            Child = grid
        };
        // Removal works by reference, so two lines for the same item are removed independently.
        // The list, the panel and the total are updated together.
        remove.Click += (_, _) => {
            picked.Remove(row);
            lines.Children.Remove(box);
            paintTotal();
        };
        return box;
    }

    /// <summary>
    /// The entry widget: borderless and transparent; the cell around it draws the frame.
    /// </summary>
    private static TextBox CellBox(string text) {
        return new TextBox {
            Text = text, Height = 32, FontSize = 13.5, Padding = new Thickness(8, 4, 8, 4),
            VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
    }

    /// <summary>
    /// Draws the frame and inset that CellBox lacks; the entry row and every data row use it.
    /// </summary>
    private static Border Cell(UIElement child, Color line) {
        var border = new Border {
            Margin = new Thickness(6, 5, 6, 5), CornerRadius = new CornerRadius(6),
            BorderBrush = new SolidColorBrush(line), BorderThickness = new Thickness(1),
            Background = Brushes.White, Child = child
        };
        return border;
    }

    private static void Put(Grid grid, UIElement child, int column) {
        // Sets the attached column before adding the child.
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>A rounded button with its own flat template, not a stock WPF button.</summary>
    private static Button FootButton(string text, Color background, Color foreground, Color border) {
        // The custom template replaces the stock button chrome. Its Border is template-bound to
        // the button's Background, BorderBrush and BorderThickness, so the colours passed in still
        // show.
        var factory = new FrameworkElementFactory(typeof(Border));
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        factory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        factory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        factory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        factory.AppendChild(presenter);

        return new Button {
            Content = text, MinWidth = 120, Height = 40, Padding = new Thickness(16, 0, 16, 0),
            Cursor = Cursors.Hand, FontSize = 14, FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(background), Foreground = new SolidColorBrush(foreground),
            BorderBrush = new SolidColorBrush(border), BorderThickness = new Thickness(1),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = factory }
        };
    }

    /// <summary>
    /// Checks in order: the item code, ShownName, BaseName when it is not blank, and Name. All name
    /// checks are case-insensitive substring matches. Because &amp;&amp; binds tighter than ||, the
    /// Name check runs even when BaseName is blank.
    /// </summary>
    private static bool Matches(MenuItemModel item, string q) {
        // Typed as text, not as an int, so a product named "123" still searches by name.
        if (item.MatchesCode(q)) {
            return true;
        }
        if (item.ShownName.Contains(q, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }
        return !string.IsNullOrWhiteSpace(item.BaseName) && item.BaseName.Contains(q, StringComparison.OrdinalIgnoreCase)
               || item.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private static int Whole(string? text) {
        // Returns 0 for null, non-numeric text or anything below 1, so callers test for at least
        // 1. For example, " 3 " gives 3 and "0" gives 0.
        return int.TryParse(text?.Trim(), out var value) && value >= 1 ? value : 0;
    }

    /// <summary>
    /// Reads a rate, with or without the rupee sign, in the current culture or else the
    /// invariant one.
    /// </summary>
    private static bool Money(string? text, out decimal value) {
        // The first pass uses the current culture with group separators disallowed, and the second
        // uses the invariant culture. Where a comma is the decimal separator, "12,5" reads as 12.5
        // on the first pass. "12.5" fails there, because the dot is a group separator, and then
        // reads as 12.5 on the invariant pass. A leading minus sign is accepted, so callers reject
        // negatives themselves.
        string s = (text ?? "").Trim().Replace("₹", "");
        return decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The packed combo: a caption listing its lines, the packed total as its price, and a key
    /// describing the mix.
    /// </summary>
    public sealed class Pick {
        /// <summary>
        /// Ask only builds a Pick when at least one row is packed, so a returned Caption always
        /// lists lines.
        /// </summary>
        public string Caption { get; init; } = "";
        public decimal Price { get; init; }
        public string Key { get; init; } = "";
    }

    /// <summary>One packed line: which unit item, how many, at what rate.</summary>
    private sealed class Row {
        /// <summary>
        /// Id and Name are fixed once the row is created; Price and Qty have setters because
        /// DataRow edits them in place.
        /// </summary>
        public int Id { get; init; }
        public string Name { get; init; } = "";
        public decimal Price { get; set; }
        public int Qty { get; set; }
    }
}
