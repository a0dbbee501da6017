using System.IO;
using System.Windows.Media.Imaging;
using evvoVik.Models;

namespace evvoVik.Data;

public static class InvoiceFiles
{
    public static string Folder()
    {
        // A null outlet code becomes empty, then falls back to "local" so logos always land in a
        // named folder.
        var outlet = (PosStore.Current.ResolvedOutletCode() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(outlet))
            outlet = "local";
        // Outlet codes become a single folder name; any invalid character turns into '_'.
        foreach (var bad in Path.GetInvalidFileNameChars())
            outlet = outlet.Replace(bad, '_');
        var dir = Path.Combine(SqliteStore.Current.DataDirectory, "invoice-logos", outlet);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The on-disk file a profile's logo points at, or null.</summary>
    public static string? FullPath(InvoiceProfile profile)
    {
        // GetFileName strips any directory part, so a stored LogoFile can only resolve inside the
        // managed folder.
        var file = Path.GetFileName(profile?.LogoFile ?? "");
        if (string.IsNullOrWhiteSpace(file))
            return null;
        var path = Path.Combine(Folder(), file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The logo as a WPF image, or null when there is nothing usable.</summary>
    public static BitmapSource? LoadBitmap(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        try { return Decode(File.ReadAllBytes(path)); }
        catch { return null; }
    }

    /// <summary>
    /// Thermal-printer "B/W" mode: flatten a logo to pure black and white.
    ///
    /// Transparency is composited onto WHITE first, so a transparent
    /// background does not threshold to a black rectangle.
    /// </summary>
    public static BitmapSource? ToBlackAndWhite(BitmapSource? source)
    {
        if (source == null)
            return null;
        try
        {
            var conv = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            int w = conv.PixelWidth, h = conv.PixelHeight;
            int stride = w * 4;
            var px = new byte[stride * h];
            conv.CopyPixels(px, stride, 0);

            var gray = new byte[w * h];
            for (int i = 0; i < gray.Length; i++)
            {
                // Each pixel is four bytes, so pixel i starts at byte i*4.
                int o = i * 4;                                   // Bgra32 -> B,G,R,A
                double a = px[o + 3] / 255.0;
                // Composite onto white: fully transparent -> pure white.
                double r = px[o + 2] * a + 255 * (1 - a);
                double g = px[o + 1] * a + 255 * (1 - a);
                double b = px[o] * a + 255 * (1 - a);
                // Weighted luminance; pure red gives 0.299*255 ≈ 76, below 168, so it prints
                // black.
                double lum = 0.299 * r + 0.587 * g + 0.114 * b;
                gray[i] = lum < 168 ? (byte)0 : (byte)255;       // 1-bit threshold
            }

            var mono = new FormatConvertedBitmap(
                BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Gray8, null,
                    gray, w),
                System.Windows.Media.PixelFormats.BlackWhite,
                System.Windows.Media.Imaging.BitmapPalettes.BlackAndWhite, 0);
            // Frozen so the bitmap can be used from threads other than the one that built it.
            mono.Freeze();
            return mono;
        }
        catch
        {
            // Never let a failed conversion strand a print mid-service.
            return source;
        }
    }

    /// <summary>Copy a picked file into the managed folder and point the profile at it.</summary>
    public static bool Store(InvoiceProfile profile, string sourcePath)
    {
        try
        {
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            // Both JPEG spellings are stored as ".jpg".
            if (ext == ".jpeg") ext = ".jpg";
            if (ext is not ".png" and not ".jpg" and not ".bmp" and not ".gif" and not ".tif" and not ".webp" and not ".tiff")
                return false;

            var bytes = File.ReadAllBytes(sourcePath);
            // A file that reads but fails to decode is rejected before anything is written or the
            // profile changed.
            if (bytes.Length == 0 || Decode(bytes) == null)
                return false;

            // The profile gets an id here so the file name has a stable prefix.
            if (string.IsNullOrWhiteSpace(profile.Id))
                profile.Id = Guid.NewGuid().ToString("N");

            // A new name per pick also busts the print bitmap cache for free.
            var name = profile.Id + "-" + DateTime.UtcNow.Ticks + ext;
            File.WriteAllBytes(Path.Combine(Folder(), name), bytes);
            profile.LogoFile = name;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Drop logo files no longer referenced by <paramref name="keep"/>.</summary>
    public static void DeleteUnreferenced(IEnumerable<InvoiceProfile> keep)
    {
        var dir = Folder();
        if (!Directory.Exists(dir))
            return;
        // Matching ignores case, so a reference differing only in case still keeps its file.
        var used = new HashSet<string>(keep.Select(p => Path.GetFileName(p.LogoFile ?? ""))
            .Where(f => !string.IsNullOrWhiteSpace(f)), StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(dir))
        {
            if (used.Contains(Path.GetFileName(path)))
                continue;
            // Deletion failures are ignored; the file stays until a later call removes it.
            try { File.Delete(path); }
            catch { /* left for the next pass */ }
        }
    }

    private static BitmapSource? Decode(byte[] bytes)
    {
        if (bytes.Length == 0)
            return null;
        using var ms = new MemoryStream(bytes, writable: false);
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
            return null;
        BitmapSource frame = decoder.Frames[0];

        // 80 mm maps to ~576 dots; a huge logo would only ever be scaled down
        // at print, so cap what we hold and render.
        if (frame.PixelWidth > 480)
        {
            double k = 480.0 / frame.PixelWidth;
            frame = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(k, k));
        }
        // Frames wider than 480 pixels come back scaled, with width capped at 480 and aspect ratio
        // kept.
        var freeze = BitmapFrame.Create(frame);
        freeze.Freeze();
        return freeze;
    }
}
