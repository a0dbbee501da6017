using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace evvoVik.Models;

/// <summary>
/// The program's pictures. The built-in art is a blank placeholder; table icons the owner sets
/// online are saved under the data folder and replace the desk art once loaded.
/// </summary>
public static class AppImages
{
    public static ImageSource Logo { get; } = Blank();
    public static ImageSource LogoDark { get; } = Blank();
    public static ImageSource PcMain { get; } = Blank();
    public static ImageSource Zomato { get; } = Blank();
    public static ImageSource Swiggy { get; } = Blank();
    public static ImageSource Evvovik { get; } = Blank();
    public static ImageSource OnlineBanner { get; } = Blank();

    private static readonly ImageSource BuiltInBlankTable = Blank();
    private static readonly ImageSource BuiltInPrintTable = Blank();
    /// <summary>The built-in booked-table art, one per cuisine.</summary>
    private static readonly Dictionary<string, ImageSource> BuiltInBookTable = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Saved icons by key: empty, booked, billed, kot.</summary>
    private static readonly Dictionary<string, ImageSource> Saved = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource BlankTable { get; private set; } = BuiltInBlankTable;
    public static ImageSource PrintTable { get; private set; } = BuiltInPrintTable;
    public static ImageSource BookTable { get; private set; } = BookedArt("");

    /// <summary>Loads the table icons saved in <paramref name="dir"/> (empty.png, booked.jpg…).</summary>
    public static void LoadSaved(string dir)
    {
        Saved.Clear();
        if (Directory.Exists(dir))
        {
            foreach (var file in Directory.GetFiles(dir))
            {
                if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                var key = Path.GetFileNameWithoutExtension(file);
                try { Saved[key] = Load(file); }
                catch { /* an unreadable file keeps the built-in art */ }
            }
        }
        BlankTable = Saved.GetValueOrDefault("empty") ?? BuiltInBlankTable;
        PrintTable = Saved.GetValueOrDefault("billed") ?? BuiltInPrintTable;
    }

    /// <summary>
    /// The running-table icon: the owner's saved booked (or KOT) icon, else the built-in art of
    /// the restaurant's cuisine.
    /// </summary>
    public static void UseBookedTable(string? cuisine)
    {
        BookTable = Saved.GetValueOrDefault("booked") ?? Saved.GetValueOrDefault("kot") ?? BookedArt(cuisine);
    }

    private static ImageSource BookedArt(string? cuisine)
    {
        var key = (cuisine ?? "").Trim();
        if (!BuiltInBookTable.TryGetValue(key, out var art))
            BuiltInBookTable[key] = art = Blank();
        return art;
    }

    private static ImageSource Load(string file)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(file, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static ImageSource Blank()
    {
        var image = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
        image.Freeze();
        return image;
    }
}
