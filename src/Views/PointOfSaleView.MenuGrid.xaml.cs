using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class PointOfSaleView : UserControl
{
    void MoreOpt_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still loading, before the named elements are
        // assigned.
        if (MorePanel == null || MoreOptBtn == null) return;
        MorePanel.Visibility = MoreOptBtn.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void PointOfSaleView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitLayout();
        ScheduleMenuCards();
    }

    /// <summary>Order items panel opened or closed: cards resize.</summary>
    void OnOrderPanelCards()
    {
        // Fit work touches UI elements, so calls from another thread are posted to the dispatcher.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ScheduleMenuCards));
            return;
        }
        ScheduleMenuCards();
    }

    /// <summary>
    /// The item grid's containers materialized: re-fit the cards once
    /// generation has completed.
    /// </summary>
    void OnCardContainers(ListBox list)
    {
        if (_fittingCards) return;
        // Runs only once every container exists, so partial generation does not trigger a fit on
        // half-built cards.
        if (list.ItemContainerGenerator.Status !=
            System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) return;
        ScheduleMenuCards();
    }

    /// <summary>
    /// Coalesce fit triggers into one pass: a window resize fires many
    /// size ticks but needs one re-fit, and a fit's own layout effects
    /// re-enter as size events.
    /// </summary>
    void ScheduleMenuCards()
    {
        if (_cardQueued) return;
        _cardQueued = true;
        // Loaded priority runs after the pending layout pass, so the fit reads the sizes that pass
        // produced. The flag is cleared before fitting, so a trigger raised during the fit queues
        // one more pass.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _cardQueued = false;
            FitMenuCards();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Size the menu cards to the panel: fit a whole column count into
    /// the scroller's width and derive one square card size.
    /// </summary>
    void FitMenuCards()
    {
        if (_fittingCards || MenuScroll == null || CatItemsGrid == null) return;
        // ViewportWidth is the fallback while ActualWidth is still 0 before the first measure.
        double w = MenuScroll.ActualWidth > 0 ? MenuScroll.ActualWidth : MenuScroll.ViewportWidth;
        if (w <= 0) return;
        // Leave room for the vertical scrollbar.
        w = Math.Max(0, w - SystemParameters.VerticalScrollBarWidth);
        if (w <= 0) return;
        // Apply resizes the cards, and that feeds back as container and size events. The flag
        // makes those re-entries return early, and the finally clears it even if Apply throws.
        _fittingCards = true;
        try
        {
            bool open = OrderPanelState.IsOpen;
            double minW = MenuCardGrid.Square(open);
            int cols = MenuCardGrid.Columns(w, minW);
            // A closed panel has room to spare: bigger text.
            CardNameFont = open ? 13 : 14.5;
            CardPriceFont = open ? 12.5 : 14;
            MenuCardGrid.Apply(FavGrid, cols, minW, w);
            MenuCardGrid.Apply(CatItemsGrid, cols, minW, w);
        }
        finally { _fittingCards = false; }
    }

    /// <summary>
    /// Three-way layout by mode: normal (category column, menu column,
    /// bill column), pickup (no category column) and payment (no
    /// category column, bounded bill column).
    /// </summary>
    void FitLayout()
    {
        if (CatCol == null || MenuCol == null || BillCol == null ||
            CatGap == null || BillGap == null) return;
        double wDip = ActualWidth;
        if (wDip <= 0) return;

        // 2 = pay, 1 = pickup, 0 = normal.
        int mode = IsPayMode ? 2 : IsPickupZone() ? 1 : 0;
        // Re-fit when the width changes by at least 1 px or the mode flips.
        if (Math.Abs(wDip - _fitWidth) < 1 && mode == _fitMode) return;
        _fitWidth = wDip;
        _fitMode = mode;

        // The bill gap is zero in every mode. The branches below set the rest of the column
        // widths.
        BillGap.Width = new GridLength(0);

        if (IsPayMode)
        {
            // The pay screen: the browse categories are gone and the
            // cards column takes the remaining width.
            CatCol.MinWidth = 0;
            CatCol.Width = new GridLength(0);
            CatGap.Width = new GridLength(0);
            MenuCol.MinWidth = 0;
            MenuCol.Width = new GridLength(1, GridUnitType.Star);
            // At 1000 DIP the bill column is 400. At 600 DIP the clamp gives 300, then min(300,
            // max(220, 280)) gives 280.
            double bw = Math.Clamp(wDip * 0.40, 300, 444);
            // Bounded so cards always keep a liveable width in a
            // narrowed window.
            bw = Math.Min(bw, Math.Max(220, wDip - 320));
            BillCol.MinWidth = 0;
            BillCol.Width = new GridLength(bw);
        }
        else if (IsPickupZone())
        {
            // Pickup: the category panel column goes; billing takes 42%.
            CatCol.MinWidth = 0;
            CatCol.Width = new GridLength(0);
            CatGap.Width = new GridLength(0);
            // At 400 DIP the clamp gives 300, then min(300, max(200, 220)) gives 220. At 1000 DIP
            // it gives 420.
            double bw = Math.Clamp(wDip * 0.42, 300, 424);
            bw = Math.Min(bw, Math.Max(200, wDip - 180));
            BillCol.MinWidth = 0;
            BillCol.Width = new GridLength(bw);
        }
        else
        {
            // Category and billing columns by share of the width; the
            // item grid keeps a 180 px floor.
            double catW = Math.Clamp(wDip * 0.18, 132, 220);
            double bw = Math.Clamp(wDip * 0.40, 300, 464);
            int gaps = 0;
            int menuFloor = 180;
            // Worked example at 550 DIP: catW 132 and bw 300 plus the 180 floor make 612, which is
            // more than 550. Room is 370, so catW = max(120, 370 × 132/432 ≈ 113) = 120 and bw =
            // max(200, 250) = 250. At 700 DIP, 612 fits and no rescaling happens.
            if (catW + bw + gaps + menuFloor > wDip)
            {
                // Too narrow: the category and billing columns share
                // what the item floor leaves, in proportion.
                double room = Math.Max(wDip - gaps - menuFloor, 200);
                double total = catW + bw;
                catW = Math.Max(120, room * (catW / total));
                bw = Math.Max(200, room - catW);
            }
            CatCol.MinWidth = 0;
            CatCol.Width = new GridLength(catW);
            CatGap.Width = new GridLength(0);
            BillCol.MinWidth = 0;
            BillCol.Width = new GridLength(bw);
        }

        // The pay tile column follows the menu panel's measured width,
        // within its bounds.
        if (PayThermalFrame != null && MenuPanel is { } mp
            && mp.ActualWidth > 0)
        {
            // A 400 DIP menu panel gives 260. A 300 DIP panel gives 160, which is raised to 180.
            // This step is skipped until the panel has been measured.
            PayThermalFrame.Width =
                Math.Clamp(mp.ActualWidth - 140, 180, 302);
        }
        SyncCartHead();
    }

    /// <summary>
    /// Keep the cart header's right padding in line with the list below
    /// it, which loses the scrollbar's width when the bar shows.  Runs on
    /// scroll so it tracks the scrollbar's show/hide.
    /// </summary>
    void CartScroll_ScrollChanged(object sender, ScrollChangedEventArgs e) => SyncCartHead();

    void SyncCartHead()
    {
        if (CartHead == null || CartScroll == null) return;
        // The list narrows by the scrollbar width only while the bar is visible, so the header
        // follows it.
        double sb = CartScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
            ? SystemParameters.VerticalScrollBarWidth : 0;
        double right = 11 + sb;
        // The 0.5 tolerance skips setting the same padding again on every scroll tick, because
        // each new Thickness starts another layout pass.
        if (Math.Abs(CartHead.Padding.Right - right) > 0.5)
            CartHead.Padding = new Thickness(11, 8, right, 8);
    }

    /// <summary>Items for the active category: "All" = favorites only;
    /// a category = its favorites first, then the rest.</summary>
    IEnumerable<MenuItemModel> CategoryItems()
    {
        var active = PosStore.Current.Menu.Where(i => i.IsActive && InActiveCategory(i)).ToList();
        if (_activeCat == "all") return active;            // All = favorites
        // Favourites come before the rest, and each group keeps the store's order.
        return active.Where(i => i.IsFavorite)
            .Concat(active.Where(i => !i.IsFavorite));
    }

    bool InActiveCategory(MenuItemModel item)
    {
        // Under "all", membership is favourite status, so CategoryItems returns favourites only.
        if (_activeCat == "all") return item.IsFavorite;   // All = favorites
        // An item belongs by its category id compared without case, or by database id. A DbId of 0
        // means no database id and never matches.
        if (string.Equals(item.CategoryId, _activeCat, StringComparison.OrdinalIgnoreCase)) return true;
        var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat);
        return cat is { DbId: not 0 } && item.CategoryDbId == cat.DbId;
    }

    /// <summary>Search matches an item when its code matches, or its name,
    /// base name or any translated alias contains the query.</summary>
    static bool ItemMatches(MenuItemModel item, string q)
    {
        if (item.MatchesCode(q)) return true;
        if (item.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        // && binds tighter than ||, so this is a blank-safe base-name match or an alias match. A
        // null Names map is skipped.
        return !string.IsNullOrWhiteSpace(item.BaseName) &&
               item.BaseName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
               item.Names != null && item.Names.Values.Any(v =>
                   !string.IsNullOrWhiteSpace(v) && v.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The menu switch when the store has more than one menu; on a
    /// single-menu store the switch is hidden and the category heading shows.
    /// </summary>
    void PaintMenuChrome()
    {
        // With one menu or none the switch is hidden and _menuPick is cleared, so every later
        // refresh falls back to the store-wide category list and item grid.
        var menus = BillingMenuBar.Menus();
        if (menus.Count <= 1)
        {
            _menuPick = null;
            CatNavHead.Visibility = Visibility.Visible;
            MenuNavHost.Visibility = Visibility.Collapsed;
            PickupMenuHost.Visibility = Visibility.Collapsed;
            return;
        }
        // Choose keeps the previous pick when it is still among the menus. With two or more menus
        // _menuPick is never null after this line, which the Paint calls rely on.
        _menuPick = BillingMenuBar.Choose(menus, _menuPick);
        CatNavHead.Visibility = Visibility.Collapsed;
        // The pickup zone shows its own menu switch.
        bool pickup = IsPickupZone();
        MenuNavHost.Visibility = pickup ? Visibility.Collapsed : Visibility.Visible;
        PickupMenuHost.Visibility = pickup ? Visibility.Visible : Visibility.Collapsed;
        BillingMenuBar.Paint(MenuNavList, menus, _menuPick.Key, PickMenu);
        BillingMenuBar.Paint(PickupMenuList, menus, _menuPick.Key, PickMenu);
    }

    void PickMenu(BillingMenuChoice menu)
    {
        // Picking the current menu again does nothing, so the category state is not reset.
        if (_menuPick?.Key == menu.Key) return;
        _menuPick = menu;
        BillingMenuBar.Remember(menu);
        // Clearing _catIds forces the category rebind. The category goes back to "all" because the
        // old one may not exist in the new menu.
        _catIds = "";
        _activeCat = "all";
        RefreshCategoryList();
        ShowMenuGridNow();
    }

    /// <summary>
    /// The picked menu's categories in the list, and in the pickup
    /// dropdown when in the pickup zone.
    /// </summary>
    void ShowMenuCategories()
    {
        var menu = _menuPick;
        if (menu is null) return;
        var cats = MenuCardOrder.Categories(
            PosStore.Current.BillingCategoryNav().Where(c => BillingMenuBar.Contains(c, menu)));
        // The menu key is part of the key, so switching between two menus whose category ids are
        // identical still rebinds the list.
        string ids = menu.Key + "|" + string.Join("|", cats.Select(c => c.Id));
        if (ids != _catIds)
        {
            _catIds = ids;
            // ItemsSource is cleared before it is set again, so the list regenerates its
            // containers even when the same list object comes back.
            CatNavList.ItemsSource = null;
            CatNavList.ItemsSource = cats;
            if (IsPickupZone())
            {
                // _syncingCat stays set while the lists are rebound or reselected from code, and
                // the finally clears it even if a bind throws.
                _syncingCat = true;
                try { CatSelect.ItemsSource = null; CatSelect.ItemsSource = cats; }
                finally { _syncingCat = false; }
            }
        }
        PickupLook.Paint(cats, PosStore.Current.Menu.Where(i => BillingMenuBar.ContainsItem(i, menu)));
        // The active category falls back to the first category of the picked menu. After PickMenu
        // resets it to "all", it becomes that first category whenever "all" is not in the list.
        // With no categories, _activeCat is left as it was.
        var sel = cats.FirstOrDefault(c => c.Id == _activeCat) ?? cats.FirstOrDefault();
        if (sel is not null && sel.Id != _activeCat) _activeCat = sel.Id;
        if (CatNavList.SelectedItem != sel || (IsPickupZone() && CatSelect.SelectedItem != sel))
        {
            _syncingCat = true;
            try
            {
                CatNavList.SelectedItem = sel;
                if (IsPickupZone()) CatSelect.SelectedItem = sel;
            }
            finally { _syncingCat = false; }
        }
    }

    /// <summary>
    /// The item grid under the picked menu: that menu's items in the
    /// active category, or the search results for the live query.
    /// </summary>
    void RefreshMenuGridForMenu()
    {
        if (_menuPick == null || MenuSearchBox == null || FavGrid == null || CatItemsGrid == null) return;
        var menu = _menuPick;
        var inMenu = PosStore.Current.Menu
            .Where(i => i.IsActive && BillingMenuBar.ContainsItem(i, menu)).ToList();
        string q = MenuSearchBox.Text.Trim();
        // A non-empty query replaces the category view. The count text is singular only for
        // exactly one match.
        if (q.Length > 0)
        {
            var results = inMenu.Where(i => ItemMatches(i, q)).ToList();
            FavSection.Visibility = Visibility.Collapsed;
            CatItemsIcon.Text = "\uE721";
            CatItemsIcon.Foreground = (Brush)FindResource("BbGreen");
            CatItemsTitle.Text = Loc.T("search_results");
            CatItemsCount.Text = results.Count == 1
                ? Loc.T("item_found", 1) : Loc.T("items_found", results.Count);
            PaintCatPin(false);
            SyncShown(_catShown, MenuCardOrder.ByName(results));
            return;
        }
        FavSection.Visibility = Visibility.Collapsed;
        // The favourites section stays hidden and emptied. Favourites appear inside the main grid
        // instead.
        SyncShown(_favShown, Array.Empty<MenuItemModel>());
        var items = inMenu.Where(InActiveCategory).ToList();
        var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat);
        if (_activeCat == "all")
        {
            CatItemsIcon.Text = "\uE735";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            CatItemsTitle.Text = Loc.T("favorites");
        }
        else
        {
            CatItemsIcon.Text = "\uE8A5";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            CatItemsTitle.Text = cat?.Name ?? Loc.T("favorites");
        }
        CatItemsCount.Text = items.Count.ToString();
        PaintCatPin(_activeCat != "all");
        SyncShown(_catShown, MenuCardOrder.FavoritesThenName(items));
    }

    /// <summary>
    /// Typing under the picked menu: its categories by name and its items
    /// by code, name or alias.
    /// </summary>
    void SearchPickedMenu()
    {
        if (!_uiReady || _menuPick == null) return;
        ShowMenuGridNow();
        string q = MenuSearchBox.Text.Trim();
        // An empty query closes the popup and clears the suggestions, so stale matches do not
        // show.
        _menuMatches.Clear();
        if (q.Length == 0)
        {
            MenuPopup.IsOpen = false;
            _suggestIndex = 0;
            MenuSuggestList.ItemsSource = null;
            return;
        }
        var menu = _menuPick;
        foreach (var c in PosStore.Current.Categories
            .Where(c => c.Id != "all" && BillingMenuBar.Contains(c, menu)
                        && c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            _menuMatches.Add(new SuggestItem { Kind = "category", Id = c.Id, Name = c.ShownName, RightText = Loc.T("category_tag") });
        // Category hits are listed before item hits. Index 0, which gets selected below, is a
        // category whenever one matches.
        foreach (var i in PosStore.Current.Menu
            .Where(i => i.IsActive && BillingMenuBar.ContainsItem(i, menu) && ItemMatches(i, q)))
            _menuMatches.Add(new SuggestItem { Kind = "item", Id = i.Id.ToString(),
                Name = i.Code > 0 ? $"{i.CodeText}  {i.ShownName}" : i.ShownName,
                RightText = $"₹{i.Price:0}" });
        BindListIfChanged(MenuSuggestList, _menuMatches.ToList());
        _suggestIndex = 0;
        if (_menuMatches.Count > 0) MenuSuggestList.SelectedIndex = 0;
        // The popup is never narrower than 220 even when the search box is narrow, and it only
        // opens when there are matches.
        MenuPopup.Width = Math.Max(220, MenuSearchBox.ActualWidth);
        MenuPopup.IsOpen = _menuMatches.Count > 0;
    }

    /// <summary>
    /// Fill the category list (and the pickup dropdown) and keep the
    /// active category selected.
    /// </summary>
    void RefreshCategoryList()
    {
        PaintMenuChrome();
        if (_menuPick != null) { ShowMenuCategories(); return; }
        var cats = MenuCardOrder.Categories(PosStore.Current.BillingCategoryNav());
        string ids = string.Join("|", cats.Select(c => c.Id));
        // ItemsSource is reassigned, not merely refreshed, and only when
        // the category set changed.
        if (ids != _catIds)
        {
            _catIds = ids;
            CatNavList.ItemsSource = null;
            CatNavList.ItemsSource = cats;
            if (IsPickupZone())
            {
                _syncingCat = true;
                try { CatSelect.ItemsSource = null; CatSelect.ItemsSource = cats; }
                finally { _syncingCat = false; }
            }
        }
        PickupLook.Paint(PosStore.Current.Categories, PosStore.Current.Menu);

        // Unlike the per-menu path, the selection is looked up among all categories, so the active
        // category stays selected even if the nav list leaves it out.
        var sel = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat) ?? cats.FirstOrDefault();
        if (CatNavList.SelectedItem != sel || (IsPickupZone() && CatSelect.SelectedItem != sel))
        {
            _syncingCat = true;
            try
            {
                CatNavList.SelectedItem = sel;
                if (IsPickupZone()) CatSelect.SelectedItem = sel;
            }
            finally { _syncingCat = false; }
        }
    }

    void ScheduleMenuGrid()
    {
        // Stop followed by Start restarts the timer, so a run of calls leads to one refresh after
        // the last one.
        _menuGridTimer.Stop();
        _menuGridTimer.Start();
    }

    void ShowMenuGridNow()
    {
        // Cancelling the pending timer avoids a second refresh right after this one.
        _menuGridTimer.Stop();
        RefreshMenuGrid();
    }

    void RefreshMenuGrid()
    {
        if (_menuPick != null) { RefreshMenuGridForMenu(); return; }
        if (MenuSearchBox == null || FavGrid == null || CatItemsGrid == null) return;
        PickupLook.Paint(PosStore.Current.Categories, PosStore.Current.Menu);
        string q = MenuSearchBox.Text.Trim();
        if (q.Length > 0)
        {
            var results = PosStore.Current.Menu.Where(i => i.IsActive && ItemMatches(i, q)).ToList();
            FavSection.Visibility = Visibility.Collapsed;
            CatItemsIcon.Text = "\uE721";
            CatItemsIcon.Foreground = (Brush)FindResource("BbGreen");
            CatItemsTitle.Text = Loc.T("search_results");
            CatItemsCount.Text = results.Count == 1
                ? Loc.T("item_found", 1) : Loc.T("items_found", results.Count);
            PaintCatPin(false);
            SyncShown(_catShown, MenuCardOrder.ByName(results));
            return;
        }
        FavSection.Visibility = Visibility.Collapsed;
        SyncShown(_favShown, Array.Empty<MenuItemModel>());
        var items = CategoryItems().ToList();
        var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == _activeCat);
        if (_activeCat == "all")
        {
            CatItemsIcon.Text = "\uE735";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            CatItemsTitle.Text = Loc.T("favorites");
        }
        else
        {
            CatItemsIcon.Text = "\uE8A5";
            CatItemsIcon.Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128));
            CatItemsTitle.Text = cat?.Name ?? Loc.T("favorites");
        }
        CatItemsCount.Text = items.Count.ToString();
        // "All" is not a category — it gets no header pin.
        PaintCatPin(_activeCat != "all");
        SyncShown(_catShown, MenuCardOrder.FavoritesThenName(items));
    }

    void PaintCatPin(bool show)
    {
        // The colour dots are shown and hidden together with the pin, including under search and
        // "all".
        PaintCatDots(show);
        if (CatPinBtn == null || CatPinIcon == null) return;
        CatPinBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // Solid = pinned, outline = not.
        bool pinned = PosStore.Current.IsCategoryPinned(_activeCat);
        CatPinIcon.Text = pinned ? "\uE735" : "\uE734";
        CatPinIcon.Foreground = pinned
            ? new SolidColorBrush(Color.FromRgb(245, 158, 11))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    void CatPin_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // "All" cannot be pinned or colour-marked. Both handlers mark the event handled before
        // this check, so the click never goes further up.
        if (_activeCat == "all") return;
        // Rebind so the list re-applies the pinned-first sort.
        PosStore.Current.TogglePinnedCategory(_activeCat);
        // Clearing _catIds makes the next comparison fail, so the list is rebound even though the
        // ids did not change.
        _catIds = "";   // force the ItemsSource rebind
        RefreshCategoryList();
        PaintCatPin(true);
    }

    void PaintCatDots(bool show)
    {
        if (CatDotBar == null) return;
        CatDotBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        string d = PosStore.Current.CategoryDot(_activeCat);
        PaintDot(CatDotRedMark, d == "red", Color.FromRgb(234, 179, 8));
        PaintDot(CatDotGreenMark, d == "green", Color.FromRgb(74, 222, 128));
        PaintDot(CatDotPinkMark, d == "pink", Color.FromRgb(244, 114, 182));
    }

    static void PaintDot(System.Windows.Shapes.Ellipse? mark, bool on, Color idle)
    {
        if (mark == null) return;
        // A set mark gets a thicker stroke in one shared colour. The others keep their own idle
        // colour.
        mark.StrokeThickness = on ? 3 : 1.5;
        mark.Stroke = new SolidColorBrush(on
            ? Color.FromRgb(31, 27, 58)
            : idle);
    }

    void CatDot_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_activeCat == "all") return;
        if (sender is FrameworkElement fe && fe.Tag is string tag)
        {
            // The dot colour comes from the sender's Tag. Senders without a string Tag are
            // ignored.
            PosStore.Current.AssignCategoryDot(_activeCat, tag);
            PaintCatDots(true);
        }
    }
}
