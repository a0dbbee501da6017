using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views
{
    /// <summary>Point of sale: category grid + cart.</summary>
    public partial class PointOfSaleView : UserControl
    {
        private void PointOfSaleView_Loaded(object sender, RoutedEventArgs e)
        {
            // Detach before attaching so that a second Loaded event on the same view never leaves
            // two handlers on the shared store.
            PosStore.Current.Changed -= OnStoreChanged;
            PosStore.Current.Changed += OnStoreChanged;
            PosStore.Current.MenuPatched -= OnMenuPatched;
            PosStore.Current.MenuPatched += OnMenuPatched;

            // Already built — going back to a table must not rebuild the menu or
            // repaint the carousel every time. Only the loaded slot changes.
            if (_uiReady)
            {
                RefreshCategoryList();
                ShowMenuGridNow();
                return;
            }

            // To-go (parcel) always opens fresh — discard anything left unpaid,
            // so a table-style order from an earlier to-go tile can never reopen.
            if (IsParcel)
                PosStore.Current.DiscardOpenParcels();
            else
            {
                // Unpaid work held for editing wins — it must survive nav / refresh.
                var local = LocalEditOrder();
                if (local != null) ApplyOrderState(local);
                else if (IsPickupZone() && _table.OrderId is int pid && pid != 0) {
                    // A pickup tile with an order — paid or cancelled — is a finished
                    // ticket: open it clear. Re-running a cancelled/paid order is how
                    // a second order gets printed under the same number.
                    var done = PosStore.Current.GetLocalOrder(pid);
                    // A ticket that is missing, paid or cancelled opens blank with the remembered
                    // type instead of its old lines.
                    if (done != null && done.Status is not ("paid" or "cancelled")) ApplyOrderState(done);
                    else RestoreOrderType();
                }
                else if (!IsPickupZone() && !_freshOrder) {
                    // A fresh order skips the held-order lookup, so the table opens empty.
                    var held = PosStore.Current.GetLocalOpenOrder(_table.Id, _table.Number, _table.OrderId);
                    if (held != null) ApplyOrderState(held);
                    else RestoreOrderType();
                }
                else RestoreOrderType();
            }
            // An open-as request beats both the restored and the saved order type, so it is
            // applied after them.
            if (_openAsDelivery) SelectOrderType("delivery");
            else if (_openAsPickup) SelectOrderType("pickup");
            ApplyModeUi();
            RefreshCategoryList();
            ShowMenuGridNow();
            RefreshCart();
            BuildNoteChips();
            FillBookedGuest();
            ShowCaptainCustomer(_lastOrder);
            _uiReady = true;
            Dispatcher.BeginInvoke(new Action(FocusSearch), System.Windows.Threading.DispatcherPriority.Input);
            _ = SyncBillingQuietlyAsync();   // layout is up — menu refresh may re-show cards
        }

        /// <summary>
        /// Quiet refresh off the UI thread: the open table's order (a captain can
        /// auto-fire an advance, which adds a line + printed already) and the
        /// menu. Re-applies the order state only when it actually changed, so the
        /// cashier never has to reopen the table to see captain's work.
        /// </summary>
        private async Task SyncBillingQuietlyAsync()
        {
            try
            {
                // A draft held for local editing must not be overwritten by the server copy.
                if (_orderEdit && PosStore.Current.LocalOnly) { /* local edit draft stays local */ }
                else if (!IsParcel && !IsPickupZone() && !_openAsPickup && !_openAsDelivery && !_freshOrder)
                {
                    var order = await PosStore.Current.LoadOpenOrderAsync(_table);
                    // The stamp check keeps a quiet refresh from wiping the cart when nothing
                    // changed. Only a real difference in totals, lines or kitchen state re-applies
                    // the order.
                    if (order != null && OrderStamp(order) != _orderStamp)
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // The view may have been unloaded while the load was awaited. Once it
                            // is gone, stale state must not be pushed into it.
                            if (!IsLoaded) return;
                            ApplyOrderState(order);
                            ApplyModeUi();
                            RefreshCart();
                        });
                }
            }
            catch { /* offline — keep showing what we have */ }

            // The menu sync runs even when the order load threw, because each step has its own
            // try.
            try { await PosStore.Current.SyncMenuQuietlyAsync(); }
            catch { /* offline — keep the cached menu */ }
        }

        /// <summary>Cache freshly synced — rebuild categories + the recommended row quietly.</summary>
        private void OnMenuPatched()
        {
            // MenuPatched can fire from a background sync, so the handler re-posts itself onto the
            // UI thread before it touches any control.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnMenuPatched); return; }
            if (!IsLoaded || !_uiReady) return;
            // If the synced menu dropped the category that was showing, fall back to "all" so the
            // grid is never left pointing at a category that no longer exists.
            if (PosStore.Current.Categories.All(c => c.Id != _activeCat)) _activeCat = "all";
            RefreshCategoryList();
            ShowMenuGridNow();
        }

        private bool IsParcel =>
            _table.Number <= 0 && string.Equals(_table.Zone, "Parcel", StringComparison.OrdinalIgnoreCase);

        private bool IsPickupZone() => string.Equals(_table.Zone, "Pickup", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A fresh Pickup counter tile — no order, nothing open. The one case that
        /// gets its own look: the search bar and the cards swell so a cashier can
        /// hit them on a 24" till without squinting, while every other surface
        /// keeps the layout they already have.
        /// </summary>
        private bool IsPickupBlank() =>
            IsPickupZone() &&
            (_table.OrderId is not int id || id == 0) &&
            _lastOrder == null;

        private bool IsPayMode =>
            !IsParcel && _table.Status == TableStatus.Printed;

        /// <summary>Pickup-counter look: search bar and cards swell; the rest stay put.</summary>
        private void UsePickupLook()
        {
            MenuSearchBox.Style = (Style)FindResource("PickupSearch");

            var card = (Style)FindResource("PickupCardItem");
            // The favourites grid and the category grid share one style, template and panel, so
            // both swell alike.
            var tpl = (DataTemplate)FindResource("PickupCardTemplate");
            var panel = (ItemsPanelTemplate)FindResource("PickupCardPanel");
            FavGrid.ItemContainerStyle = card;          FavGrid.ItemTemplate = tpl;          FavGrid.ItemsPanel = panel;
            CatItemsGrid.ItemContainerStyle = card;     CatItemsGrid.ItemTemplate = tpl;     CatItemsGrid.ItemsPanel = panel;
            // The ticket line swells to match — the same icon/name/price shape,
            // rebuilt for the lane where the cashier reads it.
            CartList.ItemContainerStyle = (Style)FindResource("PickupCartItem");
            CartList.ItemTemplate = (DataTemplate)FindResource("PickupCartTemplate");

            CatSelect.Visibility = System.Windows.Visibility.Visible;   // a strip doesn't fit next to one counter
            CatSidebar.Visibility = Visibility.Collapsed;
            TabDineIn.Visibility = Visibility.Collapsed;                // no table on a counter sale (fixed true)
            // With dine-in hidden, two columns lay out Pickup and Delivery side by side.
            OrderTabGrid.Columns = 2;                                   // Pickup / Delivery — the 2×1 wrap
            // A NaN height lets the empty-cart plate size itself to its content.
            CartEmptyPlate.Width = 150; CartEmptyPlate.Height = double.NaN;
        }

        // ── order type (Dine In / Delivery) ─────────────────────
        private void OrderType_Checked(object sender, RoutedEventArgs e)
        {
            // The guard skips clicks raised by code (SelectOrderType sets _applyingOrderType) and
            // clicks made before the first build. Only a real user pick is saved as the remembered
            // order type.
            if (!_uiReady || _applyingOrderType) return;
            var kind = OrderKind();
            SqliteStore.Current.SetKv("pos_order_type", kind);
            if (FinishServiceMode()) RefreshCart();
            RaiseServiceKind();
        }

        private void RestoreOrderType() => SelectOrderType(SqliteStore.Current.GetKv("pos_order_type"));

        private void SelectOrderType(string? type)
        {
            if (TabDineIn == null || TabDelivery == null || TabPickup == null) return;
            // Setting IsChecked raises OrderType_Checked. The flag keeps that handler from saving
            // the type and recalculating a second time.
            _applyingOrderType = true;
            try
            {
                if (string.Equals(type, "delivery", StringComparison.OrdinalIgnoreCase)) TabDelivery.IsChecked = true;
                else if (string.Equals(type, "pickup", StringComparison.OrdinalIgnoreCase)) TabPickup.IsChecked = true;
                else TabDineIn.IsChecked = true;
            }
            finally { _applyingOrderType = false; }
            // Before the first build the cart is refreshed once at the end of Loaded, so it is not
            // refreshed here too.
            if (FinishServiceMode() && _uiReady) RefreshCart();
            RaiseServiceKind();
        }

        private string OrderKind() =>
            TabDelivery?.IsChecked == true ? "delivery"
            : TabPickup?.IsChecked == true ? "pickup"
            : "dine_in";

        private void RaiseServiceKind()
        {
            if (!_openAsPickup && !_openAsDelivery) return;
            ServiceKindChanged?.Invoke(OrderKind());
        }

        /// <summary>
        /// Service sections own checkout behavior. Dine-in has no delivery charge.
        /// Delivery/Pickup use their own fixed service charge. Returns true when
        /// the money figures must be recalculated.
        /// </summary>
        private bool FinishServiceMode()
        {
            var kind = OrderKind();
            var before = _delivery;

            // When switching back to dine-in, a service charge that this screen added is removed.
            // A charge that came with the order (with _serviceChargeOn false) is left alone.
            if (_serviceChargeOn && !ServiceMode.IsService(kind))
            {
                _delivery = 0;
                _serviceChargeOn = false;
            }
            else if (ServiceMode.IsService(kind) && _delivery <= 0 &&
                     _lastOrder?.Status is not ("paid" or "printed" or "cancelled") &&
                     (_lastOrder?.DeliveryCharge ?? 0) <= 0)
            {
                var charge = ServiceMode.Charge(kind);
                if (charge > 0) { _delivery = charge; _serviceChargeOn = true; }
            }

            ShowAddressChrome();
            FillServiceAddress();
            FillCashOnDelivery();
            // True only when the charge moved, for example from 0 to the fixed delivery charge,
            // which is when the caller must redo the totals.
            return _delivery != before;
        }

        private void ShowAddressChrome()
        {
            var delivery = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
            if (AddressToggleRow != null)
                AddressToggleRow.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
            if (CashOnDeliveryBox == null) return;
            CashOnDeliveryBox.Visibility = delivery ? Visibility.Visible : Visibility.Collapsed;
            if (!delivery) CashOnDeliveryBox.IsChecked = false;
        }

        /// <summary>
        /// Pay now and cash on delivery exclude each other, so ticking either one unticks the
        /// other.
        /// </summary>
        private void ActPay_Checked(object sender, RoutedEventArgs e)
        {
            if (ActPay?.IsChecked == true && CashOnDeliveryBox != null)
                CashOnDeliveryBox.IsChecked = false;
        }

        private void CashOnDelivery_Checked(object sender, RoutedEventArgs e)
        {
            if (CashOnDeliveryBox?.IsChecked == true && ActPay != null)
                ActPay.IsChecked = false;
        }

        private void FillCashOnDelivery()
        {
            if (CashOnDeliveryBox == null) return;
            if (!string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase))
            {
                CashOnDeliveryBox.IsChecked = false;
                _codShownFor = 0;
                return;
            }

            var id = _lastOrder?.Id ?? _table.OrderId ?? 0;
            // The saved cash-on-delivery flag is read once per order, so later refreshes do not
            // undo the cashier's change.
            if (id == 0 || id == _codShownFor) return;
            // A box the cashier ticked before the order had an id is kept, and the id is recorded
            // so the saved flag does not overwrite it.
            if (CashOnDeliveryBox.IsChecked == true && _codShownFor == 0)
            {
                _codShownFor = id;
                return;
            }

            _codShownFor = id;
            CashOnDeliveryBox.IsChecked = SqliteStore.Current.IsCashOnDelivery(id);
        }

        private void FillServiceAddress()
        {
            if (CustAddressBox == null) return;
            var id = _lastOrder?.Id ?? _table.OrderId ?? 0;
            // The saved address only fills an empty box, so text that was typed is never replaced.
            if (id == 0 || CustAddressBox.Text.Length > 0) return;
            var saved = SqliteStore.Current.OrderAddress(id);
            if (saved.Length > 0) CustAddressBox.Text = saved;
        }

        private void KeepServiceExtras()
        {
            // The table's order id is tried before _lastOrder here, which is the reverse of the
            // fill methods.
            var id = _table.OrderId ?? _lastOrder?.Id ?? 0;
            if (id == 0) return;
            var delivery = string.Equals(OrderKind(), "delivery", StringComparison.OrdinalIgnoreCase);
            if (delivery) SqliteStore.Current.SaveOrderAddress(id, CustAddressBox?.Text);
            SqliteStore.Current.SaveCashOnDelivery(
                id, delivery && CashOnDeliveryBox?.IsChecked == true);
            if (_lastOrder != null) ServiceMode.CopyCharge(_lastOrder, _delivery);
        }

        private void ApplyOrderState(OrderDto order)
        {
            _lastOrder = order;
            _table.OrderId = order.Id;
            _table.Amount = order.Total;

            // "Opened" must read the same on every surface: take it from
            // order.OpenedAt, falling back to what the tile already has.
            _table.OpenedAt = order.Status is "paid" or "cancelled"
                ? ""
                : string.IsNullOrWhiteSpace(order.OpenedAt)
                    ? _table.OpenedAt != "" ? OrderClock.Normalize(_table.OpenedAt) : OrderClock.NowStamp()
                    : OrderClock.Normalize(order.OpenedAt);
            _table.PrintedAt = order.Status is "paid" or "cancelled" || string.IsNullOrWhiteSpace(order.PrintedAt)
                ? ""
                : OrderClock.Normalize(order.PrintedAt);
            _table.FrozenElapsed = order.Status is "paid" or "cancelled" ? "" : order.Elapsed ?? "";

            // Paid, cancelled and pending orders all leave the tile blank. Pending stays blank
            // until the kitchen releases it.
            _table.Status = order.Status switch
            {
                "printed" => TableStatus.Printed,
                "hold"    => TableStatus.Hold,
                "paid" or "cancelled" => TableStatus.Blank,
                // A captain's ticket waiting for kitchen release stays closed at
                // the counter. A human hold opens for billing without auto-firing.
                "pending" => TableStatus.Blank,
                _         => TableStatus.Running,
            };
            // Any line still held in the kitchen marks the tile as having incoming work, even when
            // the order itself is running.
            _table.HasIncoming = order.Status == "pending" || order.Items.Any(PosStore.IsKitchenHeld);
            _cart.Clear();
            foreach (var l in PosStore.ToCart(order)) _cart.Add(l);
            _delivery = order.DeliveryCharge;
            // An order already being billed keeps the rate it was opened with —
            // re-applying the live menu rules here would move the bill mid-edit.
            if (order.Status is "printed" or "paid")
            {
                // Printed and paid orders take their saved discount and tax, and the manual flags
                // are reset so the pay screen starts from the saved figures.
                _discType = "pct"; _discValue = order.DiscountPct;
                _discManual = false; _taxManual = false;
                SelectTaxPct(order.TaxPct);
            }
            else
            {
                // Open orders follow the live menu rules unless the cashier set the discount or
                // tax by hand.
                if (!_discManual) ApplyMenuDiscountFields();
                if (!_taxManual) SelectMenuTax();
            }
            // On a pickup zone the order always opens as pickup unless it is a delivery, even when
            // it was saved as dine-in.
            if (string.Equals(order.Type, "delivery", StringComparison.OrdinalIgnoreCase))
                SelectOrderType("delivery");
            else if (string.Equals(order.Type, "pickup", StringComparison.OrdinalIgnoreCase) || IsPickupZone())
                SelectOrderType("pickup");
            else
                SelectOrderType("dine_in");
            BindCaptainNote(order);
            _orderStamp = OrderStamp(order);
            _freshOrder = false;
            FillBookedGuest();
            ShowCaptainCustomer(order);
            if (FinishServiceMode() && _uiReady) RefreshCart();
        }

        /// <summary>A captain order carries the guest; the filled table adds seats.</summary>
        private void ShowCaptainCustomer(OrderDto? order)
        {
            if (order == null || CustNameBox == null || CustPhoneBox == null) return;
            var name = order.CustomerName?.Trim() ?? "";
            var phone = order.CustomerPhone?.Trim() ?? "";
            if (name.Length == 0 && phone.Length == 0) return;
            var seat = _table.Number > 0 ? SqliteStore.Current.FindBooking(_table.Number) : null;
            var seatName = seat?.Name?.Trim() ?? "";
            var seatPhone = seat?.Mobile?.Trim() ?? "";
            var currentName = CustNameBox.Text.Trim();
            var currentPhone = CustPhoneBox.Text.Trim();
            // A guest name is only replaced when the box is empty, still shows the last captain
            // guest, or shows the booking name. Anything the cashier typed stays.
            if (name.Length > 0 &&
                (currentName.Length == 0 || currentName == _captainGuestName || currentName == seatName))
            {
                CustNameBox.Text = name;
                _captainGuestName = name;
            }
            if (phone.Length > 0 &&
                (currentPhone.Length == 0 || currentPhone == _captainGuestPhone || currentPhone == seatPhone))
            {
                CustPhoneBox.Text = phone;
                _captainGuestPhone = phone;
            }
        }

        private void FillBookedGuest()
        {
            if (CustNameBox == null || CustPhoneBox == null) return;
            // Booking details never overwrite a name or phone that is already filled in.
            if (!string.IsNullOrWhiteSpace(CustNameBox.Text) || !string.IsNullOrWhiteSpace(CustPhoneBox.Text)) return;
            var booking = _table.Number > 0 ? SqliteStore.Current.FindBooking(_table.Number) : null;
            var name = string.IsNullOrWhiteSpace(booking?.Name) ? _lastOrder?.CustomerName : booking.Name;
            var phone = string.IsNullOrWhiteSpace(booking?.Mobile) ? _lastOrder?.CustomerPhone : booking.Mobile;
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone)) return;
            CustNameBox.Text = name?.Trim() ?? "";
            CustPhoneBox.Text = phone?.Trim() ?? "";
        }

        /// <summary>
        /// Joins every field that affects the bill. For example, changing one line's qty from 1 to
        /// 2 changes the stamp and triggers a re-apply.
        /// </summary>
        private static string OrderStamp(OrderDto order) =>
            string.Join(":",
                order.Id, order.Status, order.Total, order.Type,
                order.DiscountPct, order.TaxPct, order.DeliveryCharge,
                string.Join("|", order.Items.Select(i => $"{i.Id}:{i.Qty}:{i.Price}:{i.Note}:{i.KitchenStatus}")));

        private void BindCaptainNote(OrderDto order)
        {
            if (CaptainOrderLabel == null) return;
            var notes = PosStore.OrderCaptainNotes(order).ToList();
            CaptainOrderLabel.Text = string.Join("  ·  ", notes);
            CaptainOrderLabel.Visibility = notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SelectTaxPct(decimal pct)
        {
            if (TaxSelect == null) return;
            // -1 is the "no saved bill" marker, and both it and any other negative value map to
            // 0%.
            if (pct < 0) pct = 0;   // -1 means no saved bill yet
            _syncingTax = true;
            foreach (var item in TaxSelect.Items.OfType<ComboBoxItem>())
            {
                // The items' Tag strings are compared as decimals, so tags of "5" and "5.0" both
                // match a pct of 5.
                if (item.Tag is string tag && decimal.TryParse(tag, out var v) && v == pct)
                {
                    TaxSelect.SelectedItem = item;
                    _syncingTax = false;
                    return;
                }
            }
            // A rate that no combo item offers leaves the selection as it was.
            _syncingTax = false; // unknown rate — keep the current pick
        }

        private void SelectMenuTax() => SelectTaxPct(BillRates.TaxOn ? BillRates.TaxPct : 0m);

        /// <summary>
        /// Shows the tax rate for an open ticket: none for a section without tax,
        /// otherwise the menu rate.
        /// </summary>
        private void ShowOpenTaxChoice()
        {
            // Tax the cashier set by hand is never reset by an order-type change.
            if (IsPayMode || _taxManual) return;   // a cashed bill keeps the rate it was paid at
            if (ServiceMode.SectionWithoutTax(OrderKind(), _lastOrder?.Status))
                SelectTaxPct(0m);
            else
                SelectMenuTax();
        }

        private bool UseMenuDiscount => !IsPayMode && !_discManual;
        private bool UseMenuTax => !IsPayMode && !_taxManual;

        private decimal AppliedDiscountPct() => UseMenuDiscount
            ? (BillRates.DiscountKind == "pct" ? BillRates.DiscountPct : 0m)
            : (_discType == "pct" ? _discValue : 0m);

        /// <summary>
        /// The GST rate for the open ticket. The pay screen keeps what the order
        /// was taken at until the cashier changes it.
        /// </summary>
        private decimal AppliedTaxPct()
        {
            // A section with no tax overrides everything, including the pay screen and any manual
            // pick.
            if (ServiceMode.SectionWithoutTax(OrderKind(), _lastOrder?.Status))
                return 0m;
            // From here on IsPayMode is always false, so the pay-mode half of the check below
            // never holds.
            if (IsPayMode) return PayScreenTaxPct();

            var chosen = ComboTaxPct();
            if (_taxManual || (IsPayMode && chosen > 0)) return chosen;

            var subtotal = _cart.Sum(c => c.LineTotal);
            var discounted = Math.Max(0m, subtotal - DiscountAmtFor(subtotal));
            // The automatic rate is worked out on the discounted subtotal. For example, a 1000
            // cart with a 10% discount passes 900 to BillRates.Rate.
            return BillRates.Rate(_cart, discounted);
        }

        private decimal PayScreenTaxPct()
        {
            if (_taxManual) return ComboTaxPct();
            var saved = _lastOrder?.TaxPct ?? 0m;
            // The saved -1 "no bill yet" rate is read as 0%.
            return saved < 0 ? 0m : saved;
        }

        private decimal ComboTaxPct()
        {
            // A pick that has no tag, or whose tag does not parse, counts as 0%.
            if (TaxSelect?.SelectedItem is ComboBoxItem { Tag: string tag } && decimal.TryParse(tag, out var v))
                return v < 0 ? 0m : v;
            return 0m;
        }

        // ── mode-driven UI ──────────────────────────────────────
        private void ApplyModeUi()
        {
            // A parcel tile never enters pay mode (IsPayMode excludes parcels), so it always uses
            // the open-table layout.
            if (IsParcel) { ApplyParcelPanelUi(); return; }   // unpaid pickup/customer tile edits like an open table
            var running = _table.Status == TableStatus.Running;
            var payMode = IsPayMode;

            // The pickup zone hides the side strip even outside pay mode, because it uses the
            // category dropdown instead.
            CatSidebar.Visibility = payMode || IsPickupZone() ? Visibility.Collapsed : Visibility.Visible;
            MenuBrowse.Visibility = payMode ? Visibility.Collapsed : Visibility.Visible;
            PayPreview.Visibility = payMode ? Visibility.Visible : Visibility.Collapsed;
            MenuPanel.Background = payMode
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 231, 220))
                : System.Windows.Media.Brushes.White;
            OrderTabs.Visibility = payMode ? Visibility.Collapsed : Visibility.Visible;
            CartList.Visibility = Visibility.Visible;
            CartEmpty.Visibility = _cart.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            OffersRow.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
            PaymentPanel.Visibility = Visibility.Visible;
            TotalLabel.Text = Loc.T(payMode ? "bill_amount" : "total");

            if (payMode)
            {
                SetActionBar(showPrimary: true, showPrint: true, showPay: true);
                MenuBrowse.Visibility = Visibility.Collapsed;
                PayPreview.Visibility = Visibility.Visible;
                RefreshPayBill();
            }
            else
            {
                SetActionBar(showPrimary: true, showPrint: true, showPay: true);
            }

            FitLayout();
            ScheduleMenuCards();
        }

        /// <summary>§29.10 — same open-table ticket/print/pay flow for a physical pickup tile.</summary>
        private void ApplyParcelPanelUi()
        {
            CatSidebar.Visibility = Visibility.Visible;
            MenuBrowse.Visibility = Visibility.Visible;
            PayPreview.Visibility = Visibility.Collapsed;
            MenuPanel.Background = System.Windows.Media.Brushes.White;
            OrderTabs.Visibility = Visibility.Visible;
            CartList.Visibility = Visibility.Visible;
            CartEmpty.Visibility = _cart.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            OffersRow.Visibility = Visibility.Visible;   // counter sales still take a manual discount
            PaymentPanel.Visibility = Visibility.Visible;
            TotalLabel.Text = Loc.T("total");
            SetActionBar(showPrimary: true, showPrint: true, showPay: true);
            FitLayout();
            ScheduleMenuCards();
        }

        private void SetActionBar(bool showPrimary, bool showPrint, bool showPay)
        {
            // When kitchen tickets are off, both columns collapse to zero width, so the other
            // buttons close up over the gap.
            var kotVis = PosStore.Current.KotEnabled ? Visibility.Visible : Visibility.Collapsed;
            var kotOn = kotVis == Visibility.Visible;
            KotCol.Width = kotOn ? GridLength.Auto : new GridLength(0);
            KotPrintCol.Width = kotOn ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            ActPrimary.Visibility = kotVis;
            ActKotPrint.Visibility = kotVis;
            ActSecondary.Visibility = Visibility.Visible;
            ActPay.Visibility = Visibility.Visible;
        }

        // Foot disclosure — reveals/hides the fine-print block.
        private void FootToggle_Click(object sender, RoutedEventArgs e)
        {
            _footOpen = !_footOpen;
            FootAdjust.Visibility = _footOpen ? Visibility.Visible : Visibility.Collapsed;
            FootArrow.Text = _footOpen ? "\uE70E" : "\uE70D";   // ChevronUp / ChevronDown
        }
    }
}
