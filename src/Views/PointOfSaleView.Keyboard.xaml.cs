/*
 * Handles keyboard and mouse navigation for the point-of-sale screen, moving focus between the
 * favorites grid, the category items grid, the cart list, the search box, the customer fields and
 * the modal overlays. The arrow-key handlers treat each menu ListBox as a row-major grid and hand
 * focus to the neighbouring area at its edges. List focus goes through FocusListIndex, which
 * defers selection and focus to the dispatcher. RememberFromItem stores a list, item and index in
 * _resumeList, _resumeItem and _resumeIndex, and RestoreListFocus later reads them, so it must run
 * first. Most key handlers swallow exceptions by marking the key handled.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class PointOfSaleView : UserControl
{
    /// <summary>
    /// Closes the menu popup, then hands off to category navigation when there are no items;
    /// otherwise it focuses the current selection, or the first card when nothing is selected.
    /// </summary>
    private void EnterCatItems()
    {
        MenuPopup.IsOpen = false;
        if (CatItemsGrid.Items.Count == 0)
        {
            EnterCatNav();
            return;
        }
        FocusListIndex(CatItemsGrid, CatItemsGrid.SelectedIndex < 0 ? 0 : CatItemsGrid.SelectedIndex);
    }

    /// <summary>
    /// Favorites are entered only when the section is visible and has items; otherwise this falls
    /// through to EnterCatItems, which can in turn fall through to category navigation.
    /// </summary>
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

    /// <summary>
    /// An empty cart focuses the ListBox itself, because FocusListIndex does nothing on an empty
    /// list.
    /// </summary>
    private void EnterCart()
    {
        MenuPopup.IsOpen = false;
        if (_cart.Count == 0)
        {
            CartList.Focus();
            return;
        }
        FocusListIndex(CartList, CartList.SelectedIndex < 0 ? 0 : CartList.SelectedIndex);
    }

    /// <summary>
    /// Closes the menu popup when a click lands outside its content, except on the search box, so
    /// clicking back into the search keeps the results open.
    /// </summary>
    private void PointOfSaleView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }
        if (MenuPopup.IsOpen && !IsInPopup(source, MenuPopup) && source != MenuSearchBox)
        {
            MenuPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Walks up from the clicked element through visual or logical parents and compares each one
    /// with the popup's child by reference; a popup with no child can contain nothing.
    /// </summary>
    private static bool IsInPopup(DependencyObject source, Popup popup)
    {
        if (popup.Child == null)
        {
            return false;
        }
        for (DependencyObject? current = source; current != null; current = ParentOf(current))
        {
            if (ReferenceEquals(current, popup.Child))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The variant overlay takes every key, while the discount and edit overlays react only to
    /// Escape and let other keys through unhandled. Any exception marks the key handled so it goes
    /// no further.
    /// </summary>
    private void PointOfSaleView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            if (VariantOverlay.Visibility == Visibility.Visible)
            {
                HandleVariantKeys(e);
                return;
            }
            if (DiscOverlay.Visibility == Visibility.Visible && e.Key == Key.Escape)
            {
                e.Handled = true;
                DiscCancel_Click(sender, e);
                return;
            }
            if (EditOverlay.Visibility == Visibility.Visible && e.Key == Key.Escape)
            {
                e.Handled = true;
                EditCancel_Click(sender, e);
            }
        }
        catch
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only Button items take part. Current is the button holding focus, or 0 when none does, since
    /// FindIndex gives -1. Movement wraps: with 3 buttons, Down from index 2 gives (2+1)%3=0, and
    /// Up from 0 gives (0-1+3)%3=2.
    /// </summary>
    private void HandleVariantKeys(KeyEventArgs e)
    {
        var buttons = VariantList.Items.OfType<Button>().ToList();
        if (buttons.Count == 0) return;
        int current = Math.Max(0, buttons.FindIndex(b => b.IsKeyboardFocusWithin));
        if (e.Key == Key.Down)
        {
            e.Handled = true;
            buttons[(current + 1) % buttons.Count].Focus();
        }
        else if (e.Key == Key.Up)
        {
            e.Handled = true;
            buttons[(current - 1 + buttons.Count) % buttons.Count].Focus();
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter is always consumed, but it confirms only when the focused button's Tag is a
            // MenuVariant.
            if (buttons[current].Tag is MenuVariant variant)
            {
                _selectedVariant = variant;
                ConfirmVariant();
            }
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            VariantCancel_Click(this, e);
        }
    }

    private void FavGrid_MouseUp(object sender, MouseButtonEventArgs e) => MenuCardMouseUp(FavGrid, e);
    private void CatItemsGrid_MouseUp(object sender, MouseButtonEventArgs e) => MenuCardMouseUp(CatItemsGrid, e);

    /// <summary>
    /// A click on a Button tagged with a MenuItemModel returns early and adds nothing; any other
    /// click inside the list adds the selected item.
    /// </summary>
    private void MenuCardMouseUp(ListBox list, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source)
        {
            var button = FindParent<Button>(source);
            if (button?.Tag is MenuItemModel) return;
        }
        if (list.SelectedItem is MenuItemModel item)
        {
            RequestAdd(item);
        }
    }

    private void FavGrid_PreviewKeyDown(object sender, KeyEventArgs e) => HandleMenuGridKeys(FavGrid, e, true);
    private void CatItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e) => HandleMenuGridKeys(CatItemsGrid, e, false);

    /// <summary>
    /// Columns are fixed at 4 in the pickup zone and otherwise come from the width in 120-pixel
    /// cards, at least 1; for example, a width of 500 gives 4. The index is clamped, so no
    /// selection (-1) counts as the first card.
    /// </summary>
    private void HandleMenuGridKeys(ListBox list, KeyEventArgs e, bool fromFav)
    {
        try
        {
            int count = list.Items.Count;
            if (count == 0) return;
            int columns = IsPickupZone()
                ? 4
                : Math.Max(1, (int)(list.ActualWidth / 120));
            int index = Math.Clamp(list.SelectedIndex, 0, count - 1);
            if (e.Key == Key.Enter && list.SelectedItem is MenuItemModel manualItem)
            {
                e.Handled = true;
                RequestAdd(manualItem);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                FocusSearch();
            }
            else if (e.Key == Key.Right)
            {
                e.Handled = true;
                // The last column or the last item leaves for the cart. With 4 columns, index 3
                // gives (3+1)%4==0 and goes to the cart, while index 5 moves to 6.
                if ((index + 1) % columns == 0 || index == count - 1)
                {
                    EnterCart();
                } else {
                    FocusListIndex(list, index + 1);
                }
            }
            else if (e.Key == Key.Left)
            {
                e.Handled = true;
                // The first column of any row goes back to the category navigation.
                if (index % columns == 0)
                {
                    EnterCatNav();
                } else {
                    FocusListIndex(list, index - 1);
                }
            }
            else if (e.Key == Key.Down)
            {
                e.Handled = true;
                // With 10 items and 4 columns, Down from index 7 would give 11, which is not below
                // 10; favorites then enter the category grid, while the category grid keeps its
                // focus.
                if (index + columns < count)
                {
                    FocusListIndex(list, index + columns);
                }
                else if (fromFav)
                {
                    EnterCatItems();
                }
            }
            else if (e.Key == Key.Up)
            {
                e.Handled = true;
                // On the top row, favorites, or a category grid with hidden favorites, go up to
                // search; a category grid with visible favorites goes up into them.
                if (index < columns)
                {
                    if (fromFav || FavSection.Visibility != Visibility.Visible)
                    {
                        FocusSearch();
                    }
                    else
                    {
                        EnterFavGrid();
                    }
                }
                else
                {
                    FocusListIndex(list, index - columns);
                }
            }
        }
        catch
        {
            // Any failure during navigation consumes the key and sends focus back to the search
            // box.
            e.Handled = true;
            FocusSearch();
        }
    }

    private void CartList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        try
        {
            // Escape and Left leave the cart even when no line is selected; every other key needs
            // a selected CartLine.
            if (e.Key == Key.Escape || e.Key == Key.Left)
            {
                e.Handled = true;
                FocusSearch();
                return;
            }

            if (CartList.SelectedItem is not CartLine line)
            {
                return;
            }

            // The index is captured before RefreshCart so that focus can go back to the same
            // position afterwards.
            int index = CartList.SelectedIndex;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                OpenNote(line);
            }
            else if (e.Key == Key.OemPlus || e.Key == Key.Add)
            {
                e.Handled = true;
                line.Qty++;
                RefreshCart();
                FocusListIndex(CartList, index);
            }
            else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
            {
                e.Handled = true;
                // In pay mode without order editing, minus and delete are consumed but change
                // nothing, while plus can still raise the quantity.
                if (IsPayMode && !_orderEdit)
                {
                    return;
                }
                line.Qty--;
                // A quantity that reaches zero removes the line. RememberEditedRemoval runs before
                // the removal, and focus clamps to the new last line: removing index 2 of 3 lines
                // gives Min(2,1)=1, and removing the only line gives -1, which FocusListIndex
                // ignores.
                if (line.Qty <= 0)
                {
                    RememberEditedRemoval(line);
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
            else if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                e.Handled = true;
                if (IsPayMode && !_orderEdit)
                {
                    return;
                }
                RememberEditedRemoval(line);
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
        // Shift+Tab goes back to search, and Enter moves on to the phone field; from the phone
        // field, Enter returns to search.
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
        }
        else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            NoteSave_Click(sender, e);
        }
    }

    /// <summary>
    /// The list is picked first by which list holds keyboard focus, then by which menu list
    /// contains the item, then by whether the item is a CartLine. The index is the item's position
    /// when it is found, otherwise the list's selected index, and -1 when there is no list.
    /// </summary>
    private void RememberFromItem(object? item)
    {
        if (CatItemsGrid.IsKeyboardFocusWithin)
        {
            _resumeList = CatItemsGrid;
        } else if (FavGrid.IsKeyboardFocusWithin)
        {
            _resumeList = FavGrid;
        } else if (CartList.IsKeyboardFocusWithin)
        {
            _resumeList = CartList;
        } else if (item is MenuItemModel menuItem && CatItemsGrid.Items.Contains(menuItem))
        {
            _resumeList = CatItemsGrid;
        } else if (item is MenuItemModel favItem && FavGrid.Items.Contains(favItem))
        {
            _resumeList = FavGrid;
        } else if (item is CartLine)
        {
            _resumeList = CartList;
        } else
        {
            _resumeList = null;
        }
        _resumeItem = item;
        if (_resumeList != null && item != null && _resumeList.Items.Contains(item))
        {
            _resumeIndex = _resumeList.Items.IndexOf(item);
        }
        else
        {
            _resumeIndex = _resumeList?.SelectedIndex ?? -1;
        }
    }

    /// <summary>
    /// The remembered item's current position wins over the stored index, since the list may have
    /// changed in the meantime. No list, or an empty one, falls back to search.
    /// </summary>
    private void RestoreListFocus()
    {
        if (_resumeList == null || _resumeList.Items.Count == 0)
        {
            FocusSearch();
            return;
        }
        int index = _resumeIndex;
        if (_resumeItem != null && _resumeList.Items.Contains(_resumeItem))
        {
            index = _resumeList.Items.IndexOf(_resumeItem);
        }
        FocusListIndex(_resumeList, index);
    }

    /// <summary>Selects and focuses an item in a list, clamped to range. Deferred to the dispatcher.</summary>
    private void FocusListIndex(ListBox list, int index)
    {
        if (list.Items.Count == 0 || index < 0)
        {
            return;
        }
        // The target is clamped here and again inside the callback, because the item count can
        // change before the dispatcher runs it; a negative index returns at once.
        index = Math.Min(index, list.Items.Count - 1);
        int target = index;
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (list.Items.Count == 0)
                {
                    return;
                }
                int clamped = Math.Clamp(target, 0, list.Items.Count - 1);
                list.SelectedIndex = clamped;
                // UpdateLayout lets the container for the index be generated first. When no
                // ListBoxItem exists, focus goes to the list instead.
                list.UpdateLayout();
                if (list.ItemContainerGenerator.ContainerFromIndex(clamped) is ListBoxItem container)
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
                try
                {
                    list.Focus();
                }
                catch
                {
                    // UI still settling — ignore.
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Skips reassigning ItemsSource when the same elements are already bound in the same order,
    /// because reassigning regenerates the item containers.
    /// </summary>
    private static void BindListIfChanged<T>(ListBox list, IList<T> items)
    {
        if (SameItems(list.ItemsSource, items))
        {
            return;
        }
        list.ItemsSource = items;
    }

    /// <summary>
    /// A source that is not an IList&lt;T&gt;, null included, or that has a different count, is
    /// never treated as the same. Otherwise the elements are compared in order with Equals.
    /// </summary>
    private static bool SameItems<T>(object? source, IList<T> items)
    {
        if (source is not IList<T> current || current.Count != items.Count)
        {
            return false;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (!Equals(current[i], items[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Scrolls only to an item that is in the list, and only once the item containers are
    /// generated; in every other case nothing happens.
    /// </summary>
    private static void SafeScrollIntoView(ListBox list, object? item)
    {
        if (item == null || list.Items.Count == 0)
        {
            return;
        }
        if (!list.Items.Contains(item))
        {
            return;
        }
        try
        {
            if (list.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
            {
                list.ScrollIntoView(item);
            }
        }
        catch
        {
            // Generator mid-update — ignore.
        }
    }

    /// <summary>
    /// Uses the visual parent for Visual and Visual3D elements and the logical parent for
    /// everything else, because VisualTreeHelper.GetParent throws for elements that are not
    /// visuals.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject current)
    {
        return current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);
    }

    /// <summary>
    /// The starting element itself is checked first, and the walk gives null when no ancestor is of
    /// type T.
    /// </summary>
    private static T? FindParent<T>(DependencyObject current) where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T match)
            {
                return match;
            }
            current = ParentOf(current);
        }
        return null;
    }
}
