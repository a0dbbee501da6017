/*
 * Assigns display brushes to menu categories and items, then relabels the "all" category.
 * Categories are coloured first, because each item copies the accent of the first category that
 * matches its id (ignoring case) or its nonzero database id. The saved tag map is read once per
 * Paint call and handed to DietOf for every item. The diet string it returns selects both the dot
 * brush and the tag brush.
 */
using System.Text.Json;
using System.Windows.Media;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

// Tablet-kiosk look for the pickup menu. Each category gets an accent from a cycled palette ("all" keeps
// brand blue), and each item gets a veg/non-veg/egg diet dot. A saved manual tag (settings "menu_diet")
// overrides everything; otherwise English word sets in the item's name decide, and the default is Veg.
internal static class PickupLook
{
    /// <summary>
    /// Used for the "all" category and also for any item that matches no category.
    /// </summary>
    private static readonly SolidColorBrush AllAccent = Freeze(14, 64, 130);
    private static readonly SolidColorBrush Veg = Freeze(15, 157, 88);
    private static readonly SolidColorBrush NonVeg = Freeze(228, 61, 61);
    private static readonly SolidColorBrush Egg = Freeze(230, 168, 23);
    private static readonly SolidColorBrush VegTag = Freeze(232, 248, 238);
    private static readonly SolidColorBrush NonVegTag = Freeze(254, 226, 226);
    private static readonly SolidColorBrush EggTag = Freeze(254, 243, 199);

    private static readonly SolidColorBrush[] Palette =
    [
        Freeze(124, 58, 237), // violet
        Freeze(247, 148, 29), // orange
        Freeze(236, 30, 121), // pink
        Freeze(8, 145, 178), // cyan
        Freeze(180, 83, 9), // brown
        Freeze(79, 70, 229), // indigo
        Freeze(15, 118, 110), // teal
        Freeze(190, 24, 93), // rose
        Freeze(29, 78, 216), // blue
        Freeze(101, 163, 13) // lime
    ];

    public static void Paint(IReadOnlyList<MenuCategory> categories, IEnumerable<MenuItemModel> items)
    {
        // Only categories other than "all" advance n, so "all" never uses up a palette slot; the
        // eleventh coloured category gets index 10 % 10 = 0 and wraps back to violet.
        var n = 0;
        foreach (var c in categories)
            c.Accent = c.Id == "all" ? AllAccent : Palette[n++ % Palette.Length];

        var saved = SavedDiet();
        var favs = 0;
        foreach (var i in items)
        {
            // Only active favourites are counted, but inactive items still get their brushes
            // assigned below.
            if (i.IsActive && i.IsFavorite) favs++;
            // "all" is skipped here, so an item can reach the brand accent only through the
            // fallback below.
            var cat = categories.FirstOrDefault(c => c.Id != "all"
                && (string.Equals(c.Id, i.CategoryId, StringComparison.OrdinalIgnoreCase)
                    || (c.DbId != 0 && c.DbId == i.CategoryDbId)));
            i.Accent = cat?.Accent ?? AllAccent;
            var kind = DietOf(i, saved);
            i.Diet = kind;
            // Anything other than "nonveg" or "egg" falls through to Veg.
            i.DietBrush = kind switch
            {
                "nonveg" => NonVeg,
                "egg" => Egg,
                _ => Veg
            };
            i.DietTagBrush = kind switch
            {
                "nonveg" => NonVegTag,
                "egg" => EggTag,
                _ => VegTag
            };
        }

        // The "all" entry becomes the localized favourites key with the active favourite count.
        var fav = categories.FirstOrDefault(c => c.Id == "all");
        if (fav != null)
        {
            fav.Name = Loc.T("favorites");
            fav.Count = favs;
        }
    }

    /// Badge colours for order statuses.
    public static Brush StatusBrush(string status) => status.Trim().ToLowerInvariant() switch
    {
        "printed" => Freeze(14, 64, 130),
        "pending" or "kot" => Freeze(247, 148, 29),
        "kot_done" or "paid" => Freeze(23, 138, 82),
        "cancelled" => Freeze(156, 163, 175),
        _ => Freeze(23, 166, 114)
    };

    /// <summary>
    /// Returns a case-insensitive map from item name to diet kind. A blank entry, a null result or
    /// unreadable JSON yields an empty map, and every item then falls back to keyword detection.
    /// </summary>
    private static Dictionary<string, string> SavedDiet()
    {
        try
        {
            var json = SqliteStore.Current.GetKv("menu_diet");
            if (!string.IsNullOrWhiteSpace(json))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (d != null) return new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { /* malformed settings entry -> defaults */ }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static string DietOf(MenuItemModel item, Dictionary<string, string> saved)
    {
        // Lookup order is BaseName, then Name, then each translated name; the first valid hit
        // wins.
        var kind = SavedKind(saved, item.BaseName) ?? SavedKind(saved, item.Name);
        if (kind == null && item.Names is { } names)
            foreach (var surface in names.Values) // a tag on ANY translated name also matches
                if ((kind = SavedKind(saved, surface)) != null) break;
        if (kind != null) return kind;
        // Keywords must match whole tokens. "Egg Fried Rice" splits into egg, fried and rice, so
        // it is egg. Egg is tested before meat, so "Chicken Egg Roll" is also egg. "Eggplant"
        // stays a single token and comes out veg.
        var w = (string.IsNullOrWhiteSpace(item.BaseName) ? item.Name : item.BaseName)
            .ToLowerInvariant()
            .Split([' ', '-', '/', ',', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
        if (Has(["egg", "anda", "omelette", "omelet"], w)) return "egg";
        if (Has(["chicken", "mutton", "fish", "prawn", "shrimp", "meat", "beef", "pork", "lamb",
                "keema", "gosht", "seafood", "crab"], w)) return "nonveg";
        return "veg";
    }

    /// <summary>
    /// The value check is case-sensitive, so a saved "Veg" or any unknown word counts as no tag.
    /// </summary>
    private static string? SavedKind(Dictionary<string, string> saved, string key)
        => !string.IsNullOrWhiteSpace(key) && saved.TryGetValue(key, out var v)
           && v is "veg" or "nonveg" or "egg"
            ? v
            : null;

    private static bool Has(string[] keys, string[] words) => words.Any(w => keys.Contains(w));

    /// <summary>
    /// A frozen brush is immutable, which lets one instance be shared across every category and
    /// item and used from any thread.
    /// </summary>
    private static SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
