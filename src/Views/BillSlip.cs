/*
 * Builds printable slips by clearing a WPF Panel and filling it top to bottom with text blocks,
 * images, rules and grids taken from a BillSlipModel. Paint produces the invoice with a centered
 * logo, PaintPickup puts the logo, shop info and a token box in one row, and PaintKot produces a
 * kitchen copy with a gray KOT bar and a quantity-only table. Invoice and pickup share the
 * address, meta, item table, totals, footer and terms helpers, while the kitchen copy uses its own
 * three-column grid. Nearly every text element takes its weight through Face, which reads the bold
 * setting at build time, so a slip must be repainted for a change to show. The item table and the
 * totals grid get the same four columns from AddSlipColumns with the same quantity test, which
 * keeps totals aligned under the item columns.
 */
#nullable disable

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using evvoVik.Data;
using Brushes = System.Windows.Media.Brushes;

namespace evvoVik.Views;

/// Draws a thermal invoice / slip onto a host panel using real WPF text.
/// Built for printing and saved PNGs.
public static class BillSlip
{
    /// Gray fill behind the KOT item header, matching the printed look.
    static readonly SolidColorBrush KotGray = Freeze(Color.FromRgb(217, 217, 217));

    /// <summary>
    /// Freezing makes the brush immutable, so the single static KotGray instance can be shared by
    /// every slip built and used from any thread.
    /// </summary>
    static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// Normal printed invoice, with the organization logo above the name.
    public static void Paint(Panel host, BillSlipModel bill)
    {
        // Clearing first means repainting the same host replaces the previous slip instead of
        // appending a second one below it.
        host.Children.Clear();
        host.Children.Add(TopMargin());
        // When the loaded and converted logo is null, no image element and no logo spacing is
        // added at all.
        var logo = InvoiceFiles.ToBlackAndWhite(InvoiceFiles.LoadBitmap(bill.LogoPath));
        if (logo is not null)
        {
            // Uniform stretch inside the max bounds keeps the aspect ratio; for example a 520 x 96
            // source is limited by MaxWidth to 260 x 48.
            host.Children.Add(new Image
            {
                Source = logo, MaxWidth = 260d, MaxHeight = 96d, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 6),
            });
        }
        // The title is always added, even when empty; subtitle and phone lines appear only when
        // they have content.
        host.Children.Add(Center(bill.Title, 22, FontWeights.Bold));
        if (!string.IsNullOrWhiteSpace(bill.Subtitle))
            host.Children.Add(Center(bill.Subtitle.Trim(), 12, FontWeights.Normal));
        AddAddress(host, bill.Address);
        var phoneLine = Models.InvoiceProfile.DisplayPhone(bill.Phone);
        // The phone line is added only when DisplayPhone yields a non-empty string.
        if (phoneLine.Length > 0) host.Children.Add(Center(phoneLine, 12, FontWeights.Normal));
        // Passing false selects the "token_no" label for the token line in the meta block instead
        // of "kot_no".
        AddMeta(host, bill, false);
        // Items, totals, footer note, terms and thank-you follow in this fixed order; PaintPickup
        // repeats the same sequence, so a layout change here usually belongs there too.
        AddItems(host, bill);
        AddTotals(host, bill);
        AddFooterNote(host, bill.FooterNote);
        // The terms heading is printed only when there is at least one point to follow it.
        if (bill.Points.Count > 0)
        {
            host.Children.Add(Center(Loc.T("invoice_terms"), 12, FontWeights.SemiBold,
                                     new Thickness(0, 6, 0, 4)));
            foreach (var point in bill.Points) host.Children.Add(PointRow(point));
        }
        host.Children.Add(Center(Loc.T("thank_you"), 12, FontWeights.Normal,
                                 new Thickness(0, 12, 0, 4)));
    }

    /// <summary>
    /// Static initialisers run before any member is used, so placing this field below Paint does
    /// not affect Paint's use of it.
    /// </summary>
    static readonly FontFamily SlipFont = new("Segoe UI");

    /// Pickup receipt: logo beside the shop info (name, subtitle, phone) and
    /// a token box, then the same meta, items and totals as the invoice.
    public static void PaintPickup(Panel host, BillSlipModel bill)
    {
        host.Children.Clear();
        host.Children.Add(TopMargin());
        var logo = InvoiceFiles.ToBlackAndWhite(InvoiceFiles.LoadBitmap(bill.LogoPath));
        // Unlike Paint, the logo is passed even when null; PickupHead then leaves out the logo
        // column entirely.
        host.Children.Add(PickupHead(logo, bill.Title, bill.Subtitle, bill.Phone, bill.PickupToken));
        AddAddress(host, bill.Address);
        // Passing true switches the token line in the meta block to the "kot_no" label.
        AddMeta(host, bill, true);
        AddItems(host, bill);
        AddTotals(host, bill);
        AddFooterNote(host, bill.FooterNote);
        if (bill.Points.Count > 0)
        {
            host.Children.Add(Center(Loc.T("invoice_terms"), 12, FontWeights.SemiBold,
                new Thickness(0, 6, 0, 4)));
            foreach (var point in bill.Points) host.Children.Add(PointRow(point));
        }
        host.Children.Add(Center(Loc.T("thank_you"), 12, FontWeights.Normal,
            new Thickness(0, 12, 0, 4)));
    }

    static void AddFooterNote(Panel host, string note)
    {
        // What the cashier typed is the whole message: its own lines print
        // verbatim, none added, none dropped.
        var clean = (note ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        // Replacing "\r\n" before lone '\r' keeps a Windows line ending as one break instead of
        // two; Trim('\n') removes only leading and trailing breaks, so "Thanks\r\n\r\nVisit again"
        // prints three centered lines, the middle one empty.
        if (clean.Length == 0) return;
        foreach (var line in clean.Split('\n'))
            host.Children.Add(Center(line, 11.5, FontWeights.Normal, new Thickness(4, 1, 4, 1)));
    }

    /// <summary>
    /// Each layout needs a new Border because a WPF element can have only one parent, so a shared
    /// instance could not be reused.
    /// </summary>
    static Border TopMargin()
    {
        // One place for the tiny printer offset every layout uses.
        return new Border { Height = 22 };
    }

    /// One policy line with a small dot bullet. These slips copy the older
    /// POS's paragraph spacing, but the lettering uses the new system body
    /// font, Segoe UI 8.5 on paper: 12 px at the slip's 96 DPI raster.
    static Grid PointRow(string point)
    {
        // The fixed 16 px first column keeps every wrapped line of the text indented past the
        // bullet, since only the second column wraps.
        var row = new Grid { Margin = new Thickness(2, 1, 2, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(new TextBlock
        {
            Text = "•", FontFamily = SlipFont, FontSize = 13,
            FontWeight = Face(FontWeights.Normal), VerticalAlignment = VerticalAlignment.Top,
        });
        var text = new TextBlock
        {
            Text = point, FontFamily = SlipFont, FontSize = 12,
            FontWeight = Face(FontWeights.Normal), TextWrapping = TextWrapping.Wrap,
            LineHeight = 17,
        };
        // Without column 1 the text would sit in column 0 on top of the bullet.
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    static Grid PickupHead(ImageSource? logo, string title, string subtitle,
                           string phone, string token)
    {
        var head = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        // Columns are created only for parts that are present, so this counter tracks where the
        // next child goes; with no logo the shop info lands in column 0.
        int column = 0;
        if (logo is not null)
        {
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var image = new Image
            {
                Source = logo, Width = 76, Height = 76, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(image, column++);
            head.Children.Add(image);
        }
        // The star column takes all width left between the logo and the token box, so long titles
        // wrap there rather than pushing the box off the slip.
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var shop = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        shop.Children.Add(new TextBlock
        {
            Text = title, FontFamily = SlipFont, FontSize = 22,
            FontWeight = Face(FontWeights.Bold), TextAlignment = TextAlignment.Left,
            TextWrapping = TextWrapping.Wrap,
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
            shop.Children.Add(LeftText(subtitle.Trim(), 12, FontWeights.Normal));
        var phoneLine = Models.InvoiceProfile.DisplayPhone(phone);
        if (phoneLine.Length > 0)
            shop.Children.Add(LeftText(phoneLine, 12, FontWeights.Normal));
        Grid.SetColumn(shop, column++);
        head.Children.Add(shop);
        // The token box is the last column, so it uses the counter without incrementing it.
        if (!string.IsNullOrWhiteSpace(token))
        {
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // 68 px gives a square box, since TokenBox uses the size for both width and height.
            var box = TokenBox(token.Trim(), 68);
            Grid.SetColumn(box, column);
            head.Children.Add(box);
        }
        return head;
    }

    /// Bold faces when the Settings toggle is on; one source of truth.
    static FontWeight Face(FontWeight weight)
    {
        // The setting is read on every call, so it affects only elements built afterwards; when
        // on, every weight passed in, Normal and SemiBold included, becomes Bold.
        return Data.PosStore.Current.InvoiceBold ? FontWeights.Bold : weight;
    }

    static TextBlock LeftText(string text, double size, FontWeight weight)
    {
        return new TextBlock
        {
            Text = text, FontFamily = SlipFont, FontSize = size,
            FontWeight = Face(weight), TextAlignment = TextAlignment.Left,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
        };
    }

    /// Token number in a square frame, beside the shop info.
    static Border TokenBox(string token, double size)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("invoice_token"), FontFamily = SlipFont, FontSize = 10,
            FontWeight = Face(FontWeights.SemiBold), HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        });
        stack.Children.Add(new TextBlock
        {
            Text = token, FontFamily = SlipFont, FontSize = token.Length > 3 ? 16 : 22,
            FontWeight = Face(FontWeights.Bold), HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 1, 0, 0),
        });
        // Equal width and height make the frame square; the label and token stack is centered
        // inside it.
        return new Border
        {
            Width = size, Height = size, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1.6), VerticalAlignment = VerticalAlignment.Center,
            Child = stack,
        };
    }

    static TextBlock Center(string text, double size, FontWeight weight, Thickness? margin = null)
    {
        // Center-aligned blocks with an explicit line height: the default Segoe
        // UI line spacing clips descenders, and multi-line text stays centered.
        return new TextBlock
        {
            Text = text, FontFamily = SlipFont, FontSize = size,
            FontWeight = Face(weight), TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap, LineHeight = size + 4,
            Margin = margin ?? new Thickness(0, 2, 0, 2),
        };
    }

    static TextBlock Muted(string text, double size, Thickness margin)
    {
        // The gray foreground brush is created unfrozen for each call, unlike the shared KotGray.
        return new TextBlock
        {
            Text = text, FontFamily = SlipFont, FontSize = size,
            FontWeight = Face(FontWeights.Normal), Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = margin,
        };
    }

    static Border GrayBar(string text, double size, Thickness margin)
    {
        // The shared frozen KotGray fills the bar, so it matches the gray header row of the
        // kitchen table.
        return new Border
        {
            Background = KotGray, Padding = new Thickness(8, 5, 8, 5), Margin = margin,
            Child = new TextBlock
            {
                Text = text, FontFamily = SlipFont, FontSize = size, FontWeight = Face(FontWeights.Bold), Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
    }

    static void AddAddress(Panel host, string address)
    {
        // A temporary InvoiceProfile is built only to reuse its AddressLines splitting; a null
        // address becomes "" first, and each resulting line is centered.
        foreach (var line in new Models.InvoiceProfile { Address = address ?? "" }.AddressLines())
            host.Children.Add(Center(line, 12, FontWeights.Normal, new Thickness(0, 0, 0, 1)));
    }

    static void AddMeta(Panel host, BillSlipModel bill, bool kotLabel = false)
    {
        // Order notes follow the meta block as left-aligned SemiBold lines, and blank notes are
        // skipped.
        host.Children.Add(MetaBlock(bill, kotLabel));
        foreach (var note in bill.Notes)
            if (!string.IsNullOrWhiteSpace(note))
                host.Children.Add(LeftLine(note, 11, FontWeights.SemiBold));
    }

    static Panel MetaBlock(BillSlipModel bill, bool kotLabel = false)
    {
        // Two black rules frame the customer lines, then a row holds date, time, cashier and token
        // on the left and bill number and service on the right.
        var block = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        block.Children.Add(NameRule());
        // The name line is printed unconditionally, so a blank customer still gives the label and
        // colon.
        block.Children.Add(LeftLine(Loc.T("name") + ": " + bill.Customer.Trim(), 13, FontWeights.SemiBold, new Thickness(0, 1, 0, 1)));
        // Customer's own address and phone, as typed for this bill, when given.
        if (!string.IsNullOrWhiteSpace(bill.CustomerAddress))
            block.Children.Add(LeftLine(Loc.T("customer_address") + ": " + bill.CustomerAddress.Trim(), 12, FontWeights.Normal, new Thickness(0, 1, 0, 1)));
        if (!string.IsNullOrWhiteSpace(bill.CustomerPhone))
            block.Children.Add(LeftLine(Loc.T("phone_number") + ": " + bill.CustomerPhone.Trim(), 12, FontWeights.Normal, new Thickness(0, 1, 0, 1)));
        block.Children.Add(NameRule());
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        if (!string.IsNullOrWhiteSpace(bill.DateText))
            left.Children.Add(LeftLine(Loc.T("invoice_date") + ": " + bill.DateText, 12, FontWeights.Normal, new Thickness(0, 1, 8, 0)));
        if (!string.IsNullOrWhiteSpace(bill.TimeText))
            left.Children.Add(LeftLine(bill.TimeText, 12, FontWeights.Normal, new Thickness(0, 1, 8, 0)));
        if (!string.IsNullOrWhiteSpace(bill.Cashier))
            left.Children.Add(LeftLine(Loc.T("cashier_biller", null, null, null, bill.Cashier.Trim()), 12, FontWeights.SemiBold, new Thickness(0, 1, 8, 0)));
        if (!string.IsNullOrWhiteSpace(bill.Token))
            left.Children.Add(LeftLine((kotLabel ? Loc.T("kot_no") : Loc.T("token_no")) + " " + bill.Token.Trim(), 12, FontWeights.SemiBold, new Thickness(0, 1, 8, 0)));
        row.Children.Add(left);
        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 0, 0) };
        if (!string.IsNullOrWhiteSpace(bill.BillNo))
            right.Children.Add(RightLine(Loc.T("bill_no") + " " + bill.BillNo.Trim(), 12, FontWeights.Bold));
        if (!string.IsNullOrWhiteSpace(bill.Service))
            right.Children.Add(RightLine(bill.Service, 12, FontWeights.Bold));
        // The right column is added only when it has content; otherwise the star left column spans
        // the full row.
        if (right.Children.Count > 0)
        {
            Grid.SetColumn(right, 1);
            row.Children.Add(right);
        }
        block.Children.Add(row);
        return block;
    }

    static Border NameRule()
    {
        return new Border
        {
            Height = 2, Background = Brushes.Black, Margin = new Thickness(0, 3, 0, 3),
            HorizontalAlignment = HorizontalAlignment.Stretch, SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };
    }

    /// <summary>
    /// MaxWidth 132 makes a long bill number or service wrap on the right instead of squeezing the
    /// left column.
    /// </summary>
    static TextBlock RightLine(string text, double size, FontWeight weight)
    {
        return new TextBlock
        {
            Text = text,
            FontFamily = SlipFont,
            FontSize = size,
            FontWeight = Face(weight),
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 132,
        };
    }

    static TextBlock LeftLine(string text, double size, FontWeight weight, Thickness? margin = null)
    {
        return new TextBlock
        {
            Text = text, FontFamily = SlipFont, FontSize = size,
            FontWeight = Face(weight), TextAlignment = TextAlignment.Left,
            TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0, 1, 0, 1),
        };
    }

    static void AddItems(Panel host, BillSlipModel bill)
    {
        // With no lines, EmptyText replaces the whole table, including its header row.
        if (bill.Lines.Count == 0)
        {
            host.Children.Add(Center(bill.EmptyText, 11, FontWeights.Normal));
            return;
        }
        host.Children.Add(ItemTable(bill.Lines));
    }

    static void AddTotals(Panel host, BillSlipModel bill)
    {
        // A rule above the total row, the discount and tax rows below it, then
        // the grand total between two more rules. These rules stretch the full
        // slip width, unlike the short hlines under the name.
        host.Children.Add(Hairline());
        // TotalsGrid puts the total quantity and the subtotal on one row aligned with the item
        // table columns above.
        host.Children.Add(TotalsGrid(bill));
        // Round-off discount and discount both use the "discount" label, so when both are set two
        // rows with that label appear.
        if (!string.IsNullOrWhiteSpace(bill.RoundOffDiscount))
            host.Children.Add(WideMoney(Loc.T("discount"), bill.RoundOffDiscount, 11.5, FontWeights.Normal, new Thickness(2, 1, 2, 1)));
        if (!string.IsNullOrWhiteSpace(bill.Discount))
            host.Children.Add(WideMoney(Loc.T("discount"), bill.Discount, 11.5, FontWeights.Normal, new Thickness(2, 1, 2, 1)));
        if (!string.IsNullOrWhiteSpace(bill.Cgst))
            host.Children.Add(WideMoney(bill.CgstLabel, bill.Cgst, 11.5, FontWeights.Normal, new Thickness(2, 1, 2, 1)));
        if (!string.IsNullOrWhiteSpace(bill.Sgst))
            host.Children.Add(WideMoney(bill.SgstLabel, bill.Sgst, 11.5, FontWeights.Normal, new Thickness(2, 1, 2, 1)));
        // The combined tax row is shown only when Cgst is blank; for example, with Cgst "9.00" and
        // Tax "18.00" only the CGST row, plus SGST if set, prints.
        if (string.IsNullOrWhiteSpace(bill.Cgst) && !string.IsNullOrWhiteSpace(bill.Tax))
            host.Children.Add(WideMoney(bill.TaxLabel, bill.Tax ?? "", 11.5, FontWeights.Normal, new Thickness(2, 1, 2, 1)));
        if (!string.IsNullOrWhiteSpace(bill.Delivery))
            host.Children.Add(WideMoney(Loc.T("delivery_charge"), bill.Delivery ?? "", 11.5, FontWeights.Normal, new Thickness(2, 1, 2, 1)));
        // The grand total sits between GrandRule and CloseRule, which have different margins but
        // the same 2 px height.
        host.Children.Add(GrandRule());
        host.Children.Add(WideMoney(Loc.T("grand_total"), bill.Total, 14, FontWeights.SemiBold, new Thickness(2, 4, 2, 5)));
        host.Children.Add(CloseRule());
    }

    static Border Hairline()
    {
        // Same width as the item grid so slip totals match the printed items.
        return new Border
        {
            Height = 2, Background = Brushes.Black, Margin = new Thickness(0, 4, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch, SnapsToDevicePixels = true,
        };
    }

    static Border CloseRule()
    {
        // The closing rule under the grand total.
        return new Border
        {
            Height = 2, Background = Brushes.Black, Margin = new Thickness(0, 2, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch, SnapsToDevicePixels = true, UseLayoutRounding = true,
        };
    }

    static Grid TotalsGrid(BillSlipModel bill)
    {
        var grid = new Grid { SnapsToDevicePixels = true, UseLayoutRounding = true };
        // Same test as ItemTable, so both grids get identical columns: qty "2" keeps the narrow
        // column, while "1.5" or "2 kg" contain a non-digit and widen it.
        AddSlipColumns(grid, bill.Lines.Any(line => line.Qty.Any(ch => !char.IsDigit(ch))));
        int row = 0;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The right-aligned label in column 0 sits directly beside the quantity total in column 1.
        AddTotalCell(grid, SlipText(Loc.T("total_qty"), 11.5, FontWeights.Normal, TextAlignment.Right), row, 0);
        // QtyTotal skips quantities that fail int.TryParse, so lines with "2", "3" and "1.5" give
        // a total of 5.
        AddTotalCell(grid, SlipText(QtyTotal(bill).ToString(), 11.5, FontWeights.SemiBold, TextAlignment.Center), row, 1);
        // AddMoneyPair spans the rate and amount columns, placing the subtotal under the money
        // columns of the item table.
        AddMoneyPair(grid, Loc.T("subtotal"), bill.Subtotal, row, 11.5, FontWeights.Normal);
        return grid;
    }

    static Border GrandRule()
    {
        return new Border
        {
            Height = 2, Background = Brushes.Black, Margin = new Thickness(0, 3, 0, 1),
            HorizontalAlignment = HorizontalAlignment.Stretch, SnapsToDevicePixels = true, UseLayoutRounding = true,
        };
    }

    /// Full-width label/amount row, indented on both sides (Discount, GST, Round off).
    static Border WideMoney(string label, string amount, double size, FontWeight weight, Thickness pad)
    {
        return new Border
        {
            Padding = pad, Child = MoneyPair(label, amount, size, weight),
            HorizontalAlignment = HorizontalAlignment.Stretch, SnapsToDevicePixels = true,
        };
    }

    static void AddTotalCell(Grid grid, UIElement child, int row, int column)
    {
        var cell = new Border { Padding = new Thickness(4, 3, 4, 3), Child = child, SnapsToDevicePixels = true };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    static void AddMoneyPair(Grid grid, string label, string amount, int row, double size, FontWeight weight, Thickness? pad = null)
    {
        // With no pad given, the cell uses the same 4/3 px padding as AddTotalCell so the whole
        // totals row lines up.
        var cell = new Border
        {
            Padding = pad ?? new Thickness(4, 3, 4, 3), Child = MoneyPair(label, amount, size, weight),
            SnapsToDevicePixels = true,
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, 2);
        Grid.SetColumnSpan(cell, 2);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// The label takes the star column and wraps, right-aligned against the amount; the amount is
    /// Auto and NoWrap, so it always prints whole at the right edge.
    /// </summary>
    static Grid MoneyPair(string label, string amount, double size, FontWeight weight)
    {
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = label, FontFamily = SlipFont, FontSize = size, FontWeight = Face(weight),
            TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        var amt = new TextBlock
        {
            Text = amount, FontFamily = SlipFont, FontSize = size, FontWeight = Face(weight),
            TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(amt, 1);
        grid.Children.Add(amt);
        return grid;
    }

    /// <summary>
    /// Sums only quantities int.TryParse accepts; any other text adds nothing, and an empty list
    /// gives 0.
    /// </summary>
    static int QtyTotal(BillSlipModel bill)
    {
        int total = 0;
        foreach (var line in bill.Lines)
            if (int.TryParse(line.Qty, out var q)) total += q;
        return total;
    }

    /// Real table: columns ITEM / QTY / RATE / AMOUNT with rules around the header.
    static Grid ItemTable(IReadOnlyList<BillSlipLine> lines)
    {
        var grid = new Grid { SnapsToDevicePixels = true, UseLayoutRounding = true, Margin = new Thickness(0, 2, 0, 2) };
        AddSlipColumns(grid, lines.Any(line => line.Qty.Any(ch => !char.IsDigit(ch))));

        // The header row goes first, flagged true with an empty note, so one loop draws header and
        // items with the same cell code.
        var rows = new List<(string Name, string Qty, string Rate, string Amount, string Note, bool Header)>();
        rows.Add((Loc.T("item"), Loc.T("qty"), Loc.T("rate"), Loc.T("amount"), "", true));
        foreach (var line in lines)
            rows.Add((line.Name, line.Qty, line.Rate, line.Amount, line.Note, false));

        int r = 0;
        foreach (var (name, qty, rate, amount, note, header) in rows)
        {
            // The header gets a 2 px rule above and below, each in its own grid row, with r
            // advanced by reference: rule row 0, header row 1, rule row 2, first item row 3.
            if (header) AddSlipSpanRule(grid, ref r, 2);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Header text is 11 SemiBold, item text 12 Normal, before Face applies the bold
            // setting.
            double size = header ? 11 : 12;
            var weight = header ? FontWeights.SemiBold : FontWeights.Normal;
            var nameCell = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nameCell.Children.Add(SlipText(name, size, weight, TextAlignment.Left));
            // A nonblank note prints under the item name in smaller text inside the same cell.
            if (!string.IsNullOrWhiteSpace(note))
                nameCell.Children.Add(SlipText(note, 10.5, FontWeights.Normal, TextAlignment.Left));
            AddSlipCell(grid, nameCell, r, 0);
            // The header and all-digit quantities use non-wrapping text; an empty quantity also
            // counts as all digits, while "2 kg" uses wrapping text in the wider column.
            AddSlipCell(grid, header || qty.All(char.IsDigit)
                ? SlipMoney(qty, size, weight, TextAlignment.Center)
                : SlipText(qty, size, weight, TextAlignment.Center), r, 1);
            AddSlipCell(grid, SlipMoney(rate, size, weight, TextAlignment.Right), r, 2);
            // Item amounts are always SemiBold, while the header keeps its own weight.
            AddSlipCell(grid, SlipMoney(amount, size, header ? weight : FontWeights.SemiBold, TextAlignment.Right), r, 3);
            r++;
            if (header) AddSlipSpanRule(grid, ref r, 2);
        }
        return grid;
    }

    static void AddSlipCell(Grid grid, UIElement child, int row, int column, bool header = false)
    {
        // With header false the border thickness is zero, so the table's visible lines come only
        // from the separate span rules.
        var cell = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = header ? new Thickness(0, 2.5, 0, 2.5) : new Thickness(0),
            Padding = new Thickness(4, 4, 4, 4),
            Child = child,
            SnapsToDevicePixels = true,
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    /// <summary>
    /// The rule takes a full row spanning all four columns, and the caller's row index moves past
    /// it so the next row does not overlap.
    /// </summary>
    static void AddSlipSpanRule(Grid grid, ref int row, double height)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rule = new Border
        {
            Height = height,
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true,
        };
        Grid.SetRow(rule, row);
        Grid.SetColumn(rule, 0);
        Grid.SetColumnSpan(rule, 4);
        grid.Children.Add(rule);
        row++;
    }

    static void AddSlipColumns(Grid grid, bool wideQty = false)
    {
        // Items get 1.65* (or 1.15* when wide), qty a fixed 26 px (or 72 px), rate 1.1* and amount
        // 1.35*; with narrow qty the stars share the width minus 26 px, giving items about 40
        // percent.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(wideQty ? 1.15 : 1.65, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(wideQty ? 72 : 26) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
    }

    static TextBlock SlipText(string text, double size, FontWeight weight, TextAlignment align)
    {
        // SlipText wraps, for names and text quantities; SlipMoney below does not, so numbers stay
        // on one line.
        return new TextBlock
        {
            Text = text, FontFamily = SlipFont, FontSize = size,
            FontWeight = Face(weight), TextAlignment = align, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    static TextBlock SlipMoney(string text, double size, FontWeight weight, TextAlignment align)
    {
        return new TextBlock
        {
            Text = text, FontFamily = SlipFont, FontSize = size,
            FontWeight = Face(weight), TextAlignment = align, TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// Kitchen copy: shop header, a grey KOT bar, heading and token, then a
    /// table of item names with their quantities and no rates.
    public static void PaintKot(Panel host, BillSlipModel bill)
    {
        host.Children.Clear();
        host.Children.Add(TopMargin());
        var logo = InvoiceFiles.ToBlackAndWhite(InvoiceFiles.LoadBitmap(bill.LogoPath));
        if (logo is not null)
        {
            host.Children.Add(new Image
            {
                Source = logo, MaxWidth = 220, MaxHeight = 72, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 6),
            });
        }
        host.Children.Add(Center(bill.Title, 18, FontWeights.Bold, new Thickness(0, 2, 0, 0)));
        if (!string.IsNullOrWhiteSpace(bill.Subtitle))
            host.Children.Add(Muted(bill.Subtitle.Trim(), 12, new Thickness(0, 2, 0, 0)));
        AddAddress(host, bill.Address);
        host.Children.Add(GrayBar(Loc.T("kot"), 16, new Thickness(0, 8, 0, 8)));
        // The row appears when either heading or token is set; the heading sits left and "#" plus
        // the trimmed token sits right.
        if (!string.IsNullOrWhiteSpace(bill.Heading) || !string.IsNullOrWhiteSpace(bill.Token))
            host.Children.Add(Row(bill.Heading, string.IsNullOrWhiteSpace(bill.Token) ? "" : "#" + bill.Token.Trim(), 14, FontWeights.Bold));
        // Blank parts are dropped before joining, so no stray separator appears; with When empty
        // only the dine-in text prints.
        var meta = string.Join(" · ", new[] { Loc.T("dine_in"), bill.When }.Where(part => !string.IsNullOrWhiteSpace(part)));
        if (meta.Length > 0)
        {
            var metaBlock = Muted(meta, 12, new Thickness(0, 2, 0, 4));
            // Muted centers its text, so the alignment is reset to left for this line.
            metaBlock.TextAlignment = TextAlignment.Left;
            host.Children.Add(metaBlock);
        }
        // The kitchen table prints regardless of line count; with no lines only its gray header
        // row appears.
        host.Children.Add(KotItemTable(bill.Lines));
        AddFooterNote(host, bill.FooterNote);
        if (bill.Points.Count > 0)
        {
            host.Children.Add(Center(Loc.T("invoice_terms"), 12, FontWeights.SemiBold,
                                     new Thickness(0, 6, 0, 4)));
            foreach (var point in bill.Points) host.Children.Add(PointRow(point));
        }
    }

    static Grid KotItemTable(IReadOnlyList<BillSlipLine> lines)
    {
        var rows = new List<(string Left, string Right, string Note, bool Gray, double Size, FontWeight Weight)>();
        rows.Add((Loc.T("item"), Loc.T("qty"), "", true, 12, FontWeights.SemiBold));
        foreach (var line in lines)
            rows.Add((line.Name, line.Qty, line.Note, false, 14, FontWeights.Normal));
        // 52 px is the fixed width of the right-aligned quantity column.
        return KotGrid(rows, 52);
    }

    /// Name column, a small gap and a right-aligned qty column; gray rows fill
    /// all three cells, every row closes with a thin bottom border.
    static Grid KotGrid(IReadOnlyList<(string Left, string Right, string Note, bool Gray, double Size, FontWeight Weight)> rows, double qtyWidth)
    {
        var grid = new Grid { SnapsToDevicePixels = true, UseLayoutRounding = true, Margin = new Thickness(0, 6, 0, 0) };
        // Three columns: a star name column, a 10 px gap and the fixed quantity column.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(qtyWidth) });

        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = rows[r];
            // Only the header row is gray; item rows are white.
            SolidColorBrush background = row.Gray ? KotGray : Brushes.White;
            var nameStack = new StackPanel();
            // Names and quantities use row.Weight as given rather than Face, so the bold setting
            // does not change them; the note below does go through Face.
            nameStack.Children.Add(new TextBlock
            {
                Text = row.Left, FontFamily = SlipFont, FontSize = row.Size,
                FontWeight = row.Weight, TextWrapping = TextWrapping.Wrap,
            });
            if (!string.IsNullOrWhiteSpace(row.Note))
            {
                nameStack.Children.Add(new TextBlock
                {
                    Text = row.Note, FontFamily = SlipFont, FontSize = 12,
                    FontWeight = Face(FontWeights.Normal), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }
            var nameCell = KotCell(nameStack, background, new Thickness(6, 5, 4, 5));
            // The gap cell gets the same background and bottom border, so a gray band or underline
            // runs unbroken across the whole row.
            var gapCell = KotCell(null, background, new Thickness(0));
            var qtyCell = KotCell(new TextBlock
            {
                Text = row.Right, FontFamily = SlipFont, FontSize = row.Size, FontWeight = row.Weight,
                HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right,
            }, background, new Thickness(4, 5, 6, 5));
            Grid.SetRow(nameCell, r);
            Grid.SetRow(gapCell, r);
            Grid.SetColumn(gapCell, 1);
            Grid.SetRow(qtyCell, r);
            Grid.SetColumn(qtyCell, 2);
            grid.Children.Add(nameCell);
            grid.Children.Add(gapCell);
            grid.Children.Add(qtyCell);
        }
        return grid;
    }

    static Border KotCell(UIElement child, Brush background, Thickness padding)
    {
        // Every cell has a 1 px bottom border, which draws the row separators; a null child is
        // allowed for the empty gap cell.
        return new Border
        {
            Background = background, BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = padding,
            Child = child,
        };
    }

    static Border Rule()
    {
        // A 1 px dark gray line at 55 percent opacity with 8 px above and below.
        return new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
            Margin = new Thickness(0, 8, 0, 8),
            Opacity = 0.55,
            SnapsToDevicePixels = true,
        };
    }

    static Border DarkRule()
    {
        // One hard line between formatting segments (POS hline).
        return new Border
        {
            Height = 3, Background = Brushes.Black, Margin = new Thickness(0, 8, 0, 6),
            SnapsToDevicePixels = true, UseLayoutRounding = true,
        };
    }

    static Grid Row(string left, string right, double size, FontWeight weight)
    {
        // The left text wraps in the star column, while the right text stays in an Auto column
        // with an 8 px gap before it.
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = left, FontFamily = SlipFont, FontSize = size, FontWeight = Face(weight), TextWrapping = TextWrapping.Wrap });
        var r = new TextBlock { Text = right, FontFamily = SlipFont, FontSize = size, FontWeight = Face(weight), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(r, 1);
        grid.Children.Add(r);
        return grid;
    }
}
