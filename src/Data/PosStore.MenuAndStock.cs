/*
 * Menu, category, favourite and stock edits for the POS store. Each menu or category change first
 * updates the bound in-memory collections (through OnUi) and SQLite, and only then goes to the
 * cloud: directly through a bridge when IsOnline and not LocalOnly, otherwise as a queued verb,
 * path and body via Enqueue. On ApiException, several paths call SetOnline(false) and then queue
 * the same body, so the change survives. Stock edits other than MoveStockAsync never call the
 * cloud directly; they write SQLite, always or conditionally enqueue, and reload stock on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Models;

namespace evvoVik.Data;

/// <summary>
/// POS brain. ALWAYS offline-first: every create/setting/order goes to the local SQLite store
/// first with an instant UI update, so taps never wait on a slow or absent internet connection.
/// When <see cref="IsOnline"/> it then syncs with the cloud API in the background, queueing
/// changes while offline.
/// </summary>
public sealed partial class PosStore
{
    /// <summary>
    /// Returns the smallest positive code not used by any Menu row and not equal to avoid. With
    /// codes {1,2,4} and avoid 3, candidates 1, 2, 3 and 4 are rejected in turn and 5 is returned.
    /// </summary>
    private int FreeMenuCode(int avoid)
    {
        var taken = new HashSet<int>(Menu.Select(row => row.Code));
        var candidate = 1;
        while (candidate == avoid || taken.Contains(candidate)) candidate++;
        return candidate;
    }

    /// <summary>
    /// Any exception, including a failed auth check, sends the payload to the queue instead. This
    /// method does not change the online flag.
    /// </summary>
    public async Task PushLiveMenuAsync(PosLiveMenuPayload body)
    {
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            await ApiClient.Current.PostAsync<JsonElement>("/menu/pos-live", body).ConfigureAwait(false);
        }
        catch
        {
            Enqueue("POST", "/menu/pos-live", body);
        }
    }

    public async Task CreateItemAsync(
        int categoryDbId,
        string name,
        decimal price,
        IEnumerable<MenuVariant>? variants = null,
        bool looseOn = false,
        string? looseUnit = null,
        decimal loosePrice = 0)
    {
        // A null variant list becomes empty. Each variant's Id is sent as its Code.
        var variantDtos = (variants ?? Array.Empty<MenuVariant>())
            .Select(v => new MenuVariantDto
            {
                Name = v.Name,
                Price = v.Price,
                // The menu PK doubles as the variant id (see MenuBridge.VariantDto).
                Code = v.Id
            })
            .ToList();
        // Unique item/barcode number, minted offline too. Never 0 — the backend treats 0 as
        // "please generate one", which the offline queue can't give back synchronously.
        var itemCode = SqliteStore.Current.NextItemCode();
        // Loose-sale pricing rides along on the same payload, kept in the same JSON blob as the
        // fixed variants — see MenuStore.LooseSaleData. Clamped here too, not just in
        // MenuStore.PutOne, since this direct-SQLite path never goes through that one.
        if (loosePrice < 0) loosePrice = 0;
        // When loose sale is off, the unit is stored as empty, whatever looseUnit was passed.
        var norm = looseOn ? LooseSale.Norm(looseUnit) : "";
        // A non-positive category id is sent as 0.
        var body = new CreateItemPayload
        {
            CategoryId = categoryDbId > 0 ? categoryDbId : 0,
            Name = name,
            Price = price,
            ItemCode = itemCode,
            Variants = variantDtos,
            Live = true,
            LooseOn = looseOn,
            LooseUnit = norm,
            LoosePrice = loosePrice
        };
        // If no real category matches the DbId, the first non-"all" category is used. If there is
        // none, the item gets an empty category id and name but keeps the passed DbId.
        var cat = Categories.FirstOrDefault(c => c.DbId == categoryDbId && c.Id != "all")
                  ?? Categories.FirstOrDefault(c => c.Id != "all");
        var localId = SqliteStore.Current.NextLocalId("menu_items");
        var item = new MenuItemModel
        {
            Id = localId,
            Code = itemCode,
            CategoryId = cat?.Id ?? "",
            CategoryDbId = cat?.DbId ?? categoryDbId,
            CategoryName = cat?.Name ?? "",
            Name = name,
            Price = price,
            IsActive = true,
            LooseOn = looseOn,
            LooseUnit = norm,
            LoosePrice = loosePrice,
            Variants = variants?.ToList() ?? new List<MenuVariant>()
        };
        // The item is shown and persisted before any network work, so it appears even if the sync
        // later fails.
        OnUi(() => Menu.Add(item));
        PersistMenu();
        try
        {
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                // A fresh 32-digit hex GUID (format "N") is generated for every call.
                await MenuBridge.CreateItemAsync(body, Guid.NewGuid().ToString("N")).ConfigureAwait(false);
                // On success, the store reloads with includeCloud set to false.
                await RefreshAsync(includeCloud: false).ConfigureAwait(false);
            }
            else
            {
                // The queued body is the same payload the online call would have sent.
                Enqueue("POST", "/menu/items", body);
            }
        }
        catch (ApiException) { SetOnline(false); Enqueue("POST", "/menu/items", body); }
    }

    public async Task DeleteItemAsync(MenuItemModel item)
    {
        // The deletion is recorded before any network call, so it is logged even if the later
        // steps fail. A blank Name falls back to BaseName, and the price is formatted with "0.##",
        // so 120.50 becomes "₹120.5".
        SqliteStore.Current.KeepOwnerData("deleted", "Menu", string.IsNullOrWhiteSpace(item.Name) ? item.BaseName : item.Name, "₹" + item.Price.ToString("0.##"));
        try
        {
            // Only ids above 0 are deleted on the server directly. Any other id, or the offline
            // case, takes the queued path below.
            if (IsOnline && !LocalOnly && item.Id > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.DeleteItemAsync(item.Id).ConfigureAwait(false);
                OnUi(() => Menu.Remove(item));
                PersistMenu();
                return;
            }
        }
        catch (ApiException) { }

        // The item is marked inactive, a DELETE is queued, and the item is dropped from the UI. An
        // ApiException from the online attempt also ends up here, but without marking the store
        // offline.
        item.IsActive = false;
        Enqueue("DELETE", $"/menu/items/{item.Id}?live=1", new { live = true });
        OnUi(() => Menu.Remove(item));
        PersistMenu();
    }

    public async Task SetItemActiveAsync(MenuItemModel item, bool active)
    {
        // The flag is set on the model first, so the UI reflects it whether or not the update
        // reaches the server.
        item.IsActive = active;
        // The current name and price are sent together with the active flag.
        var body = new UpdateItemPayload
        {
            Name = item.Name,
            Price = item.Price,
            Active = active
        };
        try
        {
            if (IsOnline && !LocalOnly && item.Id > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.UpdateItemAsync(item.Id, body).ConfigureAwait(false);
                PersistMenu(); // remember it for the next offline open
                PublishMenu();
                return;
            }
        }
        catch (ApiException) { }

        // This fallback runs when offline, when the item has no positive id, or after an
        // ApiException. The local copy is persisted and published either way.
        Enqueue("PATCH", $"/menu/items/{item.Id}", body);
        PersistMenu();
        PublishMenu();
    }

    private void PublishMenu()
    {
        // Relay failures are swallowed, so publishing can never break a menu edit.
        try { RelayClient.Current.PublishEvent("menu.updated", LocalMenu()); } catch { }
    }

    /// <summary>
    /// Refreshes KOT printer assignments, print models, and print-style settings without
    /// reloading categories, menu items, or local orders.
    /// </summary>
    public async Task PullSettingsAsync()
    {
        // Only IsOnline is checked here; LocalOnly does not stop a settings pull.
        if (!IsOnline) return;
        try
        {
            await AuthBridge.EnsureAsync().ConfigureAwait(false);
            var res = await SettingsBridge.GetAsync().ConfigureAwait(false);
            // Incoming settings are merged before the save decision below.
            MergeIncomingSettings(res.Settings);
            // While PendingPrintSettingsPatch reports true, the SQLite settings are left as they
            // are rather than replaced by the server copy.
            if (!PendingPrintSettingsPatch())
                SqliteStore.Current.SaveSettings(res.Settings);
            // A top-level KotPrinters list in the response wins; otherwise the list inside the
            // settings is used.
            ApplyKotPrinters(res.KotPrinters ?? res.Settings.KotPrinters);
            await SyncTableIconsAsync(res.Settings).ConfigureAwait(false);
            OnUi(() =>
            {
                // The UI reapplies settings from SQLite, not from the response, so it shows
                // whatever SQLite holds after the conditional save.
                ApplySettings(SqliteStore.Current.LoadSettings());
                EnsureLocalPrinter();
            });
        }
        catch (ApiException)
        {
            SetOnline(false);
        }
    }

    public async Task CreateCategoryAsync(string name, int menuId = 0, string menuName = "", int kotPrinterId = 0)
    {
        // Names are trimmed before the empty check and the duplicate check. A blank name, or a
        // name that matches an existing Name or BaseName in the same menu (ignoring case), returns
        // without any change.
        name = name.Trim();
        menuName = menuName.Trim();
        if (name.Length == 0) return;
        if (Categories.Any(c => c.Id != "all" && SameMenu(c, menuId, menuName) &&
                (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(c.BaseName, name, StringComparison.OrdinalIgnoreCase))))
            return;

        // The SQLite row id becomes the DbId, and "cat" plus that id becomes the string Id.
        var id = SqliteStore.Current.InsertCategory(name, menuId, menuName, kotPrinterId);
        OnUi(() => Categories.Add(new MenuCategory
        {
            Id = "cat" + id,
            DbId = id,
            Name = name,
            MenuId = menuId,
            MenuName = menuName,
            KotPrinterId = kotPrinterId
        }));
        PersistMenu();
        try
        {
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.CreateCategoryAsync(name, Guid.NewGuid().ToString("N"), menuId, kotPrinterId).ConfigureAwait(false);
                await RefreshAsync(false).ConfigureAwait(false);
            }
            else
            {
                // A menuId or kotPrinterId of 0 is sent as null in the queued body. The online
                // call passes the raw values.
                Enqueue("POST", "/menu/categories", new { name = name, live = true, menuId = menuId > 0 ? menuId : (int?)null, kotPrinterId = kotPrinterId > 0 ? kotPrinterId : (int?)null });
            }
        }
        catch (ApiException) { SetOnline(false); Enqueue("POST", "/menu/categories", new { name = name, live = true, menuId = menuId > 0 ? menuId : (int?)null, kotPrinterId = kotPrinterId > 0 ? kotPrinterId : (int?)null }); }
    }

    public async Task SetCategoryKotPrinterAsync(int categoryId, int kotPrinterId)
    {
        // Category id 0 is ignored. If the category is not in memory, SQLite is still updated.
        if (categoryId == 0) return;
        var cat = Categories.FirstOrDefault(c => c.DbId == categoryId);
        if (cat != null) cat.KotPrinterId = kotPrinterId;
        SqliteStore.Current.SetCategoryKotPrinter(categoryId, kotPrinterId);
        PersistMenu();
        try
        {
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.UpdateCategoryAsync(categoryId, new { kotPrinterId }).ConfigureAwait(false);
            }
            else
                Enqueue("PATCH", $"/menu/categories/{categoryId}", new { kotPrinterId });
        }
        catch (ApiException) { SetOnline(false); Enqueue("PATCH", $"/menu/categories/{categoryId}", new { kotPrinterId }); }
    }

    /// <summary>Set the description language mode (auto/one/two/three/all) for a whole menu.</summary>
    public async Task SetMenuLangModeAsync(int menuId, string menuName, string? mode)
    {
        // The normalized mode is applied to the menu group, then to each category in that menu,
        // then to each item of that category. An item matches by string category id or by a
        // non-zero DbId.
        mode = NormalizeLangMode(mode);
        var group = MenuGroups.FirstOrDefault(g => SameMenu(g, menuId, menuName));
        if (group != null) group.LangMode = mode;
        // The categories are copied to a list before being changed.
        foreach (var cat in Categories.Where(c => c.Id != "all" && SameMenu(c, menuId, menuName)).ToList())
        {
            cat.LangMode = mode;
            // The category's language is refreshed before its items, so each item copies the
            // refreshed cat.Name.
            cat.RefreshLang();
            foreach (var item in Menu.Where(i => i.CategoryId == cat.Id || (cat.DbId != 0 && i.CategoryDbId == cat.DbId)))
            {
                item.LangMode = mode;
                item.CategoryName = cat.Name;
                item.RefreshLang();
            }
        }
        PersistMenu();
        MenuPatched?.Invoke();
        try { RelayClient.Current.PublishEvent("menu.updated", LocalMenu()); } catch { }
        // A menu without a positive id is only changed locally and is never sent to the cloud.
        if (menuId <= 0) return;
        try
        {
            if (IsOnline && !LocalOnly)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.UpdateMenuLangAsync(menuId, mode).ConfigureAwait(false);
            }
            else
                Enqueue("PATCH", $"/menu/menus/{menuId}", new { langMode = mode });
        }
        catch (ApiException) { SetOnline(false); Enqueue("PATCH", $"/menu/menus/{menuId}", new { langMode = mode }); }
    }

    /// <summary>Language tabs the menu can switch to: the active two first, then extras in EN→MR→HI order
    /// (only languages that actually have text in the menu).</summary>
    public List<string> MenuLanguages(int menuId, string menuName)
    {
        // Found languages start from the group's stored Languages. Every category and item in the
        // menu then adds any language with non-blank text.
        var found = new HashSet<string>(
            MenuGroups.FirstOrDefault(g => SameMenu(g, menuId, menuName))?.Languages
            ?? new List<string>());
        foreach (var cat in Categories.Where(c => c.Id != "all" && SameMenu(c, menuId, menuName)))
        {
            scan(cat.Names, cat.BaseName);
            foreach (var i in Menu.Where(i => i.CategoryId == cat.Id || (cat.DbId != 0 && i.CategoryDbId == cat.DbId)))
                scan(i.Names, i.BaseName);
        }
        // The result keeps Loc.MenuLangs order and drops any found language not listed there.
        return Loc.MenuLangs.Where(found.Contains).ToList();

        void scan(Dictionary<string, string>? names, string baseName)
        {
            if (names != null)
                foreach (var l in Loc.MenuLangs)
                    if (names.TryGetValue(l, out var v) && !string.IsNullOrWhiteSpace(v)) found.Add(l);
            // A non-blank base name counts as text in Loc.BaseLang.
            if (!string.IsNullOrWhiteSpace(baseName)) found.Add(Loc.BaseLang);
        }
    }

    public static bool SameMenu(MenuCategory cat, int menuId, string? menuName)
    {
        // Ids decide only when both are positive. Otherwise trimmed names are compared ignoring
        // case, with null treated as "". So menuId 0 against a category with MenuId 5 compares
        // names.
        if (menuId > 0 && cat.MenuId > 0) return cat.MenuId == menuId;
        return string.Equals((cat.MenuName ?? "").Trim(), (menuName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public async Task DeleteCategoryAsync(MenuCategory cat)
    {
        // The "all" pseudo-category is never deleted.
        if (cat.Id == "all") return;
        try
        {
            if (IsOnline && !LocalOnly && cat.DbId > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await MenuBridge.DeleteCategoryAsync(cat.DbId).ConfigureAwait(false);
                // After a server delete, local state is removed first and then reloaded without
                // the cloud.
                RemoveCategoryLocal(cat);
                await RefreshAsync(includeCloud: false).ConfigureAwait(false);
                return;
            }
        }
        catch (ApiException) { SetOnline(false); }

        // Offline, or after an ApiException, the category is removed locally anyway. A DELETE is
        // queued only when it has a positive DbId.
        RemoveCategoryLocal(cat);
        if (cat.DbId > 0)
            Enqueue("DELETE", $"/menu/categories/{cat.DbId}?live=1", new { live = true });
    }

    private void RemoveCategoryLocal(MenuCategory cat)
    {
        // The cloud drops the category's items too, so mirror it here.
        OnUi(() =>
        {
            // The loop runs backwards so RemoveAt does not shift rows that have not been checked
            // yet. Rows match by non-zero DbId or by string Id.
            for (var i = Menu.Count - 1; i >= 0; i--)
            {
                var row = Menu[i];
                if ((cat.DbId != 0 && row.CategoryDbId == cat.DbId) || row.CategoryId == cat.Id)
                    Menu.RemoveAt(i);
            }
            Categories.Remove(cat);
            PersistMenu();
            RaiseChanged();
        });
        // The SQLite delete is skipped for a category with DbId 0.
        if (cat.DbId != 0) SqliteStore.Current.DeleteCategory(cat.DbId);
    }

    public async Task ToggleFavoriteAsync(MenuItemModel item)
    {
        // The favourite flag is flipped in memory and in SQLite before any network call.
        item.IsFavorite = !item.IsFavorite;
        SqliteStore.Current.ToggleFavorite(item.Id, item.IsFavorite);

        try
        {
            // Only when WaitForCloud is set does the server's returned Fav value replace the local
            // one.
            if (WaitForCloud && IsOnline && !LocalOnly && item.Id > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                var res = await MenuBridge.ToggleFavoriteAsync(item.Id).ConfigureAwait(false);
                item.IsFavorite = res.Fav;
                RememberFavorite(item.Id, item.IsFavorite);
                PersistMenu(); // remember for offline
                return;
            }
        }
        catch (ApiException) { SetOnline(false); }

        RememberFavorite(item.Id, item.IsFavorite);
        // The queued request has an empty body, so it carries no target state, only the id.
        Enqueue("POST", $"/menu/favorites/{item.Id}", new { });
        PersistMenu();
    }

    // --- Stock / Rawmaterials (SQLite-first; Slim API sync) ---

    private static CreateStockPayload StockBody(StockItemDto item, int? categoryId) => new()
    {
        Name = item.Name,
        Unit = item.Unit,
        Qty = item.Qty,
        MinQty = item.MinQty,
        CategoryId = categoryId > 0 ? categoryId : null,
        Category = item.Category,
        Description = item.Description,
        CostPrice = item.CostPrice,
        Supplier = item.Supplier
    };

    /// <summary>
    /// Matches a stock category by name, ignoring case. Returns null when there is no match, and
    /// StockBody then sends a null category id.
    /// </summary>
    private int? StockCategoryId(string? name)
        => StockCategories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;

    public void SaveMenuStock(int menuItemId, string name, decimal qty, bool track, bool auto)
    {
        SqliteStore.Current.SaveMenuStock(menuItemId, name, qty, track, auto);
        RefreshStockUi();
    }

    public void ConsumeMenuStock(IEnumerable<OrderLineDto> lines, string note, bool restore = false)
    {
        // Lines with zero or negative quantity are dropped. If none are left, nothing is written.
        var clean = lines.Where(line => line.Qty > 0).ToList();
        if (clean.Count == 0) return;
        SqliteStore.Current.ApplyMenuConsumption(clean, note, restore);
        // Any failure updating linked book stock is swallowed after the menu consumption has
        // already been applied.
        try { SqliteStore.Current.ApplyLinkedBookStock(clean, restore); } catch { }
        RefreshStockUi();
    }

    private void RestoreSaleStock(int orderId)
    {
        var order = SqliteStore.Current.LoadOrder(orderId);
        // Only running or printed orders give stock back. Other statuses, or a missing order, do
        // nothing.
        if (order == null || order.Status is not ("running" or "printed")) return;
        ConsumeMenuStock(order.Items, "Cancel " + order.OrderNo, true);
    }

    private void RefreshStockUi()
    {
        OnUi(() =>
        {
            ApplyStock(SqliteStore.Current.LoadStock());
            StockChanged?.Invoke();
        });
    }

    public Task CreateStockAsync(StockItemDto draft)
    {
        // The SQLite id is written back into the draft. Creation is always queued, never sent
        // directly, and the method completes synchronously.
        draft.Id = SqliteStore.Current.InsertStock(draft);
        Enqueue("POST", "/stock", StockBody(draft, StockCategoryId(draft.Category)));
        OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
        return Task.CompletedTask;
    }

    public Task UpdateStockAsync(StockItemModel item)
    {
        var dto = ToStockDto(item);
        SqliteStore.Current.UpdateStock(dto);
        var body = StockBody(dto, StockCategoryId(dto.Category));
        // An item with a positive id is queued as a PATCH. Any other id is queued as a fresh POST.
        if (item.Id > 0) Enqueue("PATCH", $"/stock/{item.Id}", body);
        else Enqueue("POST", "/stock", body);
        OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
        return Task.CompletedTask;
    }

    public Task DeleteStockAsync(StockItemModel item)
    {
        SqliteStore.Current.DeleteStock(item.Id);
        // A DELETE is queued only for a positive id; the SQLite delete runs regardless.
        if (item.Id > 0)
            Enqueue("DELETE", $"/stock/{item.Id}", new { });
        OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
        return Task.CompletedTask;
    }

    public Task<StockCategoryDto> CreateStockCategoryAsync(string name)
    {
        var created = SqliteStore.Current.InsertStockCategory(name.Trim());
        // The create is queued only when InsertStockCategory returns an id of 0 or less. The
        // SQLite result is returned synchronously.
        if (created.Id <= 0) Enqueue("POST", "/stock/categories", new { name = created.Name });
        OnUi(() => StockCategories = SqliteStore.Current.LoadStockCategories());
        return Task.FromResult(created);
    }

    public Task DeleteStockCategoryAsync(StockCategoryDto category)
    {
        SqliteStore.Current.DeleteStockCategory(category.Name);
        // The category name is escaped in the query string and also sent in the body.
        Enqueue("DELETE", $"/stock/categories/{category.Id}?name={Uri.EscapeDataString(category.Name)}", new { name = category.Name });
        OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
        return Task.CompletedTask;
    }

    public Task PurchaseStockAsync(StockPurchasePayload purchase)
    {
        // The note is built from the invoice number and supplier, so "42" and "S1" give "Purchase
        // #42 · S1", and both empty give "Purchase". This note is only used locally; the queued
        // body carries purchase.Note instead.
        var note = "Purchase" + (purchase.InvoiceNo.Length > 0 ? " #" + purchase.InvoiceNo : "")
                              + (purchase.Supplier.Length > 0 ? " · " + purchase.Supplier : "");
        SqliteStore.Current.ApplyPurchase(purchase.Lines, purchase.Supplier, note);
        var body = new StockPurchasePayload
        {
            Supplier = purchase.Supplier,
            InvoiceNo = purchase.InvoiceNo,
            PurchaseDate = purchase.PurchaseDate,
            Note = purchase.Note,
            Lines = purchase.Lines.Select(l => new StockPurchaseLine
            {
                StockItemId = l.StockItemId > 0 ? l.StockItemId : 0,
                Name = l.Name,
                Qty = l.Qty,
                Rate = l.Rate
            }).ToList()
        };
        Enqueue("POST", "/stock/purchase", body);
        OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
        return Task.CompletedTask;
    }

    private static StockItemDto ToStockDto(StockItemModel item) => new()
    {
        Id = item.Id,
        Name = item.Name,
        Unit = item.Unit,
        Qty = item.Qty,
        MinQty = item.MinQty,
        Category = item.Category,
        Description = item.Description,
        CostPrice = item.CostPrice,
        Supplier = item.Supplier,
        MenuItemId = item.MenuItemId,
        AutoManage = item.AutoManage
    };

    public async Task MoveStockAsync(StockItemModel item, string type, decimal qty, string? note = null)
    {
        var body = new StockMovePayload { Type = type, Qty = qty, Note = note };
        try
        {
            // A direct move requires WaitForCloud, IsOnline and a positive id; LocalOnly is not
            // checked. SQLite is changed only after the server accepts the move, so a failed call
            // is not applied twice.
            if (WaitForCloud && IsOnline && item.Id > 0)
            {
                await AuthBridge.EnsureAsync().ConfigureAwait(false);
                await StockBridge.MoveAsync(item.Id, body).ConfigureAwait(false);
                SqliteStore.Current.MoveStock(item.Id, type, qty, note);
                OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
                return;
            }
        }
        catch (ApiException) { SetOnline(false); }

        // The fallback applies the move locally and queues the same body.
        SqliteStore.Current.MoveStock(item.Id, type, qty, note);
        Enqueue("POST", $"/stock/{item.Id}/move", body);
        OnUi(() => ApplyStock(SqliteStore.Current.LoadStock()));
    }

    /// <summary>Deletes every staff member after another id with the same name + role.</summary>
    private static async Task DropDuplicateStaffAsync(List<EmployeeDto> employees)
    {
        // Staff are grouped by trimmed name plus newline plus trimmed role, ignoring case, and
        // every member except the lowest id in each group is dropped. With ids 3 and 7 under the
        // same key, 7 is removed.
        var extras = employees
            .Where(e => e.Id > 0 && !string.IsNullOrWhiteSpace(e.Name))
            .GroupBy(e => e.Name.Trim() + "\n" + (e.Role ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group.OrderBy(e => e.Id).Skip(1))
            .ToList();

        foreach (var extra in extras)
        {
            // The entry is removed from the list even if the server delete fails.
            employees.Remove(extra);
            try { await EmployeesBridge.DeleteAsync(extra.Id).ConfigureAwait(false); }
            catch { /* offline/race — server still wins */ }
        }
    }
}
