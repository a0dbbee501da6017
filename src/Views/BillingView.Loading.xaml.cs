using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class BillingView : UserControl
{
    private void BillingView_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps exactly one subscription per event, so a control loaded
        // again after an unload does not repaint twice for one change.
        PosStore.Current.Changed -= OnStoreChanged;
        PosStore.Current.Changed += OnStoreChanged;
        PosStore.Current.MenuPatched -= OnMenuPatched;
        PosStore.Current.MenuPatched += OnMenuPatched;

        // A second Loaded (after a tab switch or re-parenting) only refreshes the menu; re-reading
        // the order here would overwrite cart and discount edits made on this screen.
        if (_uiReady)
        {
            RefreshCategoryList();
            ShowMenuGridNow();
            return;
        }

        if (IsParcel)
        {
            // Opening the parcel queue clears any parcel orders still left open before this screen
            // builds its cart.
            PosStore.Current.DiscardOpenParcels();
        }
        else
        {
            var local = LocalEditOrder();
            if (local != null)
            {
                ApplyOrderState(local);
            }
            else if (IsPickupZone() && _table.OrderId is int id and not 0
                && PosStore.Current.GetLocalOrder(id) is { Status: not ("paid" or "cancelled") } stuck)
            {
                // A Pickup slot whose order is neither paid nor cancelled reopens as that order,
                // in takeaway mode.
                ApplyOrderState(stuck);
                if (TabPickup is not null) TabPickup.IsChecked = true;
            }
            else if (!IsPickupZone())
            {
                // Editing a printed bill loads that exact order by id; otherwise the open order is
                // looked up by table id, number and order id.
                var current = _editPrintedBill && _table.OrderId is int orderId and not 0
                    ? PosStore.Current.GetLocalOrder(orderId)
                    : PosStore.Current.GetLocalOpenOrder(
                        _table.Id,
                        _table.Number,
                        _table.OrderId);
                if (current is not null) ApplyOrderState(current);
            }
            // A brand-new Pickup slot has no order yet but must still open in
            // takeaway mode (full carry menu, no table states), not dine-in.
            else if (TabPickup is not null)
                TabPickup.IsChecked = true;
        }
        // The order state has to be in place before the mode, menu and cart are painted, since
        // each of them reads the status, the cart and the discount fields.
        ApplyModeUi();
        RefreshCategoryList();
        ShowMenuGridNow();
        FinishServiceMode();
        RefreshCart();
        BuildNoteChips();
        FillBookedGuest();
        ShowCaptainCustomer(_lastOrder);

        // Set only after the first full paint, so ApplyOrderState skips its extra cart refresh
        // during this first load.
        _uiReady = true;
        // Search is the first thing to find: type without reaching for a mouse.
        Dispatcher.BeginInvoke(new Action(FocusSearch),
            System.Windows.Threading.DispatcherPriority.Input);
        // Fire-and-forget: the screen is already usable from the local copy, and the sync repaints
        // later only if the order changed.
        _ = SyncBillingQuietlyAsync();
    }

    /// <summary>Comparing the open order's stamp lets a KOT/bill made on
    /// another terminal repaint this screen without asking anyone to back out.</summary>
    private async Task SyncBillingQuietlyAsync()
    {
        // A local edit is the source of truth. Never hide a just-printed order
        // behind a remote refresh or an offline holding copy.
        try
        {
            // A local edit on a local-only store is skipped, so a remote copy never replaces it.
            if (!_orderEdit || !PosStore.Current.LocalOnly)
            {
                // Parcels and Pickup slots are not reloaded remotely. A table repaints only when
                // the fetched order's stamp differs from the one last applied.
                if (!IsParcel && !IsPickupZone() &&
                    await PosStore.Current.LoadOpenOrderAsync(_table) is { } order &&
                    OrderStamp(order) != _orderStamp)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The view may have unloaded while the load was awaited; painting a closed
                        // screen would write into a table it no longer shows.
                        if (!IsLoaded) return;
                        ApplyOrderState(order);
                        ApplyModeUi();
                        RefreshCart();
                    });
                }
            }
        }
        catch { }
        // The menu sync runs even when the order sync throws, because the two are guarded
        // separately.
        try { await PosStore.Current.SyncMenuQuietlyAsync(); }
        catch { }
    }

    /// <summary>Manager added or priced an item while this cart is open.
    /// Repaint the two lists so an open bill never keeps serving yesterday.</summary>
    private void OnMenuPatched()
    {
        // The event can be raised off the UI thread, so the handler re-enters itself on the
        // dispatcher before it touches any control.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(OnMenuPatched));
            return;
        }
        // Before the first full load, BillingView_Loaded paints the lists itself.
        if (!IsLoaded || !_uiReady) return;

        // A category emptied by a prune has no tab left to stand on.
        if (PosStore.Current.Categories.All(c => c.Id != _activeCat))
            _activeCat = "all";
        RefreshCategoryList();
        ShowMenuGridNow();
    }

    /// <summary>Restaurant zone "Parcel" is the takeaway queue: a non-positive
    /// table number plus this zone.</summary>
    private bool IsParcel => _table.Number <= 0 && string.Equals(_table.Zone, "Parcel", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pickup orders park on the Pickup floor instead of being a
    /// pile — they wait for the customer.</summary>
    private bool IsPickupZone() =>
        string.Equals(_table.Zone, "Pickup", StringComparison.OrdinalIgnoreCase);

    /// <summary>An empty Pickup slot — nothing placed, nothing printed. A stuck
    /// tic still opens as the order it holds.</summary>
    private bool IsPickupBlank() =>
        IsPickupZone() && _table.OrderId is null or 0 && _lastOrder == null;

    /// <summary>The edited order, but only when it still lives on this terminal's
    /// local store.</summary>
    private OrderDto? LocalEditOrder()
    {
        // Only applies while editing on a local-only store. An order id of null or 0 means no
        // order has been placed, so null is returned.
        if (!_orderEdit || !PosStore.Current.LocalOnly) return null;
        return _table.OrderId is int id and not 0
            ? PosStore.Current.GetLocalOrder(id)
            : null;
    }

    /// <summary>Final bill view: a printed table bill that is not being edited.
    /// Parcels never use it.</summary>
    private bool IsPayMode =>
        !_editPrintedBill && !IsParcel &&
        _table.Status == TableStatus.Printed;

    /// <summary>Payment dialog over the normal menu/cart, or the final bill view.</summary>
    private bool PayScreen => _payDialog || IsPayMode;

    /// <summary>Look for takeaway parcels and delivery riders: one big search
    /// field, pickup cards, and a category dropdown instead of the sidebar.</summary>
    private void UsePickupLook()
    {
        // FindResource throws when a key is missing, so all of these styles and templates must be
        // defined in the view's resources.
        MenuSearchBox.Style = (Style)FindResource("PickupSearch");

        var card = (Style)FindResource("PickupCardItem");
        var template = (DataTemplate)FindResource("PickupCardTemplate");
        var panel = (ItemsPanelTemplate)FindResource("PickupCardPanel");
        FavGrid.ItemContainerStyle = card;
        FavGrid.ItemTemplate = template;
        FavGrid.ItemsPanel = panel;
        CatItemsGrid.ItemContainerStyle = card;
        CatItemsGrid.ItemTemplate = template;
        CatItemsGrid.ItemsPanel = panel;
        CartList.ItemContainerStyle = (Style)FindResource("PickupCartItem");
        CartList.ItemTemplate = (DataTemplate)FindResource("PickupCartTemplate");

        CatSelect.Visibility = Visibility.Visible;
        CatSidebar.Visibility = Visibility.Collapsed;

        // Dine-in has no place here; pickup and delivery are the two real tabs.
        TabDineIn.Visibility = Visibility.Collapsed;
        // With Dine-in collapsed, the tab grid drops to two columns so the two visible tabs fill
        // the row.
        OrderTabGrid.Columns = 2;

        // Empty-cart plate leaves a block of air between the icon and the call to
        // action; this board carries more chrome, so it gets a step smaller.
        CartEmptyPlate.Width = 150;
        // NaN returns the height to automatic sizing, so only the width is fixed.
        CartEmptyPlate.Height = double.NaN;
    }

    private void ApplyOrderState(OrderDto order)
    {
        _lastOrder = order;
        _table.OrderId = order.Id;
        _table.Amount = order.Total;
        // Paid or cancelled orders clear the clock. An order without an opened time keeps the
        // table's existing time, or is stamped now when the table has none.
        _table.OpenedAt = order.Status is "paid" or "cancelled"
            ? ""
            : string.IsNullOrWhiteSpace(order.OpenedAt)
                ? _table.OpenedAt != ""
                    ? OrderClock.Normalize(_table.OpenedAt)
                    : OrderClock.NowStamp()
                : OrderClock.Normalize(order.OpenedAt);
        _table.PrintedAt = order.Status is "paid" or "cancelled" || string.IsNullOrWhiteSpace(order.PrintedAt)
            ? ""
            : OrderClock.Normalize(order.PrintedAt);
        _table.FrozenElapsed = order.Status is "paid" or "cancelled" ? "" : order.Elapsed ?? "";
        // Statuses not listed here, the normal open state among them, count as Running. Pending
        // shows Blank, but HasIncoming still flags it below.
        _table.Status = order.Status switch
        {
            "printed" => TableStatus.Printed,
            "hold" => TableStatus.Hold,
            "paid" or "cancelled" => TableStatus.Blank,
            "pending" => TableStatus.Blank,
            _ => TableStatus.Running,
        };
        // Fast-hold tickets awaiting the kitchen look the same on the floor plan.
        _table.HasIncoming = order.Status == "pending"
            || order.Items.Any(PosStore.IsKitchenHeld);

        // The cart is rebuilt from the order rather than merged, so lines removed on another
        // terminal disappear here too.
        _cart.Clear();
        foreach (var line in PosStore.ToCart(order))
            _cart.Add(line);

        _delivery = order.DeliveryCharge;

        // A printed or paid bill reloads its saved percentage and tax, with the manual flags
        // cleared so the loaded values are used as they are.
        if (order.Status is "printed" or "paid")
        {
            // Money captured on the last bill: adjustments stay loaded but locked.
            _discType = "pct";
            _discValue = order.DiscountPct;
            _discManual = false;
            _taxManual = false;
            SelectTaxPct(order.TaxPct);
            if (order.OfferId > 0)
            {
                _discScope = order.OfferId.ToString();
                _captainOfferId = order.OfferId;
            }
            else if (_captainOfferId > 0)
            {
                _discScope = "";
                _captainOfferId = 0;
            }
        }
        else
        {
            // Open/pending tic: a deal the captain saved decides the default —
            // but only while the cashier has not tweaked this bill by hand.
            bool dealGone = _captainOfferId > 0 && order.OfferId <= 0;
            // A different saved deal replaces the current one even over a manual tweak. The same
            // deal never overrides the cashier.
            bool dealChanged = order.OfferId > 0 && order.OfferId != _captainOfferId;
            if (dealGone)
            {
                _captainOfferId = 0;
                _discManual = false;
                _discScope = "";
                _discValue = 0;
                _discCoupon = "";
                ApplyMenuDiscountFields();
            }
            else if (_discManual == false || dealChanged)
            {
                // The menu discount is the fallback only when no captain offer could be selected
                // and nothing was set by hand.
                if (!SelectCaptainOffer(order) && !_discManual)
                    ApplyMenuDiscountFields();
            }

            // Tax dropdown follows the menu's rate unless the cashier picked one.
            if (!_taxManual)
                SelectMenuTax();
        }
        if (string.Equals(order.Type, "delivery", StringComparison.OrdinalIgnoreCase))
            TabDelivery.IsChecked = true;
        else if (string.Equals(order.Type, "pickup", StringComparison.OrdinalIgnoreCase))
            TabPickup.IsChecked = true;
        else if (IsPickupZone())
            TabPickup.IsChecked = true;
        else
            TabDineIn.IsChecked = true;
        BindCaptainNote(order);
        // Recorded after applying, so the quiet sync compares against what is now on screen.
        _orderStamp = OrderStamp(order);
        FillBookedGuest();
        ShowCaptainCustomer(order);
        // The cart is repainted only once the first load is done; before that, BillingView_Loaded
        // refreshes it.
        if (FinishServiceMode() && _uiReady) RefreshCart();
    }

    /// <summary>Opening a section should leave the captain's guest exactly as
    /// keyed. Only fill an untouched row, and remember what this view supplied so
    /// later saves persist the same edit without stealing a different guest's
    /// booking details.</summary>
    private void ShowCaptainCustomer(OrderDto? order)
    {
        if (order == null || CustNameBox == null || CustPhoneBox == null) return;
        string oName = order.CustomerName?.Trim() ?? "";
        string oMobile = order.CustomerPhone?.Trim() ?? "";
        // An order with neither name nor phone leaves the boxes untouched.
        if (oName.Length == 0 && oMobile.Length == 0) return;

        var booking = _table.Number > 0 ? SqliteStore.Current.FindBooking(_table.Number) : null;
        string savedName = booking?.Name?.Trim() ?? "";
        string savedMobile = booking?.Mobile?.Trim() ?? "";
        string curName = CustNameBox.Text.Trim();
        string curMobile = CustPhoneBox.Text.Trim();

        // A box is replaced only when it is empty, still shows the captain's last value, or shows
        // the booking's value. Anything typed by hand is kept.
        if (oName.Length > 0 &&
            (curName.Length == 0 || curName == _captainGuestName || curName == savedName))
        {
            CustNameBox.Text = oName;
            _captainGuestName = oName;
        }
        if (oMobile.Length > 0 &&
            (curMobile.Length == 0 || curMobile == _captainGuestPhone || curMobile == savedMobile))
        {
            CustPhoneBox.Text = oMobile;
            _captainGuestPhone = oMobile;
        }
    }

    private void FillBookedGuest()
    {
        if (CustNameBox == null || CustPhoneBox == null) return;
        // One filled box is enough to leave both as they are.
        if (!string.IsNullOrWhiteSpace(CustNameBox.Text) || !string.IsNullOrWhiteSpace(CustPhoneBox.Text))
            return;
        var booking = _table.Number > 0 ? SqliteStore.Current.FindBooking(_table.Number) : null;
        // Booking values are used first; the last order's customer fills whichever booking field
        // is blank.
        string name = string.IsNullOrWhiteSpace(booking?.Name) ? _lastOrder?.CustomerName : booking.Name;
        string mobile = string.IsNullOrWhiteSpace(booking?.Mobile) ? _lastOrder?.CustomerPhone : booking.Mobile;
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(mobile))
            return;
        CustNameBox.Text = name?.Trim() ?? "";
        CustPhoneBox.Text = mobile?.Trim() ?? "";
    }

    /// <summary>Change-detector for the quiet sync: totals, rates and every line
    /// with its kitchen state.</summary>
    private static string OrderStamp(OrderDto order) => string.Join(":",
        order.Id, order.Status, order.Total, order.Type, order.DiscountPct, order.OfferId,
        order.TaxPct, order.DeliveryCharge,
        string.Join("|", order.Items.Select(i => $"{i.Id}:{i.Qty}:{i.Price}:{i.Note}:{i.KitchenStatus}")));

    private void BindCaptainNote(OrderDto order)
    {
        if (CaptainOrderLabel == null) return;
        var notes = PosStore.OrderCaptainNotes(order).ToList();
        CaptainOrderLabel.Text = string.Join("  ·  ", notes);
        CaptainOrderLabel.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Put the combo on this rate without raising a manual pick.
    /// A negative rate (never taxed) selects zero.</summary>
    private void SelectTaxPct(decimal pct)
    {
        if (TaxSelect == null) return;
        if (pct < 0) pct = 0;
        // The flag lets the selection handler tell this programmatic pick from a cashier's, so
        // _taxManual stays false.
        _syncingTax = true;
        foreach (ComboBoxItem item in TaxSelect.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string s && decimal.TryParse(s, out var value) && value == pct)
            {
                TaxSelect.SelectedItem = item;
                _syncingTax = false;
                return;
            }
        }
        // When no item's tag equals the rate, the current selection stays as it was.
        _syncingTax = false;
    }

    /// <summary>Settings decides whether the menu ever charges VAT.</summary>
    private void SelectMenuTax()
    {
        SelectTaxPct(BillRates.TaxOn ? BillRates.TaxPct : 0);
    }

    /// <summary>Outside the payment screen and without a manual pick, the combo
    /// shows zero for a section without tax and the menu rate otherwise.</summary>
    private void ShowOpenTaxChoice()
    {
        if (PayScreen || _taxManual) return;
        // A section without tax shows zero even when the menu is taxed.
        if (ServiceMode.SectionWithoutTax(OrderKind(), _lastOrder?.Status))
        {
            SelectTaxPct(0);
            return;
        }
        SelectMenuTax();
    }

    /// <summary>True when the bill has nothing manual on top of the menu — the
    /// rail text and every total then follow Settings exactly. Any tweak the
    /// cashier makes wins.</summary>
    private bool UseMenuDiscount => !PayScreen && !_discManual;
    private bool UseMenuTax => !PayScreen && !_taxManual;

    private decimal AppliedDiscountPct()
    {
        if (UseMenuDiscount)
            return BillRates.DiscountKind == "pct" ? BillRates.DiscountPct : 0;
        return _discType == "pct" ? _discValue : 0;
    }

    private decimal AppliedTaxPct()
    {
        // A section without tax always wins, even over a manual pick.
        if (ServiceMode.SectionWithoutTax(OrderKind(), _lastOrder?.Status)) return 0;
        if (PayScreen) return PayScreenTaxPct();
        decimal combo = ComboTaxPct();
        // Cashier's pick always wins.
        if (_taxManual || (IsPayMode && combo > 0)) return combo;

        // VAT is judged on what is actually charged: the settings rates follow
        // the taxable base after discount.
        decimal raw = _cart.Sum(c => c.LineTotal);
        // The tax rate is chosen on the discounted base, never below zero: a 1000 cart with a 100
        // discount is rated on 900.
        decimal taxable = Math.Max(0, raw - DiscountAmtFor(raw));
        return BillRates.Rate(_cart, taxable);
    }

    /// <summary>Payment screen follows the saved tax unless the cashier picked
    /// one in the dropdown.</summary>
    private decimal PayScreenTaxPct()
    {
        if (_taxManual) return ComboTaxPct();
        // MinValue marks "no saved rate", and both that and any other negative rate come out as 0.
        decimal saved = _lastOrder?.TaxPct ?? decimal.MinValue;
        return saved >= 0 ? saved : 0;
    }

    private decimal ComboTaxPct()
    {
        var item = TaxSelect?.SelectedItem as ComboBoxItem;
        if (item?.Tag is string s && decimal.TryParse(s, out var value))
            return value < 0 ? 0 : value;
        return 0;
    }

    private void ApplyModeUi()
    {
        if (IsParcel) { ApplyParcelPanelUi(); return; }
        bool running = _table.Status == TableStatus.Running;
        bool payScreen = PayScreen;

        // The sidebar is hidden on the payment screens and in the Pickup zone, where the category
        // dropdown stands in for it.
        CatSidebar.Visibility = _payDialog || payScreen || IsPickupZone()
            ? Visibility.Collapsed : Visibility.Visible;
        MenuBrowse.Visibility = payScreen ? Visibility.Collapsed : Visibility.Visible;
        PayPreview.Visibility = payScreen ? Visibility.Visible : Visibility.Collapsed;
        // The payment screen gets its own tinted background, built from explicit RGB values.
        MenuPanel.Background = payScreen
            ? new SolidColorBrush(Color.FromRgb(0xEC, 0xE7, 0xDC))
            : Brushes.White;

        OrderTabs.Visibility = payScreen ? Visibility.Collapsed : Visibility.Visible;
        CartList.Visibility = Visibility.Visible;
        CartEmpty.Visibility = _cart.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Offers show only on a running table.
        OffersRow.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        PaymentPanel.Visibility = Visibility.Visible;
        // One word carries both jobs: the total on the menu screen, "Bill amount"
        // on the payment screen.
        TotalLabel.Text = Loc.T(payScreen ? "bill_amount" : "total");

        SetActionBar(showPrimary: true, showPrint: true, showPay: true);

        if (payScreen)
        {
            MenuBrowse.Visibility = Visibility.Collapsed;
            PayPreview.Visibility = Visibility.Visible;
            RefreshPayBill();
            // First paint of the payment screen opens the adjustments; the cashier
            // toggles them from here on.
            if (!_payFootOpened)
            {
                _payFootOpened = true;
                SetFootOpen(true);
            }
        }
        else _payFootOpened = false;
        // Changing which panels are visible changes the space left for the menu, so the layout and
        // the cards are fitted again.
        FitLayout();
        FitPayScreen();
        ScheduleMenuCards();
    }

    /// <summary>Parcel and rider panel: same menu and cart as a running table,
    /// never the payment preview.</summary>
    private void ApplyParcelPanelUi()
    {
        CatSidebar.Visibility = Visibility.Visible;
        MenuBrowse.Visibility = Visibility.Visible;
        PayPreview.Visibility = Visibility.Collapsed;
        MenuPanel.Background = Brushes.White;
        OrderTabs.Visibility = Visibility.Visible;
        CartList.Visibility = Visibility.Visible;
        CartEmpty.Visibility = _cart.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        OffersRow.Visibility = Visibility.Visible;
        PaymentPanel.Visibility = Visibility.Visible;
        TotalLabel.Text = Loc.T("total");

        SetActionBar(showPrimary: true, showPrint: true, showPay: true);
        FitLayout();
        ScheduleMenuCards();
    }

    /// <summary>KOT buttons follow Settings: when KOT is off, their columns go
    /// and the bill takes the whole rail. Hold, Print Bill and Pay stay on every
    /// table. The payment dialog drops KOT and Hold and shows Save instead.</summary>
    private void SetActionBar(bool showPrimary, bool showPrint, bool showPay)
    {
        if (_payDialog)
        {
            // Zero-width columns take away the space of the KOT buttons, not just hide them, so
            // the remaining buttons fill the rail.
            KotCol.Width = new GridLength(0);
            KotPrintCol.Width = new GridLength(0);
            ActPrimary.Visibility = Visibility.Collapsed;
            ActKotPrint.Visibility = Visibility.Collapsed;
            ActHold.Visibility = Visibility.Collapsed;
            ActSave.Visibility = Visibility.Visible;
            ActSecondary.Visibility = Visibility.Visible;
            ActPay.Visibility = Visibility.Visible;
            return;
        }
        var kot = PosStore.Current.KotEnabled ? Visibility.Visible : Visibility.Collapsed;
        bool show = kot == Visibility.Visible;
        KotCol.Width = show ? GridLength.Auto : new GridLength(0);
        KotPrintCol.Width = show ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        ActPrimary.Visibility = kot;
        ActKotPrint.Visibility = kot;
        ActHold.Visibility = Visibility.Visible;
        ActSecondary.Visibility = Visibility.Visible;
        ActPay.Visibility = Visibility.Visible;
    }

    public void UsePayDialog()
    {
        _payDialog = true;
        ApplyModeUi();
    }

    private void FootToggle_Click(object sender, RoutedEventArgs e) =>
        SetFootOpen(!_footOpen);

    private void SetFootOpen(bool open)
    {
        _footOpen = open;
        // The state is saved before the null check, so a toggle made before the template exists
        // still applies later.
        if (FootAdjust == null) return;
        FootAdjust.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (FootArrow != null)
            FootArrow.Text = open ? "\uE70E" : "\uE70D"; // chevron up / down
        FitPayScreen();
    }

    private void MoreOpt_Changed(object sender, RoutedEventArgs e)
    {
        if (MorePanel == null || MoreOptBtn == null) return;
        MorePanel.Visibility = MoreOptBtn.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BillingView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        FitLayout();
        FitPayScreen();
        ScheduleMenuCards();
    }

    /// <summary>The order panel changed size: re-fit the menu cards on the UI
    /// thread. The dedupe in ScheduleMenuCards keeps it to one pass.</summary>
    private void OnOrderPanelCards()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ScheduleMenuCards));
            return;
        }
        ScheduleMenuCards();
    }

    private void OnCardContainers(ListBox list)
    {
        // Container changes caused by the fit itself would otherwise queue another fit without
        // end.
        if (_fittingCards) return;
        // Only fit once the containers exist.
        if (list.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            return;
        ScheduleMenuCards();
    }

    // Queue one fit per wave of changes (a category switch wants two: grid hops
    // layout, container stamping re-widens). The change-guard below makes the
    // second pass a no-op when the first already produced these numbers.
    private void ScheduleMenuCards()
    {
        // One pending fit absorbs every request made before it runs. Loaded priority runs it after
        // layout, so widths are real.
        if (_cardQueued) return;
        _cardQueued = true;
        // The flag is cleared before fitting, so changes made during this pass can queue one
        // follow-up.
        Dispatcher.BeginInvoke(new Action(() => { _cardQueued = false; FitMenuCards(); }),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The whole board, sized off the one place the real width shows:
    /// the ScrollViewer.</summary>
    private void FitMenuCards()
    {
        if (_fittingCards || MenuScroll == null || CatItemsGrid == null) return;
        // ViewportWidth is the fallback when ActualWidth is not measured yet. Both being zero
        // means layout has not happened, so nothing is fitted.
        double available = MenuScroll.ActualWidth > 0 ? MenuScroll.ActualWidth : MenuScroll.ViewportWidth;
        if (available <= 0) return;
        // Leave room for the vertical scrollbar.
        available = Math.Max(0, available - SystemParameters.VerticalScrollBarWidth);
        if (available <= 0) return;

        // The try/finally always lowers the flag, even if Apply throws, so fitting never stays
        // blocked.
        _fittingCards = true;
        try
        {
            bool expanded = OrderPanelState.IsOpen;
            double size = MenuCardGrid.Square(expanded);
            // Columns follow the board's real width, never its card count.
            int cols = MenuCardGrid.Columns(available, size);

            // Labels size off the order panel's own state.
            CardNameFont = expanded ? 13 : 14.5;
            CardPriceFont = expanded ? 12.5 : 14;

            // Apply owns the whole container contract — same one the category
            // partition uses — so the two grids can never drift apart.
            MenuCardGrid.Apply(FavGrid, cols, size, available);
            MenuCardGrid.Apply(CatItemsGrid, cols, size, available);
        }
        finally { _fittingCards = false; }
    }
}
