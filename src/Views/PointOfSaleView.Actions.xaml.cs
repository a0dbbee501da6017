using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;

namespace evvoVik.Views;

public partial class PointOfSaleView
{
    private void CartRemove_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // In pay mode the cart is read-only, except when an order is being edited.
        if (IsPayMode && !_orderEdit) return;
        if (LineFrom(sender) is { } line)
        {
            // The removal is tracked before the line leaves the cart, because the tracking reads
            // the line's server id.
            NoteCartRemoval(line);
            RememberEditedRemoval(line);
            _cart.Remove(line);
            RefreshCart();
        }
    }

    // Activating a cart row opens its note.
    private void CartList_Activate(object sender, MouseButtonEventArgs e)
    {
        if (CartList.SelectedItem is CartLine line)
            OpenNote(line);
    }

    // Click on the note text to edit it.
    private void NoteLabel_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (LineFrom(sender) is { } line) OpenNote(line);
    }

    private void OpenNote(CartLine line)
    {
        RememberFromItem(line);
        _noteLine = line;
        NoteTitle.Text = line.Name + (string.IsNullOrEmpty(line.VariantName) ? "" : " · " + line.VariantName);
        NoteInput.Text = line.Note;
        NoteOverlay.Visibility = Visibility.Visible;
        NoteInput.Focus();
        NoteInput.CaretIndex = NoteInput.Text.Length;
    }

    // Clicking a chip appends it to the current note as a comma list,
    // skipping a part that is already present.
    private void BuildNoteChips()
    {
        NoteChips.Children.Clear();
        foreach (var key in DemoData.NoteSuggestionKeys)
        {
            var label = Loc.T(key);
            var btn = new Button
            {
                Content = label,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(16, 6, 16, 6),
                FontSize = 14.4,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                Background = BrushesWhite(),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BbBorder"),
                BorderThickness = new Thickness(1.5),
            };
            btn.Click += (_, _) =>
            {
                // Empty parts are dropped, so stray commas or a blank note never produce empty
                // entries.
                var parts = NoteInput.Text.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
                // Matching ignores case, so a chip never adds a part already typed with different
                // casing.
                if (!parts.Any(p => p.Equals(label, StringComparison.OrdinalIgnoreCase))) parts.Add(label);
                NoteInput.Text = string.Join(", ", parts);
            };
            NoteChips.Children.Add(btn);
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
        // A note saved after the overlay lost its line is ignored, but the overlay still closes.
        if (_noteLine is not null)
            _noteLine.Note = NoteInput.Text.Trim();
        NoteOverlay.Visibility = Visibility.Collapsed;
        RefreshCart();
        RestoreListFocus();
    }

    private void TaxSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made in code while syncing the tax, or before the view loads, are ignored so
        // they do not overwrite the saved rate.
        if (_syncingTax || !IsLoaded) return;
        var pct = ComboTaxPct();
        // A zero or empty rate marks the tax as manual and recalculates without saving a rate.
        if (pct <= 0)
        {
            _taxManual = true;
            RecalcTotal();
            return;
        }
        if (IsPayMode)
        {
            // Show-only: save the rate, then switch the selection back to the
            // order's stored rate.
            _taxManual = true;
            // The new rate becomes the default for later bills, but the order being paid keeps its
            // stored rate.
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
        SyncTender();
        PaintEditedNet();
    }

    // ---- action bar --------------------------------------------------
    private async void ActSave_Click(object sender, RoutedEventArgs e)
    {
        if (!KeepShownCart()) return;
        await SaveBillAsync(sendKot: false, printBill: false, settle: true, leave: true);
    }

    // Persist exactly the cart that is on screen.
    private bool KeepShownCart()
    {
        // An order with no saved id has nothing to sync, so the save continues.
        if (_table.OrderId is null or 0) return true;
        try
        {
            var order = PosStore.Current.SaveShownCart(_table, _cart.ToList());
            // The store now holds the shown cart, so pending removals and reductions are cleared
            // before the order state is reapplied.
            _keptOff.Clear();
            _keptQty.Clear();
            ApplyOrderState(order);
            ApplyModeUi();
            RefreshCart();
            return true;
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    // A saved item removed (or reduced) while editing is tracked until it is kept.
    private void NoteCartRemoval(CartLine line)
    {
        // Lines never saved to the server have id 0 and are simply dropped without tracking.
        if (line.ServerLineId == 0) return;
        _keptOff.Add(line.ServerLineId);
        // A full removal replaces any earlier reduction recorded for the same line.
        _keptQty.Remove(line.ServerLineId);
    }

    private void NoteCartQty(CartLine line)
    {
        if (line.ServerLineId == 0) return;
        // Only a drop below the last synced quantity is tracked; raising it back to the synced
        // level or above clears the entry.
        if (line.Qty <= 0) NoteCartRemoval(line);
        else if (line.Qty < line.SyncedQty) _keptQty[line.ServerLineId] = line.Qty;
        else _keptQty.Remove(line.ServerLineId);
    }

    /// <summary>
    /// Any pending removal, reduction or unsaved line counts as an edit in progress.
    /// </summary>
    private bool CartIsBeingEdited() =>
           _orderEdit
        || _keptOff.Count > 0
        || _keptQty.Count > 0
        || UnsavedCartLines().Count > 0;

    // Apply the tracked removals/decrements to the cart.
    private void DropKeptOffCart()
    {
        if (_keptOff.Count == 0 && _keptQty.Count == 0) return;
        // The loop runs backwards so that RemoveAt does not shift indexes it has not reached yet.
        for (var i = _cart.Count - 1; i >= 0; i--)
        {
            var line = _cart[i];
            if (line.ServerLineId == 0) continue;
            if (_keptOff.Contains(line.ServerLineId))
                _cart.RemoveAt(i);
            else if (_keptQty.TryGetValue(line.ServerLineId, out var kept) && kept < line.Qty)
                line.Qty = kept;
        }
    }

    private async void ActPrimary_Click(object sender, RoutedEventArgs e)
    {
        // KOT button: removed lines and KOT updates are committed without a
        // kitchen slip, then the order is saved and sent.
        if (await RemovedLinesKotThenLeaveAsync(printBill: false, printKot: false)) return;
        if (await KotUpdateThenLeaveAsync(printBill: false, printKot: false)) return;
        await SaveBillAsync(sendKot: true, printBill: false, settle: false, leave: true, printKotSlip: false);
    }

    private async void ActSecondary_Click(object sender, RoutedEventArgs e)
    {
        await SaveBillAsync(sendKot: false, printBill: true, settle: true, leave: true);
    }
    private async void ActKotPrint_Click(object sender, RoutedEventArgs e)
    {
        // Removed-line-only KOT: one cancel slip for those items, then leave.
        if (await RemovedLinesKotThenLeaveAsync(printBill: false)) return;
        if (await KotUpdateThenLeaveAsync(printBill: false)) return;
        await SaveBillAsync(sendKot: true, printBill: false, settle: false, leave: true);
    }

    /// <summary>If the tab has only removed staged lines, print one cancel KOT then leave.</summary>
    private async Task<bool> RemovedLinesKotThenLeaveAsync(bool printBill, bool printKot = true)
    {
        // In order-edit mode, removals go through the edit save path instead of a cancel KOT.
        if (_orderEdit) return false;
        OrderDto? order;
        try
        {
            order = PosStore.Current.TryPrintRemovedLinesKot(_table, _cart.ToList(), printKot);
        }
        catch (Exception ex)
        {
            // Reload the open order so the cart still shows the removed line.
            if (_table.OrderId is int rid and not 0
                && PosStore.Current.GetLocalOrder(rid) is { } reloaded)
                ApplyOrderState(reloaded);
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }
        // A null order means there were no removed-only lines, and the caller tries the next step.
        if (order is null) return false;
        ApplyOrderState(order);
        // Once committed by the store, the tracked removals and reductions are no longer pending.
        _keptOff.Clear(); _keptQty.Clear();
        await SaveBillAsync(sendKot: false, printBill, settle: false, leave: true);
        return true;
    }

    /// <summary>
    /// Commit the on-screen cart as a KOT update when there is anything to send.
    /// When there is nothing, falls through to the normal save.
    /// </summary>
    private async Task<bool> KotUpdateThenLeaveAsync(bool printBill, bool printKot = true)
    {
        if (_orderEdit) return false;
        OrderDto? order;
        try
        {
            order = PosStore.Current.TryPrintKotUpdate(_table, _cart.ToList(), printKot);
        }
        catch (Exception ex)
        {
            if (_table.OrderId is int rid and not 0
                && PosStore.Current.GetLocalOrder(rid) is { } reloaded)
                ApplyOrderState(reloaded);
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }
        if (order is null) return false;
        ApplyOrderState(order);
        _keptOff.Clear(); _keptQty.Clear();
        await SaveBillAsync(sendKot: false, printBill, settle: false, leave: true);
        return true;
    }

    private async void Split_Click(object sender, RoutedEventArgs e)
    {
        if (SplitBtn is not null) SplitBtn.IsChecked = false;   // one-shot from the Split-toggle bar
        try { await ApplySplitAsync(false); }
        catch (Exception ex) { AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    // Split payment = cash + UPI + card partition of the bill. In edit mode
    // only the saved amounts are replaced; otherwise the cart is saved and
    // the split is settled.
    private async Task ApplySplitAsync(bool askPrint)
    {
        if (_acting) return;
        if (_cart.Count == 0 && _table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("add_items_first"), "Evvovik"); return;
        }
        // Seed the dialog with the open order's saved amounts when editing.
        var (cSeed, uSeed, ctSeed) = (0m, 0m, 0m);
        if (_orderEdit && _table.OrderId is int sid and not 0)
            (cSeed, uSeed, ctSeed) = SqliteStore.Current.SplitPaymentAmounts(sid);
        if (!SplitPayDialog.TryAsk(SplitBillTotal(), cSeed, uSeed, ctSeed,
                out var cash, out var upi, out var card)) return;
        if (_orderEdit)
        {
            if (_table.OrderId is not (int oid and not 0))
            {
                AppAlert.Show(Loc.T("no_open_save"), "Evvovik"); return;
            }
            // Edit mode: rewrite the saved split amounts only — no kitchen resend.
            PosStore.Current.ReplaceSplitAmounts(oid, cash, upi, card);
            return;
        }
        // The cart must be saved first so the order has an id; if it still has none afterwards,
        // nothing is settled.
        await SaveBillAsync(sendKot: false, printBill: false, settle: false);
        if (_table.OrderId is null or 0) return;
        // Offer the customer bill before settling.
        if (askPrint && !SplitBillPrinted()
            && AppAlert.Show(Loc.T("split_print_q"),
                Loc.T("split_print_title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // A failed print leaves the order unsettled.
            if (await PrintBillThenPersistAsync() is null) return;
        }
        // Settling comes after any print, so a failed print above returns before the order is
        // marked paid.
        PosStore.Current.SettleSplit(_table, cash, upi, card);
        // A settled parcel also clears the open parcel state, so the next quick sale starts empty.
        if (IsParcel) { PosStore.Current.DiscardOpenParcels(); ClearParcelScreen(); _parcelClosed = true; }
        _actionLeave = true;
        CloseRequested?.Invoke();
    }

    // Whether the bill was already printed.
    private bool SplitBillPrinted() =>
        _table.Status == TableStatus.Printed || !string.IsNullOrWhiteSpace(_table.PrintedAt);

    // The bill total as the customer sees it, less the round-off.
    private decimal SplitBillTotal()
    {
        // Edit mode takes the round-off saved on the order being edited; a new bill takes the one
        // computed from the current total.
        var ro = _orderEdit ? ActiveEditRoundOff() : RoundOffAmount();
        // The round-off is subtracted only when it is positive and below the grand total. For
        // example, a total of 250.40 with 0.40 off gives 250.00, while a round-off of 300 on that
        // total leaves 250.40 unchanged.
        return ro > 0 && ro < _grandTotal ? Math.Max(0, _grandTotal - ro) : _grandTotal;
    }

    // ---- hold / pay / settle -----------------------------------------
    private async void ActHold_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0 && _table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("add_items_first"), "Evvovik"); return;
        }
        // Only a new table or unsaved lines need a save before holding; an order already fully
        // saved is held as it is.
        if (_table.Status == TableStatus.Available || UnsavedCartLines().Count > 0)
            await SaveBillAsync(sendKot: false, printBill: false, settle: false);
        // The hold needs an order id, so if the save above failed the screen stays open.
        if (_table.OrderId is int id and not 0) { PosStore.Current.MarkHeld(id, _table); GoHome(); }
    }

    private void GoHome()
    {
        _actionLeave = true;                 // leaving on purpose — no lost-changes warning
        CloseRequested?.Invoke();
    }

    // A held order resumes as running.
    private void ResumeIfHeld()
    {
        // Only an order whose status is "hold" (in any casing) and has an id is resumed.
        if (_lastOrder is not { } last || !string.Equals(last.Status, "hold", StringComparison.OrdinalIgnoreCase)) return;
        if (_table.OrderId is not (int id and not 0)) return;
        PosStore.Current.ResumeHeld(id, _table);
        last.Status = "running";
    }

    // Parcel bill: send the staged kitchen order on first touch, then print
    // the bill and save the snapshot without settling.
    private async Task PrintParcelAsync()
    {
        if (_cart.Count == 0 && _table.OrderId is null or 0)
        {
            AppAlert.Show(Loc.T("add_items_first"), "Evvovik"); return;
        }
        // The first touch of a staged parcel sends it to the kitchen, which creates the order
        // before the bill prints.
        if (_table.Status == TableStatus.Available)   // staged → first kitchen send
            ApplyOrderState(await PosStore.Current.SendKitchenAsync(
                _table, _cart.ToList(), "parcel", true));
        if (_table.OrderId is null or 0) return;

        var order = await PrintBillThenPersistAsync();
        if (order is null) return;                 // print failed — stays open
        ApplyOrderState(order);
        ApplyModeUi();
        RefreshCart();
    }

    /// <summary>Print the customer bill first, persist the snapshot only after
    /// a successful print so the database always matches paper. Returns the
    /// persisted order, or null when the print failed / nothing to bill.</summary>
    private async Task<OrderDto?> PrintBillThenPersistAsync()
    {
        // The charges and the copied lines are built once and reused by both PrintAsync calls, so
        // the persisted snapshot is exactly what was printed even if the cart changes during the
        // await.
        var charges = BuildChargesPayload();
        // Snapshot the items for the printed bill.
        var lines = _cart.Select(CopyCart).ToList();
        // The first PrintAsync call passes false and only builds the order to print; the call
        // passing true after a successful print is the one that commits it, so the saved bill
        // matches what went to paper.
        var order = await PosStore.Current.PrintAsync(_table, lines, charges, false);
        // A zero total while the screen or table still shows an amount means the built order lost
        // its items; billing it would print an empty bill, so the action stops here.
        if (order.Total <= 0 && (_grandTotal > 0 || _table.Amount > 0))
        {
            AppAlert.Show(Loc.T("print_failed", Loc.T("no_items_on_order")), "Evvovik");
            return null;
        }
        // No commit until the bill prints.
        try
        {
            // Phone and address print only on delivery bills; other kinds print the customer name
            // alone.
            var withName = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
            order.BillCustomerName = CustNameBox?.Text?.Trim() ?? "";
            order.BillCustomerPhone = withName ? (CustPhoneBox?.Text?.Trim() ?? "") : "";
            order.BillCustomerAddress = withName ? (CustAddressBox?.Text?.Trim() ?? "") : "";
            // The round-off is set on the bill only when positive, so a zero or negative value
            // leaves the order's own value in place.
            var ro = ShownRoundOff();
            if (ro > 0) order.BillRoundOff = ro;
            PrintService.PrintOrder(order);
        }
        catch (Exception ex) when (IsPrintAbort(ex))
        {
            return null;
        }
        catch (Exception ex)
        {
            AppAlert.Show(Loc.T("print_failed", ex.Message), "Evvovik");
            return null;
        }
        return await PosStore.Current.PrintAsync(_table, lines, charges, true);
    }

    private static CartLine CopyCart(CartLine line) => new()
    {
        Key = line.Key, ItemId = line.ItemId, ServerLineId = line.ServerLineId, VariantId = line.VariantId,
        Name = line.Name, VariantName = line.VariantName, Price = line.Price, Qty = line.Qty,
        Note = line.Note, SyncedQty = line.SyncedQty,
        LooseQty = line.LooseQty, LooseUnit = line.LooseUnit, LooseRate = line.LooseRate, LooseButton = line.LooseButton,
    };

    // Cancelling the printer setup dialog aborts the surrounding action.
    private static bool IsPrintAbort(Exception ex) =>
        (ex.Message ?? "").Equals(Loc.T("print_cancelled"), StringComparison.OrdinalIgnoreCase);

    // Settle the bill: status → paid.
    private async Task PayOrderAsync()
    {
        // Parcels also clear their open-parcel state once paid, like a settled split.
        await PosStore.Current.PayAsync(_table, BuildChargesPayload());
        if (IsParcel)
        {
            PosStore.Current.DiscardOpenParcels();
            ClearParcelScreen();
            _parcelClosed = true;
        }
        CloseRequested?.Invoke();
    }

    // Add-item on the Pay/Preview screen: reopen the bill so it can be edited again.
    private async void PayAddItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyOrderState(await PosStore.Current.ReopenAsync(_table));
            ApplyModeUi();
            RefreshCart();
            FocusSearch();
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- saved order: open / close / new -------------------------------
    // Switch this grid to a saved order by id; the popups are dismissed too.
    public bool OpenSavedOrder(int id)
    {
        var o = PosStore.Current.GetLocalOrder(id);
        // A missing order, or a user who declines to lose changes, leaves the current screen as it
        // is.
        if (o is null || !AllowLeave()) return false;
        VariantOverlay.Visibility = Visibility.Collapsed;
        NoteOverlay.Visibility = Visibility.Collapsed;
        EditOverlay.Visibility = Visibility.Collapsed;
        DiscOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        // The discount state is reset so the last bill's discount cannot apply to the opened
        // order.
        _discScope = "";
        _discReason = "";
        _discType = "pct";
        _discValue = 0m;
        _discManual = false;
        _taxManual = false;
        _discCoupon = "";
        // A previous customer's details must never carry into the next bill.
        if (CustNameBox is not null) CustNameBox.Text = "";
        if (CustPhoneBox is not null) CustPhoneBox.Text = "";
        ApplyOrderState(o);
        ApplyModeUi();
        RefreshCart();
        FocusSearch();
        return true;
    }

    // Open as a fresh pickup sale (quick-launch button) with the pickup panel on screen.
    public void OpenAsPickupSale()
    {
        _freshOrder = true;
        _openAsPickup = true;
        if (PickupRail is { } rail)
        {
            rail.Visibility = Visibility.Visible;
            rail.ShowKind("pickup");
            // Detaching first means repeated opens never attach the handler twice.
            rail.OrderPicked -= OpenPickupFromHistory;   // idempotent re-wire
            rail.OrderPicked += OpenPickupFromHistory;
        }
        OrderPanelState.Open();   // quick-launch windows open with the panel showing
    }

    // Delivery twin: the delivery panel opens with a fresh order.
    public void OpenAsDeliverySale()
    {
        _freshOrder = true;
        _openAsDelivery = true;
        if (PickupRail is { } rail)
        {
            rail.Visibility = Visibility.Visible;
            rail.ShowKind("delivery");
            rail.OrderPicked -= OpenPickupFromHistory;   // idempotent re-wire
            rail.OrderPicked += OpenPickupFromHistory;
        }
        OrderPanelState.Open();
    }

    // Click a history row → open it for editing.
    private void OpenPickupFromHistory(int id)
    {
        if (!AllowLeave()) return;
        BeginOrderEdit(id);
    }

    // Back to a fresh pickup: clear the cart and keep the quick-launch context.
    private void BeginFreshPickup()
    {
        // The leave flag stays set during the reset so clearing the cart raises no lost-changes
        // warning, and it is cleared at the end.
        _actionLeave = true;
        _orderEdit = false;
        _editSaved = true;
        VariantOverlay.Visibility = Visibility.Collapsed;
        NoteOverlay.Visibility = Visibility.Collapsed;
        EditOverlay.Visibility = Visibility.Collapsed;
        DiscOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        ClearParcelScreen();
        if (DiscCoupon is not null) DiscCoupon.Text = "";
        _orderStamp = "";
        _freshOrder = true;
        _openAsPickup = true;
        SelectOrderType("pickup");                    // reload + repaint
        _actionLeave = false;
        FocusSearch();
    }

    private void BeginFreshDelivery()
    {
        _actionLeave = true;
        _orderEdit = false;
        _editSaved = true;
        VariantOverlay.Visibility = Visibility.Collapsed;
        NoteOverlay.Visibility = Visibility.Collapsed;
        EditOverlay.Visibility = Visibility.Collapsed;
        DiscOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        ClearParcelScreen();
        if (DiscCoupon is not null) DiscCoupon.Text = "";
        _orderStamp = "";
        _freshOrder = true;
        _openAsDelivery = true;
        // A fresh delivery starts without the service charge until it is turned on again.
        _serviceChargeOn = false;                    // fresh sale → no fee yet
        SelectOrderType("delivery");
        _actionLeave = false;
        FocusSearch();
    }

    // Fresh sale in place (New button).
    public void StartNewOrder()
    {
        if (!AllowLeave()) return;
        VariantOverlay.Visibility = Visibility.Collapsed;
        NoteOverlay.Visibility = Visibility.Collapsed;
        EditOverlay.Visibility = Visibility.Collapsed;
        DiscOverlay.Visibility = Visibility.Collapsed;
        _pendingVariantItem = null;
        ClearParcelScreen();
        if (DiscCoupon is not null) DiscCoupon.Text = ""; // a fresh sale has no coupon
        _orderStamp = "";
        _freshOrder = true;
        // Delivery is checked before pickup, so a window opened for delivery stays a delivery
        // sale.
        if (_openAsDelivery) SelectOrderType("delivery");   // New stays on the delivery sale
        else if (_openAsPickup) SelectOrderType("pickup");  // New stays on the pickup sale
        FocusSearch();
    }

    private async void ActCancel_Click(object sender, RoutedEventArgs e)
    {
        // A parcel is only left, without a cancel call.
        if (IsParcel)
        {
            if (AllowLeave()) CloseRequested?.Invoke();
            return;
        }
        try
        {
            if ((_table.OrderId is not (null or 0) || _cart.Count > 0)
                && AppAlert.Show(Loc.T("cancel_order_q"), Loc.T("cancel_order_title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await PosStore.Current.CancelAsync(_table);
        }
        catch { /* leave either way */ }
        CloseRequested?.Invoke();
    }

    // ---- menu search (panel 1) ----------------------------------------
    // Keep the search box focused so nothing else can steal the keystrokes.
    private void FocusSearch()
    {
        if (IsPayMode) return;   // read-only: cart stays, no more adding
        if (MenuSearchBox is null) return;
        // The navigating flag stays set while focus moves, and the finally block clears it even on
        // an exception.
        _navigating = true;
        try
        {
            MenuPopup.IsOpen = false;
            MenuSearchBox.Focus();
            MenuSearchBox.CaretIndex = MenuSearchBox.Text.Length;
        }
        finally { _navigating = false; }
    }

    // Select the highlighted match and show it in the nav panel.
    private void HighlightSuggest()
    {
        // Both the match list and the shown list are bounds-checked, since they can differ in
        // length while the list refreshes.
        if (_suggestIndex < 0 || _suggestIndex >= _menuMatches.Count) return;
        if (_suggestIndex >= MenuSuggestList.Items.Count) return;
        MenuSuggestList.SelectedIndex = _suggestIndex;
        SafeScrollIntoView(MenuSuggestList, MenuSuggestList.Items[_suggestIndex]);
        SyncFromMatch(_menuMatches[_suggestIndex]);
    }

    // Show the category + item a search match belongs to.
    private void SyncFromMatch(SuggestItem match)
    {
        if (match is null) return;
        // The flag marks category changes made by code, and the finally block always clears it.
        _syncingCat = true;
        try
        {
            if (match.IsCategory)
            {
                var cat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == match.Id);
                if (cat is not null) SelectCategory(cat, false);
                return;
            }
            // A non-numeric id matches no item, so nothing is selected.
            if (!int.TryParse(match.Id, out var itemId)) return;
            var item = PosStore.Current.Menu.FirstOrDefault(i => i.Id == itemId);
            if (item is null) return;
            var itemCat = PosStore.Current.Categories.FirstOrDefault(c => c.Id == item.CategoryId);
            if (itemCat is not null) SelectCategory(itemCat, false);
            // The item is selected only if the grid for its category actually lists it.
            if (CatItemsGrid.Items.Contains(item))
            {
                CatItemsGrid.SelectedItem = item;
                SafeScrollIntoView(CatItemsGrid, item);
            }
        }
        finally { _syncingCat = false; }
    }

    // Index of the shown category in the full (scroll) list; -1 when off-list.
    private int ShownCategoryIndex()
    {
        for (int i = 0; i < CatNavList.Items.Count; i++)
            if (CatNavList.Items[i] is MenuCategory c && c.Id == _activeCat) return i;
        return -1;
    }

    // Right/Tab out of search: focus the category nav panel selection.
    private void EnterCatNav()
    {
        MenuPopup.IsOpen = false;
        // The pickup zone shows categories in a dropdown rather than the nav list.
        if (IsPickupZone()) { CatSelect.Focus(); CatSelect.IsDropDownOpen = true; return; }
        if (CatNavList.Items.Count == 0) return;
        var shown = ShownCategoryIndex();
        // When the shown category is not in the list, focus goes to the first entry.
        FocusListIndex(CatNavList, shown < 0 ? 0 : shown);
    }
}
