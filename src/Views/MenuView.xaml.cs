using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using Microsoft.Win32;

namespace evvoVik.Views;

/// <summary>
/// The menu screen: the store's categories and items as MenuRows, with adding, editing,
/// switching on or off and deleting through PosStore's menu operations.
/// </summary>
public partial class MenuView : UserControl
{
    private readonly ObservableCollection<VariantDraft> _variants = new();
    private readonly ObservableCollection<string> _liveParts = new();
    private readonly ObservableCollection<MenuComboPartDto> _comboParts = new();
    private MenuItemModel? _editing;
    /// <summary>
    /// Stock fields as first shown for the edited item; saving writes stock only when the current
    /// fields differ from this snapshot.
    /// </summary>
    private (bool Track, string Qty, bool Auto) _stockShown;
    /// <summary>
    /// Set while the view fills its own pickers, so their SelectionChanged handlers neither reload
    /// again nor write the shown value back to the store.
    /// </summary>
    private bool _binding;
    /// <summary>The picker's first entry: every menu side by side, each row naming its menu.</summary>
    private static readonly MenuGroupDto AllMenus = new() { Name = "All menus" };

    public MenuView()
    {
        InitializeComponent();
        VariantList.ItemsSource = _variants;
        LivePartList.ItemsSource = _liveParts;
        ComboPartList.ItemsSource = _comboParts;
        Loaded += (_, _) => ReloadFromStore();
    }

    /// <summary>The menu group picked above the lists, or null for all of them.</summary>
    private MenuGroupDto? PickedMenu => MenuPick.SelectedItem is MenuGroupDto g && !ReferenceEquals(g, AllMenus) ? g : null;

    /// <summary>
    /// The "all" entry is a filter, never a real category. DbId 0 means no stored id and is not
    /// matched, so unsaved categories match by Id only.
    /// </summary>
    private static MenuCategory? CategoryOf(MenuItemModel item) => PosStore.Current.Categories
        .FirstOrDefault(c => c.Id != "all" && (c.Id == item.CategoryId || c.DbId != 0 && c.DbId == item.CategoryDbId));

    /// <summary>Rebinds the categories and items from the store, keeping the category picked.</summary>
    public void ReloadFromStore()
    {
        // Captured first: replacing ItemsSource below drops the selection, and the pick is
        // restored by id.
        var picked = (CategoryList.SelectedItem as MenuCategory)?.Id;
        _binding = true;
        try
        {
            var groups = PosStore.Current.MenuGroups;
            // Read before ItemsSource is replaced. The new list holds the store's current objects,
            // so the old pick is matched by id and name, and falls back to "All menus".
            var pickedMenu = PickedMenu;
            MenuPick.Visibility = groups.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            MenuPick.ItemsSource = groups.Count == 0 ? null : new[] { AllMenus }.Concat(groups).ToList();
            MenuPick.SelectedItem = groups.Count == 0 ? null
                : groups.FirstOrDefault(g => pickedMenu != null && PosStore.SameMenu(g, pickedMenu.Id, pickedMenu.Name)) ?? AllMenus;
            // Read again, since the selection was just reset above.
            var menu = PickedMenu;
            var categories = PosStore.Current.Categories
                .Where(c => c.Id == "all" || menu is null || PosStore.SameMenu(c, menu.Id, menu.Name)).ToList();
            CategoryList.ItemsSource = categories;
            CategoryList.SelectedItem = categories.FirstOrDefault(c => c.Id == picked) ?? categories.FirstOrDefault();
            ItemCategory.ItemsSource = categories.Where(c => c.Id != "all").ToList();
            CategoryPrinter.ItemsSource = new[] { new KotPrinterDto { Name = "Main KOT printer" } }
                .Concat(PosStore.Current.ListKotPrinters()).ToList();
            // Inside the binding guard, so this does not fire a store write.
            CategoryPrinter.SelectedValue = (CategoryList.SelectedItem as MenuCategory)?.KotPrinterId ?? 0;
            BindLangModes();
        }
        finally
        {
            _binding = false;
        }
        // Outside the guard, after every picker is settled.
        BindItems();
    }

