/*
 * Lays out an order as a printed bill or a kitchen ticket and sends it to a Windows print queue
 * through a PrintDialog that is never shown. Printer choice drops virtual queues such as PDF, XPS,
 * fax and OneNote, then ranks the rest by name hints for roll printers. When the chosen device
 * differs from the saved one, it is written back to the print settings. Bills follow one of two
 * paths: a roll document measured by RollLayout from the line count plus extra height for optional
 * profile blocks, or a paged A4/A5 invoice built from FlowDocument tables. Kitchen tickets use the
 * roll path and mark voided, reduced or replaced quantities by comparing each line with the
 * quantity the store recorded as last sent. Settings, profiles and ticket history come from
 * PosStore.Current and SqliteStore.Current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Print;

/// <summary>
/// Bill, invoice and kitchen-ticket printing through the standard Windows spooler.
/// Bills are laid out as FlowDocuments, for thermal rolls or for A4/A5 pages.
/// </summary>
public static class PrintService
{
    /// <summary>
    /// Collects the names of local and connected print queues. If the spooler throws, the exception
    /// is swallowed and the names gathered before the failure are returned, which may be none.
    /// </summary>
    public static IEnumerable<string> InstalledPrinters()
    {
        var names = new List<string>();
        try
        {
            // The server is disposed when the try block ends; only plain name strings leave this
            // scope.
            using var server = new LocalPrintServer();
            foreach (var q in server.GetPrintQueues(
                         new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
                names.Add(q.Name);
        }
        catch { /* no spooler / no printers */ }

        return names;
    }

    /// <summary>
    /// Picks a roll printer. A preferred name is returned as given when it is non-blank, not
    /// virtual, and matches an installed real queue ignoring case. Otherwise the first real queue
    /// whose name looks thermal wins, then the first real queue, and null when there is none. For
    /// example, with installed queues "Microsoft Print to PDF", "EPSON TM-T82" and "HP LaserJet"
    /// and no preference, the PDF queue is filtered out and "EPSON TM-T82" is returned through the
    /// "epson" hint.
    /// </summary>
    public static string? SuggestedThermal(string? preferred = null)
    {
        // Materialised once so the spooler is queried a single time for both the preferred-name
        // check and the fallback search.
        var real = RealPrinters().ToList();
        if (!string.IsNullOrWhiteSpace(preferred) && !IsVirtualPrinter(preferred!) &&
            real.Any(n => n.Equals(preferred, StringComparison.OrdinalIgnoreCase)))
            return preferred;
        return real.FirstOrDefault(LooksThermal) ?? real.FirstOrDefault();
    }

    /// <summary>
    /// Page-printer counterpart of SuggestedThermal: it takes the first real queue that does not
    /// look thermal. With the same three queues as above it returns "HP LaserJet". If every real
    /// queue looks thermal, it still falls back to the first real one rather than returning null.
    /// </summary>
    public static string? SuggestedPaper(string? preferred = null)
    {
        var real = RealPrinters().ToList();
        if (!string.IsNullOrWhiteSpace(preferred) && !IsVirtualPrinter(preferred!) &&
            real.Any(n => n.Equals(preferred, StringComparison.OrdinalIgnoreCase)))
            return preferred;
        return real.FirstOrDefault(n => !LooksThermal(n)) ?? real.FirstOrDefault();
    }

    /// <summary>
    /// Routes to the roll or page picker according to the saved IsThermal flag, so the same
    /// preference string is judged by different rules in each mode.
    /// </summary>
    public static string? SuggestedBillPrinter(string? preferred = null) =>
        PosStore.Current.Print.IsThermal ? SuggestedThermal(preferred) : SuggestedPaper(preferred);

    /// <summary>
    /// Same as PrintOrderSilent but discards the device name it returns.
    /// </summary>
    public static void PrintOrder(OrderDto order) => PrintOrderSilent(order);

    /// <summary>
    /// Prints the bill and returns the device name used. It throws InvalidOperationException with a
    /// localized message when no real printer can be found. The order is changed in place by the
    /// three calls below before any layout reads its totals.
    /// </summary>
    public static string PrintOrderSilent(OrderDto order)
    {
        // These three calls run before the document is built, so Subtotal, TaxAmt and Total in the
        // printout are the values after them. Moving them below the layout would print the figures
        // from before these calls.
        ServiceMode.ClearPrintedTax(order);
        InvoiceTax.Apply(order);
        ServiceMode.PutOnPayable(order);
        var settings = PosStore.Current.Print;
        // The saved PrinterName is only a preference here; a missing or virtual saved printer
        // silently falls back to another real queue.
        var device = SuggestedBillPrinter(settings.PrinterName);
        if (string.IsNullOrWhiteSpace(device))
            throw new InvalidOperationException(Loc.T("print_no_device"));

        // The dialog only carries the queue and PrintTicket to PrintDocument and is never shown,
        // which keeps printing silent.
        var dialog = new PrintDialog();
        // The server stays alive until the method returns, after PrintDocument has used the queue
        // taken from it.
        using var server = new LocalPrintServer();
        dialog.PrintQueue = server.GetPrintQueue(device);

        FlowDocument doc;
        if (settings.IsThermal)
        {
            doc = ThermalDocument(order);
            dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            // Roll media is given the document's own measured page size, so the spooler receives a
            // custom page matching the laid-out roll length.
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(doc.PageWidth, doc.PageHeight);
        }
        else
        {
            doc = InvoiceDocument(order, settings);
            // Only the exact lowercase string "landscape" selects landscape; null, blank or other
            // casing print portrait.
            dialog.PrintTicket.PageOrientation = settings.Orientation == "landscape"
                ? PageOrientation.Landscape
                : PageOrientation.Portrait;
            dialog.PrintTicket.PageMediaSize = PageSize(settings);
        }

        // The spool job name is "Evvovik " plus the formatted order series, which is how the job
        // appears in the Windows queue.
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Evvovik " + OrderNumbers.Series(order.OrderNo));
        // A fallback device is remembered so the next print finds it first. The comparison ignores
        // case, so a differently cased saved name is not rewritten.
        if (!string.Equals(settings.PrinterName, device, StringComparison.OrdinalIgnoreCase))
        {
            settings.PrinterName = device;
            // The save is started without being awaited, so this method returns before the
            // settings are written.
            _ = PosStore.Current.SavePrintSettingsAsync();
        }
        return device;
    }

    /// <param name="ticketNo">KOT number printed on the ticket. When 0, the last number
    /// already issued for this order is used.</param>
    public static string PrintKot(OrderDto order, int ticketNo = 0, string? printerName = null, bool updated = false)
    {
        // With kitchen tickets turned off, this returns an empty string without printing or
        // throwing, so callers must not treat "" as a device name.
        if (!PosStore.Current.KotEnabled) return "";
        // An order with no items throws before any printer lookup.
        if (order.Items.Count == 0)
            throw new InvalidOperationException(Loc.T("no_items_on_order"));

        // Prefer the ticket number already issued for this order when caller did not pass one.
        if (ticketNo <= 0)
        {
            // Ticket numbers already issued for the order; the last entry is reused, so for issued
            // numbers [3, 7] a call with ticketNo 0 prints 7. With none issued, ticketNo stays 0
            // and the ticket line is left off.
            var issued = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
            if (issued.Count > 0) ticketNo = issued[^1];
        }

        var settings = PosStore.Current.Print;
        // A caller-supplied printer is used only when its trimmed name appears exactly, case
        // included, in the installed list. That list is not filtered for virtual queues. Any other
        // value falls back to SuggestedThermal with the saved kitchen printer.
        var trimmedPrinter = (printerName ?? "").Trim();
        var installed = InstalledPrinters().ToList();
        string? device;
        if (trimmedPrinter.Length > 0 && installed.Contains(trimmedPrinter))
            device = trimmedPrinter;
        else
            device = SuggestedThermal(settings.KotPrinterName);
        if (string.IsNullOrWhiteSpace(device))
            throw new InvalidOperationException(Loc.T("print_no_device"));

        var dialog = new PrintDialog();
        using var server = new LocalPrintServer();
        dialog.PrintQueue = server.GetPrintQueue(device);
        dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
        // The row budget is the item count, doubled for an updated ticket because each line may
        // print an old quantity above the new one. Extra height comes from the "kot" invoice
        // profile, and the chosen device name is also passed to RollLayout.
        var kotSheet = RollLayout.Measure(
            order.Items.Count + (updated ? order.Items.Count : 0), ThermalExtra(PosStore.Current.InvoiceForScreen("kot")), device);
        var doc = KotDocument(order, kotSheet, ticketNo, updated);
        // As with thermal bills, the page media is set from the measured document size rather than
        // a standard paper size.
        dialog.PrintTicket.PageMediaSize = new PageMediaSize(doc.PageWidth, doc.PageHeight);
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "KOT " + OrderNumbers.Series(order.OrderNo));
        // The sent quantities are stored only after PrintDocument returns. The next ticket's
        // struck-out and scratched quantities are compared against this record, so a print that
        // throws leaves the previous record in place.
        SqliteStore.Current.RememberKotSent(order.Id, order.Items);
        // A one-off printer passed by the caller never replaces the saved kitchen printer; only a
        // fallback choice is remembered.
        if (trimmedPrinter.Length == 0 &&
            !string.Equals(settings.KotPrinterName, device, StringComparison.OrdinalIgnoreCase))
        {
            settings.KotPrinterName = device;
            _ = PosStore.Current.SavePrintSettingsAsync();
        }
        return device;
    }

    /// <summary>
    /// Builds the same document the bill print would use, but without the tax calls that
    /// PrintOrderSilent makes first, and without printing.
    /// </summary>
    public static FlowDocument Preview(OrderDto order)
    {
        var settings = PosStore.Current.Print;
        return settings.IsThermal ? ThermalDocument(order) : InvoiceDocument(order, settings);
    }

    /// <summary>
    /// Installed queues minus the virtual ones; it queries the spooler again on every call.
    /// </summary>
    private static IEnumerable<string> RealPrinters() =>
        InstalledPrinters().Where(n => !IsVirtualPrinter(n));

    /// <summary>
    /// Case-insensitive substring test against a fixed list. A blank name counts as not virtual.
    /// For example, "Microsoft XPS Document Writer" matches "xps" and "Fax" matches "fax".
    /// </summary>
    private static bool IsVirtualPrinter(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.ToLowerInvariant();
        string[] virt = ["onenote", "one note", "one-note", "xps", "pdf", "fax",
            "send to", "microsoft print to pdf", "microsoft xps"];
        return virt.Any(n.Contains);
    }

    /// <summary>
    /// Name heuristic for roll or label printers, applied only after virtual queues are excluded.
    /// Any hint appearing anywhere in the lowercased name counts, so "POS-80" matches through "pos"
    /// and "Zebra ZD220" through "zebra".
    /// </summary>
    private static bool LooksThermal(string name)
    {
        if (IsVirtualPrinter(name)) return false;
        var n = name.ToLowerInvariant();
        string[] hints = ["thermal", "receipt", "pos", "epson", "tm-", "star", "tsp", "tvs", "tvse",
            "rongta", "xprinter", "80mm", "58mm", "tsc", "te244", "te-244", "te 244",
            "label", "barcode", "godex", "argox", "zebra"];
        return hints.Any(n.Contains);
    }

    /// <summary>
    /// Page media for the saved settings. The thermal branch measures a nominal eight-row roll with
    /// no extra height; otherwise the invoice page size and orientation decide.
    /// </summary>
    private static PageMediaSize PageSize(PrintSettingsModel s)
    {
        if (s.IsThermal)
            return RollLayout.Measure(8, 0).Media;

        return InvoicePageSize(s.PageSize, s.Orientation);
    }

    /// <summary>Extra roll height for optional invoice blocks (logo, subtitle, terms, footer) on thermal print.</summary>
    private static double ThermalExtra(InvoiceProfile? profile)
    {
        if (profile == null) return 0;
        double e = 0;
        if (InvoiceFiles.FullPath(profile) != null) e += 0.85;                 // logo
        if (!string.IsNullOrWhiteSpace(profile.Subtitle)) e += 0.28;
        profile.NormalizePoints();
        if (profile.TermPoints.Count > 0) e += 0.45 + profile.TermPoints.Count * 0.42;
        if (!string.IsNullOrWhiteSpace(profile.FooterNote))
            e += 0.30 + profile.FooterNote.Count(c => c == '\n') * 0.22;
        if (profile.IsPickupDefault) e += 0.35;
        return e;
    }

    private static PageMediaSize InvoicePageSize(string pageSize, string orientation)
    {
        bool a5 = pageSize != "a5";
        double width = a5 ? 793.92 : 559.68;     // 210mm / 148mm at 96 dpi
        double height = a5 ? 1122.24 : 793.92;   // 297mm / 210mm at 96 dpi
        // Landscape swaps the two sides with a tuple assignment.
        if (orientation == "landscape") (width, height) = (height, width);
        return new PageMediaSize(width, height);
    }

    /// <summary>
    /// Builds the paged A4/A5 invoice. From top to bottom it adds the header table, the four-cell
    /// meta row, optional delivery customer lines, the cashier and token line, the captain note,
    /// the item table, the totals box, payment and collection notes, the footer, terms and a
    /// closing thank-you. Sizes are 96-dpi device units.
    /// </summary>
    private static FlowDocument InvoiceDocument(OrderDto order, PrintSettingsModel s)
    {
        var items = PosStore.BillLines(order);
        // Only the exact value "a5" selects A5; every other page-size string lays out as A4.
        bool a5 = s.PageSize == "a5";
        bool landscape = s.Orientation == "landscape";
        double pageWidth = a5 ? 559.68 : 793.92;
        double pageHeight = a5 ? 793.92 : 1122.24;
        if (landscape) (pageWidth, pageHeight) = (pageHeight, pageWidth);
        // Page padding is margin plus the 8-unit indent on each side. A4 portrait gets 56 left and
        // right, 88 top and 56 bottom; A5 gets 40, 76 and 40.
        double margin = a5 ? 32 : 48;
        const double tableIndent = 8;   // extra horizontal page padding

        var ink = BrushOf(31, 27, 58);
        var muted = BrushOf(122, 127, 148);
        var line = BrushOf(14, 64, 130);
        var headFill = BrushOf(243, 236, 255);
        var itemHead = BrushOf(239, 228, 250);
        var zebra = BrushOf(251, 248, 255);

        // ColumnWidth of double.MaxValue keeps the FlowDocument to a single column across the page
        // instead of splitting text into narrow columns.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = a5 ? 11 : 12.5,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(margin + tableIndent, a5 ? 76 : 88, margin + tableIndent, margin + 8),
            ColumnWidth = double.MaxValue,
            Background = Brushes.White,
            Foreground = ink
        };

        // Header text and logo come from the invoice profile for the screen that matches the order
        // type.
        var head = HeadFor(order, InvoiceScreens.ForOrder(order.Type));
        // The label echoes the configured page size in upper case, "A4" when it is blank, so an
        // unrecognised size prints its own name while using A4 dimensions.
        var pageLabel = (string.IsNullOrWhiteSpace(s.PageSize) ? "a4" : s.PageSize).ToUpperInvariant();

        // --- Header: identity left, page size right (top-aligned) ---
        var logo = LogoElement(head.Logo, a5 ? 52 : 64, HorizontalAlignment.Left);
        var headerGrid = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        // The logo column is added only when a logo cell will be added below, which keeps the
        // column count equal to the cell count.
        if (logo != null)
            headerGrid.Columns.Add(new TableColumn { Width = new GridLength(a5 ? 64 : 78) });
        headerGrid.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 200-unit right column holds the page label, so long titles wrap in the star
        // column instead of pushing it off the page.
        headerGrid.Columns.Add(new TableColumn { Width = new GridLength(200) });
        var headerRow = new TableRowGroup();
        headerGrid.RowGroups.Add(headerRow);
        var hr = new TableRow();
        headerRow.Rows.Add(hr);

        // Each header cell carries the same 2-unit bottom border, so the rule runs unbroken under
        // the whole header row.
        if (logo != null)
            hr.Cells.Add(new TableCell(logo)
            {
                BorderBrush = line, BorderThickness = new Thickness(0, 0, 0, 2),
                Padding = new Thickness(0, 0, 8, 12)
            });

        var ident = new Paragraph { Margin = new Thickness(0) };
        ident.Inlines.Add(new Run(head.Title) { FontSize = a5 ? 18 : 22, FontWeight = Face(FontWeights.Bold), Foreground = ink });
        if (!string.IsNullOrWhiteSpace(head.Subtitle))
        {
            ident.Inlines.Add(new LineBreak());
            ident.Inlines.Add(new Run(head.Subtitle) { FontSize = 12.5, Foreground = muted });
        }
        // A throwaway profile is created only to reuse AddressLines for splitting the head address
        // into printed lines.
        var headProfile = new InvoiceProfile { Address = head.Address };
        foreach (var line2 in headProfile.AddressLines())
        {
            ident.Inlines.Add(new LineBreak());
            ident.Inlines.Add(new Run(line2) { FontSize = 12.5, Foreground = muted });
        }
        var phone = InvoiceProfile.DisplayPhone(head.Phone);
        if (phone.Length > 0)
        {
            ident.Inlines.Add(new LineBreak());
            ident.Inlines.Add(new Run(phone) { FontSize = 12.5, Foreground = muted });
        }

        hr.Cells.Add(new TableCell(ident)
        {
            BorderBrush = line, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 0, 12, 12)
        });

        var serviceCol = new Paragraph { TextAlignment = TextAlignment.Right, Margin = new Thickness(0) };
        serviceCol.Inlines.Add(new Run(pageLabel) { FontSize = 11, Foreground = muted, FontWeight = Face(FontWeights.SemiBold) });
        hr.Cells.Add(new TableCell(serviceCol)
        {
            BorderBrush = line, BorderThickness = new Thickness(0, 0, 0, 2),
            Padding = new Thickness(0, 4, 0, 12)
        });
        doc.Blocks.Add(headerGrid);

        // --- Meta grid ---
        var meta = new Table { CellSpacing = 0, Margin = new Thickness(0, 16, 0, 16) };
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        meta.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var metaRow = new TableRowGroup();
        meta.RowGroups.Add(metaRow);
        var mr = new TableRow();
        metaRow.Rows.Add(mr);
        // A blank order number shows an em dash instead of an empty cell.
        mr.Cells.Add(MetaCell(Loc.T("bill_no"),
            string.IsNullOrWhiteSpace(order.OrderNo) ? "—" : OrderNumbers.Series(order.OrderNo), muted, ink));
        mr.Cells.Add(MetaCell(Loc.T("invoice_date"), InvoiceWhen(order.OpenedAt), muted, ink));
        mr.Cells.Add(MetaCell(Loc.T("billed_to"), PosStore.Current.SectionTableLabel(order.TableId, order.TableNo, 0), muted, ink));
        mr.Cells.Add(MetaCell(Loc.T("order_type"), OrderKind(order), muted, ink));
        doc.Blocks.Add(meta);

        // Customer lines appear only for delivery orders. The first entry is emphasized in ink and
        // semibold: the name when present, otherwise the address or phone that comes first.
        var customerDetails = DeliveryCustomerDetails(order);
        if (customerDetails.Count > 0)
        {
            var customer = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
            for (int i = 0; i < customerDetails.Count; i++)
            {
                if (i > 0) customer.Inlines.Add(new LineBreak());
                var (label, value) = customerDetails[i];
                customer.Inlines.Add(new Run(label + ": ")
                {
                    FontSize = 12.5,
                    FontWeight = Face(FontWeights.SemiBold),
                    Foreground = ink
                });
                customer.Inlines.Add(new Run(value)
                {
                    FontSize = 12.5,
                    FontWeight = Face(i == 0 ? FontWeights.SemiBold : FontWeights.Normal),
                    Foreground = i == 0 ? ink : muted
                });
            }
            doc.Blocks.Add(customer);
        }

        var cashier = CashierName(order);
        var kotHash = KotHash(order);
        // The cashier and token paragraph is skipped entirely when there is neither a cashier nor
        // any ticket number.
        if (cashier.Length > 0 || kotHash.Length > 0)
        {
            var service = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 12),
                TextAlignment = TextAlignment.Left
            };
            if (cashier.Length > 0)
                service.Inlines.Add(new Run(Loc.T("cashier_biller", null, null, null, cashier))
                {
                    FontSize = 12.5,
                    FontWeight = Face(FontWeights.SemiBold),
                    Foreground = ink
                });
            if (kotHash.Length > 0)
            {
                // The line break is inserted only when a cashier run already exists, so a token
                // line alone starts at the paragraph top.
                if (service.Inlines.Count > 0) service.Inlines.Add(new LineBreak());
                // Pickup orders label the numbers as KOT numbers and every other type as token
                // numbers. This test reads the raw order type, unlike the thermal bill, which uses
                // the mapped invoice screen.
                var tokenHash = string.Equals(order.Type, "pickup", StringComparison.OrdinalIgnoreCase)
                    ? Loc.T("kot_no")
                    : Loc.T("token_no");
                service.Inlines.Add(new Run(tokenHash + " " + kotHash)
                {
                    FontSize = 12.5,
                    FontWeight = Face(FontWeights.SemiBold),
                    Foreground = ink
                });
            }
            doc.Blocks.Add(service);
        }

        AddCaptainInvoiceNotes(doc, order, ink);

        // --- Items (feature bar table) ---
        var itemTable = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        // Five fixed columns: row number 36, item name star, quantity 52, rate 88, amount 96. The
        // header and item rows must each supply five cells to match.
        itemTable.Columns.Add(new TableColumn { Width = new GridLength(36) });
        itemTable.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        itemTable.Columns.Add(new TableColumn { Width = new GridLength(52) });
        itemTable.Columns.Add(new TableColumn { Width = new GridLength(88) });
        itemTable.Columns.Add(new TableColumn { Width = new GridLength(96) });
        var itemRows = new TableRowGroup();
        itemTable.RowGroups.Add(itemRows);
        itemRows.Rows.Add(InvHeaderRow(headFill, line, itemHead,
            "#", Loc.T("item"), Loc.T("qty"), Loc.T("rate"), Loc.T("amount")));
        int n = 1;
        // With no bill lines, one dash row spanning all five columns keeps the table and its
        // header visible.
        if (items.Count == 0)
        {
            var emptyRow = new TableRow();
            var emptyCell = InvTextCell("—", muted, TextAlignment.Center, itemHead, pad: 12);
            emptyCell.ColumnSpan = 5;
            emptyRow.Cells.Add(emptyCell);
            itemRows.Rows.Add(emptyRow);
        }
        else
        {
            foreach (var l in items)
            {
                // The counter starts at 1, so the first item row is white and every even-numbered
                // row gets the zebra tint.
                var fill = n % 2 == 0 ? zebra : Brushes.White;
                itemRows.Rows.Add(InvItemRow(n, l, ink, muted, itemHead, fill));
                n++;
            }
        }
        doc.Blocks.Add(itemTable);

        // --- Totals ---
        var totalsGrid = new Table { CellSpacing = 0, Margin = new Thickness(0, 12, 0, 0) };
        totalsGrid.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        totalsGrid.Columns.Add(new TableColumn { Width = new GridLength(280) });
        var totalsRow = new TableRowGroup();
        totalsGrid.RowGroups.Add(totalsRow);
        var tr = new TableRow();
        totalsRow.Rows.Add(tr);
        tr.Cells.Add(new TableCell());

        var box = new Table { CellSpacing = 0 };
        box.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        box.Columns.Add(new TableColumn { Width = new GridLength(110) });
        var boxGroup = new TableRowGroup();
        box.RowGroups.Add(boxGroup);
        AddTotalRow(boxGroup, Loc.T("subtotal"), Money(order.Subtotal), muted, ink);
        // A positive round-off prints as its own minus row under the discount label, and
        // PrintedPaid subtracts the same amount from the grand total. For example, a total of
        // 1000.40 with round-off 0.40 shows "−₹0.40" and a total of ₹1,000.00.
        if (order.BillRoundOff > 0m)
            AddTotalRow(boxGroup, Loc.T("discount"), "−" + Money(order.BillRoundOff), muted, ink);
        // The percent uses the format 0.##, so 10 prints "Discount (10%)" and 12.5 prints
        // "Discount (12.5%)". With no percent, only the label is shown.
        if (order.DiscountAmt > 0)
        {
            // Coupon percent shows beside the label, e.g. "Discount (10%)".
            var discountLabel = order.DiscountPct > 0
                ? $"{Loc.T("discount")} ({order.DiscountPct:0.##}%)"
                : Loc.T("discount");
            AddTotalRow(boxGroup, discountLabel, "−" + Money(order.DiscountAmt), muted, ink);
        }
        // BillRates.Share splits the order's tax into labelled portions, and each becomes its own
        // row.
        foreach (var half in BillRates.Share(order.TaxPct, order.TaxAmt))
            AddTotalRow(boxGroup, half.Label, Money(half.Amount), muted, ink);
        if (order.DeliveryCharge > 0)
            AddTotalRow(boxGroup, Loc.T("delivery_charge"), Money(order.DeliveryCharge), muted, ink);
        // The grand row shows PrintedPaid, not order.Total, so it stays consistent with the
        // round-off row above it.
        AddTotalRow(boxGroup, Loc.T("total"), Money(PrintedPaid(order)), ink, ink, grand: true);

        tr.Cells.Add(new TableCell(box)
        {
            BorderBrush = line, BorderThickness = new Thickness(1), Background = headFill,
            Padding = new Thickness(12, 8, 12, 10)
        });
        doc.Blocks.Add(totalsGrid);

        // --- Payment line (between totals and thank you) ---
        var payLine = PaymentLine(order);
        if (!string.IsNullOrWhiteSpace(payLine))
        {
            var pay = new Paragraph { Margin = new Thickness(0, 16, 0, 0) };
            pay.Inlines.Add(new Run(Loc.T("payment_method") + "  ") { Foreground = muted, FontSize = 11 });
            pay.Inlines.Add(new Run(payLine) { FontWeight = Face(FontWeights.SemiBold), FontSize = 13 });
            doc.Blocks.Add(pay);
        }

        var collected = PosStore.OrderCollectedNote(order);
        if (!string.IsNullOrWhiteSpace(collected))
        {
            doc.Blocks.Add(new Paragraph(new Run(collected) { FontWeight = Face(FontWeights.SemiBold), FontSize = 12, Foreground = ink })
            { Margin = new Thickness(0, 6, 0, 0) });
        }

        // The footer, terms and thank-you come last. The thank-you gets a 28-unit gap when there
        // are no terms and 14 when terms sit above it.
        AddFooterNote(doc, head.FooterNote, 12, ink, new Thickness(0, 12, 0, 0));
        AddTerms(doc, head.Points, 11, muted, new Thickness(0, 18, 0, 0));
        doc.Blocks.Add(new Paragraph(new Run(Loc.T("thank_you"))) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, head.Points.Count == 0 ? 28 : 14, 0, 0), Foreground = muted, FontSize = 13 });
        return doc;
    }

    /// <summary>
    /// Builds the roll bill. The sheet is measured from the bill-line count, the extra height of
    /// the order's invoice profile and the saved bill printer name. Its compact flag and column
    /// width then drive every font size and grid below.
    /// </summary>
    private static FlowDocument ThermalDocument(OrderDto order)
    {
        var items = PosStore.BillLines(order);
        PaperSheet sheet = RollLayout.Measure(items.Count, ThermalExtra(PosStore.Current.InvoiceForOrder(order)),
            PosStore.Current.Print.PrinterName);
        // Compact sheets shrink most type by about one point throughout.
        bool compact = sheet.Compact;
        double colW = sheet.ColumnWidth;

        double baseFont = compact ? 10 : 11;
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = baseFont,
            FontWeight = Face(FontWeights.Normal),
            PageWidth = sheet.MediaWidth,
            PageHeight = sheet.MediaHeight,
            PagePadding = new Thickness(sheet.PadLeft, sheet.PadTop, sheet.PadRight, sheet.PadBottom),
            ColumnWidth = colW,
            ColumnGap = 0,
            TextAlignment = TextAlignment.Left,
            Background = Brushes.White,
            Foreground = Brushes.Black
        };

        var head = HeadFor(order, InvoiceScreens.ForOrder(order.Type));
        // Pickup is decided from the invoice screen mapped from the order type, not from the raw
        // type string.
        bool pickup = string.Equals(InvoiceScreens.ForOrder(order.Type), "pickup", StringComparison.OrdinalIgnoreCase);

        // Pickup bills replace the centred header with a single row holding the logo, the title
        // and a boxed token number.
        if (pickup)
        {
            var token = PosStore.Current.PickupTokenNumber(order.Id);
            doc.Blocks.Add(PickupTitleBlock(head, token, colW, compact));
        }
        else
        {
            // The roll logo is converted to black and white before placement; when no bitmap
            // results, no logo block is added.
            var logo = LogoElement(head.Logo, compact ? 56 : 72, HorizontalAlignment.Center, colW, mono: true);
            if (logo != null) doc.Blocks.Add(logo);

            doc.Blocks.Add(ThP(head.Title, compact ? 16 : 20, FontWeights.Bold, TextAlignment.Center));
            if (!string.IsNullOrWhiteSpace(head.Subtitle))
                doc.Blocks.Add(ThP(head.Subtitle, compact ? 10 : 11, FontWeights.Normal, TextAlignment.Center));
            var hp = new InvoiceProfile { Address = head.Address };
            foreach (var line in hp.AddressLines())
                doc.Blocks.Add(ThP(line, compact ? 10 : 11, FontWeights.Normal, TextAlignment.Center,
                    new Thickness(0, 0, 0, 1)));
            var phone = InvoiceProfile.DisplayPhone(head.Phone);
            if (phone.Length > 0)
                doc.Blocks.Add(ThP(phone, compact ? 10 : 11, FontWeights.Normal, TextAlignment.Center));
        }
        // The meta block labels ticket numbers as KOT numbers on pickup bills and as token numbers
        // otherwise.
        doc.Blocks.Add(ThermalMeta(order, compact, colW, kotLabel: pickup));
        doc.Blocks.Add(ThermalItemTable(items, compact, colW));
        // A thin 1-unit rule separates the items from the totals, and a heavier 2.5-unit rule
        // closes the totals.
        doc.Blocks.Add(ThermalRule(colW, 1, new Thickness(0, 3, 0, 2)));
        doc.Blocks.Add(ThermalTotals(order, items, compact, colW));
        doc.Blocks.Add(ThermalRule(colW, 2.5, new Thickness(0, 2, 0, 3)));

        var payLine = PaymentLine(order);
        if (!string.IsNullOrWhiteSpace(payLine))
            doc.Blocks.Add(ThP(Loc.T("payment_method") + ": " + payLine, compact ? 9.5 : 10.5, FontWeights.Normal,
                TextAlignment.Left, new Thickness(0, 2, 0, 2)));

        var collected = PosStore.OrderCollectedNote(order);
        if (!string.IsNullOrWhiteSpace(collected))
            doc.Blocks.Add(ThP(collected, compact ? 9.5 : 10.5, FontWeights.SemiBold,
                TextAlignment.Left, new Thickness(0, 1, 0, 2)));

        AddThermalFooter(doc, head.FooterNote, compact);
        // Passing the column width switches terms to hanging-indent paragraphs on pickup bills; 0
        // keeps bullet tables on the others.
        AddThermalTerms(doc, head.Points, compact, pickup ? colW : 0);
        doc.Blocks.Add(ThP(Loc.T("thank_you"), compact ? 11 : 12, FontWeights.Normal,
            TextAlignment.Center, new Thickness(0, 10, 0, 4)));
        // FitContent is called only after the last block is added, so it works on the finished
        // document with the sheet it was measured for.
        RollLayout.FitContent(doc, sheet);
        return doc;
    }

    /// <summary>Kitchen order ticket for the order's current items.</summary>
    private static FlowDocument KotDocument(OrderDto order, PaperSheet sheet, int ticketNo, bool updated = false)
    {
        bool compact = sheet.Compact;
        double colW = sheet.ColumnWidth;
        bool hasLoose = order.Items.Any(line => line.LooseQty > 0 && !string.IsNullOrWhiteSpace(line.LooseUnit));
        // The quantity column widens when any line sells a loose quantity with a unit. For a
        // 260-unit column, loose lines give min(84, max(64, 109.2)) = 84; otherwise min(40,
        // max(26, 57.2)) = 40. A compact 160-unit column without loose lines gives min(34, 35.2) =
        // 34.
        double qtyW = hasLoose ? Math.Min(compact ? 72 : 84, Math.Max(64, colW * 0.42)) : Math.Min(compact ? 34 : 40, Math.Max(26, colW * 0.22));
        double kotBase = compact ? 11 : 12;
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = kotBase,
            FontWeight = Face(FontWeights.Normal),
            PageWidth = sheet.MediaWidth,
            PageHeight = sheet.MediaHeight,
            PagePadding = new Thickness(sheet.PadLeft, sheet.PadTop, sheet.PadRight, sheet.PadBottom),
            ColumnWidth = colW,
            ColumnGap = 0,
            TextAlignment = TextAlignment.Left,
            Background = Brushes.White,
            Foreground = Brushes.Black
        };

        // The ticket's header always uses the "kot" invoice profile, whatever the order type.
        var head = HeadFor(order, "kot");
        // The logo is capped at the column width so it cannot overflow narrow rolls.
        var logo = LogoElement(
            head.Logo,
            Math.Min(compact ? 42 : 52, colW),
            HorizontalAlignment.Center,
            colW,
            mono: true);
        if (logo != null) doc.Blocks.Add(logo);

        var tableLabel = PosStore.Current.SectionTableLabel(order.TableId, order.TableNo, order.Id, order.SectionName);
        var orderNo = string.IsNullOrWhiteSpace(order.OrderNo) ? "-" : OrderNumbers.Series(order.OrderNo);
        var kind = OrderKind(order);
        // A running-order marker prints for updated tickets, and also when the store already holds
        // more than one ticket number for the order.
        var kotRunning = updated || LaterRunningKot(order) ? Loc.T("running_order") : null;

        doc.Blocks.Add(KotTitleBlock(head, tableLabel, orderNo, ticketNo, kind, ThermalWhen(order.OpenedAt),
            PosStore.OrderCaptainLabel(order),
            colW, compact, updated, kotRunning));
        doc.Blocks.Add(KotItemTable(order, qtyW, compact, colW));
        AddThermalFooter(doc, head.FooterNote, compact);
        AddThermalTerms(doc, head.Points, compact);
        RollLayout.FitContent(doc, sheet);
        return doc;
    }

    /// <summary>
    /// An order that is not saved yet (Id 0) is never running; otherwise it is running when more
    /// than one ticket number has been issued.
    /// </summary>
    private static bool LaterRunningKot(OrderDto order)
    {
        if (order.Id == 0) return false;
        return SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo).Count > 1;
    }

    /// <summary>
    /// Stacks the title, subtitle and address lines, then a grey bar reading either KOT or the
    /// updated-KOT label. Below it a two-column grid puts the order details on the left and the
    /// table label and running marker, sized to content, on the right.
    /// </summary>
    private static BlockUIContainer KotTitleBlock(BillHead head, string table, string orderNo, int ticketNo, string kind, string when,
        string captain, double colW, bool compact, bool updated = false, string? running = null)
    {
        var stack = new StackPanel { Width = colW };
        stack.Children.Add(new TextBlock
        {
            Text = head.Title,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = compact ? 16 : 18,
            FontWeight = Face(FontWeights.Bold),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 0)
        });
        if (!string.IsNullOrWhiteSpace(head.Subtitle))
            stack.Children.Add(new TextBlock
            {
                Text = head.Subtitle,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = compact ? 10 : 11,
                FontWeight = Face(FontWeights.Normal),
                Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        var hp = new InvoiceProfile { Address = head.Address };
        foreach (var line in hp.AddressLines())
            stack.Children.Add(new TextBlock
            {
                Text = line,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = compact ? 10 : 11,
                FontWeight = Face(FontWeights.Normal),
                Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 0)
            });
        // Gray title bar.
        var bar = new SolidColorBrush(Color.FromRgb(217, 217, 217));
        // Frozen so the brush is read-only and can be shared by the element tree that the printing
        // path renders.
        bar.Freeze();
        stack.Children.Add(new Border
        {
            Background = bar,
            Margin = new Thickness(0, 8, 0, 8),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new TextBlock
            {
                Text = Loc.T(updated ? "kot_updated" : "kot"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = compact ? 15 : 17,
                FontWeight = Face(FontWeights.Bold),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        });
        double tableSize = compact ? 13 : 15;
        double detailSize = compact ? 9 : 10;
        const double lineGap = 0;
        // Two columns: order details on the left, table on the right.
        var pair = new Grid { Width = colW };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tableBlock = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        tableBlock.Children.Add(KotMetaLine(table, tableSize, TextAlignment.Right, new Thickness(0, lineGap, 0, 0)));
        if (!string.IsNullOrWhiteSpace(running))
            tableBlock.Children.Add(KotMetaLine(running, tableSize, TextAlignment.Right, new Thickness(0, lineGap, 0, 0)));
        Grid.SetColumn(tableBlock, 1);
        pair.Children.Add(tableBlock);

        var detail = new StackPanel();
        detail.Children.Add(KotMetaLine(Loc.T("order_no") + " " + orderNo, tableSize, TextAlignment.Left, new Thickness(0, lineGap, 0, 0)));
        // A ticket line is printed only for a positive number, so a first ticket with no issued
        // number carries just the order number.
        if (ticketNo > 0)
            detail.Children.Add(KotMetaLine($"{Loc.T("kot")} {ticketNo}", tableSize, TextAlignment.Left, new Thickness(0, lineGap, 0, 0)));
        if (!string.IsNullOrWhiteSpace(kind))
            detail.Children.Add(KotDetailLine(kind, detailSize));
        if (!string.IsNullOrWhiteSpace(when))
            detail.Children.Add(KotDetailLine(when, detailSize));
        if (!string.IsNullOrWhiteSpace(captain))
            detail.Children.Add(KotDetailLine(captain, detailSize));
        Grid.SetColumn(detail, 0);
        pair.Children.Add(detail);

        stack.Children.Add(pair);
        var stackContainer = new BlockUIContainer(stack) { Margin = new Thickness(0, 0, 0, 2) };
        return stackContainer;
    }

    /// <summary>
    /// Builds the ticket's item grid. Row 0 is the header, and row i describes order.Items[i - 1],
    /// which is why every lookup below subtracts one. The previousQty array holds the store's
    /// last-sent name and quantity at the item's own index.
    /// </summary>
    private static BlockUIContainer KotItemTable(OrderDto order, double qtyW, bool compact, double colW)
    {
        // Layout grid (header band + row cells) inside one BlockUIContainer so 58mm text reads at full size.
        var grid = new Grid
        {
            Width = colW,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(qtyW) });
        var subGray = new SolidColorBrush(Color.FromRgb(217, 217, 217));
        subGray.Freeze();

        var rows = new List<(string Name, string Qty, string Note, bool Header)>
        {
            (Loc.T("item"), Loc.T("qty"), "", true)
        };

        // Previously sent name and qty of each line, for running-order tickets.
        var previousQty = new (string Name, int Qty)?[order.Items.Count];
        for (int i = 0; i < order.Items.Count; i++)
        {
            var line = order.Items[i];
            // Variant names are appended in brackets, so "Tea" with variant "Large" prints "Tea
            // (Large)".
            var name = ComboCaption.PrintName(line.ItemId, line.Name);
            if (!string.IsNullOrWhiteSpace(line.VariantName))
                name += $" ({line.VariantName})";
            previousQty[i] = SqliteStore.Current.KotSentLine(order.Id, line.Id);
            rows.Add((name, PrintedQty(line), line.Note ?? "", false));
        }

        for (int i = 0; i < rows.Count; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var fill = row.Header ? subGray : Brushes.White;
            double size = row.Header ? (compact ? 11 : 12) : (compact ? 13 : 14);
            var weight = row.Header ? FontWeights.SemiBold : FontWeights.Normal;

            (string Name, int Qty)? beforeQty = !row.Header && i > 0 ? previousQty[i - 1] : null;
            var beforeLine = !row.Header && i > 0 && i - 1 < order.Items.Count ? order.Items[i - 1] : null;
            bool voided = beforeLine != null && string.Equals(beforeLine.KitchenStatus, "void", StringComparison.OrdinalIgnoreCase);
            bool nameBlank = string.IsNullOrWhiteSpace(row.Name);
            // When the line's PreviousQty exceeds its current Qty, that earlier figure prints
            // heavily scratched above the new quantity. For example, PreviousQty 4 and Qty 2 print
            // a scratched "4" over "2".
            int topUp = beforeLine != null && beforeLine.PreviousQty > beforeLine.Qty ? beforeLine.PreviousQty : 0;
            // Checked only when the case above does not apply: a sent record exists, the line
            // still has a positive quantity, and that quantity is below what was sent. Sent 3 and
            // now 2 prints a struck-through "3" above "2"; a quantity raised from 2 to 3 prints
            // just "3".
            bool qtyDecreased = topUp == 0 && beforeQty is { } prior && beforeLine != null
                && beforeLine.Qty > 0 && beforeLine.Qty < prior.Item2;

            var nameStack = new StackPanel();
            var qtyStack = new StackPanel();
            // A voided line keeps its name, taken from the sent record when the current name is
            // blank, drawn under a thick bar, and shows its quantity unmarked.
            if (voided)
            {
                // Whole line void: old name scratched out, qty as printed.
                var oldName = string.IsNullOrWhiteSpace(row.Name) && beforeQty != null ? beforeQty.Value.Item1 : row.Name;
                if (string.IsNullOrWhiteSpace(oldName) && beforeQty != null) oldName = beforeQty.Value.Item1;
                oldName = (oldName ?? "").Trim();
                // Trailing runs of five × marks, with or without spaces between them, are cut off
                // first so the name is not marked twice under the bar.
                if (oldName.EndsWith("×××××", StringComparison.Ordinal))
                    oldName = oldName[..^5].TrimEnd();
                if (oldName.EndsWith("× × × × ×", StringComparison.Ordinal))
                    oldName = oldName[..^"× × × × ×".Length].TrimEnd();
                if (!string.IsNullOrWhiteSpace(oldName))
                    nameStack.Children.Add(KotBoldScratch(oldName, size, weight, TextAlignment.Left));
                qtyStack.Children.Add(KotText(row.Qty, size, weight, TextAlignment.Right));
            }
            else
            {
                // A line whose name has gone blank but which was sent before prints the sent name
                // and sent quantity struck through, with no current quantity.
                if (nameBlank && beforeQty != null)
                {
                    nameStack.Children.Add(KotHardStruck(beforeQty.Value.Item1, size, weight, TextAlignment.Left));
                    qtyStack.Children.Add(KotHardStruck(beforeQty.Value.Item2.ToString(), size, weight, TextAlignment.Right));
                }
                else
                {
                    nameStack.Children.Add(KotText(row.Name, size, weight, TextAlignment.Left));
                    if (!string.IsNullOrWhiteSpace(row.Note))
                        nameStack.Children.Add(KotText(row.Note, compact ? 9 : 10, FontWeights.Normal, TextAlignment.Left));
                    if (topUp > 0)
                        qtyStack.Children.Add(KotBoldScratch(topUp.ToString(), size, weight, TextAlignment.Right));
                    else if (qtyDecreased)
                        qtyStack.Children.Add(KotHardStruck(beforeQty!.Value.Item2.ToString(), size, weight, TextAlignment.Right));
                    qtyStack.Children.Add(KotText(row.Qty, size, weight, TextAlignment.Right));
                }
            }

            // Every row gets three cells, for the name, an 8-unit gap and the quantity, all with
            // the same fill, so the grey header band and the row rules run the full width.
            var nameCell = KotCell(nameStack, fill, row.Header);
            var gapCell = KotCell(null, fill, row.Header);
            var qtyCell = KotCell(qtyStack, fill, row.Header);
            Grid.SetRow(nameCell, i);
            Grid.SetRow(gapCell, i); Grid.SetColumn(gapCell, 1);
            Grid.SetRow(qtyCell, i); Grid.SetColumn(qtyCell, 2);
            grid.Children.Add(nameCell);
            grid.Children.Add(gapCell);
            grid.Children.Add(qtyCell);
        }

        var block = new BlockUIContainer(grid) { Margin = new Thickness(0, 6, 0, 2) };
        return block;
    }

    /// <summary>
    /// When the InvoiceBold setting is on, every weight routed through here prints bold; text that
    /// sets its weight directly, such as KotDetailLine, is not affected.
    /// </summary>
    private static FontWeight Face(FontWeight weight) =>
        PosStore.Current.InvoiceBold ? FontWeights.Bold : weight;

    private static TextBlock KotText(string text, double size, FontWeight weight, TextAlignment align) =>
        new()
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            FontWeight = Face(weight),
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = align == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch
        };

    /// <summary>
    /// Overlays a 3-unit black bar across the vertical middle of the text. The bar stretches to the
    /// host's width, which may be wider than the words themselves.
    /// </summary>
    private static UIElement KotBoldScratch(string text, double size, FontWeight weight, TextAlignment align)
    {
        var label = KotText(text, size, weight, align);
        var host = new Grid();
        host.Children.Add(label);
        host.Children.Add(new Border
        {
            Height = 3,
            Background = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        return host;
    }

    private static UIElement KotStruck(string text, double size, FontWeight weight, TextAlignment align)
    {
        var label = KotText(text, size, weight, align);
        var host = new Grid();
        host.Children.Add(label);
        host.Children.Add(new Border
        {
            Height = 2,
            Background = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        return host;
    }

    /// <summary>
    /// Uses the font's strikethrough decoration, which follows the text and is thinner than the
    /// scratch bar, so the two markings can be told apart on a ticket.
    /// </summary>
    private static UIElement KotHardStruck(string text, double size, FontWeight weight, TextAlignment align)
    {
        var label = KotText(text, size, weight, align);
        label.TextDecorations = TextDecorations.Strikethrough;
        return label;
    }

    /// <summary>
    /// Header cells get 1-unit rules above and below, while body cells get only a bottom rule, so
    /// adjacent rows share a single line.
    /// </summary>
    private static Border KotCell(UIElement? child, Brush background, bool header = false)
    {
        var border = new Border
        {
            Background = background,
            BorderBrush = Brushes.Black,
            BorderThickness = header
                ? new Thickness(0, 1, 0, 1)
                : new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, header ? 3 : 4, 4, header ? 3 : 4),
            Child = child
        };
        return border;
    }

    /// <summary>
    /// Builds the pickup header. Columns are added as content is placed, with col tracking the next
    /// free index. The logo column exists only when a black-and-white bitmap is produced, and the
    /// token box column only when the token is non-blank. Without a token, the block returns after
    /// the title column.
    /// </summary>
    private static BlockUIContainer PickupTitleBlock(BillHead head, string token, double colW, bool compact)
    {
        var grid = new Grid { Width = colW };
        int col = 0;

        var logoPath = InvoiceFiles.LoadBitmap(head.Logo);
        var mono = InvoiceFiles.ToBlackAndWhite(logoPath);
        if (mono != null)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var img = new Image
            {
                Source = mono,
                Width = compact ? 42 : 52,
                Height = compact ? 42 : 52,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(img, col++);
            grid.Children.Add(img);
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        left.Children.Add(new TextBlock
        {
            Text = head.Title,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = compact ? 13 : 15,
            FontWeight = Face(FontWeights.SemiBold),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left
        });
        if (!string.IsNullOrWhiteSpace(head.Subtitle))
            left.Children.Add(PickupLeft(head.Subtitle, compact ? 10 : 11));
        var phone = InvoiceProfile.DisplayPhone(head.Phone);
        if (phone.Length > 0)
            left.Children.Add(PickupLeft(phone, compact ? 10 : 11));
        Grid.SetColumn(left, col++);
        grid.Children.Add(left);

        if (string.IsNullOrWhiteSpace(token))
        {
            var stacked = new BlockUIContainer(grid) { Margin = new Thickness(0, 2, 0, 2) };
            return stacked;
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        double boxSide = compact ? 52 : 62;
        var tokenStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        tokenStack.Children.Add(new TextBlock
        {
            Text = Loc.T("invoice_token"),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = compact ? 8.5 : 9.5,
            FontWeight = Face(FontWeights.SemiBold),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        tokenStack.Children.Add(new TextBlock
        {
            Text = token,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = token.Length > 3 ? (compact ? 14 : 16) : (compact ? 18 : 22),
            FontWeight = Face(FontWeights.Bold),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        var box = new Border
        {
            Width = boxSide,
            Height = boxSide,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = tokenStack
        };
        Grid.SetColumn(box, col);
        grid.Children.Add(box);

        var tokenBlock = new BlockUIContainer(grid) { Margin = new Thickness(0, 2, 0, 2) };
        return tokenBlock;
    }

    private static TextBlock PickupLeft(string text, double size) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        FontWeight = Face(FontWeights.Normal),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Left,
        Margin = new Thickness(0, 1, 0, 0)
    };

    /// <summary>
    /// Roll paragraph helper. The line height is the font size plus 4, and the size and weight are
    /// set on the single run the paragraph is built with, which is its first inline.
    /// </summary>
    private static Paragraph ThP(string text, double size, FontWeight weight,
        TextAlignment align,
        Thickness? margin = null)
    {
        var p = new Paragraph(new Run(text))
        {
            TextAlignment = align,
            Margin = margin ?? new Thickness(0, 1, 0, 1),
            LineHeight = size + 4
        };
        p.Inlines.FirstInline.FontSize = size;
        p.Inlines.FirstInline.FontWeight = Face(weight);
        return p;
    }

    /// <summary>
    /// Each footer line becomes its own centred paragraph. The caller's margin applies to the first
    /// line only, and later lines sit 1 unit below the previous one.
    /// </summary>
    private static void AddFooterNote(FlowDocument doc, string? note, double size, Brush brush, Thickness margin)
    {
        var lines = FooterLines(note);
        if (lines.Count == 0) return;
        bool first = true;
        foreach (var line in lines)
        {
            doc.Blocks.Add(new Paragraph(new Run(line) { FontSize = size, Foreground = brush })
            {
                TextAlignment = TextAlignment.Center,
                Margin = first ? margin : new Thickness(0, 1, 0, 0)
            });
            first = false;
        }
    }

    private static void AddThermalFooter(FlowDocument doc, string? note, bool compact)
    {
        var lines = FooterLines(note);
        if (lines.Count == 0) return;
        double size = compact ? 10.5 : 11.5;
        bool first = true;
        foreach (var line in lines)
        {
            doc.Blocks.Add(ThP(line, size, FontWeights.Normal, TextAlignment.Center,
                new Thickness(0, first ? 6 : 1, 0, 1)));
            first = false;
        }
    }

    /// <summary>
    /// Converts CRLF and lone CR to LF, trims leading and trailing newlines, and splits on LF.
    /// Interior blank lines are kept, so "Thanks\r\n\r\nVisit again\n" yields "Thanks", "" and
    /// "Visit again". Null or all-newline input yields an empty list.
    /// </summary>
    private static List<string> FooterLines(string? note)
    {
        var text = (note ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        if (text.Length == 0) return new List<string>();
        return text.Split('\n').ToList();
    }

    /// <param name="rollWidth">
    /// Roll width on thermal pickup bills: terms print as hanging-indent bullet paragraphs.
    /// 0: terms print as bullet tables (bullet column + wrapping body).
    /// </param>
    private static void AddThermalTerms(FlowDocument doc, IReadOnlyList<string> points, bool compact, double rollWidth = 0)
    {
        // With no terms, even the heading is skipped.
        if (points.Count == 0) return;
        doc.Blocks.Add(ThP(Loc.T("invoice_terms"), compact ? 11 : 12, FontWeights.SemiBold, TextAlignment.Center,
            new Thickness(0, 8, 0, 4)));
        // The bullet-table form passes every point through, blank ones included; only the
        // hanging-indent form below skips blank points.
        if (rollWidth <= 0)
        {
            foreach (var point in points)
                doc.Blocks.Add(TermPoint(point, compact ? 10.5 : 11.5, Brushes.Black));
            return;
        }
        double size = compact ? 10 : 10.5;
        foreach (var point in points)
        {
            var text = (point ?? "").Trim();
            if (text.Length == 0) continue;
            var run = new Run("•  " + text) { FontSize = size, FontWeight = Face(FontWeights.Normal) };
            // A 14-unit left margin with a -14 indent makes a hanging indent: the bullet starts at
            // the column edge and wrapped lines line up under the text.
            var p = new Paragraph(run)
            {
                Margin = new Thickness(14, 0, 0, 2),
                TextIndent = -14,
                TextAlignment = TextAlignment.Left,
                LineHeight = size + 6
            };
            doc.Blocks.Add(p);
        }
    }

    /// <summary>
    /// Builds the roll meta block: a rule, customer lines, another rule, then a dock row. The left
    /// side of that row holds the date, time, cashier and ticket numbers; the right side holds the
    /// bill number and service label.
    /// </summary>
    private static BlockUIContainer ThermalMeta(OrderDto order, bool compact, double colW, bool kotLabel = false)
    {
        var (date, time) = ThermalStamp(order.OpenedAt);
        var cashier = CashierName(order);
        double size = compact ? 10 : 11;

        var stack = new StackPanel { Width = colW };
        stack.Children.Add(MetaRule(colW));

        // Customer first (delivery details, else the bill name), then date / bill.
        var customer = DeliveryCustomerDetails(order);
        // Orders other than deliveries always get exactly one name entry, taken from
        // BillCustomerName with an empty string for null. Only deliveries list name, address and
        // phone, each when present.
        if (!string.Equals(order.Type, "delivery", StringComparison.OrdinalIgnoreCase))
            customer = new List<(string, string)> { (Loc.T("name"), order.BillCustomerName?.Trim() ?? "") };
        foreach (var (label, value) in customer)
        {
            var c = ThCellText($"{label}: {value}", size + 1, FontWeights.SemiBold, TextAlignment.Left);
            c.Margin = new Thickness(0, 1, 0, 1);
            stack.Children.Add(c);
        }
        // The second rule is drawn only when at least one customer line was added above it.
        if (customer.Count > 0)
            stack.Children.Add(MetaRule(colW));

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        left.Children.Add(ThCellText(Loc.T("invoice_date") + ": " + date, size, FontWeights.Normal, TextAlignment.Left));
        left.Children.Add(ThCellText(time, size, FontWeights.Normal, TextAlignment.Left));
        if (cashier.Length > 0)
            left.Children.Add(ThCellText(Loc.T("cashier_biller", null, null, null, cashier), size, FontWeights.SemiBold, TextAlignment.Left));
        var hash = KotHash(order);
        if (hash.Length > 0)
            left.Children.Add(ThCellText((kotLabel ? Loc.T("kot_no") : Loc.T("token_no")) + " " + hash, size, FontWeights.SemiBold, TextAlignment.Left));

        const double labelGap = 6;
        // The right column keeps the same gutter the item grid reserves on its right edge, so the
        // bill number lines up with the amounts below.
        double rightShift = RightGutter(compact);
        var right = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = Math.Max(72, colW * 0.46),
            Margin = new Thickness(labelGap, 0, rightShift, 0)
        };
        var no = string.IsNullOrWhiteSpace(order.OrderNo) ? "" : OrderNumbers.Series(order.OrderNo);
        if (no.Length > 0)
            right.Children.Add(ThCellText(Loc.T("bill_no") + " " + no, size, FontWeights.Bold, TextAlignment.Right));
        right.Children.Add(ThCellText(BillService(order), size, FontWeights.Bold, TextAlignment.Right));

        // The right panel is added first and docked right, and the left panel is added last so
        // LastChildFill gives it the remaining width; reversing the order would fill with the
        // bill-number side instead.
        var pair = new DockPanel { Width = colW, LastChildFill = true };
        DockPanel.SetDock(right, Dock.Right);
        pair.Children.Add(right);
        pair.Children.Add(left);
        stack.Children.Add(pair);

        var container = new BlockUIContainer(stack) { Margin = new Thickness(0, 1, 0, 1) };
        return container;
    }

    private static Border MetaRule(double colW) => new()
    {
        Width = colW,
        Height = 2,
        Background = Brushes.Black,
        Margin = new Thickness(0, 3, 0, 3),
        SnapsToDevicePixels = true,
        UseLayoutRounding = true,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// Tries the current culture first and then the invariant culture, so local day-month text and
    /// ISO-style text both parse. Output is invariant "dd/MM/yyyy" and 24-hour "HH:mm". Unparseable
    /// text prints the current clock time instead.
    /// </summary>
    private static (string Date, string Time) ThermalStamp(string openedAt)
    {
        if (DateTime.TryParse(openedAt, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var dt) ||
            DateTime.TryParse(openedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
        {
            return (dt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    dt.ToString("HH:mm", CultureInfo.InvariantCulture));
        }
        var now = DateTime.Now;
        return (now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                now.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>Who billed this order; empty when unknown.</summary>
    private static string CashierName(OrderDto order) => PosStore.Current.BillCashierName(order);

    /// <summary>KOT numbers issued for this bill, else the order's own KOT numbers.</summary>
    private static string KotHash(OrderDto order)
    {
        var numbers = BillTokenNumbers(order);
        return numbers.Count == 0 ? "" : string.Join(", ", numbers);
    }

    /// <summary>
    /// Ticket numbers the store issued for the order take priority. Otherwise the order's own list
    /// is used, keeping positive values only, without duplicates, in ascending order; for example,
    /// [3, 0, 3, 1] becomes [1, 3] and KotHash prints "1, 3".
    /// </summary>
    private static List<int> BillTokenNumbers(OrderDto order)
    {
        var issued = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
        if (issued.Count > 0) return issued;
        var fallback = (order.KotNumbers ?? new List<int>())
            .Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
        return fallback;
    }

    private static TextBlock KotMetaLine(string text, double size, TextAlignment align = TextAlignment.Left, Thickness? margin = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            FontWeight = Face(FontWeights.Bold),
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = align == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch
        };
        tb.Margin = margin ?? new Thickness(0, 2, 0, 0);
        return tb;
    }

    private static TextBlock KotDetailLine(string text, double size) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        FontWeight = FontWeights.Normal,
        TextAlignment = TextAlignment.Left,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 0)
    };

    /// <summary>
    /// The localized type label falls back to dine-in when a table is set and pickup otherwise.
    /// With a table, the printed table number is appended after " : ".
    /// </summary>
    private static string BillService(OrderDto order)
    {
        var label = Loc.OrderType(order.Type);
        if (string.IsNullOrWhiteSpace(label))
            label = order.TableNo is > 0 ? Loc.T("dine_in") : Loc.T("pickup");
        if (order.TableNo is > 0)
            return label + " : " + PosStore.Current.BillTableNumber(order.TableId, order.TableNo);
        return label;
    }

    private static BlockUIContainer ThermalItemTable(IReadOnlyList<OrderLineDto> items, bool compact, double colW)
    {
        var grid = new Grid
        {
            Width = colW,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        // Loose-quantity lines widen the quantity column for the item table and the totals grid
        // alike, because both call the same column builder.
        AddBillColumns(grid, colW, compact, HasLooseQty(items));
        double headSize = compact ? 8.5 : 10;
        double rowSize = compact ? 9.5 : 11;
        double noteSize = compact ? 8 : 9;
        var cellPad = compact ? new Thickness(2, 2, 2, 2) : new Thickness(3, 3, 3, 3);
        // The first tuple is the header, marked through the Summary flag, which picks the header
        // font, weight and surrounding rules.
        var rows = new List<(string Name, string Qty, string Rate, string Total, string? Note, bool Summary)>
        {
            (Loc.T("item"), Loc.T("qty"), Loc.T("rate"), Loc.T("amount"), "", true)
        };
        foreach (var line in items)
        {
            var name = ComboCaption.PrintName(line.ItemId, line.Name);
            if (!string.IsNullOrWhiteSpace(line.VariantName)) name += $" ({line.VariantName})";
            var qty = PrintedQty(line);
            // The rate shows LooseRate when it is positive and Price otherwise, while the amount
            // is always Price times Qty.
            var rate = line.LooseRate > 0 ? line.LooseRate : line.Price;
            rows.Add((name, qty, ThMoney(rate), ThMoney(line.Price * line.Qty), line.Note ?? "", false));
        }
        int row = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // The header row is wrapped in 2-unit rules above and below. AddThermalSpanRule adds
            // its own row and advances row, so row always names the next free grid row in this
            // loop.
            if (r.Summary) AddThermalSpanRule(grid, ref row, colW, 2);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            double size = r.Summary ? headSize : rowSize;
            var weight = r.Summary ? FontWeights.SemiBold : FontWeights.Normal;
            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(ThCellText(r.Name, size, weight, TextAlignment.Left));
            if (!string.IsNullOrWhiteSpace(r.Note))
                nameStack.Children.Add(ThCellText(r.Note!, noteSize, FontWeights.Normal, TextAlignment.Left));
            AddThermalCell(grid, nameStack, row, 0, cellPad, header: false);
            // The header and plain digit quantities use non-wrapping text; formatted loose
            // quantities may contain other characters and are allowed to wrap.
            AddThermalCell(grid,
                r.Summary || LooksLikeCount(r.Qty)
                    ? ThMoneyText(r.Qty, size, weight, TextAlignment.Center)
                    : ThCellText(r.Qty, size, weight, TextAlignment.Center),
                row, 1, cellPad, header: false);
            AddThermalCell(grid, ThMoneyText(r.Rate, size, weight, TextAlignment.Right), row, 2, cellPad, header: false);
            AddThermalCell(grid, ThMoneyText(r.Total, size, r.Summary ? weight : FontWeights.SemiBold, TextAlignment.Right), row, 3, cellPad, header: false);
            row++;
            if (r.Summary) AddThermalSpanRule(grid, ref row, colW, 2);
        }

        var block = new BlockUIContainer(grid) { Margin = new Thickness(0, 2, 0, 2) };
        return block;
    }

    private static BlockUIContainer ThermalRule(double colW, double height, Thickness margin)
    {
        var bar = new Border
        {
            Width = colW,
            Height = height,
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Left,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        var container = new BlockUIContainer(bar) { Margin = margin };
        return container;
    }

    /// <summary>
    /// Totals share the item grid's five columns. The first row puts the total quantity in columns
    /// 0 and 1 and the subtotal in the rate and amount columns. Later rows come from
    /// NextThermalRow, and wide rows span the first four columns so long labels fit.
    /// </summary>
    private static BlockUIContainer ThermalTotals(OrderDto order, IReadOnlyList<OrderLineDto> items, bool compact, double colW)
    {
        double sz = compact ? 10 : 11;
        double grandSize = compact ? 12 : 13;
        var pad = compact ? new Thickness(2) : new Thickness(3);

        var grid = new Grid
        {
            Width = colW,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        AddBillColumns(grid, colW, compact, HasLooseQty(items));
        int row = 0;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddThermalCell(grid, ThCellText(Loc.T("total_qty"), sz, FontWeights.Normal, TextAlignment.Right), row, 0, pad, header: false);
        // The quantity total sums whole Qty values; loose quantities are not part of it.
        AddThermalCell(grid, ThCellText(items.Sum(line => line.Qty).ToString(), sz, FontWeights.SemiBold, TextAlignment.Center), row, 1, pad, header: false);
        AddThermalMoney(grid, Loc.T("subtotal"), Money(order.Subtotal), row, sz, FontWeights.Normal, pad);
        if (order.BillRoundOff > 0m)
            AddThermalMoney(grid, Loc.T("discount"), "-" + Money(order.BillRoundOff), NextThermalRow(grid, ref row), sz, FontWeights.Normal, pad, wide: true);
        if (order.DiscountAmt > 0)
        {
            var discountLabel = order.DiscountPct > 0
                ? $"{Loc.T("discount")} ({order.DiscountPct:0.##}%)"
                : Loc.T("discount");
            AddThermalMoney(grid, discountLabel, "-" + Money(order.DiscountAmt),
                NextThermalRow(grid, ref row), sz, FontWeights.Normal, pad, wide: true);
        }
        foreach (var half in BillRates.Share(order.TaxPct, order.TaxAmt))
            AddThermalMoney(grid, half.Label, Money(half.Amount), NextThermalRow(grid, ref row), sz, FontWeights.Normal, pad);
        if (order.DeliveryCharge > 0)
            AddThermalMoney(grid, Loc.T("delivery_charge"), Money(order.DeliveryCharge), NextThermalRow(grid, ref row), sz, FontWeights.Normal, pad, wide: true);
        AddThermalRuleRow(grid, ref row, colW);
        // The grand total gets 2 extra units of padding above and below, on top of the normal cell
        // padding.
        var grandPad = new Thickness(pad.Left, pad.Top + 2, pad.Right, pad.Bottom + 2);
        AddThermalMoney(grid, Loc.T("grand_total"), Money(PrintedPaid(order)), NextThermalRow(grid, ref row), grandSize, FontWeights.Bold, grandPad, wide: true);

        var block = new BlockUIContainer(grid) { Margin = new Thickness(0, 1, 0, 1) };
        return block;
    }

    private static double RightGutter(bool compact) => compact ? 10 : 16;

    /// <summary>
    /// True when any line has a positive loose quantity with a non-blank unit, the same test
    /// PrintedQty and KotDocument use.
    /// </summary>
    private static bool HasLooseQty(IReadOnlyList<OrderLineDto> items) =>
        items.Any(line => line.LooseQty > 0 && !string.IsNullOrWhiteSpace(line.LooseUnit));

    /// <summary>
    /// Loose lines print their quantity formatted with the unit through LooseSale.Format; other
    /// lines print the integer Qty.
    /// </summary>
    private static string PrintedQty(OrderLineDto line) =>
        line.LooseQty > 0 && !string.IsNullOrWhiteSpace(line.LooseUnit)
            ? LooseSale.Format(line.LooseQty, line.LooseUnit)
            : line.Qty.ToString();

    /// <summary>
    /// Digits only and non-empty; for example "12" passes, while a loose quantity carrying a unit,
    /// or "", does not.
    /// </summary>
    private static bool LooksLikeCount(string text) =>
        text.Length > 0 && text.All(char.IsDigit);

    /// <summary>Item | Qty | Rate | Amount with a right outer column; Amount stays last and visible.</summary>
    private static void AddBillColumns(Grid grid, double width, bool compact, bool wideQty = false)
    {
        double rightGutter = RightGutter(compact);
        double available = Math.Max(64, width - rightGutter);
        double amount = compact ? 62 : 76;
        double rate = compact ? 54 : 68;
        double qty = wideQty ? (compact ? 52 : 64) : (compact ? 24 : 32);
        double name = compact ? 48 : 72;
        double needed = name + qty + rate + amount;
        if (needed > available)
        {
            // The scale never drops below 0.78, so on very narrow rolls the columns can still
            // exceed the available width before the amount is recomputed below.
            double scale = Math.Max(0.78, (available - name) / Math.Max(1, amount + rate + qty));
            amount *= scale;
            rate *= scale;
            qty *= scale;
        }
        name = Math.Max(name, available - amount - rate - qty);
        // The amount takes whatever width is left, floored at 1, so the columns add up to the
        // available width.
        amount = Math.Max(1, available - name - rate - qty);

        // Cleared first so a grid passed in twice does not collect duplicate columns.
        grid.ColumnDefinitions.Clear();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(name) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(qty) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rate) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(amount) });
        // The fifth column is the right gutter; full-width rules span all five columns to cover
        // it.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightGutter) });
    }

    /// <summary>
    /// Unlike AddThermalSpanRule, this advances row before placing the bar, matching the totals
    /// grid, where row holds the last used index.
    /// </summary>
    private static void AddThermalRuleRow(Grid grid, ref int row, double colW)
    {
        int ruleRow = NextThermalRow(grid, ref row);
        var bar = new Border
        {
            Width = colW,
            Height = 2.5,
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        Grid.SetRow(bar, ruleRow);
        Grid.SetColumn(bar, 0);
        Grid.SetColumnSpan(bar, 5);
        grid.Children.Add(bar);
    }

    /// <summary>Adds a rule row spanning the whole table; leaves row index on the next content row.</summary>
    private static void AddThermalSpanRule(Grid grid, ref int row, double colW, double height)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var bar = new Border
        {
            Width = colW,
            Height = height,
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Left,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        Grid.SetRow(bar, row);
        Grid.SetColumn(bar, 0);
        Grid.SetColumnSpan(bar, 5);
        grid.Children.Add(bar);
        row++;
    }

    /// <summary>
    /// Advances to a fresh row and adds its definition together, so the grid's row definitions stay
    /// one ahead of the last used index.
    /// </summary>
    private static int NextThermalRow(Grid grid, ref int row)
    {
        row++;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        return row;
    }

    /// <summary>
    /// A narrow row starts in the rate column and spans 2 columns, rate and amount; a wide row
    /// starts in column 0 and spans 4. The span is set on the last child, which relies on
    /// AddThermalCell having just appended the border.
    /// </summary>
    private static void AddThermalMoney(Grid grid, string label, string amount, int row, double size,
        FontWeight weight, Thickness pad, bool wide = false)
    {
        AddThermalCell(grid, MoneyPair(label, amount, size, weight), row, wide ? 0 : 2, pad, header: false);
        Grid.SetColumnSpan(grid.Children[^1], wide ? 4 : 2);
    }

    /// <summary>
    /// The label takes the star width, right-aligned and wrapping, while the amount sizes to
    /// content and never wraps, so figures stay on one line.
    /// </summary>
    private static Grid MoneyPair(string label, string amount, double size, FontWeight weight)
    {
        var pair = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pair.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            FontWeight = Face(weight),
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        var value = new TextBlock
        {
            Text = amount,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            FontWeight = Face(weight),
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(value, 1);
        pair.Children.Add(value);
        return pair;
    }

    /// <summary>
    /// Each cell is a white border placed at the given row and column. When header is true, it gets
    /// heavy 2.5-unit rules above and below.
    /// </summary>
    private static void AddThermalCell(Grid grid, UIElement child, int row, int column, Thickness pad, bool header)
    {
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = header ? new Thickness(0, 2.5, 0, 2.5) : new Thickness(0),
            Padding = pad,
            Child = child,
            SnapsToDevicePixels = true
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
    }

    private static TextBlock ThCellText(string text, double size, FontWeight weight, TextAlignment align) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        FontWeight = Face(weight),
        TextAlignment = align,
        TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Same as ThCellText but without wrapping, so figures are never split across lines.
    /// </summary>
    private static TextBlock ThMoneyText(string text, double size, FontWeight weight, TextAlignment align) => new()
    {
        Text = text,
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = size,
        FontWeight = Face(weight),
        TextAlignment = align,
        TextWrapping = TextWrapping.NoWrap,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static BlockUIContainer ThBar(double colW)
    {
        var bar = new Border
        {
            Width = colW,
            Height = 3,
            Background = Brushes.Black,
            SnapsToDevicePixels = true,
            UseLayoutRounding = true
        };
        var container = new BlockUIContainer(bar) { Margin = new Thickness(0, 6, 0, 3) };
        return container;
    }

    /// <summary>
    /// Roll amounts use the invariant "0.00" format with no grouping, for example "₹1234.50". Money
    /// instead groups in the Indian style.
    /// </summary>
    private static string ThMoney(decimal n) => "₹" + n.ToString("0.00", CultureInfo.InvariantCulture);

    private static Paragraph ThRule(double colW, bool equals = false)
    {
        int run = Math.Clamp((int)(colW / 6.8), 16, 42);
        string line = new string(equals ? '=' : '-', run);
        var paragraph = new Paragraph(new Run(line) { FontFamily = new FontFamily("Consolas") })
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 8,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 4, 0, 4)
        };
        return paragraph;
    }

    private static Table ThLine(double nameW, double amtW, string left, string right, double size, FontWeight weight)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 1) };
        table.Columns.Add(new TableColumn { Width = new GridLength(nameW) });
        table.Columns.Add(new TableColumn { Width = new GridLength(amtW) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var row = new TableRow();
        row.Cells.Add(new TableCell(new Paragraph(new Run(left) { FontSize = size, FontWeight = Face(weight) })
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Left
        })
        { Padding = new Thickness(0, 1, 6, 1) });
        row.Cells.Add(new TableCell(new Paragraph(new Run(right) { FontSize = size, FontWeight = Face(weight) })
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Right
        })
        { Padding = new Thickness(0, 1, 0, 1) });
        group.Rows.Add(row);
        return table;
    }

    /// <summary>
    /// An upper-cased small label sits above a larger value in the same paragraph, separated by a
    /// line break.
    /// </summary>
    private static TableCell MetaCell(string label, string value, Brush muted, Brush ink)
    {
        var p = new Paragraph { Margin = new Thickness(0, 0, 12, 0) };
        p.Inlines.Add(new Run(label.ToUpperInvariant()) { FontSize = 10, Foreground = muted, FontWeight = Face(FontWeights.SemiBold) });
        p.Inlines.Add(new LineBreak());
        p.Inlines.Add(new Run(value) { FontSize = 13.5, FontWeight = Face(FontWeights.SemiBold), Foreground = ink });
        return new TableCell(p);
    }

    /// <summary>
    /// Alignment follows the column index: the first two columns are left, the rest right. Any
    /// cells beyond five reuse the last alignment.
    /// </summary>
    private static TableRow InvHeaderRow(Brush bg, Brush fg, Brush border, params string[] cells)
    {
        var row = new TableRow { Background = bg };
        var aligns = new[] { TextAlignment.Left, TextAlignment.Left, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right };
        for (int i = 0; i < cells.Length; i++)
        {
            var p = new Paragraph(new Run(cells[i].ToUpperInvariant()) { FontSize = 10, FontWeight = Face(FontWeights.ExtraBold), Foreground = fg })
            {
                Margin = new Thickness(0),
                TextAlignment = aligns[Math.Min(i, aligns.Length - 1)]
            };
            row.Cells.Add(new TableCell(p) { Background = bg, Padding = new Thickness(6, 8, 6, 8), BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        return row;
    }

    /// <summary>
    /// The page invoice's rate column shows line.Price; only the roll bill substitutes LooseRate.
    /// </summary>
    private static TableRow InvItemRow(int n, OrderLineDto line, Brush ink, Brush muted, Brush border, Brush bg)
    {
        var row = new TableRow { Background = bg };
        var namePara = new Paragraph { Margin = new Thickness(0) };
        namePara.Inlines.Add(new Run(ComboCaption.PrintName(line.ItemId, line.Name)) { FontWeight = Face(FontWeights.SemiBold), Foreground = ink });
        if (!string.IsNullOrWhiteSpace(line.VariantName))
            namePara.Inlines.Add(new Run("  " + line.VariantName) { FontSize = 11, Foreground = muted });
        if (!string.IsNullOrWhiteSpace(line.Note))
        {
            namePara.Inlines.Add(new LineBreak());
            namePara.Inlines.Add(new Run(line.Note) { FontSize = 10.5, FontStyle = FontStyles.Italic, Foreground = muted });
        }
        row.Cells.Add(InvTextCell(n.ToString(), muted, TextAlignment.Left, border));
        row.Cells.Add(new TableCell(namePara) { Padding = new Thickness(6, 8, 6, 8), BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1) });
        row.Cells.Add(InvTextCell(PrintedQty(line), ink, TextAlignment.Right, border));
        row.Cells.Add(InvTextCell(Money(line.Price), ink, TextAlignment.Right, border));
        // The amount cell is Price times Qty and is the only semibold cell in the row.
        row.Cells.Add(InvTextCell(Money(line.Price * line.Qty), ink, TextAlignment.Right, border, bold: true));
        return row;
    }

    private static TableCell InvTextCell(string text, Brush fg, TextAlignment align, Brush border, double pad = 6, bool bold = false)
    {
        var p = new Paragraph(new Run(text) { Foreground = fg, FontWeight = Face(bold ? FontWeights.SemiBold : FontWeights.Normal) })
        {
            Margin = new Thickness(0),
            TextAlignment = align
        };
        return new TableCell(p) { Padding = new Thickness(pad, 8, pad, 8), BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    /// <summary>
    /// A grand row is larger and extra-bold, with a 1.5-unit rule above both cells and 8 units of
    /// top padding to set it apart from the rows above.
    /// </summary>
    private static void AddTotalRow(TableRowGroup group, string label, string value, Brush labelBrush, Brush valueBrush, bool grand = false)
    {
        var row = new TableRow();
        var labelPara = new Paragraph(new Run(label) { FontSize = grand ? 15 : 12.5, FontWeight = Face(grand ? FontWeights.ExtraBold : FontWeights.Normal), Foreground = labelBrush })
        { Margin = new Thickness(0, grand ? 6 : 2, 8, 0) };
        var valuePara = new Paragraph(new Run(value) { FontSize = grand ? 15 : 12.5, FontWeight = Face(grand ? FontWeights.ExtraBold : FontWeights.SemiBold), Foreground = valueBrush })
        { Margin = new Thickness(0, grand ? 6 : 2, 0, 0), TextAlignment = TextAlignment.Right };
        var labelCell = new TableCell(labelPara) { Padding = new Thickness(0, 2, 0, 2) };
        var valueCell = new TableCell(valuePara) { Padding = new Thickness(0, 2, 0, 2) };
        if (grand)
        {
            labelCell.BorderBrush = valueBrush; labelCell.BorderThickness = new Thickness(0, 1.5, 0, 0);
            valueCell.BorderBrush = valueBrush; valueCell.BorderThickness = new Thickness(0, 1.5, 0, 0);
            labelCell.Padding = new Thickness(0, 8, 0, 0);
            valueCell.Padding = new Thickness(0, 8, 0, 0);
        }
        row.Cells.Add(labelCell);
        row.Cells.Add(valueCell);
        group.Rows.Add(row);
    }

    private static void AddCaptainInvoiceNotes(FlowDocument doc, OrderDto order, Brush ink)
    {
        // Nothing is added when the captain label is blank.
        var captain = PosStore.OrderCaptainLabel(order);
        if (string.IsNullOrWhiteSpace(captain))
            return;

        doc.Blocks.Add(new Paragraph(new Run(captain)
        {
            FontSize = 12,
            FontWeight = Face(FontWeights.SemiBold),
            Foreground = ink
        })
        { Margin = new Thickness(0, 0, 0, 12) });
    }

    /// <summary>
    /// Orders without a positive table number always read as parcel, whatever their type; tabled
    /// orders use the localized type, or dine-in when it is blank.
    /// </summary>
    private static string OrderKind(OrderDto order)
    {
        if (order.TableNo is not > 0) return Loc.T("parcel");
        var kind = Loc.OrderType(order.Type);
        return string.IsNullOrWhiteSpace(kind) ? Loc.T("dine_in") : kind;
    }

    /// <summary>
    /// Only delivery orders, compared ignoring case, produce details. Name, address and phone are
    /// trimmed and added in that order, each only when non-blank.
    /// </summary>
    private static List<(string Label, string Value)> DeliveryCustomerDetails(OrderDto order)
    {
        if (!string.Equals(order.Type, "delivery", StringComparison.OrdinalIgnoreCase))
            return new List<(string, string)>();

        var customer = new List<(string, string)>();
        var name = order.BillCustomerName?.Trim() ?? "";
        var address = order.BillCustomerAddress?.Trim() ?? "";
        var phone = order.BillCustomerPhone?.Trim() ?? "";
        if (name.Length > 0) customer.Add((Loc.T("name"), name));
        if (address.Length > 0) customer.Add((Loc.T("customer_address"), address));
        if (phone.Length > 0) customer.Add((Loc.T("phone_number"), phone));
        return customer;
    }

    /// <summary>
    /// Split payments print as each method and amount joined with "  ·  ", for example "Cash
    /// ₹200.00  ·  Card ₹150.00". Otherwise the single payment method is shown without an amount,
    /// and "" when there is none.
    /// </summary>
    private static string PaymentLine(OrderDto order)
    {
        if (order.Payments is { Count: > 0 })
        {
            return string.Join("  ·  ", order.Payments.Select(p =>
                Loc.PayMethod(p.Method) + " " + Money(p.Amount)));
        }
        if (!string.IsNullOrWhiteSpace(order.PaymentMethod))
            return Loc.PayMethod(order.PaymentMethod);
        return "";
    }

    /// <summary>
    /// Same parse order as ThermalStamp but printed with a two-digit year and a 12-hour clock.
    /// Unparseable text has every "T" replaced by a space and is cut to 16 characters, so text
    /// shaped like "yyyy-MM-ddTHH:mm:ss" prints as "yyyy-MM-dd HH:mm".
    /// </summary>
    private static string ThermalWhen(string openedAt)
    {
        if (DateTime.TryParse(openedAt, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var dt) ||
            DateTime.TryParse(openedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
        {
            return dt.ToString("dd/MM/yy hh:mm tt", CultureInfo.InvariantCulture);
        }
        var text = (openedAt ?? "").Replace("T", " ");
        return text.Length <= 16 ? text : text[..16];
    }

    /// <summary>
    /// Parsed dates use en-IN month abbreviations and a 12-hour clock; the fallback matches
    /// ThermalWhen.
    /// </summary>
    private static string InvoiceWhen(string openedAt)
    {
        if (DateTime.TryParse(openedAt, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var dt) ||
            DateTime.TryParse(openedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
        {
            return dt.ToString("dd MMM yyyy, hh:mm tt", CultureInfo.GetCultureInfo("en-IN"));
        }
        var text = (openedAt ?? "").Replace("T", " ");
        return text.Length <= 16 ? text : text[..16];
    }

    /// <summary>
    /// Resolves the header text for a screen's invoice profile. A missing profile or blank title
    /// falls back to the order's outlet name, then the settings' outlet name, then "Evvovik". Other
    /// fields fall back to empty values when there is no profile.
    /// </summary>
    private static BillHead HeadFor(OrderDto order, string screen)
    {
        var s = PosStore.Current.Print;
        var profile = PosStore.Current.InvoiceForScreen(screen);
        // The outlet name falls back from the order to the settings, then to "Evvovik".
        var outlet = StringExtensions.IfEmpty(StringExtensions.IfEmpty(order.OutletName, s.OutletName), "Evvovik");
        var title = profile == null || string.IsNullOrWhiteSpace(profile.Title)
            ? outlet
            : profile.Title.Trim();
        return new BillHead
        {
            Title = title,
            Subtitle = profile?.Subtitle?.Trim() ?? "",
            Address = profile?.Address ?? "",
            Phone = InvoiceProfile.DisplayPhone(profile?.Phone),
            Points = profile?.TermPoints ?? new List<string>(),
            FooterNote = profile?.FooterNote ?? "",
            Logo = InvoiceFiles.FullPath(profile)
        };
    }

    /// <summary>
    /// Returns null when no bitmap can be loaded or, with mono set, when the black-and-white
    /// conversion yields none; callers then skip the logo. A left-aligned logo gets 4 units of
    /// right margin to separate it from the text beside it.
    /// </summary>
    private static BlockUIContainer? LogoElement(string? path, double size, HorizontalAlignment align,
        double hostWidth = 0, bool mono = false)
    {
        var bmp = ReadBitmap(path);
        if (mono) bmp = InvoiceFiles.ToBlackAndWhite(bmp);
        if (bmp == null) return null;
        var img = new Image
        {
            Source = bmp,
            Width = size,
            Height = size,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Host width lets the image align within the column.
        var host = new Grid
        {
            Width = hostWidth > 0 ? hostWidth : size,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        host.Children.Add(img);
        var ct = new BlockUIContainer(host) { Margin = new Thickness(0, 0, align == HorizontalAlignment.Left ? 4 : 0, 2) };
        return ct;
    }

    private static BitmapSource? ReadBitmap(string? path) => InvoiceFiles.LoadBitmap(path);

    private static void AddTerms(FlowDocument doc, IReadOnlyList<string> points, double size, Brush brush, Thickness margin)
    {
        // No terms means no heading either, matching the roll version.
        if (points.Count == 0) return;
        doc.Blocks.Add(new Paragraph(new Run(Loc.T("invoice_terms")) { FontSize = size + 1, FontWeight = Face(FontWeights.SemiBold), Foreground = brush }) { Margin = margin });
        foreach (var point in points) doc.Blocks.Add(TermPoint(point, size, brush));
    }

    /// <summary>Terms bullet: a bullet column beside a wrapping text column.</summary>
    private static Table TermPoint(string point, double size, Brush brush)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 3) };
        table.Columns.Add(new TableColumn { Width = new GridLength(16) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var row = new TableRow();
        var bullet = new Paragraph(new Run("•") { FontSize = size, FontWeight = Face(FontWeights.Normal), Foreground = brush })
        { Margin = new Thickness(0) };
        row.Cells.Add(new TableCell(bullet) { Padding = new Thickness(0, 0, 4, 0) });
        var text = new Paragraph(new Run(point) { FontSize = size, FontWeight = Face(FontWeights.Normal), Foreground = brush })
        { Margin = new Thickness(0), LineHeight = size + 4 };
        row.Cells.Add(new TableCell(text) { Padding = new Thickness(0, 0, 0, 0) });
        group.Rows.Add(row);
        return table;
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared across all the cells that use these colours.
    /// </summary>
    private static SolidColorBrush BrushOf(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>Amount printed as the total: order total less any bill round-off.</summary>
    private static decimal PrintedPaid(OrderDto order)
    {
        var round = Math.Round(Math.Max(0m, order.BillRoundOff), 2);
        if (round <= 0m || round >= order.Total)
            return order.Total;
        return Math.Round(order.Total - round, 2);
    }

    /// <summary>
    /// Indian-grouped amounts with two decimals, for example 123456.5 prints "₹1,23,456.50".
    /// </summary>
    private static string Money(decimal n) => "₹" + n.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// Immutable snapshot of the resolved header fields; Logo holds the full file path or null, and
    /// the other fields default to empty.
    /// </summary>
    private sealed class BillHead
    {
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
        public string Address { get; init; } = "";
        public string Phone { get; init; } = "";
        public IReadOnlyList<string> Points { get; init; } = Array.Empty<string>();
        public string FooterNote { get; init; } = "";
        public string? Logo { get; init; }
    }
}
