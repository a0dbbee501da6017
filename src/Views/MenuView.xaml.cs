using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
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
    private MenuItemModel? _editing;
    private bool _binding;

    public MenuView()
    {
        InitializeComponent();
        VariantList.ItemsSource = _variants;
        Loaded += (_, _) => ReloadFromStore();
    }

    /// <summary>Rebinds the categories and items from the store, keeping the category picked.</summary>
    public void ReloadFromStore()
    {
        var picked = (CategoryList.SelectedItem as MenuCategory)?.Id;
        _binding = true;
        try
        {
            var categories = PosStore.Current.Categories.ToList();
            CategoryList.ItemsSource = categories;
            CategoryList.SelectedItem = categories.FirstOrDefault(c => c.Id == picked) ?? categories.FirstOrDefault();
            ItemCategory.ItemsSource = categories.Where(c => c.Id != "all").ToList();
        }
        finally
        {
            _binding = false;
        }
        BindItems();
    }

    private void BindItems()
    {
        var category = CategoryList.SelectedItem as MenuCategory;
        var query = SearchBox.Text.Trim();
        var diets = ReadMap("menu_diet");
        ItemGrid.ItemsSource = PosStore.Current.Menu
            .Where(item => category is null || category.Id == "all" || item.CategoryId == category.Id
                           || category.DbId != 0 && item.CategoryDbId == category.DbId)
            .Where(item => query.Length == 0 || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.MatchesCode(query))
            .Select(item => new MenuRow(item, item == _editing, diets.GetValueOrDefault(item.BaseName, item.Diet)))
            .ToList();
    }

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_binding) BindItems();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => BindItems();

    private void Item_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (ItemGrid.SelectedItem is not MenuRow row) return;
        _editing = row.Item;
        var item = row.Item;
        EditorTitle.Text = item.Name;
        ItemName.Text = item.BaseName.Length > 0 ? item.BaseName : item.Name;
        ItemPrice.Text = item.Price.ToString("0.##", CultureInfo.InvariantCulture);
        ItemCategory.SelectedItem = (ItemCategory.ItemsSource as IEnumerable<MenuCategory>)?
            .FirstOrDefault(c => c.Id == item.CategoryId || c.DbId != 0 && c.DbId == item.CategoryDbId);
        ItemDiet.SelectedItem = ItemDiet.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == row.Diet)
                                ?? ItemDiet.Items[0];
        var meta = ReadMeta().GetValueOrDefault(ItemName.Text) ?? new ItemMeta();
        ItemCode1.Text = meta.Code1;
        ItemCode2.Text = meta.Code2;
        ItemTax.Text = meta.Tax;
        ItemKot.IsChecked = meta.Kot != false;
        _variants.Clear();
        foreach (var variant in item.Variants)
            _variants.Add(new VariantDraft { Label = variant.Name, Price = variant.Price.ToString("0.##", CultureInfo.InvariantCulture) });
        FavoriteBtn.Visibility = DeleteItemBtn.Visibility = Visibility.Visible;
        EditorWarn.Visibility = Visibility.Collapsed;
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
        ItemCategory.SelectedItem = CategoryList.SelectedItem is MenuCategory { Id: not "all" } picked ? picked : null;
        _variants.Clear();
        FavoriteBtn.Visibility = DeleteItemBtn.Visibility = Visibility.Collapsed;
        EditorWarn.Visibility = Visibility.Collapsed;
        ItemName.Focus();
    }

    private void AddVariant_Click(object sender, RoutedEventArgs e) => _variants.Add(new VariantDraft());

    private void RemoveVariant_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is VariantDraft draft) _variants.Remove(draft);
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
        foreach (var draft in _variants.Where(d => d.Label.Trim().Length > 0))
        {
            if (!TryMoney(draft.Price, out var variantPrice))
            {
                Warn(Loc.T("menu_item_need"));
                return;
            }
            variants.Add(new MenuVariant { Id = draft.Label.Trim().ToLowerInvariant(), Name = draft.Label.Trim(), Price = variantPrice });
        }
        var category = ItemCategory.SelectedItem as MenuCategory;
        try
        {
            if (_editing is null)
            {
                await PosStore.Current.CreateItemAsync(category?.DbId ?? 0, name, price, variants);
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
                await PosStore.Current.UpdateItemAsync(item);
            }
            SaveMeta(name);
            ReloadFromStore();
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
        BindItems();
    }

    private async void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (_editing is null) return;
        if (AppAlert.Show(Loc.T("delete") + " " + _editing.Name + "?", "Evvovik",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try { await PosStore.Current.DeleteItemAsync(_editing); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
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
            await PosStore.Current.CreateCategoryAsync(name);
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
        diets[name] = (ItemDiet.SelectedItem as ComboBoxItem)?.Tag as string ?? "veg";
        SqliteStore.Current.SetKv("menu_diet", JsonSerializer.Serialize(diets));
    }

    private static Dictionary<string, ItemMeta> ReadMeta() => Read<ItemMeta>("menu_item_meta");

    private static Dictionary<string, string> ReadMap(string key) => Read<string>(key);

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
