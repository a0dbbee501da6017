/*
 * Sizes receipt and sticker pages for FlowDocument printing. Measure builds a PaperSheet from the
 * stored roll settings, an estimated block count and the printer name. Apply copies the sheet onto
 * a document, and FitContent then searches a continuous roll's height by repeated pagination. All
 * lengths are 96-per-inch units.
 */
using System.Windows;
using System.Windows.Documents;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Print;

public readonly struct PaperSheet
{
    public double MediaWidth { get; init; }
    public double MediaHeight { get; init; }
    public double PadLeft { get; init; }
    public double PadTop { get; init; }
    public double PadRight { get; init; }
    public double PadBottom { get; init; }
    public bool FixedLabel { get; init; }
    public bool Compact { get; init; }
    /// <summary>
    /// The column is never narrower than 64 units, even when the padding exceeds the media width.
    /// </summary>
    public double ColumnWidth => Math.Max(64, MediaWidth - PadLeft - PadRight);
    public System.Printing.PageMediaSize Media => new(MediaWidth, MediaHeight);
}

public static class RollLayout
{
    public static PaperSheet Measure(int blocks, double extraInches = 0.0, string? printerName = null)
    {
        var r = PosStore.Current.Roll;
        r.Clamp();
        double width = Mm(r.WidthMm);
        // Only stickers at least 25 mm tall keep their configured height; shorter stickers and
        // plain rolls are sized from content.
        bool fixedLabel = r.IsSticker && r.HeightMm >= 25.0;
        // Estimated length in inches: five blocks give 2.8 + 2.3 = 5.1 in, or 489.6 units. Zero
        // blocks count as one.
        double content = 2.8 + Math.Max(1, blocks) * 0.46 + Math.Max(0.0, extraInches);
        double height = fixedLabel ? Mm(r.HeightMm) : Math.Max(3.2, content) * 96.0;
        double padLeft, padRight;
        if (fixedLabel)
        {
            padLeft = Math.Min(22, Math.Max(14, width * 0.05));
            padRight = padLeft;
        }
        else
        {
            padLeft = Mm(1.4);
            bool isTvs = IsTvsRoll(printerName);
            // The printable band is 70 mm on TVS printers, 72 mm when the roll is at least 260
            // units wide, and otherwise the width less 4 mm. On an 80 mm roll (302.36 units) that
            // leaves 24.94 on the right, so the 9 mm floor of 34.02 wins.
            double cutter = isTvs ? Mm(70) : width >= 260 ? Mm(72) : width - Mm(4);
            padRight = Math.Max(Mm(9), width - cutter - padLeft);
        }
        double padTop = fixedLabel ? Math.Min(56, Math.Max(22, height * 0.09)) : 10;
        double padBottom = fixedLabel ? Math.Min(22, Math.Max(12, height * 0.04)) : 14;
        bool compact = width < 230;
        return new PaperSheet
        {
            MediaWidth = width,
            MediaHeight = height,
            PadLeft = padLeft,
            PadTop = padTop,
            PadRight = padRight,
            PadBottom = padBottom,
            FixedLabel = fixedLabel,
            Compact = compact
        };
    }

    public static void Apply(FlowDocument doc, PaperSheet sheet)
    {
        doc.PageWidth = sheet.MediaWidth;
        doc.PageHeight = sheet.MediaHeight;
        doc.PagePadding = new Thickness(sheet.PadLeft, sheet.PadTop, sheet.PadRight, sheet.PadBottom);
        doc.ColumnWidth = sheet.ColumnWidth;
        doc.ColumnGap = 0;
    }

    /// <summary>
    /// Grow **only** the roll height until the body **no longer spills onto page 2**. The
    /// width is whatever the user configured — we never crop or squeeze the content side-to-
    /// side. Extra height past the last line is white space the cutter bar sits after, which
    /// is exactly what the user wants.
    /// </summary>
    public static PaperSheet FitContent(FlowDocument doc, PaperSheet sheet)
    {
        Apply(doc, sheet);
        if (sheet.FixedLabel)
            return sheet;

        double marginV = sheet.PadTop + sheet.PadBottom + 48;
        // Upper bound for the height search.
        double high = Math.Max(sheet.MediaHeight, 3840);
        // If even 3840 units (40 in) spill onto a second page, that cap is returned and no search
        // is made.
        if (PageCount(doc, sheet.MediaWidth, high) > 1)
        {
            doc.PageHeight = high;
            return sheet with { MediaHeight = high };
        }

        double low = marginV;
        // Binary search for the shortest one-page height. It stops after 18 halvings or when the
        // bracket is within 2 units, and high always holds a height known to fit.
        for (int i = 0; i < 18 && high - low > 2; i++)
        {
            double mid = Math.Ceiling((low + high) / 2);
            if (PageCount(doc, sheet.MediaWidth, mid) <= 1)
                high = mid;
            else
                low = mid;
        }

        // Adds 2 units above the found height, never going below the padding plus 48.
        double h = Math.Max(marginV, Math.Ceiling(high + 2));
        doc.PageHeight = h;
        // PageCount rewrote ColumnWidth during the search, so the sheet's value is restored.
        doc.ColumnWidth = sheet.ColumnWidth;
        return sheet with { MediaHeight = h };
    }

    /// <summary>
    /// Page count at a given paper width and height. The column width follows the page
    /// width minus the horizontal padding, as in `Apply`.
    /// </summary>
    private static int PageCount(FlowDocument doc, double width, double height)
    {
        doc.PageWidth = width;
        doc.PageHeight = height;
        doc.ColumnWidth = Math.Max(64, width - doc.PagePadding.Left - doc.PagePadding.Right);

        // Setting PageSize and forcing ComputePageCount reflows the document at the trial size; a
        // count of zero is reported as one.
        var probe = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        probe.PageSize = new System.Windows.Size(width, height);
        if (!probe.IsPageCountValid)
            probe.ComputePageCount();
        return Math.Max(1, probe.PageCount);
    }

    /// <summary>
    /// Converts millimetres to 96-per-inch units; 80 mm gives 302.36.
    /// </summary>
    private static double Mm(double mm) => mm / 25.4 * 96.0;

    private static bool IsTvsRoll(string? name)
    {
        var n = (name ?? "").ToLowerInvariant();
        return n.Contains("tvs") || n.Contains("tvse") || n.Contains("rp-3230") || n.Contains("rp3230") || n.Contains("rp 3230");
    }
}
