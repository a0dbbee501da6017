/*
 * Runs the cart side of the billing screen. Menu items go into the in-memory `_cart` list of
 * `CartLine`, where quantities and notes are edited. Cuts to lines already saved (those with a
 * nonzero `ServerLineId`) are tracked in `_keptOff` and `_keptQty` until the cart is written back.
 * The KOT buttons first try a removed-lines KOT, then an update KOT, and fall back to
 * `SaveBillAsync`; save, split, hold, print, pay, reopen and cancel hand `_table` and the cart to
 * `PosStore`, and most of them then raise `CloseRequested`. Delivery address and cash-on-delivery
 * are kept per order id in `SqliteStore`, and `_codShownFor` records which order's flag is already
 * on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;
using Press = System.Windows.Controls.Primitives;

namespace evvoVik.Views;

public partial class BillingView
{
    /// <summary>
    /// Keeps ActPay and CashOnDeliveryBox mutually exclusive: checking one unchecks the other, and
    /// the null checks skip this when the other control is not assigned.
    /// </summary>
    private void ActPay_Checked(object sender, RoutedEventArgs e)
    {
        if (ActPay?.IsChecked == true && CashOnDeliveryBox is not null)
            CashOnDeliveryBox.IsChecked = false;
    }

    private void CashOnDelivery_Checked(object sender, RoutedEventArgs e)
    {
        if (CashOnDeliveryBox?.IsChecked == true && ActPay is not null)
            ActPay.IsChecked = false;
    }

    /// <summary>
    /// Loads the stored cash-on-delivery flag once per order id, so the operator's later toggling
    /// is not overwritten each time the cart changes.
    /// </summary>
    private void FillCashOnDelivery()
    {
        if (CashOnDeliveryBox is null) return;
        var delivery = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
        // For any order kind other than delivery, the box is cleared and `_codShownFor` goes back
        // to 0, so switching back to delivery reads the store again.
        if (!delivery)
        {
            CashOnDeliveryBox.IsChecked = false;
            _codShownFor = 0;
            return;
        }
        int orderId = _lastOrder?.Id ?? _table.OrderId ?? 0;
        // Example: after order 42 is loaded, `_codShownFor` is 42 and every later call returns
        // here without touching the box.
        if (orderId == 0 || orderId == _codShownFor) return;

        // Comenzi noi fără salvare încă: păstrăm alegerea operatorului, nu o
        // stergem la prima mișcare a cartului.
        if (CashOnDeliveryBox.IsChecked == true && _codShownFor == 0)
        {
            _codShownFor = orderId;
            return;
        }

        _codShownFor = orderId;
        CashOnDeliveryBox.IsChecked = SqliteStore.Current.IsCashOnDelivery(orderId);
    }

    /// <summary>
    /// Fills the address box from the stored order address only when the box is empty, so anything
    /// already typed wins.
    /// </summary>
    private void FillServiceAddress()
    {
        if (CustAddressBox is null) return;
        int orderId = _lastOrder?.Id ?? _table.OrderId ?? 0;
        if (orderId == 0 || CustAddressBox.Text.Length > 0) return;
        string addr = SqliteStore.Current.OrderAddress(orderId);
        if (addr.Length > 0) CustAddressBox.Text = addr;
    }

    /// Păstrează pe comandă datele de serviciu (adresă, CoD) — înainte de orice
    /// salvare și în modul plată: altfel UPDATE / KOT / Bill le pierde.
    private void KeepServiceExtras()
    {
        // This takes `_table.OrderId` first, while the two fill methods prefer `_lastOrder.Id`.
        int orderId = _table.OrderId ?? _lastOrder?.Id ?? 0;
        if (orderId == 0) return;
        bool delivery = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
        if (delivery)
            SqliteStore.Current.SaveOrderAddress(orderId, CustAddressBox?.Text);
        // Non-delivery orders are saved with cash-on-delivery off, which clears any earlier flag.
        // The address is written only for delivery orders.
        SqliteStore.Current.SaveCashOnDelivery(orderId, delivery && CashOnDeliveryBox?.IsChecked == true);
        if (_lastOrder is not null)
            ServiceMode.CopyCharge(_lastOrder, _delivery);
    }

    /// <summary>
    /// Adds one unit of the item or variant. The key is the item id alone, or
    /// "id:variantId:variantName"; item 7 with variant v2 "Full" gives "7:v2:Full".
    /// </summary>
    private void AddToCart(MenuItemModel item, MenuVariant? variant, bool returnToSearch = true)
    {
        variant = ResolveVariant(item, variant);
        string varId = variant?.Id ?? "";
        string varName = variant?.DisplayName ?? "";
        string key = variant is null ? $"{item.Id}" : $"{item.Id}:{varId}:{varName}";

        // Un rand cu greutate e cheia lui proprie: „Full · 3,5 kg" (buton) și
        // click-ul pe articol adaugă rânduri separate.
        var existing = _cart.FirstOrDefault(c => c.Key == key && c.LooseQty <= 0);
        // Only lines without a loose weight (`LooseQty` <= 0) are merged; weighted lines always
        // get a row of their own.
        if (existing is not null)
        {
            existing.Qty++;
        }
        else
        {
            _cart.Add(new CartLine
            {
                Key = key,
                ItemId = item.Id,
                VariantId = varId,
                Name = item.ShownName,
                VariantName = varName,
                Price = ModePrice(variant?.Price ?? item.Price),
                Qty = 1,
                // Butonul e rezolvat din articolul/varianta curenta o singura
                // data — restul codului citeste linia, nu recalculeaza.
                LooseButton = item.ShowLoose ? item.LooseLabel : ""
            });
        }

        RefreshCart();
        if (returnToSearch) FocusSearch();
    }

    /// <summary>
    /// Lists what still has to be sent to the store. New lines (`ServerLineId` 0) are returned as
    /// the same objects. Saved lines appear only when raised, as a copy carrying just the increase.
    /// </summary>
    private List<CartLine> UnsavedCartLines()
    {
        var lines = new List<CartLine>();
        foreach (var c in _cart)
        {
            if (c.ServerLineId == 0)
            {
                // Articol nou: salvat cu cantitatea întreagă.
                lines.Add(c);
                continue;
            }
            // Example: `Qty` 5 with `SyncedQty` 3 yields a copy with `Qty` 2. `ServerLineId` and
            // `SyncedQty` are not copied, and reductions are tracked in `_keptQty` instead.
            var delta = c.Qty - c.SyncedQty;
            if (delta > 0)
                lines.Add(new CartLine
                {
                    Key = c.Key,
                    ItemId = c.ItemId,
                    VariantId = c.VariantId,
                    Name = c.Name,
                    VariantName = c.VariantName,
                    Price = c.Price,
                    Qty = delta,
                    Note = c.Note,
                    LooseQty = c.LooseQty,
                    LooseUnit = c.LooseUnit,
                    LooseRate = c.LooseRate,
                    LooseButton = c.LooseButton
                });
        }
        return lines;
    }

    /// <summary>
    /// Swaps the given variant for the item's own matching entry, matched by non-empty id or by
    /// case-insensitive name. It returns the given variant unchanged when there is none, the item
    /// has no variants, or nothing matches.
    /// </summary>
    private static MenuVariant? ResolveVariant(MenuItemModel item, MenuVariant? variant)
    {
        if (variant is null || item.Variants.Count == 0) return variant;
        return item.Variants.FirstOrDefault(v =>
                   (!string.IsNullOrEmpty(variant.Id) && v.Id == variant.Id)
                   || v.Name.Equals(variant.Name, StringComparison.OrdinalIgnoreCase))
               ?? variant;
    }

    /// <summary>
    /// Row buttons carry their `CartLine` in `Tag`; any other sender yields null.
    /// </summary>
    private CartLine? LineFrom(object? sender)
        => (sender as FrameworkElement)?.Tag as CartLine;

    private void QtyInc_Click(object sender, RoutedEventArgs e)
    {
        // Marking the event handled keeps the click from reaching outer handlers. In pay mode the
        // cart is read-only unless an order edit is active.
        e.Handled = true;
        if (IsPayMode && !_orderEdit) return;
        if (LineFrom(sender) is { } line)
        {
            line.Qty++;
            NoteCartQty(line);
            RefreshCart();
        }
    }

    private void QtyDec_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (IsPayMode && !_orderEdit) return;
        var line = LineFrom(sender);
        if (line is null) return;

        // At zero the line is recorded as removed and dropped from the cart; otherwise the lower
        // quantity is recorded against the synced one.
        line.Qty--;
        if (line.Qty <= 0)
        {
            NoteCartRemoval(line);
            RememberEditedRemoval(line);
            _cart.Remove(line);
        }
        else
        {
            NoteCartQty(line);
        }
        RefreshCart();
    }

    private void CartRemove_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (IsPayMode && !_orderEdit) return;
        if (LineFrom(sender) is { } line)
        {
            NoteCartRemoval(line);
            RememberEditedRemoval(line);
            _cart.Remove(line);
            RefreshCart();
        }
    }

    private void CartList_Activate(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (CartList.SelectedItem is CartLine line)
            OpenNote(line);
    }

    /// Eticheta notei — o atingere/click deschide fereastra.
    private void NoteLabel_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (LineFrom(sender) is { } line)
            OpenNote(line);
    }

    /// <summary>
    /// `_noteLine` holds the line being edited until Save or Cancel. The caret goes to the end so
    /// typing appends to the existing note.
    /// </summary>
    private void OpenNote(CartLine line)
    {
        RememberFromItem(line);
        _noteLine = line;
        NoteTitle.Text = string.IsNullOrEmpty(line.VariantName)
            ? line.Name
            : $"{line.Name} · {line.VariantName}";
        NoteInput.Text = line.Note;
        NoteOverlay.Visibility = Visibility.Visible;
        NoteInput.Focus();
        NoteInput.CaretIndex = NoteInput.Text.Length;
    }

    /// <summary>
    /// Rebuilds one button per suggestion key with its localized label.
    /// </summary>
    private void BuildNoteChips()
    {
        NoteChips.Children.Clear();
        foreach (var key in DemoData.NoteSuggestionKeys)
        {
            var label = Loc.T(key);
            var chip = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(16, 6, 16, 6),
                FontSize = 14.4,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = BrushesWhite(),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BbBorder"),
                BorderThickness = new Thickness(1.5)
            };
            chip.Click += (_, _) =>
            {
                // The note is treated as a comma-separated list: empty parts are dropped, and the
                // chip label is added only if no part already matches it case-insensitively.
                // Example: "No onion" on "less spicy, no onion" leaves the text as "less spicy, no
                // onion".
                var existing = NoteInput.Text.Split(',')
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (!existing.Any(p => p.Equals(label, StringComparison.OrdinalIgnoreCase)))
                    existing.Add(label);
                NoteInput.Text = string.Join(", ", existing);
            };
            NoteChips.Children.Add(chip);
        }
    }

    private void NoteCancel_Click(object sender, RoutedEventArgs e)
    {
        NoteOverlay.Visibility = Visibility.Collapsed;
        _noteLine = null;
        RestoreListFocus();
    }

    private void NoteSave_Click(object sender, RoutedEventArgs e)
    {
        // The saved note is trimmed, and `RefreshCart` redraws the row so its note label shows.
        if (_noteLine is not null)
            _noteLine.Note = NoteInput.Text.Trim();
        NoteOverlay.Visibility = Visibility.Collapsed;
        RefreshCart();
        RestoreListFocus();
    }

    /// ComboBox-ul de cota e sursa unică. Alt item decât cel real = override manual.
    private void TaxSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `_syncingTax` stops this handler when code itself changes the selection, and nothing
        // runs before the view is loaded.
        if (_syncingTax || !IsLoaded) return;
        decimal pct = ComboTaxPct();
        // A non-positive rate is applied only as a manual override, and nothing is saved as a
        // preference.
        if (pct <= 0m)
        {
            _taxManual = true;
            RecalcTotal();
            return;
        }
        // În modul plată: cota aleasă se salvează ca preferință, comanda își păstrează cota.
        if (IsPayMode)
        {
            // The chosen rate is stored as the default, but the combo is set back to the order's
            // own rate (0 with no order) and the override is cleared, so the total is recalculated
            // with the order's rate.
            _taxManual = true;
            BillRates.SaveTax(true, pct);
            SelectTaxPct(_lastOrder?.TaxPct ?? 0m);
            _taxManual = false;
            RecalcTotal();
            return;
        }
        _taxManual = false;
        BillRates.SaveTax(true, pct);
        RecalcTotal();
    }

    private void TenderGive_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each edit of the amount given recomputes the tender and repaints the net shown for the
        // edited order.
        SyncTender();
        PaintEditedNet();
    }

    /// Păstrează cartul afișat, apoi salvează, închide comanda și pleacă.
    private async void ActSave_Click(object sender, RoutedEventArgs e)
    {
        // If writing the shown cart fails, the save is abandoned and the screen stays open.
        if (!KeepShownCart()) return;
        await SaveBillAsync(sendKot: false, printBill: false, settle: true, leave: true);
    }

    /// <summary>
    /// Writes the cart as displayed onto a saved order, so removals and reductions take effect. It
    /// returns true without doing anything when there is no order yet.
    /// </summary>
    private bool KeepShownCart()
    {
        if (_table.OrderId is null or 0) return true;
        try
        {
            var order = PosStore.Current.SaveShownCart(_table, _cart.ToList());
            // The store now matches the screen, so pending removals and reductions are cleared
            // before the order state and UI are reapplied.
            _keptOff.Clear();
            _keptQty.Clear();
            ApplyOrderState(order);
            ApplyModeUi();
            RefreshCart();
            return true;
        }
        catch (Exception ex)
        {
            // Returns false after the alert so the caller stops.
            AppAlert.Show(ex.Message, "Evvovik", icon: MessageBoxImage.Warning);
            return false;
        }
    }

    /// Linia salvată scoasă de pe cart.
    private void NoteCartRemoval(CartLine line)
    {
        // Unsaved lines need no tracking. A saved line goes into `_keptOff`, and any pending
        // reduction for it is dropped because removal supersedes it.
        if (line.ServerLineId == 0) return;
        _keptOff.Add(line.ServerLineId);
        _keptQty.Remove(line.ServerLineId);
    }

    private void NoteCartQty(CartLine line)
    {
        // Only reductions below the synced quantity are recorded, since increases show up through
        // `UnsavedCartLines`. Example: `SyncedQty` 4 and `Qty` 2 stores 2; going back to 4 removes
        // the entry.
        if (line.ServerLineId == 0) return;
        if (line.Qty <= 0) { NoteCartRemoval(line); return; }
        if (line.Qty < line.SyncedQty) _keptQty[line.ServerLineId] = line.Qty;
        else _keptQty.Remove(line.ServerLineId);
    }

    /// <summary>
    /// True in order-edit mode, or when any removal, reduction or unsaved line is pending.
    /// </summary>
    private bool CartIsBeingEdited()
        => _orderEdit || _keptOff.Count > 0 || _keptQty.Count > 0 || UnsavedCartLines().Count > 0;

    private void DropKeptOffCart()
    {
        // Applies the pending removals and reductions to `_cart`, walking backwards so `RemoveAt`
        // skips no element.
        if (_keptOff.Count == 0 && _keptQty.Count == 0) return;
        for (int i = _cart.Count - 1; i >= 0; i--)
        {
            var c = _cart[i];
            if (c.ServerLineId != 0 && _keptOff.Contains(c.ServerLineId))
                _cart.RemoveAt(i);
            else if (c.ServerLineId != 0 && _keptQty.TryGetValue(c.ServerLineId, out var kq) && kq < c.Qty)
                c.Qty = kq;
        }
    }

    private async void ActPrimary_Click(object sender, RoutedEventArgs e)
    {
        // Tries the removed-lines KOT first, then the update KOT. If neither handled the order, it
        // saves, sends the KOT without printing a slip, and leaves.
        if (await RemovedLinesKotThenLeaveAsync(printBill: false, printKot: false)) return;
        if (await KotUpdateThenLeaveAsync(printBill: false, printKot: false)) return;
        await SaveBillAsync(sendKot: true, printBill: false, leave: true, printKotSlip: false);
    }

    private async void ActSecondary_Click(object sender, RoutedEventArgs e)
        => await SaveBillAsync(sendKot: false, printBill: true, settle: true, leave: true);

    private async void ActKotPrint_Click(object sender, RoutedEventArgs e)
    {
        // Same chain as the primary action, but with slips printed.
        if (await RemovedLinesKotThenLeaveAsync(false, true)) return; // slip separat pentru articolele eliminate
        if (await KotUpdateThenLeaveAsync(false, true)) return;       // doar modificări → un singur slip (UPDATE)
        await SaveBillAsync(sendKot: true, printBill: false, leave: true); // origine / fără modificări → un slip
    }

    /// Articolele scoase din comandă — KOT separat, apoi salvare și plecare.
    private async Task<bool> RemovedLinesKotThenLeaveAsync(bool printBill, bool printKot = true)
    {
        // Skipped in order-edit mode. Otherwise the store returns the superseding order when it
        // issued a removed-lines KOT, or null when there was nothing to issue.
        if (_orderEdit) return false;
        OrderDto? supersede;
        try
        {
            supersede = PosStore.Current.TryPrintRemovedLinesKot(_table, _cart.ToList(), printKot);
        }
        catch (Exception ex)
        {
            // On failure the locally stored order is reapplied and true is returned, so the caller
            // does not go on to `SaveBillAsync`.
            if (_table.OrderId is int oid and not 0 && PosStore.Current.GetLocalOrder(oid) is { } local)
                ApplyOrderState(local);
            AppAlert.Show(ex.Message, "Evvovik", icon: MessageBoxImage.Warning);
            return true;
        }
        if (supersede is null) return false;

        ApplyOrderState(supersede);
        // The superseding order already reflects the removals, so the tracking is cleared before
        // saving without another KOT and leaving.
        _keptOff.Clear(); _keptQty.Clear();
        await SaveBillAsync(sendKot: false, printBill: printBill, leave: true);
        return true;
    }

    /// Doar modificările → KOT UPDATE, apoi salvare și plecare.
    /// false → apelantul continuă la SaveBill (origine sau fără modificări).
    private async Task<bool> KotUpdateThenLeaveAsync(bool printBill, bool printKot = true)
    {
        // Same pattern as the removed-lines path, but for an update KOT. An error also returns
        // true so the caller's chain stops there.
        if (_orderEdit) return false;   // la Edit KOT-UPDATE e inactiv

        OrderDto? supersede;
        try
        {
            supersede = PosStore.Current.TryPrintKotUpdate(_table, _cart.ToList(), printKot);
        }
        catch (Exception ex)
        {
            if (_table.OrderId is int oid and not 0 && PosStore.Current.GetLocalOrder(oid) is { } local)
                ApplyOrderState(local);
            AppAlert.Show(ex.Message, "Evvovik", icon: MessageBoxImage.Warning);
            return true;
        }
        if (supersede is null) return false;

        ApplyOrderState(supersede);
        _keptOff.Clear(); _keptQty.Clear();
        await SaveBillAsync(sendKot: false, printBill: printBill, leave: true);
        return true;
    }

    private async void Split_Click(object sender, RoutedEventArgs e)
    {
        // The split button only triggers the action; its checked state is reset at once.
        if (SplitBtn is not null) SplitBtn.IsChecked = false; // buton sec, nu comutator
        try { await ApplySplitAsync(askPrint: true); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", icon: MessageBoxImage.Warning); }
    }

    /// Core-ul split-ului: fereastra cere sumele, comanda se salvează, apoi plata se împarte.
    /// În Edit: dialogul edită plățile DEJA salvate — articolele nu se ating.
    private async Task ApplySplitAsync(bool askPrint)
    {
        // `_acting` blocks a split while another action is running. An empty cart with no saved
        // order is refused.
        if (_acting) return;
        if (_cart.Count == 0 && _table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
            return;
        }
        var (cash0, upi0, card0) = (0m, 0m, 0m);
        // In edit mode the dialog is prefilled with the saved cash, UPI and card amounts and only
        // replaces them; the items are not touched.
        if (_orderEdit && _table.OrderId is int splitOid and not 0)
            (cash0, upi0, card0) = SqliteStore.Current.SplitPaymentAmounts(splitOid);
        if (!SplitPayDialog.TryAsk(SplitBillTotal(), cash0, upi0, card0, out var cash, out var upi, out var card))
            return;
        if (_orderEdit)
        {
            if (_table.OrderId is not int editOid || editOid == 0) { AppAlert.Show(Loc.T("no_open_save"), "Evvovik"); return; }
            PosStore.Current.ReplaceSplitAmounts(editOid, cash, upi, card);
            return;
        }
        // The order is saved without settling first. If that still leaves no order id, nothing is
        // settled.
        await SaveBillAsync(sendKot: false, printBill: false, settle: false);
        if (_table.OrderId is null or 0) return;
        // The print prompt appears only when asked for and when the bill has not been printed yet.
        if (askPrint && !SplitBillPrinted() && AppAlert.Show(Loc.T("split_print_q"), Loc.T("split_print_title"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            if (await PrintBillThenPersistAsync() is null) return; // cancel / print eșuat: nu închidem scaunul fără plată
        }
        // After settling, a parcel screen clears its open parcels and is marked closed before the
        // view asks to close.
        PosStore.Current.SettleSplit(_table, cash, upi, card);
        if (IsParcel)
        {
            PosStore.Current.DiscardOpenParcels();
            ClearParcelScreen();
            _parcelClosed = true;
        }
        _actionLeave = true;
        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Counts as printed if either the table status says so or a printed timestamp is set.
    /// </summary>
    private bool SplitBillPrinted()
        => _table.Status == TableStatus.Printed || !string.IsNullOrWhiteSpace(_table.PrintedAt);

    /// Totalul pe care îl împarte fereastra Pay split (fără round-off).
    private decimal SplitBillTotal()
    {
        var ro = _orderEdit ? ActiveEditRoundOff() : RoundOffAmount();
        // Round-off is subtracted only when it is positive and smaller than the total. Example:
        // 101.50 with 0.50 gives 101.00; 101.50 with 0 stays 101.50.
        return ro > 0 && ro < _grandTotal ? Math.Max(0, _grandTotal - ro) : _grandTotal;
    }

    /// Hold — salvează comanda dacă e nouă sau are articole nesalvate, o pune în așteptare și pleacă.
    private async void ActHold_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0 && _table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
            return;
        }
        // Saves only for a free table or when unsaved lines exist, and holds only once an order id
        // exists; otherwise the screen stays.
        if (_table.Status == TableStatus.Free || UnsavedCartLines().Count > 0)
            await SaveBillAsync(sendKot: false, printBill: false, settle: false);
        if (_table.OrderId is int orderId and not 0)
        {
            PosStore.Current.MarkHeld(orderId, _table);
            GoHome();
        }
    }

    private void GoHome()
    {
        // Setting `_actionLeave` marks this close as coming from an action.
        _actionLeave = true;
        CloseRequested?.Invoke();
    }

    /// O comandă ținută în așteptare revine la „running" când e redeschisă.
    private void ResumeIfHeld()
    {
        // The local status is also set to "running", so a second call does not resume the order
        // again.
        var order = _lastOrder;
        if (order is null || !string.Equals(order.Status, "hold", StringComparison.OrdinalIgnoreCase)) return;
        if (_table.OrderId is not int orderId || orderId == 0) return;
        PosStore.Current.ResumeHeld(orderId, _table);
        order.Status = "running";
    }

    private async Task PrintParcelAsync()
    {
        if (_cart.Count == 0 && _table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
            return;
        }
        // A free table first sends the cart to the kitchen as a parcel, which creates the order
        // that is then printed.
        if (_table.Status == TableStatus.Free)
            ApplyOrderState(await PosStore.Current.SendKitchenAsync(_table, _cart.ToList(), "parcel", true));
        if (_table.OrderId is null or 0) return;

        var order = await PrintBillThenPersistAsync();
        if (order is null) return;
        ApplyOrderState(order);
        ApplyModeUi();
        RefreshCart();
    }

    /// Tipărește billul din cartul afișat; doar după o tipărire reușită comanda se marchează tipărită.
    private async Task<OrderDto?> PrintBillThenPersistAsync()
    {
        // Both store calls receive the same copied lines and charges. The first call, with false,
        // only returns the order to print.
        var charges = BuildChargesPayload();
        var lines = _cart.Select(CopyCart).ToList();
        var order = await PosStore.Current.PrintAsync(_table, lines, charges, false);
        // A zero total while the screen or table shows an amount is treated as a failed print, and
        // the order is not marked printed.
        if (order.Total <= 0m && (_grandTotal > 0m || _table.Amount > 0m))
        {
            AppAlert.Show(Loc.T("print_failed", Loc.T("no_items_on_order")), "Evvovik");
            return null;
        }
        try
        {
            bool delivery = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
            order.BillCustomerName = CustNameBox?.Text?.Trim() ?? "";
            // Phone and address are printed only for delivery orders, and the round-off only when
            // it is positive.
            order.BillCustomerPhone = delivery ? CustPhoneBox?.Text?.Trim() ?? "" : "";
            order.BillCustomerAddress = delivery ? CustAddressBox?.Text?.Trim() ?? "" : "";
            decimal roundOff = ShownRoundOff();
            if (roundOff > 0m) order.BillRoundOff = roundOff;
            PrintService.PrintOrder(order);
        }
        catch (Exception ex)
        {
            // A cancelled print returns null quietly; other errors are shown first. Either way the
            // second store call is skipped.
            if (IsPrintAbort(ex)) return null;
            AppAlert.Show(Loc.T("print_failed", ex.Message), "Evvovik");
            return null;
        }
        // Only after `PrintOrder` returns without error is the order persisted with the printed
        // flag.
        return await PosStore.Current.PrintAsync(_table, lines, charges, true);
    }

    /// <summary>
    /// Copies every field, including `ServerLineId` and `SyncedQty`, so the store sees the lines
    /// exactly as shown.
    /// </summary>
    private static CartLine CopyCart(CartLine line) => new CartLine
    {
        Key = line.Key,
        ItemId = line.ItemId,
        ServerLineId = line.ServerLineId,
        VariantId = line.VariantId,
        Name = line.Name,
        VariantName = line.VariantName,
        Price = line.Price,
        Qty = line.Qty,
        Note = line.Note,
        SyncedQty = line.SyncedQty,
        LooseQty = line.LooseQty,
        LooseUnit = line.LooseUnit,
        LooseRate = line.LooseRate,
        LooseButton = line.LooseButton
    };

    /// <summary>
    /// A cancel is recognised by comparing the exception message with the localized
    /// "print_cancelled" text.
    /// </summary>
    private static bool IsPrintAbort(Exception ex)
        => (ex.Message ?? "").Equals(Loc.T("print_cancelled"), StringComparison.OrdinalIgnoreCase);

    private async Task PayOrderAsync()
    {
        // Parcels clear their open parcels and mark the screen closed after payment, before the
        // close request.
        await PosStore.Current.PayAsync(_table, BuildChargesPayload());
        if (IsParcel)
        {
            PosStore.Current.DiscardOpenParcels();
            ClearParcelScreen();
            _parcelClosed = true;
        }
        CloseRequested?.Invoke();
    }

    /// Adaugă articol pe o comandă plătită: redeschide comanda (sau ecranul de billing din dialogul de plată).
    private async void PayAddItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Inside the pay dialog this asks the host to open billing; otherwise the order is
            // reopened in place, with the cart refreshed and search focused.
            if (_payDialog)
            {
                OpenBillingRequested?.Invoke();
                return;
            }
            ApplyOrderState(await PosStore.Current.ReopenAsync(_table));
            ApplyModeUi();
            RefreshCart();
            FocusSearch();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", icon: MessageBoxImage.Warning);
        }
    }

    /// Cancel — cere confirmare dacă există comandă sau articole pe ecran, apoi anulează și închide.
    private async void ActCancel_Click(object sender, RoutedEventArgs e)
    {
        // A parcel screen only leaves, and only if `AllowLeave` permits it.
        if (IsParcel)
        {
            if (AllowLeave()) CloseRequested?.Invoke();
            return;
        }
        try
        {
            // Confirmation is asked only when there is an order or items on screen. Any exception
            // from the cancel is ignored and the screen closes anyway.
            if ((_table.OrderId is not (null or 0) || _cart.Count > 0)
                && AppAlert.Show(Loc.T("cancel_order_q"), Loc.T("cancel_order_title"),
                       MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await PosStore.Current.CancelAsync(_table);
        }
        catch { }
        CloseRequested?.Invoke();
    }

    /// Reîntoarce focusul câmpului de căutare.
    private void FocusSearch()
    {
        // Not used in pay mode. `_navigating` stays true while the popup closes and focus moves,
        // and the `finally` resets it even if these calls throw.
        if (IsPayMode || MenuSearchBox is null) return;
        _navigating = true;
        try
        {
            MenuPopup.IsOpen = false;
            MenuSearchBox.Focus();
            MenuSearchBox.CaretIndex = MenuSearchBox.Text.Length;
        }
        finally { _navigating = false; }
    }
}
