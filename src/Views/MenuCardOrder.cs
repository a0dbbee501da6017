/*
 * Orders menu tiles and category tabs with culture-aware, case-insensitive name sorting, where a
 * null shown name sorts as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

/// <summary>
/// A–Z order for tiles by shown name. Favorites stay at the front in their own order.
/// The "All" category and pinned categories lead.
/// </summary>
internal static class MenuCardOrder
{
    public static List<MenuItemModel> ByName(IEnumerable<MenuItemModel> items) =>
        items.OrderBy(i => i.ShownName ?? "", StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Favorites keep the order they arrive in; only the remaining items are sorted, and they are
    /// appended after the favorites.
    /// </summary>
    public static List<MenuItemModel> FavoritesThenName(IEnumerable<MenuItemModel> items)
    {
        var favorites = new List<MenuItemModel>();
        var rest = new List<MenuItemModel>();
        foreach (MenuItemModel item in items)
        {
            if (item.IsFavorite)
                favorites.Add(item);
            else
                rest.Add(item);
        }

        rest = ByName(rest);
        favorites.AddRange(rest);
        return favorites;
    }

    public static List<MenuCategory> Categories(IEnumerable<MenuCategory> nav)
    {
        var lead = new List<MenuCategory>();
        var rest = new List<MenuCategory>();
        foreach (MenuCategory c in nav)
        {
            // The "all" id matches in any case, and pinned state comes from PosStore.Current.
            // Leading categories keep their incoming order.
            if (string.Equals(c.Id, "all", StringComparison.OrdinalIgnoreCase)
                || PosStore.Current.IsCategoryPinned(c.Id))
                lead.Add(c);
            else
                rest.Add(c);
        }

        // OrderBy is stable, so categories with equal names keep their incoming order.
        rest = rest.OrderBy(c => c.ShownName ?? "", StringComparer.CurrentCultureIgnoreCase).ToList();
        lead.AddRange(rest);
        return lead;
    }
}
