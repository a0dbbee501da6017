using System;

namespace evvoVik.Views
{
    public partial class OrdersView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Collection total of the current list page; UpdateProfit reads it, so it must be set
        /// before that call.
        /// </summary>
        decimal _collection = 0;
        /// <summary>
        /// Load ticket: each LoadAsync bumps it, and a load whose ticket is no longer current
        /// leaves the UI alone.
        /// </summary>
        int _listLoad = 0;
        int _ignoreRowId;      // row whose next MouseUp must not open the bill
        int _captainId = 0;          // captain filter in force (0 = all)

        // Per-row x button on the Orders page. Routed events climb the tree,
        // so this Button's own click would bubble into the row's OrderRow_Click
        // and also reopen the bill. Swallowing it at Button
        // level (`e.Handled`) stops it here; then, on the next message-loop
        // pump, ask (async) for the delete and act.
        void DeleteOrder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            e.Handled = true;
            if (!LocalBillEdit()) return;

            if (!(sender is System.Windows.FrameworkElement b) || !(b.Tag is evvoVik.Models.OrderHistoryRow row)
                || row.Id == 0) return;

            _ignoreRowId = row.Id;          // suppress the MouseUp that will follow
            int id = row.Id;
            // Background priority runs the confirm after the current input has been processed, so
            // the row's MouseUp meets _ignoreRowId first.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                (Func<System.Threading.Tasks.Task>)(() => ConfirmDeleteAsync(id)));
        }

        /// <summary>Ask the owner when locked, confirm, then delete the local order.</summary>
        async System.Threading.Tasks.Task ConfirmDeleteAsync(int id)
        {
            // The button can still hold mouse capture from its press; release it before a modal
            // window opens.
            System.Windows.Input.Mouse.Capture(null);            // drop the row button's stale press
            if (evvoVik.Data.PosStore.Current.DeleteLock && !await OwnerPasswordWindow.ConfirmAsync()) return;

            var confirm = AppAlert.Show(Loc.T("delete_this_order"), Loc.T("delete"),
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                evvoVik.Data.PosStore.Current.DeleteLocalOrder(id);
                // Reload the list before the rail so both reflect the deleted order.
                await LoadAsync();
                RefreshSidePanel();
            }
            catch (Exception ex)
            {
                AppAlert.Show(ex.Message, Loc.T("delete"),
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
