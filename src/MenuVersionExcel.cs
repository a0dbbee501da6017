using System.Globalization;
using evvoVik.Bridge;

namespace evvoVik;

/// <summary>A saved menu version as an Excel sheet: one row per item, with its category and variants.</summary>
public static class MenuVersionExcel
{
    public static void Write(MenuResponse menu, string path)
    {
        string Category(MenuItemDto item) =>
            menu.Categories.FirstOrDefault(c => c.Id == item.Cat || c.DbId != 0 && c.DbId == item.CategoryId)?.Name ?? item.Cat;

        var rows = menu.Items.Select(item => new[]
        {
            Category(item),
            item.Code > 0 ? item.Code.ToString(CultureInfo.InvariantCulture) : "",
            item.Name,
            item.Price.ToString("0.##", CultureInfo.InvariantCulture),
            string.Join(", ", item.Variants.Select(v => v.Name + " " + v.Price.ToString("0.##", CultureInfo.InvariantCulture))),
            item.Active ? "On" : "Off",
        });
        SalesExcel.Save(path, new[] { "Category", "Code", "Item", "Price", "Variants", "Active" }, rows, "Menu");
    }
}
