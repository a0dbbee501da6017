using evvoVik.Data;
using evvoVik.Models;
using System.Windows.Controls;

namespace evvoVik.Views;

/// <summary>
/// One billing menu to show, identified by its key; Id is the restaurant
/// menu's id (0 when the menu is known only by name).
/// </summary>
public sealed record BillingMenuChoice(string Key, int Id, string Name)
{
    public string Label => Name.Length > 0 ? Name : Loc.T("main_menu");
}

/// <summary>
/// Billing-screen filter that goes by restaurant menu, not by food category.
/// </summary>
public static class BillingMenuBar
{
    // Distinct restaurant menus to offer: the menu groups first (keyed by
    // their id), then any menu a food category belongs to that is not
    // already listed (by id, or by name when the category has no menu id).
    public static List<BillingMenuChoice> Menus()
    {
        var list = new List<BillingMenuChoice>();
        foreach (var group in PosStore.Current.MenuGroups)
        {
            // Ids of 0 or below are not real menus and are skipped; a repeated group id adds only
            // one entry.
            if (group.Id <= 0 || list.Any(x => x.Id == group.Id)) continue;
            list.Add(new BillingMenuChoice("id:" + group.Id, group.Id, (group.Name ?? "").Trim()));
        }
        foreach (var cat in PosStore.Current.Categories)
        {
            // The "all" pseudo-category belongs to no menu, so it never produces a choice.
            if (cat.Id == "all") continue;
            var name = (cat.MenuName ?? "").Trim();
            bool exists = cat.MenuId > 0
                ? list.Any(x => x.Id == cat.MenuId)
                : list.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exists) continue;
            // Menus known only by name get key "name:" plus the lowercased name, matching the
            // case-insensitive duplicate check, so "Bar" and "bar" yield one entry.
            list.Add(cat.MenuId > 0
                ? new BillingMenuChoice("id:" + cat.MenuId, cat.MenuId, name)
                : new BillingMenuChoice("name:" + name.ToLowerInvariant(), 0, name));
        }
        return list;
    }

    // True when a row of this category should show for the selected menu.
    // "all" always shows everything.
    public static bool Contains(MenuCategory cat, BillingMenuChoice menu)
        => cat.Id == "all" || PosStore.SameMenu(cat, menu.Id, menu.Name);

    // Chosen menu: the current one if it still exists, otherwise the one
    // remembered from last time, otherwise the first entry.
    public static BillingMenuChoice Choose(IReadOnlyList<BillingMenuChoice> menus, BillingMenuChoice current)
    {
        if (current != null && menus.Any(m => m.Key == current.Key)) return current;
        var saved = ReadSaved();
        // An empty menus list makes menus[0] throw; callers must pass at least one choice.
        return (string.IsNullOrWhiteSpace(saved) ? null : menus.FirstOrDefault(m => m.Key == saved)) ?? menus[0];
    }

    public static void Remember(BillingMenuChoice menu)
    {
        if (string.IsNullOrWhiteSpace(menu.Key)) return;
        // Persisting the choice is best effort; a storage failure must not break billing.
        try { SqliteStore.Current.SetKv("billing_menu", menu.Key); } catch { }
    }

    private static string? ReadSaved()
    {
        try { return SqliteStore.Current.GetKv("billing_menu"); } catch { return null; }
    }

    // True when a food item should show for the selected menu. The item's
    // category is resolved to its MenuCategory record first, by id or by
    // database id.
    public static bool ContainsItem(MenuItemModel item, BillingMenuChoice menu)
    {
        // Matching by DbId is skipped when it is 0, so unsaved categories with DbId 0 never match
        // each other.
        var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id != "all" &&
            (string.Equals(c.Id, item.CategoryId, StringComparison.OrdinalIgnoreCase)
             || (c.DbId != 0 && c.DbId == item.CategoryDbId)));
        return cat != null && PosStore.SameMenu(cat, menu.Id, menu.Name);
    }

    // Fills `box` with `menus`. ItemsSource is replaced only when the set of
    // keys changed, and SelectedItem only when the selection differs.
    // `pick` runs only for a user's selection change, never for this
    // method's own programmatic SelectedItem write.
    public static void Paint(ComboBox box, IReadOnlyList<BillingMenuChoice> menus, string selectedKey, Action<BillingMenuChoice> pick)
    {
        // Per-box state lives in Tag so the SelectionChanged handler is attached only once no
        // matter how often Paint runs; later calls just swap Pick.
        var state = box.Tag as BoxState ?? new BoxState();
        if (box.Tag is not BoxState)
        {
            box.Tag = state;
            box.SelectionChanged += (_, _) =>
            {
                if (state.Syncing) return;
                if (box.SelectedItem is BillingMenuChoice m) state.Pick?.Invoke(m);
            };
        }
        state.Pick = pick;
        // Joined keys, e.g. "id:3|name:bar", act as a cheap fingerprint so an unchanged list does
        // not reset ItemsSource and lose the selection.
        var key = string.Join("|", menus.Select(m => m.Key));
        // Syncing suppresses the handler for the programmatic writes below; finally clears it even
        // if a write throws, so user picks keep firing.
        state.Syncing = true;
        try
        {
            if (state.Keys != key)
            {
                state.Keys = key;
                var list = menus.ToList();
                box.ItemsSource = list;
                box.SelectedItem = list.FirstOrDefault(m => m.Key == selectedKey);
            }
            else if ((box.ItemsSource as IEnumerable<BillingMenuChoice>)?.FirstOrDefault(m => m.Key == selectedKey) is { } sel
                && (box.SelectedItem as BillingMenuChoice)?.Key != sel.Key)
            {
                box.SelectedItem = sel;
            }
        }
        finally
        {
            state.Syncing = false;
        }
    }

    private sealed class BoxState
    {
        public bool Syncing;
        public Action<BillingMenuChoice>? Pick;
        public string Keys = "";
    }
}
