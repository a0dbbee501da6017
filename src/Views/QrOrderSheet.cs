/*
 * Renders printable QR scan cards as WPF bitmaps and exports them as one PNG, as a zip of PNGs, or
 * as a multi-page PDF. `Card` draws the outlet name, table title, QR image and scan line onto a
 * fixed-size canvas. The zip path re-encodes each card as a PNG, while the PDF path encodes each
 * card as a JPEG. `PdfPages` writes the PDF objects by hand in a fixed numbering: object 1 is the
 * catalog, object 2 is the page tree, then three objects for each page.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using evvoVik.Connectivity;

namespace evvoVik.Views;

internal static class QrOrderSheet
{
    // Scan card size in pixels.
    private const int CardWidth = 1200;
    /// <summary>
    /// These sizes are used both for the render target and for the `/Width` and `/Height` of each
    /// PDF image, so the two always match.
    /// </summary>
    private const int CardHeight = 1500;

    /// <summary>Png: one table's printable scan card (title, QR, scan line).</summary>
    public static byte[] Png(string outlet, string title, string url)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Card(outlet, title, url)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Pdf: every card as one A4 page of a single PDF. Pages are JPEG cards inside
    /// one file, so a dialog shows one document instead of many loose pictures.
    /// </summary>
    public static byte[] Pdf(string outlet, IReadOnlyList<(string Title, string Url)> pages)
    {
        // Every card is rendered into memory before the PDF is written. An empty list gives a PDF
        // with `/Count 0`.
        var jpegs = pages.Select(page => Jpeg(Card(outlet, page.Title, page.Url))).ToList();
        return PdfPages(jpegs, CardWidth, CardHeight);
    }

    /// <summary>Zip: every table's card as its own PNG in one archive.</summary>
    public static void Zip(string path, string outlet, IReadOnlyList<(string Name, string Title, string Url)> pages)
    {
        // `ZipArchiveMode.Create` opens the file as a new file and fails if one already exists, so
        // any old file is removed first.
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var page in pages)
        {
            using var dest = zip.CreateEntry(page.Name, CompressionLevel.Optimal).Open();
            var bytes = Png(outlet, page.Title, page.Url);
            dest.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>File name for one table card: `03-T1.png`. Invalid file name characters
    /// become dashes; an empty title falls back to "table".</summary>
    public static string FileName(string title, int sr)
    {
        // For example, title " T1/A " with sr 3 becomes "03-T1-A.png". Numbers of 100 or more keep
        // all their digits.
        var safe = new string(title.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "table";
        }
        return sr.ToString("00", CultureInfo.InvariantCulture) + "-" + safe + ".png";
    }

    private static byte[] Jpeg(BitmapSource source)
    {
        // The JPEG bytes go unchanged into the PDF, so this quality level sets the quality of the
        // printed image.
        var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    private static BitmapImage Load(byte[] png)
    {
        var image = new BitmapImage();
        using var stream = new MemoryStream(png);
        image.BeginInit();
        // `OnLoad` decodes during `EndInit`, so disposing the stream afterwards is fine. `Freeze`
        // makes the image read-only and usable on other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Hand-rolled PDF from already-rendered JPEG cards: one image per page, so the
    /// QR stays exactly as the scan sheet draws it and nothing else needs a PDF library.
    /// </summary>
    private static byte[] PdfPages(IReadOnlyList<byte[]> jpegs, int pixelWidth, int pixelHeight)
    {
        // These are A4 sizes in points, with a 36-point margin. For 1200×1500 pixels the scale is
        // min(523.28/1200, 769.89/1500) ≈ 0.436, giving about 523×654 points. That places the
        // image at left 36 and bottom ≈ 93.9.
        const double pageWidth = 595.28;
        const double pageHeight = 841.89;
        const double margin = 36;
        var scale = Math.Min((pageWidth - 2 * margin) / pixelWidth, (pageHeight - 2 * margin) / pixelHeight);
        var width = pixelWidth * scale;
        var height = pixelHeight * scale;
        var left = (pageWidth - width) / 2;
        var bottom = (pageHeight - height) / 2;
        var pages = jpegs.Count;

        using var stream = new MemoryStream();
        // Entry 0 stands for PDF object 0. `Object()` records the current byte offset and returns
        // the next number, so object numbers follow write order.
        var offsets = new List<long> { 0 };
        void Text(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes);
        }
        int Object()
        {
            offsets.Add(stream.Position);
            return offsets.Count - 1;
        }

        Text("%PDF-1.4\n");
        var catalog = Object();
        // The hard-coded `2 0 R` holds because the page tree is the second `Object()` call.
        Text($"{catalog} 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        var root = Object();
        var kids = new StringBuilder();
        for (var page = 0; page < pages; page++)
        {
            if (page > 0)
            {
                kids.Append(' ');
            }
            // Each page uses three objects (page, content, image), so page n is object 3 + 3n.
            // Page 0 is 3 with content 4 and image 5; page 1 starts at 6.
            kids.Append(3 + page * 3).Append(" 0 R");
        }
        Text($"{root} 0 obj\n<< /Type /Pages /Count {pages} /Kids [{kids}] >>\nendobj\n");
        for (var page = 0; page < pages; page++)
        {
            var pageObject = Object();
            // These numbers are predicted before their objects exist. They are correct only while
            // the content and image objects are created right after the page, in this order.
            var content = pageObject + 1;
            var image = pageObject + 2;
            Text($"{pageObject} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageWidth.ToString(CultureInfo.InvariantCulture)} {pageHeight.ToString(CultureInfo.InvariantCulture)}] /Contents {content} 0 R /Resources << /XObject << /Im0 {image} 0 R >> >> >>\nendobj\n");
            // The `cm` matrix stretches the image's unit square to width×height and moves it to
            // (left, bottom). The `q`/`Q` pair saves and restores the graphics state around the
            // draw.
            var draw = $"q\n{width.ToString(CultureInfo.InvariantCulture)} 0 0 {height.ToString(CultureInfo.InvariantCulture)} {left.ToString(CultureInfo.InvariantCulture)} {bottom.ToString(CultureInfo.InvariantCulture)} cm\n/Im0 Do\nQ\n";
            var drawBytes = Encoding.ASCII.GetBytes(draw);
            var contentObject = Object();
            Text($"{contentObject} 0 obj\n<< /Length {drawBytes.Length} >>\nstream\n");
            stream.Write(drawBytes);
            Text("endstream\nendobj\n");
            var jpeg = jpegs[page];
            var imageObject = Object();
            // `DCTDecode` lets the PDF reader decode the JPEG bytes as they are, with no
            // re-encoding here.
            Text($"{imageObject} 0 obj\n<< /Type /XObject /Subtype /Image /Width {pixelWidth} /Height {pixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            stream.Write(jpeg);
            Text("\nendstream\nendobj\n");
        }
        // Each xref entry is a 10-digit offset plus generation and flag, 20 bytes per line. The
        // leading free entry covers object 0.
        var xref = stream.Position;
        Text($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        for (var i = 1; i < offsets.Count; i++)
        {
            Text($"{offsets[i]:0000000000} 00000 n \n");
        }
        // `/Size` counts object 0 too, so it equals the length of `offsets`.
        Text($"trailer\n<< /Size {offsets.Count} /Root {catalog} 0 R >>\nstartxref\n{xref}\n%%EOF");
        return stream.ToArray();
    }

    private static BitmapSource Card(string outlet, string title, string url)
    {
        // The QR PNG is decoded into a frozen bitmap and scaled into an 860-pixel square.
        var qr = Load(WaiterPairingQr.PngBytes(url, 22));
        const double width = CardWidth;
        const double height = CardHeight;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            DrawCentered(dc, outlet, 36, 70, Brushes.Black);
            DrawCentered(dc, title, 48, 140, Brushes.Black);
            // 170 + 860 + 170 = 1200, so the QR is centred horizontally. It ends at y = 1110,
            // above the scan line at 1160.
            dc.DrawImage(qr, new Rect(170, 250, 860, 860));
            DrawCentered(dc, "Scan to order", 28, 1160, new SolidColorBrush(Color.FromRgb(0x5B, 0x73, 0x94)));
        }
        // At 96 DPI, device-independent units equal pixels, so the drawing coordinates are exact
        // pixel positions.
        var bitmap = new RenderTargetBitmap(CardWidth, CardHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void DrawCentered(DrawingContext dc, string text, double size, double top, Brush brush)
    {
        // A blank outlet or title draws nothing and leaves its row empty.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        var typeface = new Typeface("Segoe UI");
        var formatted = new FormattedText(text.Trim(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, brush, 1.0);
        // Text wider than 1120 pixels starts at 40 and runs past the right edge; it is not shrunk
        // to fit.
        var left = Math.Max(40, (CardWidth - formatted.Width) / 2);
        dc.DrawText(formatted, new Point(left, top));
    }
}
