using evvoVik.Data;
using evvoVik.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace evvoVik.Views;

public partial class PointOfSaleView : UserControl
{
    #region Discount modal

    private void DiscCouponClear_Click(object sender, RoutedEventArgs e)
    {
        DiscCoupon.Text = "";
        HideDiscCouponHint();
        DiscCoupon.Focus();
    }

    private void DiscCouponApply_Click(object sender, RoutedEventArgs e)
    {
        // Coupons are trimmed and upper-cased before lookup. The box is then rewritten with the
        // normalised code, so what is saved matches what was looked up.
        var code = DiscCoupon.Text.Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            DiscCoupon.Focus();
            return;
        }
        DiscCoupon.Text = code;
        var hit = PosStore.Current.FindDiscountByCoupon(code);
        if (hit is null)
        {
            if (DiscCouponHint is not null)
                DiscCouponHint.Visibility = Visibility.Visible;
            return;
        }
        HideDiscCouponHint();
        // The flag is raised while the scope and row are set from the coupon. Selection handlers
        // that read it then treat this as a programmatic change, not a user edit.
        _syncingDisc = true;
        SelectDiscScope(hit.Id.ToString());
        ShowDiscRow(hit);
        _syncingDisc = false;
    }

    private void DiscSave_Click(object sender, RoutedEventArgs e)
    {
        _discScope = (DiscScope.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _discReason = DiscReason.Text.Trim();
        _discType = DiscTypeFixed.IsChecked == true ? "fixed" : "pct";
        // Unparsable text leaves val at 0. The value is then clamped to at least 0, and
        // percentages to at most 100; fixed amounts have no upper cap.
        decimal.TryParse(DiscValue.Text, out var val);
        if (val < 0) val = 0;
        if (_discType == "pct" && val > 100) val = 100;
        _discValue = val;
        _discManual = true;
        _discCoupon = DiscCoupon.Text.Trim();
        DiscOverlay.Visibility = Visibility.Collapsed;
        RecalcTotal();
    }

    #endregion
    #region Category navigation

    private void SelectCategory(MenuCategory cat, bool closePopup = true)
    {
        if (cat is null) return;
        // Compared before the id is overwritten, so the menu grid repaints only on a real category
        // change.
        var changed = _activeCat != cat.Id;
        _activeCat = cat.Id;
        // Setting SelectedItem below raises the selection-changed handlers. This flag makes them
        // return early instead of re-entering SelectCategory; the finally clears it even on error.
        _syncingCat = true;
        try
        {
            if (!ReferenceEquals(CatNavList.SelectedItem, cat))
                CatNavList.SelectedItem = cat;
            SafeScrollIntoView(CatNavList, cat);
            // In the pickup zone the hidden CatSelect is the live source —
            // keep it pointed at the same category so clicks and Enter agree.
            if (IsPickupZone() && !ReferenceEquals(CatSelect.SelectedItem, cat))
                CatSelect.SelectedItem = cat;
            if (changed) ShowMenuGridNow();
        }
        finally { _syncingCat = false; }
    }

    private void CatNavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _syncingCat || _navigating) return;
        if (CatNavList.SelectedItem is MenuCategory cat)
            SelectCategory(cat);
    }

    // Fallback: combo (pickup zone) adoption.
    private void CatSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiReady || _syncingCat || _navigating) return;
        if (CatSelect.SelectedItem is MenuCategory cat)
            SelectCategory(cat);
    }

    private void CatNavList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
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
        catch
        {
            e.Handled = true;
            FocusSearch();
        }
    }

    #endregion
    #region Edit dialog

    private void EditItem_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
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
        if (string.IsNullOrWhiteSpace(name)) return;
        // A price that won't parse, or a negative one, aborts the save with nothing changed. A
        // price of zero is allowed.
        if (!decimal.TryParse(EditPriceBox.Text, out var price) || price < 0) return;

        var oldName = _editItem.ShownName;
        _editItem.Name = name;
        _editItem.Price = price;
        // Only names are pushed to existing cart lines that still carry the plain item name;
        // composed captions stay. Their prices stay as they were charged.
        foreach (var line in _cart.Where(c => c.ItemId == _editItem.Id && c.Name == oldName)) line.Name = name;

        // The model and cart are updated before the awaited store write, so the screen refreshes
        // after it completes.
        await PosStore.Current.UpdateItemAsync(_editItem);
        EditOverlay.Visibility = Visibility.Collapsed;
        RefreshCategoryList();
        ShowMenuGridNow();
        RefreshCart();
        RestoreListFocus();
    }

    #endregion
    #region Customer fields

    /// <summary>
    /// Named hints mirror the panel: shown only while the box is empty and
    /// unfocused.
    /// </summary>
    private void Hint_TextChanged(object sender, TextChangedEventArgs e)
    {
        PaintCustHints();
        if (IsPayMode) RefreshPayBill(); // keep the live bill in step with edits
    }

    private void CustField_FocusChanged(object sender, RoutedEventArgs e)
    {
        // One handler serves both gaining and losing focus. The routed event tells them apart.
        if (ReferenceEquals(e.RoutedEvent, UIElement.GotFocusEvent))
        {
            // Focus IS the hint answer now — clear instantly, no repaint,
            // so the old text looks deleted the moment the cursor lands.
            if (sender == CustNameBox && CustNameHint is not null)
                CustNameHint.Visibility = Visibility.Collapsed;
            else if (sender == CustPhoneBox && CustPhoneHint is not null)
                CustPhoneHint.Visibility = Visibility.Collapsed;
            else if (sender == CustAddressBox && CustAddressHint is not null)
                CustAddressHint.Visibility = Visibility.Collapsed;
            return; // typed text clears it for real via Hint_TextChanged
        }

        // On losing focus the hint reappears only if the box is still empty.
        PaintCustHints();
        // Leaving the address box is the TAB path back onto the service
        // cards — same intent as clicking them, so the holders survive it.
        if (sender == CustAddressBox) KeepServiceExtras();
    }

    private void PaintCustHints()
    {
        if (CustNameHint is not null && CustNameBox is not null)
            CustNameHint.Visibility = (string.IsNullOrEmpty(CustNameBox.Text) && !CustNameBox.IsKeyboardFocusWithin)
                ? Visibility.Visible : Visibility.Collapsed;
        if (CustPhoneHint is not null && CustPhoneBox is not null)
            CustPhoneHint.Visibility = (string.IsNullOrEmpty(CustPhoneBox.Text) && !CustPhoneBox.IsKeyboardFocusWithin)
                ? Visibility.Visible : Visibility.Collapsed;
        if (CustAddressHint is not null && CustAddressBox is not null)
            CustAddressHint.Visibility = (string.IsNullOrEmpty(CustAddressBox.Text) && !CustAddressBox.IsKeyboardFocusWithin)
                ? Visibility.Visible : Visibility.Collapsed;
    }

    #endregion
    #region Menu suggest

    private void MenuSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // While a menu pick is pending, typing feeds that pick's search. The normal suggest list
        // is skipped entirely.
        if (_menuPick is not null) { SearchPickedMenu(); return; }
        if (!_uiReady) return;
        ScheduleMenuGrid();
        var q = MenuSearchBox.Text.Trim();
        _menuMatches.Clear();
        if (q.Length == 0)
        {
            MenuPopup.IsOpen = false;
            _suggestIndex = 0;                          // no selection to lose
            MenuSuggestList.ItemsSource = null;
            return;
        }
        // The "all" category is left out of suggestions. Category matches are listed before item
        // matches.
        foreach (var cat in PosStore.Current.Categories.Where(c => c.Id != "all" && c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
            _menuMatches.Add(new SuggestItem { Kind = "category", Id = cat.Id, Name = cat.ShownName, RightText = Loc.T("category_tag") });
        foreach (var i in PosStore.Current.Menu.Where(i => i.IsActive && ItemMatches(i, q)))
            _menuMatches.Add(new SuggestItem { Kind = "item", Id = i.Id.ToString(), Name = i.Code > 0 ? $"{i.CodeText}  {i.ShownName}" : i.ShownName, RightText = $"₹{i.Price:0}" });
        // The list is rebound only when the matches differ, so unchanged results don't rebuild the
        // popup's items while typing.
        BindListIfChanged(MenuSuggestList, _menuMatches.ToList());   // never churn the Button tree while typing
        _suggestIndex = 0;
        if (_menuMatches.Count > 0) MenuSuggestList.SelectedIndex = 0;
        // The popup is never narrower than 220, and it widens to match a wider search box.
        MenuPopup.Width = Math.Max(220, MenuSearchBox.ActualWidth);
        MenuPopup.IsOpen = _menuMatches.Count > 0;
    }

    private void MenuSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Nav is data- (not paint-) driven now, so arrow navigation no
            // longer needs to settle the debounced grid repaint on every key.
            if (_menuGridTimer.IsEnabled) ShowMenuGridNow();
            // Tab (without Shift) closes the suggest dropdown and hands the
            // cursor to the customer panel.
            if (e.Key == Key.Tab && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                MenuPopup.IsOpen = false;
                CustNameBox.Focus();
                return;
            }
            // Left from the head of the search goes to the category list.
            if (e.Key == Key.Left && MenuSearchBox.CaretIndex == 0 && MenuSearchBox.SelectionLength == 0)
            {
                e.Handled = true;
                EnterCatNav();
                return;
            }
            // Right from the tail end of the search hands the cursor to the cart.
            if (e.Key == Key.Right
                && MenuSearchBox.CaretIndex == MenuSearchBox.Text.Length
                && MenuSearchBox.SelectionLength == 0)
            {
                e.Handled = true;
                EnterCart();
                return;
            }
            // Down with no suggestions open drops into the FAV lane.
            if (e.Key == Key.Down && _menuMatches.Count == 0)
            {
                e.Handled = true;
                EnterFavGrid();
                return;
            }
            // Down/Up move through open suggestions whenever there are any.
            if (e.Key == Key.Down && _menuMatches.Count > 0)
            {
                e.Handled = true;
                // Wraps round. Down from the last suggestion returns to the first.
                _suggestIndex = (_suggestIndex + 1) % _menuMatches.Count;
                HighlightSuggest();
                return;
            }
            if (e.Key == Key.Up && _menuMatches.Count > 0)
            {
                e.Handled = true;
                // Adding Count before the modulo keeps the index from going negative. Example:
                // index 0 with 4 matches gives (0 - 1 + 4) % 4 = 3, the last entry.
                _suggestIndex = (_suggestIndex - 1 + _menuMatches.Count) % _menuMatches.Count;
                HighlightSuggest();
                return;
            }
            // Enter takes the highlighted suggestion.
            if (e.Key == Key.Enter && _menuMatches.Count > 0)
            {
                e.Handled = true;
                // The clamp guards against a stale index after the match list shrank between keys.
                var idx = Math.Clamp(_suggestIndex, 0, _menuMatches.Count - 1);
                ApplySuggest(_menuMatches[idx]);
                return;
            }
            if (e.Key == Key.Escape)
                MenuPopup.IsOpen = false;
        }
        catch
        {
            e.Handled = true;
            FocusSearch();
        }
    }

    private void MenuSuggestList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (MenuSuggestList.SelectedItem is SuggestItem match)
            ApplySuggest(match);
    }

    private void ApplySuggest(SuggestItem? match)
    {
        if (match is null) return;
        if (match.IsCategory)
        {
            var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == match.Id);
            if (cat is not null) SelectCategory(cat, true);
        }
        else if (int.TryParse(match.Id, out var itemId))
        {
            var item = PosStore.Current.Menu.FirstOrDefault(i => i.Id == itemId);
            if (item is not null) RequestAdd(item);
        }
        MenuSearchBox.Text = "";
        MenuPopup.IsOpen = false;
        // Focus stays on the portion dialog when RequestAdd opened it. Otherwise it goes back to
        // search.
        if (VariantOverlay.Visibility != Visibility.Visible) FocusSearch();
    }

    #endregion
    #region Catalog grid

    private async void FavToggle_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // don't trigger the card's add-to-cart
        if (sender is Button { Tag: MenuItemModel item })
        {
            await PosStore.Current.ToggleFavoriteAsync(item);
            // Refresh the grid ONLY — the catalog is untouched.
            // The grid may sit in the repaint debounce right after an add —
            // force it so the heart always shows what was just picked.
            ShowMenuGridNow();
        }
    }

    #endregion
    #region Cart operations

    private void RequestAdd(MenuItemModel item)
    {
        RememberFromItem(item);
        // The order of checks matters. A live combo must be caught before the plain live and combo
        // checks, which it could also satisfy.
        if (item.IsLiveCombo)
        {
            AddLiveComboLine(item);
            return;
        }
        if (item.IsLive)
        {
            AddLiveLine(item);
            return;
        }
        if (item.IsCombo)
        {
            AddComboLine(item);
            return;
        }
        var variants = PortionChoices(item);
        // With exactly one portion it is added directly, and with none the item is added with no
        // portion.
        if (variants.Count > 1)                        // only portioned items show the dialog
        {
            _pendingVariantItem = item;
            _selectedVariant = variants[0];
            VariantItemName.Text = item.ShownName;       // label follows the bill language
            VariantList.Items.Clear();
            foreach (var v in variants)                    // name + price ONLY — no add/remove here
            {
                var optionBtn = new Button();
                var grid = new Grid();
                // Named sizes + Both-language title: the bill/KOT names pass
                // through untranslated, so they must read right as shown.
                grid.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(v.BothNames) ? v.DisplayName : v.BothNames, FontWeight = FontWeights.Bold, FontSize = 14 });
                grid.Children.Add(new TextBlock
                {
                    Text       = $"₹{v.Price:0}",
                    FontWeight = FontWeights.ExtraBold,
                    FontSize   = 14,
                    Foreground = (Brush)FindResource("BbGray"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                });
                optionBtn.Content = grid;
                optionBtn.Tag     = v;
                optionBtn.Style   = (Style)FindResource("VariantOption");
                optionBtn.Click  += VariantOption_Click;   // click = select + confirm
                VariantList.Items.Add(optionBtn);
            }
            VariantOverlay.Visibility = Visibility.Visible;
            // Land the cursor on the first portion so Up/Down/Enter work at once.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (VariantList.Items.Count > 0 && VariantList.Items[0] is Button b) b.Focus();
            });
            return;
        }
        // The single-portion case still goes through AddToCart, so it merges with lines added from
        // the dialog.
        AddToCart(item, variants.Count == 1 ? variants[0] : null);  // single portion added directly
    }

    // The portions offered for sale; a single one adds without asking.
    private static List<MenuVariant> PortionChoices(MenuItemModel item) => MenuVariant.ForSale(item.Variants);

    // White brush for the variant option Border.
    private static System.Windows.Media.SolidColorBrush BrushesWhite()
        => new(System.Windows.Media.Colors.White);

    private void VariantOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MenuVariant v }) return;
        _selectedVariant = v;
        ConfirmVariant();                                 // one press = added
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
        if (_pendingVariantItem is null) return;
        // The dialog path leaves focus to RestoreListFocus below rather than jumping to search.
        AddToCart(_pendingVariantItem, _selectedVariant, returnToSearch: false);
        VariantOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        RestoreListFocus();                                // next item is one Tab away
    }

    // ── Loose sale ────────────────────────────────────────────────
    // Per-item prompt with the item's loose rate and unit as defaults.

    private void LooseSale_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true; // the card's add-to-cart must not also fire
        if (sender is not FrameworkElement { Tag: MenuItemModel item } || !item.ShowLoose) return;
        var pick = LooseSale.Ask(Window.GetWindow(this), item.ShownName, item.LooseSalePrice, item.LooseUnit);
        if (pick is not null) AddLooseLine(item, pick);
    }

    private void AddLooseLine(MenuItemModel item, LoosePick pick)
    {
        _cart.Add(ServiceMode.RaiseLine(LooseSale.MakeLine(item, pick), OrderKind()));
        RefreshCart();
        FocusSearch();
    }

    /// <summary>
    /// Per-line pencil: relabel (e.g. "1.5 PLATE"), change the portion, or
    /// switch LOOSE ↔ PER PIECE — a relabel re-asks the same way the sale
    /// button does, with the line's own portion/label as the default.
    /// </summary>
    private void CartLoose_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not FrameworkElement { Tag: CartLine line }) return;
        var item = PosStore.Current.Menu.FirstOrDefault(m => m.Id == line.ItemId);
        // The rate is chosen in order: the item's loose price, then the line's stored loose rate,
        // then the item's price. It is 0 when the item no longer exists.
        var basePrice = item is not null && item.LoosePrice > 0 ? item.LoosePrice
                      : line.LooseRate > 0 ? line.LooseRate
                      : item?.Price ?? 0;
        // carry the line's unit even after the item's loose sale is off
        var unit = !string.IsNullOrWhiteSpace(item?.LooseUnit) ? item.LooseUnit : line.LooseUnit;
        // The loose button label is the last fallback when neither the item nor the line has a
        // unit.
        if (string.IsNullOrWhiteSpace(unit)) unit = line.LooseButton;
        var fallback = !string.IsNullOrWhiteSpace(line.LooseUnit) ? line.LooseUnit : unit;
        var pick = LooseSale.Ask(Window.GetWindow(this), line.Name, basePrice, unit, fallback);
        if (pick is null) return;
        var i = _cart.IndexOf(line);
        // The line may have left the cart while the prompt was open. Then nothing is replaced.
        if (i < 0) return;
        // The relabelled line takes the old line's place in the cart.
        _cart[i] = ServiceMode.RaiseLine(LooseSale.Apply(line, item, pick), OrderKind());
        RefreshCart();
    }

    private void AddLiveLine(MenuItemModel item)
    {
        var lines = LiveItemBox.Ask(Window.GetWindow(this), item);
        if (lines is null) return;                      // Cancel / Esc
        // one open line per item & combination: picking the same
        // combination again just bumps qty
        var title = LiveItemBox.Caption(item.ShownName, lines);
        // The key joins the item id with the caption, so picking the same live combination again
        // finds this line and bumps its qty. A different combination gets its own line.
        var key = $"{item.Id}|live|{title}";
        // Loose lines (LooseQty > 0) never absorb another add. A repeat pick of the same key
        // starts a plain line beside them, so weighed and counted sales stay apart.
        var line = _cart.FirstOrDefault(c => c.Key == key && c.LooseQty <= 0);
        if (line is not null) line.Qty++;
        else _cart.Add(new CartLine { Key = key, ItemId = item.Id, Name = title,
                                      Price = ModePrice(item.Price), Qty = 1 });
        RefreshCart();
        FocusSearch();
    }

    private void AddLiveComboLine(MenuItemModel item)
    {
        var pick = LiveComboBox.Ask(Window.GetWindow(this), item, PosStore.Current.Menu);
        if (pick is null) return;                       // Cancel / Esc
        var line = _cart.FirstOrDefault(c => c.Key == pick.Key && c.LooseQty <= 0);
        if (line is not null) line.Qty++;
        else _cart.Add(new CartLine { Key = pick.Key, ItemId = item.Id,
                                      Name = pick.Caption, Price = ModePrice(pick.Price), Qty = 1 });
        RefreshCart();
        FocusSearch();
    }

    private void AddComboLine(MenuItemModel item)
    {
        var price = item.Price;
        var key   = $"{item.Id}";                       // the grouping key stays bare
        var line  = _cart.FirstOrDefault(c => c.Key == key && c.LooseQty <= 0);
        if (line is not null) line.Qty++;
        else _cart.Add(new CartLine { Key = key, ItemId = item.Id, Name = item.ShownName,
                                      Price = ModePrice(price), Qty = 1 });
        RefreshCart();
        FocusSearch();
    }

    /// <summary>
    /// Every new line's price passes through the current order kind's raise. Lines already in the
    /// cart keep the price they were added at.
    /// </summary>
    private decimal ModePrice(decimal price) => ServiceMode.Raised(OrderKind(), price);

    private void AddToCart(MenuItemModel item, MenuVariant? variant, bool returnToSearch = true)
    {
        // The passed portion is swapped for the item's own variant with the same id, or else the
        // same name. So a portion from search or the dialog lands on the line the cart already
        // holds.
        variant = ResolveVariant(item, variant);
        var vid = variant?.Id ?? "";
        var vname = variant?.DisplayName ?? "";
        // One open line per dish+portion, no matter the call path (portion
        // dialog, direct single portion, search ⏎). Normal and LOOSE stay
        // separate lines so "with/without loose" remains visible in the cart.
        var key = variant is null ? $"{item.Id}" : $"{item.Id}:{vid}:{vname}";
        var line = _cart.FirstOrDefault(c => c.Key == key && c.LooseQty <= 0);
        if (line is not null) { line.Qty++; }
        else _cart.Add(new CartLine
        {
            Key = key,
            ItemId = item.Id, VariantId = vid, Name = item.ShownName, VariantName = vname,
            Price = ModePrice(variant?.Price ?? item.Price), Qty = 1,
            LooseButton = item.ShowLoose ? item.LooseLabel : "",   // loose-sale items carry their label
        });
        RefreshCart();
        if (returnToSearch) FocusSearch();                 // ready for the next item
    }

    /// <summary>Lines to send to the kitchen: on a DRAFT that is the whole
    /// cart (first Send), on an active bill only what changed since the last
    /// confirm — two new items go as two KOT-able lines, matching "new order
    /// = new KOT".</summary>
    private List<CartLine> UnsavedCartLines()
    {
        var lines = new List<CartLine>();
        foreach (var l in _cart)
        {
            // A line with no server id has never been confirmed, so all of it goes. A confirmed
            // line sends only its growth. Example: Qty 5 against SyncedQty 3 sends a copy with Qty
            // 2.
            if (l.ServerLineId == 0) { lines.Add(l); continue; }
            var d = l.Qty - l.SyncedQty;
            // Lines whose qty fell or stayed the same since the last confirm add nothing here.
            // Only increases reach the kitchen list.
            if (d > 0)
                lines.Add(new CartLine
                {
                    Key = l.Key, ItemId = l.ItemId, VariantId = l.VariantId,
                    Name = l.Name, VariantName = l.VariantName, Price = l.Price,
                    Qty = d, Note = l.Note,
                    LooseQty = l.LooseQty, LooseUnit = l.LooseUnit, LooseRate = l.LooseRate,
                });
        }
        return lines;
    }

    private static MenuVariant? ResolveVariant(MenuItemModel item, MenuVariant? variant)
    {
        // With no portion, or an item that lists none, the input comes back unchanged. The caller
        // then keys the line on the bare item id.
        if (variant is null || item.Variants.Count == 0)
            return variant;
        return item.Variants.FirstOrDefault(v =>
                   (!string.IsNullOrEmpty(variant.Id) && v.Id == variant.Id) ||
                   v.Name.Equals(variant.Name, StringComparison.OrdinalIgnoreCase))
               ?? variant;
    }

    private CartLine? LineFrom(object sender)
        => sender is FrameworkElement { Tag: CartLine line } ? line : null;

    private void QtyInc_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Pay mode locks the order: the bill is the contract — use EDIT BILL.
        if (IsPayMode && !_orderEdit) return;
        if (LineFrom(sender) is { } line) { line.Qty++; NoteCartQty(line); RefreshCart(); }
    }

    private void QtyDec_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (IsPayMode && !_orderEdit) return;
        if (LineFrom(sender) is not { } line) return;
        line.Qty--;
        // Dropping to zero or below removes the line, recording the removal first, instead of
        // keeping a zero-qty line.
        if (line.Qty <= 0) { NoteCartRemoval(line); RememberEditedRemoval(line); _cart.Remove(line); }
        else NoteCartQty(line);
        RefreshCart();
    }

    #endregion
}
