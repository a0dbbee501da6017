using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

/// <summary>
/// The cashier surface - "when the table is picked" (Design/billing-workflow.md).
/// Design owns the look; this owns behavior.
///
/// Mode rail, top to bottom: switches (Print Bill / Pay Now), action toggles
/// (KOT / Settle), then ONE stacked Save button. Back / Home live at the bottom.
///
/// Ticket set while ordering: Print KOT prints a kitchen ticket without saving.
/// Order state: Save prints only when its checkbox is on, then persists.
/// Edit printed bill state: saved changes RESET TO OPEN; while pending, pick
/// Save KOT or Save bill to commit.
/// Pay state: Print Bill finishes paid; Cancel Order leaves the order passive.
/// Hold is order memory only: payment stays at the counter; cash on delivery stays separately available.
/// Recorded bill cannot return to ORDER or be sent to kitchen.
/// </summary>
public partial class BillingView : UserControl
{
    // ─────────────────────────────────── actions

    /// <summary>The save buttons' call of <see cref="Act"/>, in their argument order.</summary>
    private Task SaveBillAsync(bool sendKot, bool printBill, bool settle = false, bool leave = false, bool printKotSlip = true) =>
        Act(sendKot, printKotSlip, printBill, settle, leave);

    /// <summary>
    /// The one and only Save button. Order state: optionally prints+persists.
    /// Edit state: SAVES AND RESETS TO OPEN. Pay state: finishes paid.
    /// </summary>
    private async Task Act(bool sendKot, bool printKotSlip, bool printBill, bool settle, bool leave)
    {
        // Re-entry guard: a second click while a save is awaiting returns at once, so one action
        // never persists or prints twice. The flag is cleared only in finally.
        if (_acting) return;
        _acting = true;
        // Captured before any store call, because saving can change the table's order; 0 means not
        // an order edit, and later round-off steps skip it.
        var editOrderId = _orderEdit ? (_table.OrderId ?? 0) : 0;
        var editRoundOff = _orderEdit ? ActiveEditRoundOff() : 0m;
        try
        {
            if (_orderEdit && editOrderId != 0)
            {
                // Snapshot of the cart, so later cart refreshes cannot alter the list being
                // written.
                var lines = _cart.ToList();
                var updated = PosStore.Current.LocalOnly
                    ? PosStore.Current.StoreEditedLines(_table, lines)
                    : PosStore.Current.WriteEditedCart(_table, lines);
                ApplyOrderState(updated);
                DropEditedRemovals();
                // "Add Items" (leave) ends the edit and returns to tables;
                // a plain Save stays, resets to OPEN with KOT/Settle/Save shown.
                ApplyModeUi();
                RefreshCart();
            }
            else if (IsPayMode)
            {
                // Pay mode persists nothing here.
            }
            else
            {
                // An empty cart is allowed only when an order already exists; with no order id
                // there is nothing to save.
                if (_cart.Count == 0 &&
                    (_table.OrderId is null || _table.OrderId == 0))
                {
                    AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
                    return;
                }

                var signType = TabDelivery.IsChecked == true ? "delivery"
                    : TabPickup.IsChecked == true ? "pickup"
                    : "dine_in";

                // First counter save sends the whole cart to the kitchen.
                if (_table.Status == TableStatus.Open && !_editPrintedBill)
                {
                    // A first send needs lines even if the earlier check passed, since an open
                    // table may still carry an order id.
                    if (_cart.Count == 0)
                    {
                        AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
                        return;
                    }
                    ApplyOrderState(
                        await PosStore.Current.SendKitchenAsync(_table, _cart.ToList(), signType, false));
                }
                else
                {
                    // New Parcel was active over a printed bill: reopen before saving the remaining lines.
                    if (IsParcel && _table.Status == TableStatus.Printed)
                    {
                        // Reopen must finish before adding items, otherwise the lines would be
                        // added to an order still marked printed.
                        await PosStore.Current.ReopenAsync(_table);
                    }

                    // Only lines not yet persisted are added, so items already sent are not
                    // duplicated.
                    var items = UnsavedCartLines();
                    if (items.Count > 0)
                    {
                        ApplyOrderState(await PosStore.Current.AddItemsAsync(_table, items, false));
                    }
                }

                // Runs after sending because a hold toggled off mid-send may already have been
                // stored as held.
                ResumeIfHeld(); // toggle-off while we were sending persisted "held"
            }

            if (_editPrintedBill)
                PosStore.Current.KeepPrintedOrder(_table);

            // KOT is independent from bill print/save.
            if (sendKot && _table.OrderId is int kotOrderId && kotOrderId != 0)
            {
                // Print to printer only if the checkbox is on; otherwise store
                // as pending so the main session Print KOT button can pick it up.
                if (printKotSlip)
                    PosStore.Current.PrintKitchenTicket(kotOrderId);
                else
                    PosStore.Current.QueueKitchenTicket(kotOrderId);
            }
            // Runs on every save path, including pay mode, before any bill print.
            KeepServiceExtras();

            // A null result from printing stops the action: the edit is not marked saved and no
            // payment or navigation follows.
            if (printBill
                && await PrintBillThenPersistAsync() is null)
                return;

            _editSaved = true;
            // Cash-on-delivery for a delivery order skips the pay screen; only the open-order list
            // is refreshed.
            var assignsDelivery = CashOnDeliveryBox?.IsChecked == true
                && string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
            if (settle && assignsDelivery)
                PosStore.Current.RefreshOpenOrders();
            if (settle && !assignsDelivery && (_payDialog || ActPay.IsChecked == true))
            {
                // Set before paying so the pay screen leaves after finishing, instead of leaving
                // here.
                if (leave) _actionLeave = true; // hand off to the pay screen as part of this action
                await PayOrderAsync();
                // Round off is cut after payment completes, so the pay screen still sees it.
                if (editOrderId != 0 && editRoundOff > 0)
                    PosStore.Current.CutSavedRoundOff(editOrderId, editRoundOff);
            }
            else
            {
                // No pay screen in this save, so consume the round off now.
                if (editOrderId != 0 && editRoundOff > 0)
                    PosStore.Current.CutSavedRoundOff(editOrderId, editRoundOff);
                // Leaving from a pickup zone advances to the next step; anywhere else returns
                // home.
                if (leave)
                {
                    if (IsPickupZone())
                        AdvanceRequested?.Invoke();
                    else
                        GoHome();
                }
                else
                {
                    ApplyModeUi();
                    RefreshCart();
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is shown to the cashier rather than thrown; partial persistence already
            // done is not rolled back here.
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _acting = false;
        }
    }
}
