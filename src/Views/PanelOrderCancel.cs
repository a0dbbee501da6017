/*
 * Cancels a local order chosen from a list. The clicked element's Tag must hold an order row with
 * a non-zero Id, and the user must answer Yes. Any exception from the store is shown as a warning
 * rather than passed up.
 */
using System.Windows;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

/// <summary>Shared Cancel Order: pick order → cancel order_id batch.</summary>
internal static class PanelOrderCancel
{
    public static void Ask(object sender)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not OrderHistoryRow row || row.Id == 0)
            return;

        if (AppAlert.Show(Loc.T("cancel_order_q"), Loc.T("cancel_order_title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            PosStore.Current.CancelLocalOrder(row.Id);
        }
        catch (System.Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