    /// <summary>The description-language choices of the menu: automatic, or one of the languages it has text in.</summary>
    private void BindLangModes()
    {
        var menu = PickedMenu;
        LangModePick.IsEnabled = menu is not null;
        if (menu is null)
        {
            LangModePick.ItemsSource = null;
            return;
        }
        // The menu group's own mode wins; otherwise the first real category of that menu supplies
        // it, then it is normalized.
        var mode = PosStore.NormalizeLangMode(
            PosStore.Current.MenuGroups.FirstOrDefault(g => PosStore.SameMenu(g, menu.Id, menu.Name))?.LangMode
            ?? PosStore.Current.Categories.FirstOrDefault(c => c.Id != "all" && PosStore.SameMenu(c, menu.Id, menu.Name))?.LangMode);
        // The current mode is appended and Distinct applied, so SelectedItem can always show it,
        // even when the menu no longer has text in that language. "auto" stays first.
        LangModePick.ItemsSource = new[] { "auto" }.Concat(PosStore.Current.MenuLanguages(menu.Id, menu.Name))
            .Append(mode).Distinct().ToList();
        LangModePick.SelectedItem = mode;
    }

    private void BindItems()
    {
        var category = CategoryList.SelectedItem as MenuCategory;
        var query = SearchBox.Text.Trim();
        var diets = ReadMap("menu_diet");
        var menu = PickedMenu;
        // The consolidated view: several menus side by side, so each row names its menu.
        var consolidated = menu is null && PosStore.Current.MenuGroups.Count > 0;
        MenuColumn.Visibility = consolidated ? Visibility.Visible : Visibility.Collapsed;
        // A category matches by its Id, or by its stored DbId when it has one; "all" or no pick
        // shows every item.
        ItemGrid.ItemsSource = PosStore.Current.Menu
            .Where(item => category is null || category.Id == "all" || item.CategoryId == category.Id
                           || category.DbId != 0 && item.CategoryDbId == category.DbId)
            .Where(item => menu is null || CategoryOf(item) is { } c && PosStore.SameMenu(c, menu.Id, menu.Name))
            .Where(item => query.Length == 0 || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.MatchesCode(query))
            .Select(item => new MenuRow(item, item == _editing, diets.GetValueOrDefault(item.BaseName, item.Diet),
                consolidated ? CategoryOf(item)?.MenuName ?? "" : ""))
            .ToList();
    }

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_binding) return;
        _binding = true;
        // Guarded so showing the new category's printer is not saved back through
        // CategoryPrinter_Changed.
        CategoryPrinter.SelectedValue = (CategoryList.SelectedItem as MenuCategory)?.KotPrinterId ?? 0;
        _binding = false;
        BindItems();
    }

    private void MenuPick_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_binding) ReloadFromStore();
    }

    private async void LangMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_binding || PickedMenu is not { } menu || LangModePick.SelectedItem is not string mode) return;
        try { await PosStore.Current.SetMenuLangModeAsync(menu.Id, menu.Name, mode); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        BindItems();
    }

    private async void CategoryPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips "All", non-integer values and an unchanged printer, so re-showing a value never
        // writes.
        if (_binding || CategoryList.SelectedItem is not MenuCategory { Id: not "all" } category
            || CategoryPrinter.SelectedValue is not int printerId || printerId == category.KotPrinterId) return;
        try { await PosStore.Current.SetCategoryKotPrinterAsync(category.DbId, printerId); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => BindItems();

    private void Item_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (ItemGrid.SelectedItem is not MenuRow row) return;
        _editing = row.Item;
        var item = row.Item;
        EditorTitle.Text = item.Name;
        // Meta, diet and stock are keyed by this text, the base name when there is one, not the
        // display name.
        ItemName.Text = item.BaseName.Length > 0 ? item.BaseName : item.Name;
        ItemPrice.Text = item.Price.ToString("0.##", CultureInfo.InvariantCulture);
        ItemCategory.SelectedItem = (ItemCategory.ItemsSource as IEnumerable<MenuCategory>)?
            .FirstOrDefault(c => c.Id == item.CategoryId || c.DbId != 0 && c.DbId == item.CategoryDbId);
        // An unknown diet shows the first entry.
        ItemDiet.SelectedItem = ItemDiet.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == row.Diet)
                                ?? ItemDiet.Items[0];
        var meta = ReadMeta().GetValueOrDefault(ItemName.Text) ?? new ItemMeta();
        ItemCode1.Text = meta.Code1;
        ItemCode2.Text = meta.Code2;
        ItemTax.Text = meta.Tax;
        // Meta stores Kot as null when on and false when off, so a missing entry or null both show
        // as checked.
        ItemKot.IsChecked = meta.Kot != false;
        _variants.Clear();
        foreach (var variant in item.Variants)
            _variants.Add(new VariantDraft { Label = variant.Name, Price = variant.Price.ToString("0.##", CultureInfo.InvariantCulture) });
        ShowLoose(item.LooseOn, item.LooseUnit, item.LoosePrice);
        ItemCodeBox.Text = item.CodeText;
        var stock = SqliteStore.Current.LoadMenuStock(item.Id, ItemName.Text);
        ItemStockTrack.IsChecked = stock is not null;
        ItemStockQty.Text = stock?.Qty.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
        ItemStockAuto.IsChecked = stock?.Auto == true;
        // Taken after the stock fields are filled, so unchanged fields compare equal on save.
        _stockShown = StockShown();
        ItemLive.IsChecked = item.IsLive;
        _liveParts.Clear();
        foreach (var part in item.LiveParts) _liveParts.Add(part.Name);
        ItemLiveCombo.IsChecked = item.IsLiveCombo;
        _comboParts.Clear();
        foreach (var part in item.Combo) _comboParts.Add(new MenuComboPartDto { Id = part.Id, Qty = part.Qty, Name = part.Name });
        // Parts are plain items the store keeps in a combo: saved ones (positive ids), not the item itself and not another combo.
        ComboPartPick.ItemsSource = PosStore.Current.Menu.Where(m => m.Id > 0 && m.Id != item.Id && !m.IsCombo).ToList();
        FavoriteBtn.Visibility = DeleteItemBtn.Visibility = SavedItemFields.Visibility = Visibility.Visible;
        EditorWarn.Visibility = Visibility.Collapsed;
    }

    private (bool, string, bool) StockShown() =>
        (ItemStockTrack.IsChecked == true, ItemStockQty.Text.Trim(), ItemStockAuto.IsChecked == true);

    private void ShowLoose(bool on, string? unit, decimal price)
    {
        ItemLoose.IsChecked = on;
        // Units are compared after LooseSale.Norm; no match leaves the unit unselected.
        ItemLooseUnit.SelectedItem = ItemLooseUnit.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Content == LooseSale.Norm(unit));
        // A zero price shows as an empty box.
        ItemLoosePrice.Text = price > 0 ? price.ToString("0.##", CultureInfo.InvariantCulture) : "";
    }

    private void AddItem_Click(object sender, RoutedEventArgs e)
    {
        _editing = null;
        ItemGrid.SelectedItem = null;
        EditorTitle.Text = "New item";
        ItemName.Text = ItemPrice.Text = ItemCode1.Text = ItemCode2.Text = "";
        ItemTax.Text = "0";
        ItemKot.IsChecked = true;
        ItemDiet.SelectedIndex = 0;
        // A new item starts in the category picked on the left, unless that is "All".
        ItemCategory.SelectedItem = CategoryList.SelectedItem is MenuCategory { Id: not "all" } picked ? picked : null;
        _variants.Clear();
        ShowLoose(false, null, 0);
        // Favorite, delete and the saved-only fields apply to stored items; codes, stock, combo
        // and live parts are written only when editing.
        FavoriteBtn.Visibility = DeleteItemBtn.Visibility = SavedItemFields.Visibility = Visibility.Collapsed;
        EditorWarn.Visibility = Visibility.Collapsed;
        ItemName.Focus();
    }

    private void AddVariant_Click(object sender, RoutedEventArgs e) => _variants.Add(new VariantDraft());

    private void RemoveVariant_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is VariantDraft draft) _variants.Remove(draft);
    }

    private void AddLivePart_Click(object sender, RoutedEventArgs e)
    {
        var name = LivePartBox.Text.Trim();
        if (name.Length == 0) return;
        _liveParts.Add(name);
        LivePartBox.Text = "";
    }

    private void RemoveLivePart_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is string part) _liveParts.Remove(part);
    }

    private void AddComboPart_Click(object sender, RoutedEventArgs e)
    {
        if (ComboPartPick.SelectedItem is not MenuItemModel part) return;
        // Missing, unreadable or below-one quantities become 1.
        if (!int.TryParse(ComboPartQty.Text.Trim(), out var qty) || qty < 1) qty = 1;
        _comboParts.Add(new MenuComboPartDto { Id = part.Id, Qty = qty, Name = part.Name });
        ComboPartQty.Text = "1";
    }

    private void RemoveComboPart_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is MenuComboPartDto part) _comboParts.Remove(part);
    }

    private async void SaveItem_Click(object sender, RoutedEventArgs e)
    {
        var name = ItemName.Text.Trim();
        if (name.Length == 0 || !TryMoney(ItemPrice.Text, out var price))
        {
            Warn(Loc.T("menu_item_need"));
            return;
        }
        var variants = new List<MenuVariant>();
        // Rows with a blank label are dropped; one bad price in a labelled row stops the whole
        // save.
        foreach (var draft in _variants.Where(d => d.Label.Trim().Length > 0))
        {
            if (!TryMoney(draft.Price, out var variantPrice))
            {
                Warn(Loc.T("menu_item_need"));
                return;
            }
            // The key is the lower-cased label: "Large" gets id "large".
            variants.Add(new MenuVariant { Id = draft.Label.Trim().ToLowerInvariant(), Name = draft.Label.Trim(), Price = variantPrice });
        }
        var category = ItemCategory.SelectedItem as MenuCategory;
        var looseOn = ItemLoose.IsChecked == true;
        var looseUnit = (ItemLooseUnit.SelectedItem as ComboBoxItem)?.Content as string;
        var loosePrice = 0m;
        // && binds tighter than ||: the save fails when loose sale is on without a unit, or when a
        // price is typed but is unreadable or negative. A blank price keeps 0.
        if (looseOn && looseUnit is null || ItemLoosePrice.Text.Trim().Length > 0 && !TryMoney(ItemLoosePrice.Text, out loosePrice))
        {
            Warn(Loc.T("menu_item_need"));
            return;
        }
        try
        {
            if (_editing is null)
            {
                await PosStore.Current.CreateItemAsync(category?.DbId ?? 0, name, price, variants, looseOn, looseUnit, loosePrice);
            }
            else
            {
                var item = _editing;
                // Kept ids keep their variant; new labels take the label as their key.
                item.Variants = variants.Select(v => item.Variants.FirstOrDefault(old => old.Name == v.Name) is { } old
                    ? new MenuVariant { Id = old.Id, ItemId = old.ItemId, Name = v.Name, Names = old.Names, Price = v.Price }
                    : v).ToList();
                item.Name = name;
                item.Price = price;
                if (category is not null)
                {
                    item.CategoryId = category.Id;
                    item.CategoryDbId = category.DbId;
                    item.CategoryName = category.Name;
                }
                // Only a whole number changes the code; a blank or unreadable box leaves it as is.
                if (int.TryParse(ItemCodeBox.Text.Trim(), out var code)) PosStore.Current.ExchangeMenuCode(item, code);
                item.LooseOn = looseOn;
                // The unit is cleared when loose sale is off.
                item.LooseUnit = looseOn ? LooseSale.Norm(looseUnit) : "";
                item.LoosePrice = loosePrice;
                SqliteStore.Current.SaveLooseSale(item.Id, looseOn, looseUnit, loosePrice);
                PosStore.Current.StoreItemCombo(item.Id, _comboParts.ToList());
                PosStore.Current.StoreLiveItem(item.Id, ItemLive.IsChecked == true, _liveParts.Select(n => new LivePart { Name = n }).ToList());
                PosStore.Current.StoreLiveCombo(item.Id, ItemLiveCombo.IsChecked == true);
                // The combo, live-item and loose-sale data are stored before the item update is
                // sent.
                await PosStore.Current.UpdateItemAsync(item);
                // Stock is written only when its fields changed: each write is a "set" move in the stock history.
                if (StockShown() != _stockShown)
                {
                    // Unreadable text parses as 0, and negatives are clamped to 0.
                    decimal.TryParse(ItemStockQty.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var stockQty);
                    PosStore.Current.SaveMenuStock(item.Id, name, Math.Max(0, stockQty), ItemStockTrack.IsChecked == true,
                        ItemStockAuto.IsChecked == true);
                }
            }
            // Runs for new and edited items alike, keyed by the typed name.
            SaveMeta(name);
            ReloadFromStore();
            // After a save the editor returns to a blank new item.
            AddItem_Click(sender, e);
        }
        catch (Exception ex)
        {
            Warn(ex.Message);
        }
    }

    private async void Shown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: MenuRow row } box) return;
        try { await PosStore.Current.SetItemActiveAsync(row.Item, box.IsChecked == true); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        // Rebinding also resets the checkbox to the store's state when the call fails.
        BindItems();
    }

    private async void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        if (AppAlert.Show(Loc.T("delete") + " " + _editing.Name + "?", "Evvovik",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await PosStore.Current.DeleteItemAsync(_editing); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        // The editor is cleared first, so the reload does not mark the deleted item as being
        // edited.
        AddItem_Click(sender, e);
        ReloadFromStore();
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        try { await PosStore.Current.ToggleFavoriteAsync(_editing); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void AddCategory_Click(object sender, RoutedEventArgs e)
    {
        var name = NewCategoryBox.Text.Trim();
        if (name.Length == 0) return;
        try
        {
            var menu = PickedMenu;
            await PosStore.Current.CreateCategoryAsync(name, menu?.Id ?? 0, menu?.Name ?? "",
                CategoryPrinter.SelectedValue as int? ?? 0);
            NewCategoryBox.Text = "";
        }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        ReloadFromStore();
    }

    private async void DeleteCategory_Click(object sender, RoutedEventArgs e)
    {
        if (CategoryList.SelectedItem is not MenuCategory category || category.Id == "all") return;
        if (AppAlert.Show(Loc.T("delete") + " " + category.Name + "?", "Evvovik",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await PosStore.Current.DeleteCategoryAsync(category); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        ReloadFromStore();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Menu (*.xlsx;*.csv)|*.xlsx;*.csv|All files|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            var result = await PosStore.Current.ImportMenuFileAsync(dialog.FileName);
            // Counts as added, updated and skipped, e.g. "+3  ~2  -1".
            AppAlert.Show($"+{result.Added}  ~{result.Updated}  -{result.Skipped}", "Evvovik");
        }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        ReloadFromStore();
    }

    private async void Pull_Click(object sender, RoutedEventArgs e)
    {
        try { await PosStore.Current.PullMenuFromServerAsync(); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
        ReloadFromStore();
    }

    private void Versions_Click(object sender, RoutedEventArgs e) => MenuVersionsWindow.Show(Window.GetWindow(this));

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow main) main.ShowTables();
    }

    private void Warn(string text)
    {
        EditorWarn.Text = text;
        EditorWarn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Invariant culture: "." is the decimal point, and NumberStyles.Number reads "," as a
    /// thousands separator, so "1,250" is 1250. Negative amounts fail.
    /// </summary>
    private static bool TryMoney(string text, out decimal value) =>
        decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= 0;

    /// <summary>Keeps the form's extra fields (codes, tax, KOT) and diet in the settings the billing reads.</summary>
    private void SaveMeta(string name)
    {
        var meta = ReadMeta();
        meta[name] = new ItemMeta
        {
            Code1 = ItemCode1.Text.Trim(),
            Code2 = ItemCode2.Text.Trim(),
            Tax = ItemTax.Text.Trim().Length > 0 ? ItemTax.Text.Trim() : "0",
            Kot = ItemKot.IsChecked == true ? null : false,
        };
        SqliteStore.Current.SetKv("menu_item_meta", JsonSerializer.Serialize(meta));
        var diets = ReadMap("menu_diet");
        // No diet picked, or a tag that is not text, saves as "veg".
        diets[name] = (ItemDiet.SelectedItem as ComboBoxItem)?.Tag as string ?? "veg";
        SqliteStore.Current.SetKv("menu_diet", JsonSerializer.Serialize(diets));
    }

    private static Dictionary<string, ItemMeta> ReadMeta() => Read<ItemMeta>("menu_item_meta");

    private static Dictionary<string, string> ReadMap(string key) => Read<string>(key);

    /// <summary>
    /// Keys compare case-insensitively, so "Tea" and "tea" share one entry. An unreadable value
    /// gives an empty map, and the next save overwrites it.
    /// </summary>
    private static Dictionary<string, T> Read<T>(string key)
    {
        var raw = SqliteStore.Current.GetKv(key);
        try
        {
            if (!string.IsNullOrWhiteSpace(raw)
                && JsonSerializer.Deserialize<Dictionary<string, T>>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) is { } map)
                return new Dictionary<string, T>(map, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException) { /* an unreadable setting starts over */ }
        return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
    }
}
