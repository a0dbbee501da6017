/*
 * Converts between local, saved and wire shapes of menu and order data, supplies small match
 * predicates for menu lookups, and restores store state from the local SQLite database. Saved
 * order lines become cart lines keyed so that weighed lines never merge. Menu language detection
 * counts a language only when its text differs from the English name. LoadLocalState reads
 * connection values and switches before loading data, and raises one change notification at the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data;

public sealed partial class PosStore
{
    /// <summary>Local menu variant → wire variant (numeric id when the code parses, else 0).</summary>
    private static MenuVariantDto ToVariantDto(MenuVariant v)
    {
        // A code such as "42" gives Id 42, while "A1" gives Id 0; Code always keeps the original
        // string.
        return new MenuVariantDto
        {
            Id = int.TryParse(v.Id, out int id) ? id : 0,
            Code = v.Id,
            Name = v.Name,
            Names = v.Names,
            Price = v.Price
        };
    }

    /// <summary>Saved order line → cart line; loose (weighed) lines get their own key per line.</summary>
    private static CartLine ToCartLine(OrderLineDto l)
    {
        var line = new CartLine();
        // A null variant id becomes an empty string, so the cart key and VariantId never hold
        // null.
        string variantId = l.VariantId?.ToString() ?? "";
        // A weighed line for item 7 with line id 31 gets key "7:loose:31", so two weighed lines of
        // the same item stay separate, while counted lines of the same item and variant share one
        // CartKey.
        line.Key = l.LooseQty > 0m
            ? l.ItemId + ":loose:" + l.Id
            : CartKey(l.ItemId, variantId, l.VariantName ?? "");
        line.ItemId = l.ItemId;
        line.ServerLineId = l.Id;
        line.VariantId = variantId;
        line.Name = l.Name;
        line.VariantName = l.VariantName ?? "";
        line.Price = l.Price;
        line.Qty = l.Qty;
        line.Note = l.Note ?? "";
        // SyncedQty starts equal to Qty because the whole quantity comes from the saved order.
        line.SyncedQty = l.Qty;
        line.LooseQty = l.LooseQty;
        line.LooseUnit = l.LooseUnit;
        line.LooseRate = l.LooseRate;
        line.LooseButton = LooseButtonFor(l);
        return line;
    }

    /// <summary>
    /// A menuId of zero or less matches no group.
    /// </summary>
    private static bool IsMenuGroup(MenuGroupDto m, int menuId) => menuId > 0 && m.Id == menuId;

    /// <summary>A real category (not the "all" tab) belonging to the given menu.</summary>
    private static bool IsMenuCategory(MenuCategory c, int menuId, string menuName) =>
        c.Id != "all" && SameMenu(c, menuId, menuName);

    /// <summary>
    /// The DbId test is skipped when the category's DbId is 0, so items with no database category
    /// do not all match it.
    /// </summary>
    private static bool InCategory(MenuItemModel i, MenuCategory cat) =>
        i.CategoryId == cat.Id || (cat.DbId != 0 && i.CategoryDbId == cat.DbId);

    private static bool IsGroupOf(MenuGroupDto m, MenuCategoryDto c) => m.Id == c.MenuId;

    private static bool IsCategoryOf(MenuCategory c, MenuItemModel i) => c.Id == i.CategoryId;

    /// <summary>Collects the menu languages that carry a real translation (differing from English).</summary>
    private static void CollectMenuLangs(HashSet<string> found, Dictionary<string, string>? names, string? baseName)
    {
        // English counts whenever the base name is not blank, even when the names map is null.
        if (!string.IsNullOrWhiteSpace(baseName))
            found.Add("en");
        if (names == null) return;
        // Both sides are trimmed, so names {"en":"Tea","hi":"Tea "} do not add "hi"; only
        // languages listed in Loc.MenuLangs are checked.
        string english = names.TryGetValue("en", out string? en) ? (en ?? "").Trim() : "";
        foreach (string lang in Loc.MenuLangs)
        {
            if (names.TryGetValue(lang, out string? text) && !string.IsNullOrWhiteSpace(text) && text.Trim() != english)
                found.Add(lang);
        }
    }

    /// <summary>Prints one kitchen ticket; a failure is kept and only announced when nobody waits for it.</summary>
    private void RunKotPrint(OrderDto order, List<OrderLineDto> ticketLines, int ticketNo, bool waitForPrint,
        ref string? printer, ref Exception? error)
    {
        // The printer and the error are passed back by ref, so a caller that waits reads the
        // outcome itself; the error is stored even when a notice is shown.
        try
        {
            printer = PrintKotByCategory(order, ticketLines, ticketNo);
        }
        catch (Exception ex)
        {
            error = ex;
            if (!waitForPrint)
                AppNotify.Failed(Loc.T("notice_kot_failed", null, null, null, null), ex.Message);
        }
    }

    private static bool IsMenuItemById(MenuItemDto m, OrderLinePayload item) => m.Id == item.ItemId;

    /// <summary>
    /// Only the payload name is trimmed before the case-insensitive compare.
    /// </summary>
    private static bool IsMenuItemByName(MenuItemDto m, OrderLinePayload item) =>
        m.Name.Equals(item.Name.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Variant matches by its name or by any of its translated names.</summary>
    private static bool VariantMatches(MenuVariantDto v, OrderLinePayload item)
    {
        if (v.Name.Equals(item.VariantName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (v.Names == null) return false;
        return v.Names.Values.Any(n => n.Equals(item.VariantName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Restores connection settings, switches and local data from the local database.</summary>
    private void LoadLocalState(bool seedIfEmpty)
    {
        SqliteStore db = SqliteStore.Current;
        // The API base is always replaced by its normalized stored value, while outlet code, name,
        // PIN and token are replaced only when a stored value exists.
        AppSettings.ApiBase = AppSettings.NormalizeCloudApiBase(db.GetKv("api_base"));
        string outletCode = db.GetKv("outlet_code");
        if (!string.IsNullOrWhiteSpace(outletCode))
            AppSettings.OutletCode = outletCode;
        string outletName = db.GetKv("outlet_name");
        if (!string.IsNullOrWhiteSpace(outletName))
            AppSettings.OutletName = outletName;
        string pin = db.GetKv("pin");
        if (!string.IsNullOrWhiteSpace(pin))
            AppSettings.Pin = pin;
        string token = db.GetToken();
        if (!string.IsNullOrEmpty(token))
            ApiClient.Current.Token = token;
        // Cloud sync stays on unless the stored value is exactly "0", while the switches below
        // stay off unless it is exactly "1", so a missing key turns sync on and leaves the other
        // switches off.
        CloudSyncEnabled = !string.Equals(db.GetKv("cloud_sync"), "0", StringComparison.Ordinal);
        ApplyRegisteredAccessMode(db.GetKv("access_mode"));
        BillEditEnabled = string.Equals(db.GetKv("bill_edit"), "1", StringComparison.Ordinal);
        DeleteLock = string.Equals(db.GetKv("delete_lock"), "1", StringComparison.Ordinal);
        PickupToken = string.Equals(db.GetKv("pickup_token"), "1", StringComparison.Ordinal);
        InvoiceBold = string.Equals(db.GetKv("invoice_bold"), "1", StringComparison.Ordinal);
        LoadCategoryDots();
        LoadLocal(seedIfEmpty);
        db.EnsureInstalledCaptain();
        ApplySettings(db.LoadSettings());
        EnsureLocalPrinter();
        LoadOnlineChannels();
        LoadInvoiceProfiles();
        LoadPinnedCategories();
        // One notification is raised after every value and list has been loaded.
        RaiseChanged();
    }

    /// <summary>Re-applies tables, menu, stock, staff and settings from the local database.</summary>
    private void ReloadFromLocalDb()
    {
        // Each part is applied in turn, and listeners are told only once, after all of them.
        ApplyTables(SqliteStore.Current.LoadTables());
        ApplyMenu(SqliteStore.Current.LoadMenu());
        ApplyStock(SqliteStore.Current.LoadStock());
        ApplyEmployees(SqliteStore.Current.LoadEmployees());
        ApplySettings(SqliteStore.Current.LoadSettings());
        FillIncomingFromDb();
        RaiseChanged();
    }
}
