using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using evvoVik.Data;
using evvoVik.Models;
using Wpf = System.Windows.Controls.UserControl;

namespace evvoVik.Views;

/// <summary>Billing: hot items, cart, order types, payment, hold.</summary>
public partial class BillingView : Wpf
{
    private void DiscScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDisc) return;
        if (DiscScope?.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not string tag) return;
        HideDiscCouponHint();
        // A non-numeric tag, or a discount not found, leaves the row as it was after the hint is
        // hidden.
        if (!int.TryParse(tag, out var did)) return;
        var d = PosStore.Current.FindDiscount(did);
        if (d != null) ShowDiscRow(d);
    }

    private void DiscCancel_Click(object sender, RoutedEventArgs e) =>
        DiscOverlay.Visibility = Visibility.Collapsed;

    // Swallow clicks on the sheet so they never reach the dim backdrop.
    private void DiscSheet_MouseDown(object sender, MouseButtonEventArgs e) =>
        e.Handled = true;

    private void DiscClear_Click(object sender, RoutedEventArgs e)
    {
        _discScope = "";
        _discReason = "";
        _discType = "pct";
        _discValue = 0m;
        _discCoupon = "";
        // Clearing still marks the discount as manual, with a 0 percent value and no scope or
        // coupon.
        _discManual = true;
        DiscOverlay.Visibility = Visibility.Collapsed;
        RecalcTotal();
    }

    private void DiscCouponClear_Click(object sender, RoutedEventArgs e)
    {
        DiscCoupon.Text = "";
        HideDiscCouponHint();
        DiscCoupon.Focus();
    }

    private void DiscCouponApply_Click(object sender, RoutedEventArgs e)
    {
        // Coupons are matched trimmed and upper-cased, and the box is rewritten to that form so
        // staff see what was looked up.
        var code = DiscCoupon.Text.Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            DiscCoupon.Focus();
            return;
        }

        DiscCoupon.Text = code;
        var d = PosStore.Current.FindDiscountByCoupon(code);
        if (d == null)
        {
            // An unknown coupon only shows the hint. The current scope and values are left as they
            // were.
            if (DiscCouponHint != null) DiscCouponHint.Visibility = Visibility.Visible;
            return;
        }

        HideDiscCouponHint();
        // _syncingDisc stops DiscScope_SelectionChanged from hiding the hint and redrawing the row
        // while the coupon's discount is being selected.
        _syncingDisc = true;
        SelectDiscScope(d.Id.ToString());
        ShowDiscRow(d);
        _syncingDisc = false;
    }

    private void DiscSave_Click(object sender, RoutedEventArgs e)
    {
        _discScope = (DiscScope?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _discReason = DiscReason.Text.Trim();
        _discType = DiscTypeFixed.IsChecked == true ? "fixed" : "pct";
        // Unparsable input becomes 0. Values are floored at 0, and percentages are capped at 100,
        // so 150 becomes 100. Fixed amounts have no upper cap here.
        decimal.TryParse(DiscValue.Text, out var v);
        if (v < 0) v = 0;
        if (_discType == "pct" && v > 100) v = 100;
        _discValue = v;
        _discManual = true;
        _discCoupon = DiscCoupon.Text.Trim();
        DiscOverlay.Visibility = Visibility.Collapsed;
        RecalcTotal();
    }


    // ------------------------------------------------------ EVENT HANDLERS

    private void SelectCategory(MenuCategory cat, bool closePopup = true)
    {
        if (cat == null) return;
        // The menu grid is rebuilt only when the category really changed, so re-selecting the
        // current one is cheap.
        var changed = _activeCat != cat.Id;
        _activeCat = cat.Id;

        // Programmatic: never let the selection-changed handler run. Cosmetic
        // only, so it must never interrupt the category the manager just picked.
        _syncingCat = true;
        try
        {
            // Selection is set only when it differs, which avoids raising another SelectionChanged
            // for the same item.
            if (!ReferenceEquals(CatNavList.SelectedItem, cat)) CatNavList.SelectedItem = cat;
            SafeScrollIntoView(CatNavList, cat);
            // The pickup dropdown mirrors the nav list only in the pickup zone.
            if (IsPickupZone() && !ReferenceEquals(CatSelect.SelectedItem, cat))
                CatSelect.SelectedItem = cat;
            if (changed) ShowMenuGridNow();
        }
        finally { _syncingCat = false; }
    }

    private void CatNavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised during setup, during SelectCategory's own sync, and while
        // keyboard navigation is moving focus.
        if (!_uiReady || _syncingCat || _navigating) return;
        if (CatNavList.SelectedItem is MenuCategory cat)
            SelectCategory(cat);
    }

    private void CatSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _syncingCat || _navigating) return;
        if (CatSelect.SelectedItem is MenuCategory cat)
            SelectCategory(cat);
    }

    private void CatNavList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Picking a category with Enter/Esc/▶ must never blank out the bill
        // screen — a keystroke must never take down checkout.
        try
        {
            if (e.Key is Key.Enter or Key.Escape or Key.Right)
            {
                e.Handled = true;
                if (CatNavList.SelectedItem is MenuCategory cat)
                    SelectCategory(cat);
                FocusSearch();
            }
        }
        catch { e.Handled = true; FocusSearch(); }
    }

    private void EditItem_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;   // keep the tile's own click (add to cart) from firing
        if (sender is not Button { Tag: MenuItemModel item }) return;
        RememberFromItem(item);
        _editItem = item;
        EditNameBox.Text = item.Name;
        EditPriceBox.Text = item.Price.ToString("0");
        EditOverlay.Visibility = Visibility.Visible;
    }

    private void EditCancel_Click(object sender, RoutedEventArgs e)
    {
        EditOverlay.Visibility = Visibility.Collapsed;
        _editItem = null;
        RestoreListFocus();
    }

    private async void EditSave_Click(object sender, RoutedEventArgs e)
    {
        if (_editItem is null) return;
        var name = EditNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name) ||
            !decimal.TryParse(EditPriceBox.Text, out var price) || price < 0) return;

        var oldName = _editItem.ShownName;
        _editItem.Name = name;
        _editItem.Price = price;
        // Cart lines that still carry the plain item name pick up the new name only; composed
        // captions stay. Their price stays what was charged when they were added.
        foreach (var line in _cart.Where(c => c.ItemId == _editItem.Id && c.Name == oldName))
            line.Name = name;
        await PosStore.Current.UpdateItemAsync(_editItem);

        EditOverlay.Visibility = Visibility.Collapsed;
        RefreshCategoryList();
        ShowMenuGridNow();
        RefreshCart();
        RestoreListFocus();
    }

    private void Hint_TextChanged(object sender, TextChangedEventArgs e)
    {
        PaintCustHints();
        // On the pay screen every keystroke in the address redraws the bill breakdown.
        if (PayScreen) RefreshPayBill();      // keep the breakdown live while typing the address
    }

    private void CustField_FocusChanged(object sender, RoutedEventArgs e)
    {
        if (e.RoutedEvent == GotFocusEvent)
        {
            // Focus alone hides the hint — NO dull-grey backing, so a field is
            // either populated, filling, or clean.
            if (sender == CustNameBox && CustNameHint != null) CustNameHint.Visibility = Visibility.Collapsed;
            else if (sender == CustPhoneBox && CustPhoneHint != null) CustPhoneHint.Visibility = Visibility.Collapsed;
            else if (sender == CustAddressBox && CustAddressHint != null) CustAddressHint.Visibility = Visibility.Collapsed;
        }
        else
        {
            PaintCustHints();
            // The address is re-checked on blur rather than per keystroke for the service extras.
            if (sender == CustAddressBox) KeepServiceExtras();   // re-check on blur
        }
    }

    private void PaintCustHints()
    {
        // The prompt shows whenever a field is empty and NOT holding the
        // caret, so clicking into a box clears it the instant you start.
        if (CustNameHint != null && CustNameBox != null)
            CustNameHint.Visibility = string.IsNullOrEmpty(CustNameBox.Text) && !CustNameBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        if (CustPhoneHint != null && CustPhoneBox != null)
            CustPhoneHint.Visibility = string.IsNullOrEmpty(CustPhoneBox.Text) && !CustPhoneBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
        if (CustAddressHint != null && CustAddressBox != null)
            CustAddressHint.Visibility = string.IsNullOrEmpty(CustAddressBox.Text) && !CustAddressBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;
    }

    private void MenuSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Searching inside a picked menu runs even before the view is ready and skips the global
        // popup entirely.
        if (_menuPick != null) { SearchPickedMenu(); return; }     // search inside the picked menu only
        if (!_uiReady) return;
        // Hold the menu rebuild until the typing pauses.
        ScheduleMenuGrid();
        var q = MenuSearchBox.Text.Trim();
        _menuMatches.Clear();
        if (q.Length == 0)
        {
            MenuPopup.IsOpen = false;
            _suggestIndex = 0;
            MenuSuggestList.ItemsSource = null;
            return;
        }
        foreach (var c in PosStore.Current.Categories
                     .Where(c => c.Id != "all" && c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            _menuMatches.Add(new SuggestItem { Kind = "category", Id = c.Id, Name = c.ShownName, RightText = Loc.T("category_tag") });
        foreach (var i in PosStore.Current.Menu
                     .Where(i => i.IsActive && ItemMatches(i, q)))
            _menuMatches.Add(new SuggestItem { Kind = "item", Id = i.Id.ToString(),
                Name = i.Code > 0 ? $"{i.CodeText}  {i.ShownName}" : i.ShownName, RightText = $"₹{i.Price:0}" });
        // Compare before binding: rebinding an identical list on every
        // keystroke is exactly what dropped typed characters.
        BindListIfChanged(MenuSuggestList, _menuMatches.ToList());
        _suggestIndex = 0;
        if (_menuMatches.Count > 0) MenuSuggestList.SelectedIndex = 0;
        // The popup is never narrower than 220, even when the search box is tiny or not yet
        // measured.
        MenuPopup.Width = Math.Max(220, MenuSearchBox.ActualWidth);
        MenuPopup.IsOpen = _menuMatches.Count > 0;
    }

    private void MenuSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The bill screen must stay put — any exception here was tearing the
        // whole page down to a white empty panel.
        try
        {
            // A pending debounced rebuild is flushed first, so navigation keys act on the grid the
            // user is actually looking at.
            if (_menuGridTimer.IsEnabled) ShowMenuGridNow();   // keys must not race the debounce
            if (e.Key == Key.Tab && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;                                      // Tab = jump to "Your Name"
                MenuPopup.IsOpen = false;
                CustNameBox.Focus();
                return;
            }
            if (e.Key == Key.Left && MenuSearchBox.CaretIndex == 0 && MenuSearchBox.SelectionLength == 0)
            {
                e.Handled = true;                                      // ◀ at the line start → the category list
                EnterCatNav();
                return;
            }
            if (e.Key == Key.Right && MenuSearchBox.CaretIndex == MenuSearchBox.Text.Length && MenuSearchBox.SelectionLength == 0)
            {
                e.Handled = true;                                      // ▶ at the line end → the cart
                EnterCart();
                return;
            }
            if (e.Key == Key.Down && _menuMatches.Count == 0)
            {
                e.Handled = true;                                      // ▼ with no popup → the favourites grid
                EnterFavGrid();
                return;
            }
            if (e.Key == Key.Down && _menuMatches.Count > 0)
            {
                e.Handled = true;
                // Wraps past the end. With 3 matches, ▼ from index 2 goes back to 0.
                _suggestIndex = (_suggestIndex + 1) % _menuMatches.Count;
                HighlightSuggest();
                return;
            }
            if (e.Key == Key.Up && _menuMatches.Count > 0)
            {
                e.Handled = true;
                // Adding Count before the modulo keeps the index non-negative. With 3 matches, ▲
                // from 0 gives (0-1+3)%3 = 2.
                _suggestIndex = (_suggestIndex - 1 + _menuMatches.Count) % _menuMatches.Count;
                HighlightSuggest();
                return;
            }
            if (e.Key == Key.Enter && _menuMatches.Count > 0)
            {
                e.Handled = true;
                // The index is clamped in case it outlived a shorter match list.
                var pick = Math.Clamp(_suggestIndex, 0, _menuMatches.Count - 1);
                ApplySuggest(_menuMatches[pick]);
                return;
            }
            if (e.Key == Key.Escape)
                MenuPopup.IsOpen = false;
        }
        catch { e.Handled = true; FocusSearch(); }
    }

    private void MenuSuggestList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (MenuSuggestList.SelectedItem is SuggestItem match) ApplySuggest(match);
    }

    private void ApplySuggest(SuggestItem match)
    {
        if (match == null) return;
        if (match.IsCategory)
        {
            var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == match.Id);
            if (cat != null) SelectCategory(cat);
        }
        else if (int.TryParse(match.Id, out var itemId))
        {
            var it = PosStore.Current.Menu.FirstOrDefault(i => i.Id == itemId);
            if (it != null) RequestAdd(it);
        }
        MenuSearchBox.Text = "";
        MenuPopup.IsOpen = false;
        // While the portion dialog is open, focus stays there instead of jumping back to search.
        if (VariantOverlay.Visibility != Visibility.Visible) FocusSearch();  // portion dialog keeps its own focus
    }

    private async void FavToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;   // keep the tile click (add to cart) from firing
        if (sender is not Button { Tag: MenuItemModel item }) return;
        await PosStore.Current.ToggleFavoriteAsync(item);
        ShowMenuGridNow();
    }

    private void RequestAdd(MenuItemModel item)
    {
        RememberFromItem(item);     // keeps the pickup list in the menu's own order
        if (item.IsLiveCombo)       // "Curated From Menu" — each pick adds its sweets at the price paid
        {
            AddLiveComboLine(item);
            return;
        }
        if (item.IsLive)            // "Live — One Of Several" — the shop picks one per order
        {
            AddLiveLine(item);
            return;
        }
        if (item.IsCombo)           // fixed combo — components dispatched, not stocked
        {
            AddComboLine(item);
            return;
        }
        // Three outcomes. More than one sellable rate opens the portion picker, exactly one is
        // added directly, and none adds the item at its base price.
        var sale = PortionChoices(item);            // 0 marked rates = nothing to pick
        if (sale.Count > 1)
        {
            _pendingVariantItem = item;
            // The first rate is preselected, so Confirm without a click adds the first portion.
            _selectedVariant = sale[0];
            VariantItemName.Text = item.ShownName;
            VariantList.Items.Clear();
            foreach (var rate in sale)
            {
                var card = new Button
                {
                    // BothNames = "English / ગુજરાતી" — the customer reads in the language they're shopping in.
                    Content = new Grid { Children =
                    {
                        new TextBlock { Text = string.IsNullOrWhiteSpace(rate.BothNames) ? rate.DisplayName : rate.BothNames, FontWeight = FontWeights.Bold, FontSize = 14 },
                        new TextBlock { Text = $"₹{rate.Price:0}", FontWeight = FontWeights.ExtraBold, FontSize = 14, Foreground = FindResource("BbGray") as Brush, HorizontalAlignment = HorizontalAlignment.Right }
                    } },
                    Tag = rate,
                    Style = FindResource("VariantOption") as Style
                };
                card.Click += VariantOption_Click;
                VariantList.Items.Add(card);
            }
            VariantOverlay.Visibility = Visibility.Visible;
            // Focus is deferred to Input priority so the first card exists and is visible before
            // it takes the keyboard.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (VariantList.Items.Count > 0 && VariantList.Items[0] is Button b) b.Focus();
            }), DispatcherPriority.Input);
            return;
        }
        AddToCart(item, sale.Count == 1 ? sale[0] : null);
    }

    /// <summary>"From Menu" rates that billing may SELL, in the order the menu
    /// priced them — an unpriced rate (0 = needs setting) never appears.</summary>
    private static List<MenuVariant> PortionChoices(MenuItemModel item) =>
        MenuVariant.ForSale(item.Variants);

    private static System.Windows.Media.SolidColorBrush BrushesWhite() =>
        new(System.Windows.Media.Colors.White);

    private void VariantOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: MenuVariant rate })
        {
            _selectedVariant = rate;
            ConfirmVariant();
        }
    }

    private void VariantCancel_Click(object sender, RoutedEventArgs e)
    {
        VariantOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        RestoreListFocus();
    }

    private void VariantConfirm_Click(object sender, RoutedEventArgs e) => ConfirmVariant();

    private void ConfirmVariant()
    {
        if (_pendingVariantItem == null) return;
        AddToCart(_pendingVariantItem, _selectedVariant);
        VariantOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        RestoreListFocus();
    }
    private void LooseSale_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement fe || fe.Tag is not MenuItemModel item) return;
        if (!item.ShowLoose) return;
        var pick = LooseSale.Ask(Window.GetWindow(this), item.ShownName,
            item.LooseSalePrice, item.LooseUnit);
        if (pick == null) return;
        AddLooseLine(item, pick);
    }

    private void AddLooseLine(MenuItemModel item, LoosePick pick)
    {
        // Loose lines get the same service-mode price raise as tile lines.
        _cart.Add(ServiceMode.RaiseLine(LooseSale.MakeLine(item, pick), OrderKind()));
        RefreshCart();
        FocusSearch();
    }

    private void CartLoose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: CartLine line }) return;
        var menu = PosStore.Current.Menu.FirstOrDefault(m => m.Id == line.ItemId);
        // Rate precedence is the menu's loose price if set, then the rate already on the line,
        // then the menu item's price, and finally 0 when the item is gone from the menu.
        var rate = menu is { LoosePrice: > 0 } ? menu.LoosePrice
            : line.LooseRate > 0 ? line.LooseRate : menu?.Price ?? 0m;
        var unit = !string.IsNullOrWhiteSpace(menu?.LooseUnit) ? menu!.LooseUnit : line.LooseUnit;
        // Falls back to the line's button label when neither the menu nor the line has a unit.
        if (string.IsNullOrWhiteSpace(unit)) unit = line.LooseButton;
        var current = !string.IsNullOrWhiteSpace(line.LooseUnit) ? line.LooseUnit : unit;
        var pick = LooseSale.Ask(Window.GetWindow(this), line.Name, rate, unit, current);
        if (pick == null) return;
        // The line is looked up again after the dialog. If it is no longer in the cart, the pick
        // is discarded instead of inserted.
        var at = _cart.IndexOf(line);
        if (at < 0) return;
        // The line is replaced in place, so its position on the bill is kept, and it is re-raised
        // for the current order type.
        _cart[at] = ServiceMode.RaiseLine(LooseSale.Apply(line, menu, pick), OrderKind());
        RefreshCart();
    }
    // Item selector with a neutral internal key (the
    // "one of several" template). Lines with the same key stack; differently
    // worded captions stay separate lines on the bill.
    private void AddLiveLine(MenuItemModel item)
    {
        var chosen = LiveItemBox.Ask(Window.GetWindow(this), item);
        if (chosen == null) return;
        var caption = LiveItemBox.Caption(item.ShownName, chosen);
        // The caption is part of the key. For item 12 with caption "Kaju", the key is
        // "12|live|Kaju", and a differently worded caption makes a separate line.
        var key = item.Id + "|live|" + caption;
        // Loose-weight lines (LooseQty > 0) never stack. A repeat pick of the same caption only
        // bumps a plain line.
        var existing = _cart.FirstOrDefault(c => c.Key == key && c.LooseQty <= 0);
        if (existing != null) existing.Qty++;
        else _cart.Add(new CartLine { Key = key, ItemId = item.Id, Name = caption,
                                      Price = ModePrice(item.Price), Qty = 1 });
        RefreshCart();
        FocusSearch();
    }

    // "Curated From Menu": the manager pins specific items to a Free Choice
    // tile. Billing offers exactly those, adds each at the pick's price and
    // records which was given. Genuinely free = priced 0.
    private void AddLiveComboLine(MenuItemModel item)
    {
        var pick = LiveComboBox.Ask(Window.GetWindow(this), item, PosStore.Current.Menu);
        if (pick == null) return;
        // The pick's own key decides stacking, so the same sweet picked twice raises Qty while a
        // different sweet adds a new line.
        var existing = _cart.FirstOrDefault(c => c.Key == pick.Key && c.LooseQty <= 0);
        if (existing != null) existing.Qty++;
        else _cart.Add(new CartLine { Key = pick.Key, ItemId = item.Id, Name = pick.Caption,
                                      Price = ModePrice(pick.Price), Qty = 1 });
        RefreshCart();
        FocusSearch();
    }

    private void AddComboLine(MenuItemModel item)
    {
        // Combos stack like any other tile — and a combo is DISPATCHED, not
        // held as stock, so adding as many as the customer ordered always works.
        var key = item.Id.ToString();
        var line = _cart.FirstOrDefault(c => c.Key == key && c.LooseQty <= 0);
        if (line != null) line.Qty++;
        else _cart.Add(new CartLine { Key = key, ItemId = item.Id, Name = item.ShownName,
                                      Price = ModePrice(item.Price), Qty = 1 });
        RefreshCart();
        FocusSearch();
    }

    /// <summary>The tile price shoppers pay depends on how the order is served.</summary>
    private decimal ModePrice(decimal price) => ServiceMode.Raised(OrderKind(), price);

    private string OrderKind()
    {
        if (TabDelivery?.IsChecked == true) return "delivery";
        if (TabPickup?.IsChecked == true) return "pickup";
        return "dine_in";
    }

    private void OrderType_Checked(object sender, RoutedEventArgs e)
    {
        // Toggling a radio re-raises Checked — ignore it until the view is wired
        // and the cart is real.
        if (!_uiReady) return;
        // The cart is re-priced only when the fee changed. Toggling between modes with no fee
        // difference skips the rebuild.
        if (FinishServiceMode()) RefreshCart();
    }

    /// <summary>Applies a service-mode change: Delivery/Pickup carry the
    /// branch's fixed charge when no fee is set yet, leaving such a mode drops
    /// the fee it added. Returns whether the fee changed, so a caller can
    /// refresh the totals.</summary>
    private bool FinishServiceMode()
    {
        var kind = OrderKind();
        var before = _delivery;
        // Leaving a fee-bearing mode must not strand the previous fee (Delivery's
        // Rs 20 left on a Dine In bill).
        if (_serviceChargeOn && !ServiceMode.IsService(kind))
        {
            _delivery = 0m;
            _serviceChargeOn = false;
        }
        else if (ServiceMode.IsService(kind) && _delivery <= 0)
        {
            // A fee is added only for an order still being built. Once the last order is paid,
            // printed or cancelled, or already carries its own charge, switching mode leaves that
            // amount alone.
            var reprint = _lastOrder?.Status is "paid" or "printed" or "cancelled";
            if (!reprint && (_lastOrder == null || _lastOrder.DeliveryCharge <= 0))
            {
                var fee = ServiceMode.Charge(kind);
                if (fee > 0) { _delivery = fee; _serviceChargeOn = true; }
            }
        }
        ShowAddressChrome();
        FillServiceAddress();
        FillCashOnDelivery();
        // Compares the fee before and after, so callers refresh totals only when the charge
        // actually moved.
        return _delivery != before;
    }

    private void ShowAddressChrome()
    {
        var delivery = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
        if (AddressToggleRow != null)
            AddressToggleRow.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
        if (CashOnDeliveryBox == null) return;
        CashOnDeliveryBox.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
        // Leaving Delivery always unticks cash-on-delivery, so a hidden box never stays checked.
        if (!delivery) CashOnDeliveryBox.IsChecked = false;
    }
}
