using evvoVik.Models;

namespace evvoVik;

/// <summary>
/// The demo floor and menu a claimed local-only restaurant starts with, and the kitchen notes the
/// billing screens offer.
/// </summary>
public static class DemoData
{
    public static RoomSection[] Rooms { get; } =
    {
        Room("Ground Floor", 1, 8),
        // Numbers go on from 101: the demo seed uses each table's number as its id.
        Room("Terrace", 101, 4),
    };

    public static List<MenuCategory> Categories { get; } = new()
    {
        new MenuCategory { Id = "starters", Name = "Starters", Icon = "\uE8A5" },
        new MenuCategory { Id = "main", Name = "Main Course", Icon = "\uE8A5" },
        new MenuCategory { Id = "breads", Name = "Breads", Icon = "\uE8A5" },
        new MenuCategory { Id = "drinks", Name = "Beverages", Icon = "\uE8A5" },
    };

    public static List<MenuItemModel> Menu { get; } = new()
    {
        Item(1, "starters", "Paneer Tikka", 220m),
        Item(2, "starters", "Veg Spring Roll", 160m),
        Item(3, "main", "Dal Makhani", 180m),
        Item(4, "main", "Paneer Butter Masala", 240m),
        Item(5, "main", "Veg Biryani", 200m),
        Item(6, "breads", "Butter Naan", 50m),
        Item(7, "breads", "Tandoori Roti", 25m),
        Item(8, "drinks", "Masala Chai", 30m),
        Item(9, "drinks", "Sweet Lassi", 70m),
    };

    /// <summary>Loc keys of the kitchen notes offered on a line.</summary>
    public static string[] NoteSuggestionKeys { get; } =
    {
        "note_less_spicy", "note_extra_spicy", "note_no_onion", "note_no_garlic", "note_jain", "note_parcel",
    };

    private static RoomSection Room(string name, int first, int tables)
    {
        var room = new RoomSection { Name = name };
        for (var i = 0; i < tables; i++)
            room.Tables.Add(new FloorTable { Number = first + i, Seats = 4, Zone = name });
        return room;
    }

    private static MenuItemModel Item(int id, string category, string name, decimal price) =>
        new() { Id = id, CategoryId = category, Name = name, Price = price, IsActive = true };
}
