/*
 * Runs the point-of-sale save, kitchen-ticket, print and settle actions as one ordered sequence.
 * First it stores the cart: as an edit of a saved order, as a new kitchen order, or as extra lines
 * on an open one. Next it sends or queues the kitchen ticket and prints the bill. Finally it pays,
 * or moves on to a fresh parcel order or another screen. The `_acting` flag is shared state that
 * blocks a second action from starting while one is still awaiting.
 */
using System.Windows;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Controls;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.Models;
using Microsoft.Win32;

namespace evvoVik.Views;

public partial class PointOfSaleView : UserControl
{
    /// <summary>The save buttons' call of <see cref="RunActionAsync"/>, in their argument order.</summary>
    private Task SaveBillAsync(bool sendKot, bool printBill, bool settle = false, bool leave = false, bool printKotSlip = true) =>
        RunActionAsync(sendKot, printKotSlip, printBill, settle, leave);

    /// <summary>
    /// Each later step reads the order state written by the save steps above it, so the steps must
    /// keep this order. For example, the kitchen ticket needs `_table.OrderId`, which the first
    /// kitchen send sets.
    /// </summary>
    private async Task RunActionAsync(
        bool sendKot = false,
        bool printKotSlip = false,
        bool printBill = false,
        bool settle = false,
        bool leave = false
    )
    {
        // A second click that arrives while an await is pending is dropped without any message.
        if (_acting)
        {
            return;
        }
        _acting = true;
        // Round off cut when this edit is closed, so reopening the paid bill finds
        // the roundoff line present and edits rather than appends it.
        var editOrderId = _orderEdit ? (_table.OrderId ?? 0) : 0;
        // Both values are read before anything below changes `_orderEdit` or the table. Every
        // later `CutSavedRoundOff` call therefore uses the order as it stood when the action
        // began.
        var editRoundTotal = _orderEdit ? ActiveEditRoundOff() : 0m;
        try
        {
            // Edit mode with no saved order id falls through to the ordinary save branch below.
            if (_orderEdit && editOrderId != 0)
            {
                // `[.. _cart]` hands the store a new list, so later changes to `_cart` don't
                // change what is being saved.
                var saved =
                    PosStore.Current.LocalOnly
                        ? PosStore.Current.StoreEditedLines(_table, [.. _cart])
                        : PosStore.Current.WriteEditedCart(_table, [.. _cart]);
                ApplyOrderState(saved);
                DropEditedRemovals();
                ApplyModeUi();
                RefreshCart();
            }
            else if (!IsPayMode)
            {
                // These early returns still reach `finally`, so `_acting` is cleared.
                if (_cart.Count == 0 && _table.OrderId is null or 0)
                {
                    AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
                    return;
                }
                // If several tabs report checked, delivery wins over pickup, and anything else
                // counts as dine-in.
                var mode =
                    TabDelivery.IsChecked == true ? "delivery" : TabPickup.IsChecked == true ? "pickup" : "dine_in";

                // First Save enters the kitchen. Later saves add the new lines; a printed
                // parcel order is reopened first.
                if (_table.Status == TableStatus.Free)
                {
                    // The check above lets an empty cart through when an order id exists, so a
                    // free table checks again here.
                    if (_cart.Count == 0)
                    {
                        AppAlert.Show(Loc.T("add_items_first"), "Evvovik");
                        return;
                    }
                    var handed = await PosStore.Current.SendKitchenAsync(_table, [.. _cart], mode, false);
                    ApplyOrderState(handed);
                }
                else
                {
                    if (IsParcel && _table.Status == TableStatus.Printed)
                    {
                        await PosStore.Current.ReopenAsync(_table);
                    }

                    // Only lines not yet saved are sent, so saving twice doesn't send items twice.
                    var newLines = UnsavedCartLines();
                    if (newLines.Count > 0)
                    {
                        var added = await PosStore.Current.AddItemsAsync(_table, newLines, false);
                        ApplyOrderState(added);
                    }
                }
                ResumeIfHeld();
            }

            // Kitchen ticket: print the slip here, or queue it for the kitchen computer.
            if (sendKot && _table.OrderId is { } savedId && savedId != 0)
            {
                if (printKotSlip)
                {
                    PosStore.Current.PrintKitchenTicket(savedId);
                }
                else
                {
                    PosStore.Current.QueueKitchenTicket(savedId);
                }
            }
            KeepServiceExtras();

            // A null print result stops here: `_editSaved` stays unset and no round-off is cut.
            if (printBill && await PrintBillThenPersistAsync() == null)
            {
                return;
            }

            _editSaved = true;
            if (settle)
            {
                if (leave)
                {
                    _actionLeave = true;
                }
                // Cash on Delivery takes no payment here and starts the next delivery.
                if (_openAsDelivery && CashOnDeliveryBox?.IsChecked == true)
                {
                    PosStore.Current.RefreshOpenOrders();
                    if (editOrderId != 0 && editRoundTotal > 0m)
                    {
                        PosStore.Current.CutSavedRoundOff(editOrderId, editRoundTotal);
                    }
                    BeginFreshDelivery();
                    return;
                }
                // Parcel (delivery/pickup): Settle pays the order and opens a fresh one.
                if (_openAsDelivery)
                {
                    await PosStore.Current.PayAsync(_table, BuildChargesPayload());
                    if (editOrderId != 0 && editRoundTotal > 0m)
                    {
                        PosStore.Current.CutSavedRoundOff(editOrderId, editRoundTotal);
                    }
                    BeginFreshDelivery();
                    return;
                }
                if (_openAsPickup)
                {
                    await PosStore.Current.PayAsync(_table, BuildChargesPayload());
                    if (editOrderId != 0 && editRoundTotal > 0m)
                    {
                        PosStore.Current.CutSavedRoundOff(editOrderId, editRoundTotal);
                    }
                    BeginFreshPickup();
                    return;
                }
                // This is the dine-in settle path; the leave request is carried by `_actionLeave`,
                // set above.
                await PayOrderAsync();
                if (editOrderId != 0 && editRoundTotal > 0m)
                {
                    PosStore.Current.CutSavedRoundOff(editOrderId, editRoundTotal);
                }
                return;
            }
            // Without settle, the round-off is cut straight after saving and printing.
            if (editOrderId != 0 && editRoundTotal > 0m)
            {
                PosStore.Current.CutSavedRoundOff(editOrderId, editRoundTotal);
            }
            if (leave)
            {
                // The saved delivery order stays open for its driver.
                if (_openAsDelivery)
                {
                    BeginFreshDelivery();
                }
                else if (_openAsPickup)
                {
                    BeginFreshPickup();
                }
                else if (IsPickupZone())
                {
                    AdvanceRequested?.Invoke();
                }
                else
                {
                    GoHome();
                }
            }
            else
            {
                ApplyModeUi();
                RefreshCart();
            }
        }
        catch (Exception ex)
        {
            // Steps that finished before the exception stay applied; only the message is shown.
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _acting = false;
        }
    }
}
