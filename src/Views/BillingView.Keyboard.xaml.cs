/*
 * Keyboard and mouse navigation for the billing screen. It moves focus between the live-search
 * suggestions, the category navigation, the favourites and category item grids, and the cart, and
 * it routes keys for the variant, discount, edit and note overlays. Each item grid is treated as
 * rows with a fixed column count, and at an edge focus passes to a neighbouring region. Every
 * focus move goes through FocusListIndex, which waits until the dispatcher reaches Loaded priority
 * before selecting and focusing, so that containers exist after a refresh. RememberFromItem
 * records a list, an item and an index, and RestoreListFocus later returns focus there or falls
 * back to search.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class BillingView : UserControl
{
    // Highlights the current live-search suggestion and syncs the menu grids to it.
    private void HighlightSuggest()
    {
        // A negative or stale index, for example after _menuMatches shrinks, makes this a no-op
        // instead of throwing on the indexer.
        if (_suggestIndex < 0 || _suggestIndex >= _menuMatches.Count)
            return;

        // The suggestion list can lag behind _menuMatches after a refresh, so check its
        // own count too.
        if (_suggestIndex >= MenuSuggestList.Items.Count)
            return;

        // The list selection and scroll come first, then the grids are synced, which may change
        // the selected category.
        MenuSuggestList.SelectedIndex = _suggestIndex;
        SafeScrollIntoView(MenuSuggestList, MenuSuggestList.Items[_suggestIndex]);
        SyncFromMatch(_menuMatches[_suggestIndex]);
    }

    // Keeps the menu card grids in sync with whatever the suggestion cursor lands on as the
    // user searches.
    private void SyncFromMatch(SuggestItem match)
    {
        if (match == null) return;

        // The flag stays raised for the whole sync. The finally block resets it even on the early
        // return below or if SelectCategory throws.
        _syncingCat = true;
        try
        {
            // Category suggestions carry the category Id directly. Item suggestions hold the
            // numeric menu item Id as a string, so a non-numeric Id syncs nothing.
            if (match.IsCategory)
            {
                var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == match.Id);
                if (cat != null) SelectCategory(cat);
            }
            else if (int.TryParse(match.Id, out int itemId))
            {
                var item = PosStore.Current.Menu.FirstOrDefault(i => i.Id == itemId);
                if (item == null) return;
                var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == item.CategoryId);
                if (cat != null) SelectCategory(cat);

                // The item is selected only if SelectCategory left it among CatItemsGrid's items.
                if (CatItemsGrid.Items.Contains(item))
                {
                    CatItemsGrid.SelectedItem = item;
                    SafeScrollIntoView(CatItemsGrid, item);
                }
            }
        }
        finally
        {
            _syncingCat = false;
        }
    }

    // Index of the shown category inside CatNavList; -1 if none.
    private int ShownCategoryIndex()
    {
        // This is a linear scan that compares each category's Id with _activeCat. Non-category
        // entries are skipped.
        for (int i = 0; i < CatNavList.Items.Count; i++)
        {
            if (CatNavList.Items[i] is MenuCategory c && c.Id == _activeCat) return i;
        }
        return -1;
    }

    private void EnterCatNav()
    {
        MenuPopup.IsOpen = false;
        // In the pickup zone the category is chosen from the CatSelect combo box instead of the
        // nav list, so its drop-down is opened.
        if (IsPickupZone())
        {
            CatSelect.Focus();
            CatSelect.IsDropDownOpen = true;
            return;
        }
        if (CatNavList.Items.Count == 0) return;
        int i = ShownCategoryIndex();
        // When no category is shown, focus falls back to the first entry.
        FocusListIndex(CatNavList, i < 0 ? 0 : i);
    }

    private void EnterCatItems()
    {
        MenuPopup.IsOpen = false;
        // An empty item grid sends focus to category nav, so focus is never left on an empty list.
        if (CatItemsGrid.Items.Count == 0)
        {
            EnterCatNav();
            return;
        }
        // Focus the highlighted card (SelectedIndex), not always the first one.
        FocusListIndex(CatItemsGrid, CatItemsGrid.SelectedIndex < 0 ? 0 : CatItemsGrid.SelectedIndex);
    }

    // Moves keyboard focus onto the Favourites grid. Falls back to the category grid when
    // Favourites isn't usable (hidden, or empty).
    private void EnterFavGrid()
    {
        MenuPopup.IsOpen = false;
        if (FavSection.Visibility == Visibility.Visible && FavGrid.Items.Count > 0)
        {
            FocusListIndex(FavGrid, FavGrid.SelectedIndex < 0 ? 0 : FavGrid.SelectedIndex);
            return;
        }
        EnterCatItems();
    }

    private void EnterCart()
    {
        MenuPopup.IsOpen = false;
        // FocusListIndex does nothing on an empty list, so the empty cart is focused directly.
        if (_cart.Count == 0)
        {
            CartList.Focus();
            return;
        }

        FocusListIndex(CartList, CartList.SelectedIndex < 0 ? 0 : CartList.SelectedIndex);
    }

    // Clicking anywhere outside the live suggestion dropdown closes it; a click on the
    // search box itself keeps it open.
    private void BillingView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject dep) return;
        // Clicks inside the popup's content are ignored, so a suggestion can be picked without the
        // popup closing first.
        if (MenuPopup.IsOpen && !IsInPopup(dep, MenuPopup) && dep != MenuSearchBox)
            MenuPopup.IsOpen = false;
    }

    // Walks up from the source (visual tree, else logical tree) looking for the popup's child.
    private static bool IsInPopup(DependencyObject source, Popup popup)
    {
        var child = popup.Child;
        if (child == null) return false;
        // ParentOf picks the tree for each node, so the walk continues through non-visual elements
        // such as text content.
        for (DependencyObject? node = source; node != null; node = ParentOf(node))
        {
            if (ReferenceEquals(node, child)) return true;
        }
        return false;
    }

    private void BillingView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // While the variant overlay is shown it takes every key. The other overlays react only
            // to Escape.
            if (VariantOverlay.Visibility == Visibility.Visible)
            {
                HandleVariantKeys(e);
                return;
            }

            // Escape closes the discount or edit dialog.
            if (DiscOverlay.Visibility == Visibility.Visible && e.Key == Key.Escape)
            {
                e.Handled = true;
                DiscCancel_Click(sender, e);
                return;
            }

            // The discount check runs first, so if both overlays are visible, Escape cancels only
            // the discount.
            if (EditOverlay.Visibility == Visibility.Visible && e.Key == Key.Escape)
            {
                e.Handled = true;
                EditCancel_Click(sender, e);
            }
        }
        catch
        {
            // Don't let anything escape into WPF's Enter/Escape handling.
            e.Handled = true;
        }
    }

    private void HandleVariantKeys(KeyEventArgs e)
    {
        var buttons = VariantList.Items.OfType<Button>().ToList();
        if (buttons.Count == 0) return;

        // When no button has focus, FindIndex gives -1, which is clamped to 0. With three buttons
        // and none focused, Down focuses buttons[1], Up focuses buttons[2] and Enter picks
        // buttons[0].
        int current = Math.Max(0, buttons.FindIndex(b => b.IsKeyboardFocusWithin));

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            // The index wraps around: with three buttons, Down from index 2 goes to 0.
            buttons[(current + 1) % buttons.Count].Focus();
            return;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            // Adding Count keeps the operand non-negative. From index 0 with three buttons, (0 - 1
            // + 3) % 3 = 2, the last button.
            buttons[(current - 1 + buttons.Count) % buttons.Count].Focus();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // A button whose Tag isn't a MenuVariant swallows Enter and does nothing.
            if (buttons[current].Tag is MenuVariant v)
            {
                _selectedVariant = v;
                ConfirmVariant();
            }
            return;
        }

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            VariantCancel_Click(this, e);
        }
    }

    private void FavGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        MenuCardMouseUp(FavGrid, e);
    }

    private void CatItemsGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        MenuCardMouseUp(CatItemsGrid, e);
    }

    // A click on a card's own item button is handled by that button; any other click on
    // a card adds the selected item.
    private void MenuCardMouseUp(ListBox list, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject dep)
        {
            var button = FindParent<Button>(dep);
            // Returning here stops one click from adding the item twice.
            if (button != null && button.Tag is MenuItemModel) return;
        }

        if (list.SelectedItem is MenuItemModel item)
            RequestAdd(item);
    }

    private void FavGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        HandleMenuGridKeys(FavGrid, e, true);
    }

    private void CatItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        HandleMenuGridKeys(CatItemsGrid, e, false);
    }

    private void HandleMenuGridKeys(ListBox list, KeyEventArgs e, bool fromFav)
    {
        try
        {
            int count = list.Items.Count;
            if (count == 0) return;

            // The column count assumes 120-pixel cards, except in the pickup zone, which uses a
            // fixed 4. For example, a width of 500 gives 4 columns, and any width under 120 gives
            // 1.
            int columns = IsPickupZone() ? 4 : Math.Max(1, (int)(list.ActualWidth / 120d));
            // Clamping treats "no selection" (-1) as the first card.
            int index = Math.Clamp(list.SelectedIndex, 0, count - 1);

            if (e.Key == Key.Enter && list.SelectedItem is MenuItemModel item)
            {
                e.Handled = true;
                RequestAdd(item);
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                FocusSearch();
            }
            else if (e.Key == Key.Right)
            {
                e.Handled = true;
                // Right leaves for the cart at the last column of a row or on the last card. With
                // 4 columns, index 3 goes to the cart because (3 + 1) % 4 == 0; so does index 5
                // when the count is 6.
                if ((index + 1) % columns == 0 || index == count - 1)
                    EnterCart();
                else
                    FocusListIndex(list, index + 1);
            }
            else if (e.Key == Key.Left)
            {
                e.Handled = true;
                // Left from the first column goes to category nav.
                if (index % columns == 0)
                    EnterCatNav();
                else
                    FocusListIndex(list, index - 1);
            }
            else if (e.Key == Key.Down)
            {
                e.Handled = true;
                // Down past the last row moves from favourites into the category grid. In the
                // category grid the key is still handled but focus stays put.
                if (index + columns < count)
                    FocusListIndex(list, index + columns);
                else if (fromFav)
                    EnterCatItems();
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
                // Up from the top row goes to search from favourites, or from the category grid
                // when favourites is hidden. Otherwise it goes up into favourites.
                if (index < columns)
                {
                    if (fromFav || FavSection.Visibility != Visibility.Visible)
                        FocusSearch();
                    else
                        EnterFavGrid();
                }
                else
                {
                    FocusListIndex(list, index - columns);
                }
            }
        }
        catch
        {
            // Any failure while navigating is swallowed, and focus returns to search.
            e.Handled = true;
            FocusSearch();
        }
    }

    private void CartList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (e.Key is Key.Escape or Key.Left)
            {
                e.Handled = true;
                FocusSearch();
                return;
            }

            // The remaining keys need a selected line. Without one they pass through unhandled.
            if (CartList.SelectedItem is not CartLine line) return;
            int index = CartList.SelectedIndex;

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                OpenNote(line);
            }
            else if (e.Key is Key.Add or Key.OemPlus)
            {
                e.Handled = true;
                // RefreshCart runs after each change, and the same index is then refocused so
                // keyboard editing can continue on that line.
                line.Qty++;
                RefreshCart();
                FocusListIndex(CartList, index);
            }
            else if (e.Key is Key.Subtract or Key.OemMinus)
            {
                e.Handled = true;
                line.Qty--;
                // A quantity that reaches zero removes the line. Math.Min then focuses the line
                // that moved into its place, or the new last line: removing index 2 of three
                // focuses index 1. An emptied cart gives -1, and FocusListIndex then does nothing.
                if (line.Qty <= 0)
                {
                    _cart.Remove(line);
                    RefreshCart();
                    FocusListIndex(CartList, Math.Min(index, _cart.Count - 1));
                }
                else
                {
                    RefreshCart();
                    FocusListIndex(CartList, index);
                }
            }
            else if (e.Key is Key.Back or Key.Delete)
            {
                e.Handled = true;
                _cart.Remove(line);
                RefreshCart();
                FocusListIndex(CartList, Math.Min(index, _cart.Count - 1));
            }
        }
        catch
        {
            e.Handled = true;
            FocusSearch();
        }
    }

    private void CustNameBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Tab goes back to search instead of following the default tab order.
        if (e.Key == Key.Tab && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            FocusSearch();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CustPhoneBox.Focus();
        }
    }

    private void CustPhoneBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            FocusSearch();
        }
    }

    private void NoteInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            NoteCancel_Click(sender, e);
            return;
        }

        // Shift+Enter is not handled here, so it passes through to the note text box.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            NoteSave_Click(sender, e);
        }
    }

    // Remembers which list and item focus came from, so focus can go back there
    // afterwards instead of to search.
    private void RememberFromItem(object item)
    {
        // The list holding keyboard focus takes precedence. Item membership decides only when none
        // of the three lists has focus.
        if (CatItemsGrid.IsKeyboardFocusWithin)
            _resumeList = CatItemsGrid;
        else if (FavGrid.IsKeyboardFocusWithin)
            _resumeList = FavGrid;
        else if (CartList.IsKeyboardFocusWithin)
            _resumeList = CartList;
        else if (item is MenuItemModel catItem && CatItemsGrid.Items.Contains(catItem))
            _resumeList = CatItemsGrid;
        else if (item is MenuItemModel favItem && FavGrid.Items.Contains(favItem))
            _resumeList = FavGrid;
        else if (item is CartLine)
            _resumeList = CartList;
        else
            _resumeList = null;

        _resumeItem = item;
        // The index comes from the item's position when the list still holds it. Otherwise it is
        // the list's current selection, or -1 when there is no list.
        if (_resumeList != null && item != null && _resumeList.Items.Contains(item))
        {
            _resumeIndex = _resumeList.Items.IndexOf(item);
            return;
        }
        _resumeIndex = _resumeList?.SelectedIndex ?? -1;
    }

    private void RestoreListFocus()
    {
        if (_resumeList == null || _resumeList.Items.Count == 0)
        {
            FocusSearch();
            return;
        }

        int index = _resumeIndex;
        // The item's current position is preferred because the list may have been rebound since it
        // was remembered. The stored index is the fallback, and if that is -1, FocusListIndex does
        // nothing.
        if (_resumeItem != null && _resumeList.Items.Contains(_resumeItem))
            index = _resumeList.Items.IndexOf(_resumeItem);
        FocusListIndex(_resumeList, index);
    }

    private void FocusListIndex(ListBox list, int index)
    {
        // A negative index is ignored, and an index past the end is clamped to the last item.
        if (list.Items.Count == 0 || index < 0) return;
        index = Math.Min(index, list.Items.Count - 1);
        int target = index;

        // The work is deferred to Loaded priority so that pending layout and container generation
        // run first. The count is checked again inside because the items may change before the
        // callback runs.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                if (list.Items.Count == 0) return;
                int i = Math.Clamp(target, 0, list.Items.Count - 1);
                list.SelectedIndex = i;
                // UpdateLayout forces container generation so ContainerFromIndex can return one.
                // If it still returns null, the list itself gets focus.
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromIndex(i) is ListBoxItem container)
                {
                    container.Focus();
                    container.BringIntoView();
                }
                else
                {
                    list.Focus();
                }
            }
            catch
            {
                // Focusing the list again can throw too, so that failure is swallowed as well.
                try { list.Focus(); } catch { }
            }
        }), DispatcherPriority.Loaded);
    }

    private static void BindListIfChanged<T>(ListBox list, IList<T> items)
    {
        // Rebinding only when the contents differ avoids regenerating the item containers when
        // nothing has changed.
        if (SameItems(list.ItemsSource, items)) return;
        list.ItemsSource = items;
    }

    private static bool SameItems<T>(object? source, IList<T> items)
    {
        // A source that isn't an IList<T> of the same count, including null, counts as different.
        // Items are compared with Equals, so types that override it compare by value.
        if (source is not IList<T> current || current.Count != items.Count) return false;
        for (int i = 0; i < items.Count; i++)
        {
            if (!Equals(current[i], items[i])) return false;
        }
        return true;
    }

    private static void SafeScrollIntoView(ListBox list, object? item)
    {
        if (item == null || list.Items.Count == 0) return;
        if (!list.Items.Contains(item)) return;
        try
        {
            // Scrolling happens only once containers are generated. Otherwise, or if
            // ScrollIntoView throws, the call silently does nothing.
            if (list.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                list.ScrollIntoView(item);
        }
        catch
        {
        }
    }

    private static DependencyObject? ParentOf(DependencyObject current)
    {
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements are walked
        // through the logical tree.
        if (current is Visual or Visual3D)
            return VisualTreeHelper.GetParent(current);
        return LogicalTreeHelper.GetParent(current);
    }

    private static T? FindParent<T>(DependencyObject? current) where T : DependencyObject
    {
        // The walk starts with current itself, so a node that is already a T is returned. It
        // returns null when no ancestor matches.
        for (; current != null; current = ParentOf(current))
        {
            if (current is T match) return match;
        }
        return default;
    }
}
