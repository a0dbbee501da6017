/*
 * Builds printable item names by looking the item id up in the current store menu and appending
 * its combo parts in parentheses; LineName then adds a trimmed variant name after that.
 */
using System;
using System.Linq;
using evvoVik.Bridge;
using evvoVik.Data;

namespace evvoVik.Print
{
    public static class ComboCaption
    {
        public static string PrintName(int itemId, string? name)
        {
            var baseName = (name ?? "").Trim();
            if (itemId == 0 || baseName.Length == 0) return baseName;

            var combo = PosStore.Current.Menu.FirstOrDefault(item => item.Id == itemId)?.Combo;
            // A combo with fewer than two parts adds no suffix.
            if (combo == null || combo.Count < 2) return baseName;

            var components = string.Join(", ", combo.Select(part =>
            {
                var partName = string.IsNullOrWhiteSpace(part.Name) ? "Item" : part.Name.Trim();
                // Parts Fries qty 2 and an unnamed part give "Fries x2, Item".
                return part.Qty > 1 ? partName + " x" + part.Qty : partName;
            }));
            var suffix = " (" + components + ")";
            // Skipping a name that already ends with the suffix stops it from doubling when the
            // name is passed through again.
            return baseName.EndsWith(suffix, StringComparison.Ordinal) ? baseName : baseName + suffix;
        }

        public static string LineName(int itemId, string? name, string? variantName)
        {
            var baseName = PrintName(itemId, name);
            return string.IsNullOrWhiteSpace(variantName)
                ? baseName
                : baseName + " (" + variantName.Trim() + ")";
        }
    }
}
