/*
 * Sizes the billing screen's category, menu and bill columns for four layouts, caps the footer
 * scroll heights, keeps the cart header aligned with its scrollbar, and fills the category list
 * and the menu item grid. FitLayout picks a layout mode, caches width and mode so unchanged calls
 * do nothing, and then runs FitFootScroll, FitPayScreen and SyncCartHead. RefreshCategoryList and
 * RefreshMenuGrid hand off to ShowMenuCategories and RefreshMenuGridForMenu when _menuPick is set,
 * which limit every list to that menu's categories and items. _catIds holds the last bound
 * category id sequence, and clearing it forces the next refresh to rebind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class BillingView
{
    private void FitLayout()
    {
        // Returns until every column and gap element exists, so calls made before the named parts
        // are available do nothing.
        if (CatCol == null || MenuCol == null || BillCol == null || CatGap == null || BillGap == null) return;
        double total = ActualWidth;
        if (total <= 0) return;

        // Mode precedence: pay dialog (3) beats pay mode (2), which beats the pickup zone (1), and
        // the normal layout is 0.
        int mode = _payDialog ? 3 : IsPayMode ? 2 : (IsPickupZone() ? 1 : 0);
        // Skips the work when the width moved by less than one pixel and the mode is the same, so
        // repeated size events do not reassign column widths.
        if (Math.Abs(total - _fitWidth) < 1 && mode == _fitMode) return;
        _fitWidth = total;
        _fitMode = mode;

        BillGap.Width = new GridLength(0);
        if (_payDialog)
        {
            CatCol.Width = new GridLength(0);
            CatCol.MinWidth = 0;
            CatGap.Width = new GridLength(0);
            CatSidebar.Visibility = Visibility.Collapsed;
            MenuCol.Width = new GridLength(1, GridUnitType.Star);
            MenuCol.MinWidth = 0;
            // Bill column is 46% of the width, clamped to 380–500, and then held to at most the
            // width minus 420 (but never under 340). At 1200 this is 552, clamped to 500, and
            // min(500, 780) keeps 500. At 700 this is 322, raised to 380, and min(380, max(340,
            // 280)) gives 340.
            double next = Math.Clamp(total * 0.46, 380, 500);
            next = Math.Min(next, Math.Max(340, total - 420));
            BillCol.Width = new GridLength(next);
            BillCol.MinWidth = 0;
        }
        else if (IsPayMode)
        {
            CatCol.Width = new GridLength(0);
            CatCol.MinWidth = 0;
            CatGap.Width = new GridLength(0);
            MenuCol.Width = new GridLength(1, GridUnitType.Star);
            MenuCol.MinWidth = 0;
            // Same scheme at 40% in 300–444, leaving 320 for the menu. At 500 this is 200, raised
            // to 300, and min(300, max(220, 180)) gives 220.
            double pay = Math.Clamp(total * 0.40, 300, 444);
            pay = Math.Min(pay, Math.Max(220, total - 320));
            BillCol.Width = new GridLength(pay);
            BillCol.MinWidth = 0;
        }
        else if (IsPickupZone())
        {
            CatCol.Width = new GridLength(0);
            CatCol.MinWidth = 0;
            CatGap.Width = new GridLength(0);
            // MenuCol is left as it is here; only the category column is hidden. At 400, 168 is
            // raised to 300, and min(300, max(200, 220)) gives 220.
            double cart = Math.Clamp(total * 0.42, 300, 424);
            cart = Math.Min(cart, Math.Max(200, total - 180));
            BillCol.Width = new GridLength(cart);
            BillCol.MinWidth = 0;
        }
        else
        {
            // Normal layout. The category column is 18% in 132–220 and the bill is 40% in 300–464,
            // and together with the 180 footer buffer they must fit the total width.
            double catW = Math.Clamp(total * 0.18, 132, 220);
            double billW = Math.Clamp(total * 0.40, 300, 464);
            double gaps = 0;
            double footRail = 180;   // footer grid buffer
            // On overflow the free width is split in the ratio of the two preferred widths. At 600
            // the widths are 132 and 300, which sum to 612 > 600, so free = 420, cat = max(120,
            // 420·132/432 ≈ 128.3) and bill = max(200, ≈ 291.7).
            if (catW + billW + gaps + footRail > total)
            {
                double free = Math.Max(total - gaps - footRail, 200);
                double sum = catW + billW;
                catW = Math.Max(120, free * (catW / sum));
                billW = Math.Max(200, free - catW);
            }
            CatCol.Width = new GridLength(catW);
            CatCol.MinWidth = 0;
            CatGap.Width = new GridLength(0);
            BillCol.Width = new GridLength(billW);
            BillCol.MinWidth = 0;
        }

        if (PayThermalFrame != null)
        {
            // Uses the menu panel's width from the last layout pass. The frame is left alone until
            // that panel has been measured, and it gets the panel width less 140, clamped to
            // 180–302.
            double gridW = MenuPanel?.ActualWidth ?? 0;
            if (gridW > 0)
                PayThermalFrame.Width = Math.Clamp(gridW - 140, 180, 302);
        }
        // FitFootScroll returns on the pay screen and FitPayScreen returns everywhere else, so at
        // most one of them sets FootScroll.MaxHeight.
        FitFootScroll();
        FitPayScreen();
        SyncCartHead();
    }

    private void FitPayScreen()
    {
        // Pay-screen budget: the bill panel height minus the action row, cart header row, customer
        // row and a 12 margin, leaving a minimum for the foot.
        if (!PayScreen || FootScroll == null || BillPanel == null) return;
        double h = BillPanel.ActualHeight;
        if (h <= 1) return;
        // Each part is measured through the height of its enclosing grid row. The numbers are that
        // row index and a fallback used before layout has run.
        double act = RowHeight(ActionBar, 5, 52) + 8;
        double head = RowHeight(CartHead, 2, 36);
        double cust = RowHeight(CustNameBox, 1, 64);
        // the foot needs a floor, but cap the floor so Place Order stays
        // in view on a short display
        double footFloor = h < 640 ? 56 : 96;
        // Example with act 60, head 36 and cust 64 gives chrome 172. At h = 300, avail = 300 − 172
        // − 56 = 72 < 100, so footFloor = max(36, 28) = 36, avail = 92, and MaxHeight is 92.
        double chrome = act + head + cust + 12;
        double avail = h - chrome - footFloor;
        if (avail < 100) { footFloor = Math.Max(36, h - chrome - 100); avail = h - chrome - footFloor; }
        FootScroll.MaxHeight = Math.Max(72, avail);
    }

    /// <summary>
    /// Walks up from start itself through its visual parents to the first element whose logical
    /// parent is a Grid, that sits in the given row and that has a measured height, and returns
    /// that height. A null start, no such element or an unmeasured row gives the fallback.
    /// </summary>
    private static double RowHeight(FrameworkElement start, int row, double fallback)
    {
        for (DependencyObject? p = start; p != null; p = VisualTreeHelper.GetParent(p))
            if (p is FrameworkElement fe && fe.Parent is Grid && Grid.GetRow(fe) == row && fe.ActualHeight > 1)
                return fe.ActualHeight;
        return fallback;
    }

    private void FitFootScroll()
    {
        // The pay screen is sized by FitPayScreen instead.
        if (PayScreen) return;
        if (FootScroll == null || BillPanel == null || ActionBar == null) return;
        double bill = BillPanel.ActualHeight;
        if (bill <= 0) return;
        // the floor must shrink with the bill or short screens clip it
        double chrome = ActionBar.ActualHeight > 1 ? ActionBar.ActualHeight + 12 : 52;
        // With the pay dialog's foot open the floor rises to 280. Example: bill 800 with a 60
        // action bar gives max(72, 800 − 72 − 96) = 632.
        int floor = _payDialog && _footOpen ? 280 : 72;
        FootScroll.MaxHeight = Math.Max(floor, bill - chrome - 96);
    }

    // a visible cart scrollbar owns the right gutter; the sticky head
    // must keep the same inset or its right edge drifts off the rows
    private void CartScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => SyncCartHead();

    private void SyncCartHead()
    {
        if (CartHead == null || CartScroll == null) return;
        // The right inset is 11 plus the system scrollbar width while the cart's vertical bar
        // shows. Left, top and bottom are rewritten as 11, 8 and 8 on each change.
        double bar = CartScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
            ? SystemParameters.VerticalScrollBarWidth : 0;
        double right = 11 + bar;
        // Assigns only when the inset differs by more than half a pixel, so repeated scroll events
        // do not reassign an equal padding.
        if (Math.Abs(CartHead.Padding.Right - right) > 0.5)
            CartHead.Padding = new Thickness(11, 8, right, 8);
    }

    private IEnumerable<MenuItemModel> CategoryItems() =>
        PosStore.Current.Menu.Where(i => i.IsActive && InActiveCategory(i));

    private bool InActiveCategory(MenuItemModel item)
    {
        // The "all" id stands for the favourites view, so it admits favourite items only.
        if (_activeCat == "all") return item.IsFavorite;
        // An item matches on its category id string regardless of case, or else on the category's
        // database id. A DbId of 0 never matches, so rows without one rely on the string id alone.
        if (string.Equals(item.CategoryId, _activeCat, StringComparison.OrdinalIgnoreCase)) return true;
        var c = PosStore.Current.Categories.FirstOrDefault(x => x.Id == _activeCat);
        return c != null && c.DbId != 0 && item.CategoryDbId == c.DbId;
    }

    /// <summary>
    /// Case-insensitive substring search over the code, name, base name and every entry of Names.
    /// Callers here pass only a trimmed, non-empty query.
    /// </summary>
    private static bool ItemMatches(MenuItemModel item, string q) =>
        item.MatchesCode(q) ||
        item.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
        (!string.IsNullOrWhiteSpace(item.BaseName) && item.BaseName.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
        (item.Names != null && item.Names.Values.Any(v =>
            !string.IsNullOrWhiteSpace(v) && v.Contains(q, StringComparison.OrdinalIgnoreCase)));

    private void PaintMenuChrome()
    {
        var all = BillingMenuBar.Menus();
        // With one menu or none there is no menu bar: the pick is cleared and the plain category
        // header shows.
        if (all.Count <= 1) { _menuPick = null; CatNavHead.Visibility = Visibility.Visible; MenuNavHost.Visibility = Visibility.Collapsed; PickupMenuHost.Visibility = Visibility.Collapsed; return; }
        // Choose receives the previous pick so it can keep or replace it against the current menu
        // list.
        _menuPick = BillingMenuBar.Choose(all, _menuPick);
        CatNavHead.Visibility = Visibility.Collapsed;
        bool pickup = IsPickupZone();
        MenuNavHost.Visibility = pickup ? Visibility.Collapsed : Visibility.Visible;
        PickupMenuHost.Visibility = pickup ? Visibility.Visible : Visibility.Collapsed;
        // Both the normal and the pickup menu lists are repainted whichever one is visible, so a
        // zone switch shows the current pick.
        BillingMenuBar.Paint(MenuNavList, all, _menuPick.Key, PickMenu);
        BillingMenuBar.Paint(PickupMenuList, all, _menuPick.Key, PickMenu);
    }

    private void PickMenu(BillingMenuChoice menu)
    {
        // Choosing the already picked menu does nothing. Otherwise the category cache is cleared
        // and the view returns to "all" before the list is rebuilt and the grid is redrawn at
        // once.
        if (_menuPick?.Key == menu.Key) return;
        _menuPick = menu;
        BillingMenuBar.Remember(menu);
        _catIds = "";
        _activeCat = "all";
        RefreshCategoryList();
        ShowMenuGridNow();
    }

    private void ShowMenuCategories()
    {
        var menu = _menuPick;
        if (menu == null) return;
        var cats = MenuCardOrder.Categories(PosStore.Current.BillingCategoryNav().Where(c => BillingMenuBar.Contains(c, menu)));
        // The cache key starts with the menu key, so two menus with identical category ids still
        // cause a rebind when switching between them.
        string key = menu.Key + "|" + string.Join("|", cats.Select(c => c.Id));
        if (key != _catIds)
        {
            _catIds = key;
            CatNavList.ItemsSource = null;
            CatNavList.ItemsSource = cats;
            if (IsPickupZone())
            {
                // _syncingCat stays raised while the pickup selector's source is swapped and is
                // lowered by finally even if binding throws.
                _syncingCat = true;
                try { CatSelect.ItemsSource = null; CatSelect.ItemsSource = cats; } finally { _syncingCat = false; }
            }
        }
        // the selector card lists this menu's own categories and items,
        // never the whole shop
        PickupLook.Paint(cats, PosStore.Current.Menu.Where(i => BillingMenuBar.ContainsItem(i, menu)));

        // A selection still aimed at another menu's category would read
        // empty, so fall back to this menu's first category.
        var active = cats.FirstOrDefault(c => c.Id == _activeCat) ?? cats.FirstOrDefault();
        if (active != null && active.Id != _activeCat) _activeCat = active.Id;

        // Selection is written only when either list disagrees with the active category, with
        // _syncingCat raised during the writes.
        if (!ReferenceEquals(CatNavList.SelectedItem, active) ||
            (IsPickupZone() && !ReferenceEquals(CatSelect.SelectedItem, active)))
        {
            _syncingCat = true;
            try
            {
                CatNavList.SelectedItem = active;
                if (IsPickupZone()) CatSelect.SelectedItem = active;
            }
            finally { _syncingCat = false; }
        }
    }

    private void RefreshMenuGridForMenu()
    {
        if (_menuPick == null || MenuSearchBox == null || FavGrid == null || CatItemsGrid == null) return;
        var menu = _menuPick;
        // Only active items that belong to the picked menu are considered, on every branch below.
        var menuItems = PosStore.Current.Menu.Where(i => i.IsActive && BillingMenuBar.ContainsItem(i, menu)).ToList();
        string q = MenuSearchBox.Text.Trim();

        if (q.Length > 0)
        {
            // Search hides the favourites section and shows name-sorted matches in the main grid,
            // with a singular count text for exactly one match.
            var matches = menuItems.Where(i => ItemMatches(i, q)).ToList();
            FavSection.Visibility = Visibility.Collapsed;
            CatItemsIcon.Text = "\uE721";
            CatItemsIcon.Foreground = (Brush)FindResource("BbGreen");
            CatItemsTitle.Text = Loc.T("search_results");
            CatItemsCount.Text = matches.Count == 1 ? Loc.T("item_found", 1) : Loc.T("items_found", matches.Count);
            PaintCatPin(false);
            SyncShown(_catShown, MenuCardOrder.ByName(matches));
            return;
        }

        var catItems = menuItems.Where(InActiveCategory).ToList();
        var activeCatRow = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat);

        // In "all", catItems are the menu's favourites. They fill the main grid in store order,
        // the favourites grid is emptied and the pin stays hidden.
        if (_activeCat == "all")
        {
            FavSection.Visibility = Visibility.Collapsed;
            SyncShown(_favShown, Array.Empty<MenuItemModel>());
            CatItemsIcon.Text = "\uE735";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            CatItemsTitle.Text = Loc.T("favorites");
            CatItemsCount.Text = catItems.Count.ToString();
            PaintCatPin(false);
            SyncShown(_catShown, catItems);
            return;
        }

        // For a real category, favourites go to their own section in store order and the rest go
        // to the main grid sorted by name. The divider shows only when both sections have items.
        var favs = catItems.Where(i => i.IsFavorite).ToList();
        var regular = catItems.Where(i => !i.IsFavorite).ToList();
        FavSection.Visibility = favs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FavDivider.Visibility = favs.Count > 0 && regular.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SyncShown(_favShown, favs);
        CatItemsIcon.Text = "\uE8A5";
        CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
        // If no category row has the active id, the title shows the favourites text.
        CatItemsTitle.Text = activeCatRow?.Name ?? Loc.T("favorites");
        CatItemsCount.Text = catItems.Count.ToString();
        PaintCatPin(true);
        SyncShown(_catShown, MenuCardOrder.ByName(regular));
    }

    /// <summary>Search while a menu crumb is open matches only that
    /// menu's categories and items — found here, never on another menu.</summary>
    private void SearchPickedMenu()
    {
        // Does nothing until the UI is ready and a menu is picked. The grid is redrawn
        // immediately, and then the suggestion popup is rebuilt.
        if (!_uiReady || _menuPick == null) return;
        ShowMenuGridNow();
        string q = MenuSearchBox.Text.Trim();
        _menuMatches.Clear();
        if (q.Length == 0) { MenuPopup.IsOpen = false; _suggestIndex = 0; MenuSuggestList.ItemsSource = null; return; }
        var menu = _menuPick;
        // Category suggestions come first, excluding the "all" entry and matching on name only,
        // followed by item suggestions matched like the grid search.
        foreach (var c in PosStore.Current.Categories.Where(c => c.Id != "all" && BillingMenuBar.Contains(c, menu) && c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            _menuMatches.Add(new SuggestItem { Kind = "category", Id = c.Id, Name = c.ShownName, RightText = Loc.T("category_tag") });
        foreach (var item in PosStore.Current.Menu.Where(i => i.IsActive && BillingMenuBar.ContainsItem(i, menu) && ItemMatches(i, q)))
            _menuMatches.Add(new SuggestItem { Kind = "item", Id = item.Id.ToString(),
                Name = item.Code > 0 ? item.CodeText + "  " + item.ShownName : item.ShownName,
                RightText = $"₹{item.Price:0}" });
        BindListIfChanged(MenuSuggestList, _menuMatches.ToList());
        _suggestIndex = 0;
        // The first suggestion is preselected and the popup is at least 220 wide, opening only
        // when something matched.
        if (_menuMatches.Count > 0) MenuSuggestList.SelectedIndex = 0;
        MenuPopup.Width = Math.Max(220, MenuSearchBox.ActualWidth);
        MenuPopup.IsOpen = _menuMatches.Count > 0;
    }

    private void RefreshCategoryList()
    {
        // Called first because it sets or clears _menuPick, which decides the branch below.
        PaintMenuChrome();
        if (_menuPick != null) { ShowMenuCategories(); return; }

        // Sidebar in the user's manual order.
        var cats = MenuCardOrder.Categories(PosStore.Current.BillingCategoryNav());
        string key = string.Join("|", cats.Select(c => c.Id));
        if (key != _catIds)
        {
            _catIds = key;
            CatNavList.ItemsSource = null;
            CatNavList.ItemsSource = cats;
            if (IsPickupZone())
            {
                _syncingCat = true;
                try { CatSelect.ItemsSource = null; CatSelect.ItemsSource = cats; } finally { _syncingCat = false; }
            }
        }
        // Without a picked menu the selector card is painted from every category and item in the
        // store.
        PickupLook.Paint(PosStore.Current.Categories, PosStore.Current.Menu);
        // The active id is looked up among all categories, with the first listed category as the
        // fallback. _activeCat itself is not rewritten on this path.
        var activeCat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat)
                     ?? cats.FirstOrDefault();
        if (!ReferenceEquals(CatNavList.SelectedItem, activeCat) ||
            (IsPickupZone() && !ReferenceEquals(CatSelect.SelectedItem, activeCat)))
        {
            _syncingCat = true;
            try
            {
                CatNavList.SelectedItem = activeCat;
                if (IsPickupZone()) CatSelect.SelectedItem = activeCat;
            }
            finally { _syncingCat = false; }
        }
    }

    private void ScheduleMenuGrid()
    {
        // Stopping before starting restarts the countdown, so calls in quick succession keep
        // postponing the timed refresh.
        _menuGridTimer.Stop();
        _menuGridTimer.Start();
    }

    private void ShowMenuGridNow()
    {
        // Cancels any pending timed refresh, because the grid is rebuilt synchronously right here.
        _menuGridTimer.Stop();
        RefreshMenuGrid();
    }

    private void RefreshMenuGrid()
    {
        // A picked menu takes the menu-limited path, which applies the same three branches to that
        // menu's items.
        if (_menuPick != null) { RefreshMenuGridForMenu(); return; }
        if (MenuSearchBox == null || FavGrid == null || CatItemsGrid == null) return;
        PickupLook.Paint(PosStore.Current.Categories, PosStore.Current.Menu);
        string q = MenuSearchBox.Text.Trim();

        if (q.Length > 0)
        {
            // Search spans every active item in the store, regardless of the active category.
            var matches = PosStore.Current.Menu.Where(i => i.IsActive && ItemMatches(i, q)).ToList();
            FavSection.Visibility = Visibility.Collapsed;
            CatItemsIcon.Text = "\uE721";
            CatItemsIcon.Foreground = (Brush)FindResource("BbGreen");
            CatItemsTitle.Text = Loc.T("search_results");
            CatItemsCount.Text = matches.Count == 1 ? Loc.T("item_found", 1) : Loc.T("items_found", matches.Count);
            PaintCatPin(false);
            SyncShown(_catShown, MenuCardOrder.ByName(matches));
            return;
        }

        var catItems = CategoryItems().ToList();
        var activeCatRow = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat);
        if (_activeCat == "all")
        {
            FavSection.Visibility = Visibility.Collapsed;
            SyncShown(_favShown, Array.Empty<MenuItemModel>());
            CatItemsIcon.Text = "\uE735";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            CatItemsTitle.Text = Loc.T("favorites");
            CatItemsCount.Text = catItems.Count.ToString();
            PaintCatPin(false);
            SyncShown(_catShown, catItems);
        }
        else
        {
            var favs = catItems.Where(i => i.IsFavorite).ToList();
            var regular = catItems.Where(i => !i.IsFavorite).ToList();
            FavSection.Visibility = favs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FavDivider.Visibility = favs.Count > 0 && regular.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SyncShown(_favShown, favs);
            CatItemsIcon.Text = "\uE8A5";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            CatItemsTitle.Text = activeCatRow?.Name ?? Loc.T("favorites");
            CatItemsCount.Text = catItems.Count.ToString();
            PaintCatPin(true);
            SyncShown(_catShown, MenuCardOrder.ByName(regular));
        }
    }

    private void PaintCatPin(bool show)
    {
        // The status dots follow the same visibility as the pin and are painted even when the pin
        // parts are absent.
        PaintCatDots(show);
        if (CatPinBtn == null || CatPinIcon == null) return;
        CatPinBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // Pinned and unpinned categories get different glyphs and brushes.
        bool pin = PosStore.Current.IsCategoryPinned(_activeCat);
        CatPinIcon.Text = pin ? "\uE735" : "\uE734";
        CatPinIcon.Foreground = pin ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
                                    : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    private void CatPin_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The click is marked handled, and the "all" view cannot be pinned.
        e.Handled = true;
        if (_activeCat == "all") return;
        PosStore.Current.TogglePinnedCategory(_activeCat);
        // Clearing the cache forces the sidebar to rebind even if the id sequence is unchanged,
        // and then the pin icon is repainted for the new state.
        _catIds = "";
        RefreshCategoryList();
        PaintCatPin(true);
    }

    /// <summary>Status dots beside the pin: the category's chosen dot gets
    /// a heavy dark ring, the others a thin ring in their own colour.</summary>
    private void PaintCatDots(bool show)
    {
        if (CatDotBar == null) return;
        CatDotBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // The stored dot name is compared with "red", "green" and "pink", so any other value
        // leaves all three marks idle.
        string chosen = PosStore.Current.CategoryDot(_activeCat);
        PaintDot(CatDotRedMark, chosen == "red", Color.FromRgb(234, 179, 8));
        PaintDot(CatDotGreenMark, chosen == "green", Color.FromRgb(74, 222, 128));
        PaintDot(CatDotPinkMark, chosen == "pink", Color.FromRgb(244, 114, 182));
    }

    private static void PaintDot(System.Windows.Shapes.Ellipse? mark, bool on, Color idle)
    {
        // A mark that is absent is skipped.
        if (mark == null) return;
        mark.StrokeThickness = on ? 3 : 1.5;
        mark.Stroke = new SolidColorBrush(on ? Color.FromRgb(31, 27, 58) : idle);
    }
}
