/*
 * Runs the ordering screen for one floor table or one pickup/parcel order. It keeps a cart of
 * lines, the discount, tax and delivery values, and a set of flags that keep the screen from
 * re-entering its own work. Live changes come in from PosStore (the menu, open orders), BillRates
 * (tax) and OrderPanelState, and are merged into the cart without losing lines the cashier has not
 * saved yet. Leaving goes through AllowLeave, which may ask to hold, erase or save the bill. In
 * those cases it returns false and navigates later with GoHome once the async save or cancel
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class PointOfSaleView : UserControl
{
    /// <summary>
    /// The table passed in is also the screen's working order record: ClearParcelScreen and the
    /// leave flows write its OrderId, Amount, Status and timestamps directly.
    /// </summary>
    private readonly FloorTable _table;
    private BillingMenuChoice _menuPick;
    private MenuItemModel? _pendingVariantItem;
    private MenuVariant? _selectedVariant;
    private CartLine? _noteLine;
    private MenuItemModel? _editItem;
    private bool _uiReady;
    private int _suggestIndex;
    private bool _syncingCat;
    private bool _navigating;
    private ListBox? _resumeList;
    private object? _resumeItem;
    private OrderDto? _lastOrder;
    private bool _syncingDisc;
    private decimal _discValue;
    private bool _discManual;
    private bool _taxManual;
    private bool _syncingTax;
    private decimal _delivery;
    private decimal _grandTotal;
    private bool _parcelClosed;
    private bool _freshOrder;
    private bool _openAsPickup;
    private bool _openAsDelivery;
    private bool _serviceChargeOn;
    private bool _orderEdit;
    private bool _editSaved;
    private bool _applyingStore;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can use it across threads; 1 means an
    /// OnStoreChanged callback is already waiting on the dispatcher.
    /// </summary>
    private int _storeQueued;
    private bool _applyingOrderType;
    private int _codShownFor;
    private bool _footOpen;
    private bool _cardQueued;
    private bool _fittingCards;
    private bool _acting;
    private bool _actionLeave;

    private string _activeCat = "all";
    private readonly ObservableCollection<CartLine> _cart = new();
    private readonly ObservableCollection<MenuItemModel> _favShown = new();
    private readonly ObservableCollection<MenuItemModel> _catShown = new();
    // stamp of the order state last applied to this screen
    private string _orderStamp = "";
    private string _catIds = "";
    private readonly List<SuggestItem> _menuMatches = new();
    private int _resumeIndex = -1;
    private string _discScope = "", _discReason = "", _discType = "pct", _discCoupon = "";
    private readonly HashSet<int> _editRemoved = new();
    private readonly HashSet<int> _keptOff = new();
    private readonly Dictionary<int, int> _keptQty = new();
    private string _captainGuestName = "", _captainGuestPhone = "";
    private double _fitWidth = -1d;
    private int _fitMode = -1;
    /// <summary>
    /// While started, Tick calls ShowMenuGridNow every 150 ms; PointOfSaleView_Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _menuGridTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };

    public event Action? CloseRequested;
    public event Action? AdvanceRequested;
    public event Action<string>? ServiceKindChanged;
    /// <summary>
    /// 0 stands for "no order" here and in every OrderId check below, so a null OrderId and an id
    /// of 0 are treated the same.
    /// </summary>
    public int CurrentOrderId => _table.OrderId ?? 0;

    public double CardNameFont
    {
        get => (double)GetValue(CardNameFontProperty);
        set => SetValue(CardNameFontProperty, value);
    }

    public double CardPriceFont
    {
        get => (double)GetValue(CardPriceFontProperty);
        set => SetValue(CardPriceFontProperty, value);
    }

    /// <summary>
    /// Handlers on the view's own controls stay attached, while the handlers on shared objects
    /// (store, rates, panel state) are removed in PointOfSaleView_Unloaded.
    /// </summary>
    public PointOfSaleView(FloorTable table)
    {
        _table = table;
        InitializeComponent();
        if (PickupRail != null) PickupRail.Visibility = Visibility.Visible;
        if (IsPickupZone()) UsePickupLook();
        ApplyModeUi();
        CartList.ItemsSource = _cart;
        Loaded += PointOfSaleView_Loaded;
        Unloaded += PointOfSaleView_Unloaded;
        FavGrid.ItemsSource = _favShown;
        CatItemsGrid.ItemsSource = _catShown;
        // The menu, rates and open orders change underneath this screen as they sync
        PosStore.Current.Changed += OnStoreChanged;
        PosStore.Current.MenuPatched += OnMenuPatched;
        BillRates.TaxChanged += OnCentralTax;
        _menuGridTimer.Tick += (_, _) => { ShowMenuGridNow(); };
        OrderPanelState.Changed += OnOrderPanelCards;
        MenuScroll.SizeChanged += (_, _) => ScheduleMenuCards();
        FavGrid.ItemContainerGenerator.StatusChanged += (_, _) => OnCardContainers(FavGrid);
        CatItemsGrid.ItemContainerGenerator.StatusChanged += (_, _) => OnCardContainers(CatItemsGrid);
    }

    /// <summary>
    /// Closes only the first open overlay, in this order: variant, note, edit, discount, menu
    /// popup. Returns true when the Escape key was used up, and false so the caller can handle it.
    /// The first three also drop the item or line they were holding and give focus back to the
    /// list.
    /// </summary>
    public bool TryHandleEscape()
    {
        if (VariantOverlay.Visibility == Visibility.Visible)
        {
            VariantOverlay.Visibility = Visibility.Collapsed;
            _pendingVariantItem = null;
            RestoreListFocus();
            return true;
        }
        if (NoteOverlay.Visibility == Visibility.Visible)
        {
            NoteOverlay.Visibility = Visibility.Collapsed;
            _noteLine = null;
            RestoreListFocus();
            return true;
        }
        if (EditOverlay.Visibility == Visibility.Visible)
        {
            EditOverlay.Visibility = Visibility.Collapsed;
            _editItem = null;
            RestoreListFocus();
            return true;
        }
        if (DiscOverlay.Visibility == Visibility.Visible)
        {
            DiscOverlay.Visibility = Visibility.Collapsed;
            return true;
        }
        if (MenuPopup.IsOpen)
        {
            MenuPopup.IsOpen = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns whether navigation may go ahead. _actionLeave lets a leave started by the screen
    /// itself pass without questions. A parcel is cancelled and cleared straight away once
    /// confirmed; a table goes through the edit and hold checks.
    /// </summary>
    public bool AllowLeave()
    {
        if (_actionLeave) return true;
        if (IsParcel)
        {
            if (_parcelClosed) return true;
            if (ParcelHasWork() && AppAlert.Show(Loc.T("leave_parcel"), Loc.T("leave_parcel_title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            // A copy is taken because ClearParcelScreen sets _table.OrderId to null. CancelAsync
            // runs without being awaited and must still see the order id.
            var closing = new FloorTable { Id = _table.Id, Number = _table.Number, OrderId = _table.OrderId };
            PosStore.Current.DiscardOpenParcels();
            _ = PosStore.Current.CancelAsync(closing);
            ClearParcelScreen();
            _parcelClosed = true;
            return true;
        }
        // Captured before ReleaseOrderEdit sets _orderEdit to false, so leaving an edit never also
        // brings up the hold-or-erase question.
        var wasEditing = _orderEdit;
        if (!ReleaseOrderEdit()) return false;
        if (!wasEditing && !OfferHoldOrErase()) return false;
        return true;
    }

    /// <summary>
    /// Returns true only when no cart line is unsaved. Otherwise it always returns false and the
    /// chosen action runs later on the dispatcher, which then calls GoHome itself. Closing the
    /// dialog without a choice keeps the screen open.
    /// </summary>
    private bool OfferHoldOrErase()
    {
        if (!HasDirtyCart()) return true;
        if (OrderAlreadyPlaced()) return OfferSaveNewItem();
        var choice = AppAlert.Choose(Loc.T("leave_hold_body"), Loc.T("leave_hold_title"), Loc.T("hold"), Loc.T("erase"));
        if (choice == MessageBoxResult.Yes)
        {
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                await SaveBillAsync(false, false, false, false, true);
                // The screen goes home only if the save produced a real order id; if not, it stays
                // open with the cart intact.
                if (_table.OrderId is int id && id != 0)
                {
                    PosStore.Current.MarkHeld(id, _table);
                    GoHome();
                }
            }));
            return false;
        }
        if (choice == MessageBoxResult.No)
        {
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                if ((_table.OrderId ?? 0) != 0) await PosStore.Current.CancelAsync(_table);
                GoHome();
            }));
            return false;
        }
        return false;
    }

    /// <summary>
    /// Any one of three signals counts as placed: the table has an order in the Running, Printed or
    /// Hold state; a cart line already has a server id; or the last loaded order has a placed
    /// status.
    /// </summary>
    private bool OrderAlreadyPlaced()
    {
        if ((_table.OrderId ?? 0) > 0
            && _table.Status is TableStatus.Running or TableStatus.Printed or TableStatus.Hold)
            return true;
        if (_cart.Any(line => line.ServerLineId != 0)) return true;
        var status = (_lastOrder?.Status ?? "").Trim().ToLowerInvariant();
        return status is "running" or "printed" or "pending" or "hold";
    }

    private bool OfferSaveNewItem()
    {
        var choice = AppAlert.Choose(Loc.T("leave_running_body"), Loc.T("leave_running_title"),
            Loc.T("save_this_item"), Loc.T("back_leave_order"));
        if (choice == MessageBoxResult.Yes)
        {
            // Read before saving, because the save may change the table status.
            var keepHold = _table.Status == TableStatus.Hold;
            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                var pending = UnsavedCartLines().Count;
                await SaveBillAsync(false, false, false, false, true);
                // Leaving is stopped only when the save fails. With 2 unsaved lines before and
                // still 2 unsaved after, the screen stays open. When there were no unsaved lines
                // to begin with, it goes home in any case.
                if (pending > 0 && UnsavedCartLines().Count > 0) return;
                if (keepHold && _table.OrderId is int id && id != 0)
                    PosStore.Current.MarkHeld(id, _table);
                GoHome();
            }));
            return false;
        }
        if (choice == MessageBoxResult.No)
        {
            Dispatcher.BeginInvoke(new Action(GoHome));
            return false;
        }
        return false;
    }

    /// <summary>
    /// Returns false only when the user turns down quitting the edit. _actionLeave is held at true
    /// during the reset, so any AllowLeave or ReleaseOrderEdit call made along the way passes
    /// through at once.
    /// </summary>
    public bool ReleaseOrderEdit()
    {
        if (!_orderEdit || _editSaved || _actionLeave) return true;
        if (AppAlert.Show(Loc.T("quit_edit"), Loc.T("quit_edit_title"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return false;
        _orderEdit = false;
        _editSaved = true;
        _actionLeave = true;
        ClearParcelScreen();
        if (DiscCoupon != null) DiscCoupon.Text = "";
        // With the stamp cleared, OrderId null and _freshOrder set, OnStoreChanged ignores store
        // updates until a new order exists.
        _orderStamp = "";
        _freshOrder = true;
        ApplyModeUi();
        RefreshCart();
        _actionLeave = false;
        return true;
    }

    /// <summary>
    /// Edit mode is set only after OpenSavedOrder succeeds, so a failed open leaves the current
    /// mode unchanged.
    /// </summary>
    public bool BeginOrderEdit(int orderId)
    {
        if (!OpenSavedOrder(orderId)) return false;
        _orderEdit = true;
        _editSaved = false;
        RefreshCart();
        return true;
    }

    private bool HasDirtyCart() => UnsavedCartLines().Count > 0;

    /// <summary>
    /// A name or phone alone is enough to ask before leaving; the address and the payment fields
    /// are not checked.
    /// </summary>
    private bool ParcelHasWork()
    {
        return _cart.Count > 0
            || (_table.OrderId ?? 0) != 0
            || _lastOrder != null
            || !string.IsNullOrWhiteSpace(CustNameBox?.Text)
            || !string.IsNullOrWhiteSpace(CustPhoneBox?.Text);
    }

    /// <summary>
    /// Puts the screen and the table back to blank. The discount type goes back to "pct" and cash
    /// is selected again, and the tax rate is taken from the menu again because _taxManual is
    /// cleared.
    /// </summary>
    private void ClearParcelScreen()
    {
        _cart.Clear();
        _lastOrder = null;
        _discScope = "";
        _discReason = "";
        _discType = "pct";
        _discValue = 0m;
        _discManual = false;
        _taxManual = false;
        _discCoupon = "";
        _delivery = 0m;
        _grandTotal = 0m;
        _table.OrderId = null;
        _table.Amount = 0m;
        _table.Status = TableStatus.Blank;
        _table.OpenedAt = "";
        _table.PrintedAt = "";
        _table.FrozenElapsed = "";
        if (CustNameBox != null) CustNameBox.Text = "";
        if (CustPhoneBox != null) CustPhoneBox.Text = "";
        if (CustAddressBox != null) CustAddressBox.Text = "";
        if (CashOnDeliveryBox != null) CashOnDeliveryBox.IsChecked = false;
        _codShownFor = 0;
        if (TenderGive != null) TenderGive.Text = "";
        if (TenderTotal != null) TenderTotal.Text = "";
        if (TenderReturn != null) TenderReturn.Text = "";
        if (PayCash != null) PayCash.IsChecked = true;
        SelectMenuTax();
        BindCaptainNote(null);
        RestoreOrderType();
        RefreshCart();
        ApplyModeUi();
    }

    /// <summary>
    /// Returns a value only while editing in local-only mode with an order id; otherwise it returns
    /// null and the store's open order is used instead.
    /// </summary>
    private OrderDto? LocalEditOrder()
    {
        if (!_orderEdit || !PosStore.Current.LocalOnly) return null;
        var id = _table.OrderId ?? 0;
        if (id == 0) return null;
        return PosStore.Current.GetLocalOrder(id);
    }

    private void PointOfSaleView_Unloaded(object sender, RoutedEventArgs e)
    {
        _menuGridTimer.Stop();
        OrderPanelState.Changed -= OnOrderPanelCards;
        PosStore.Current.Changed -= OnStoreChanged;
        PosStore.Current.MenuPatched -= OnMenuPatched;
        BillRates.TaxChanged -= OnCentralTax;
    }
    // The tax rate chip is the one switch on every screen: when it moves, the open bill has to catch up.
    private void OnCentralTax()
    {
        // Tax changes can arrive from another thread, so the call is posted back to the UI thread
        // and run there.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(OnCentralTax); return; }
        // In pay mode, or after the rate was set by hand, the bill keeps its own rate.
        if (IsPayMode || _taxManual) return;
        _taxManual = false;
        SelectMenuTax();
        RecalcTotal();
    }
    // While the cashier is busy building an item, the live refresh must not rebuild
    // the cart underneath it.
    private void OnStoreChanged()
    {
        // Many background notifications fold into one queued call. The flag is cleared before the
        // call runs again, so a change that arrives during that run queues another pass.
        if (!Dispatcher.CheckAccess())
        {
            if (Interlocked.Exchange(ref _storeQueued, 1) == 1) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Interlocked.Exchange(ref _storeQueued, 0);
                OnStoreChanged();
            }), DispatcherPriority.Background);
            return;
        }
        // Skipped while the view is not ready, while a refresh is already being applied, or while
        // a cart line is being built.
        if (!IsLoaded || !_uiReady || _applyingStore || CartIsBeingEdited()) return;
        try
        {
            if (IsPickupBlank()) return;
            // A new order that has not been saved yet has nothing in the store to reload from.
            if (_freshOrder && (_table.OrderId ?? 0) == 0 && _lastOrder == null) return;
            var local = LocalEditOrder();  // the order being edited, shown from local until saved
            // The locally edited order comes first. After that, a pickup order is found by its id,
            // and a table order by the table's open order.
            OrderDto? fresh = local
                ?? (IsPickupZone()
                    ? PosStore.Current.GetLocalOrder(_table.OrderId ?? _lastOrder?.Id ?? 0)
                    : PosStore.Current.GetLocalOpenOrder(_table.Id, _table.Number, _table.OrderId ?? _lastOrder?.Id));
            // A paid or cancelled order closes the screen only if this screen had an order; an
            // order being edited locally is shown whatever its status.
            if (fresh == null || (fresh.Status is "paid" or "cancelled" && local == null))
            {
                if ((_table.OrderId ?? 0) != 0 || _lastOrder != null) CloseRequested?.Invoke();
                return;
            }
            // The same stamp means the order itself has not changed, so only the captain's
            // customer details are refreshed.
            if (OrderStamp(fresh) == _orderStamp) { ShowCaptainCustomer(fresh); return; }
            // what the captain has built but not yet saved
            var keep = UnsavedCartLines();
            // Set before ApplyOrderState so that changes raised during the apply do not start a
            // nested refresh; the finally block always clears it.
            _applyingStore = true;
            ApplyOrderState(fresh);
            foreach (var extra in keep)
            {
                // Lines match on Key and on Note, ignoring case. Example: the server has tea ×1
                // and an unsaved tea ×2 with a blank note, which gives tea ×3. An unsaved tea
                // marked "less sugar" is added as a line of its own.
                var match = _cart.FirstOrDefault(c => c.Key == extra.Key
                    && string.Equals(c.Note ?? "", extra.Note ?? "", StringComparison.OrdinalIgnoreCase));
                if (match != null) match.Qty += extra.Qty; else _cart.Add(extra);
            }
            DropEditedRemovals();
            DropKeptOffCart();
            ApplyModeUi();
            RefreshCart();
        }
        catch
        {
        }
        finally { _applyingStore = false; }
    }

    /// <summary>A restored setting changes what this screen shows - the keys, categories, titles</summary>
    public void ApplyLanguage()
    {
        ApplyModeUi();
        RefreshCategoryList();
        ShowMenuGridNow();
        PaintCartLanguage();
        BuildNoteChips();
        RecalcTotal();
    }
    /// <summary>What is already on the bill moves with the language, not only what is ordered next</summary>
    private void PaintCartLanguage()
    {
        foreach (var line in _cart)
        {
            var item = PosStore.Current.Menu.FirstOrDefault(i => i.Id == line.ItemId);
            if (item == null) continue;
            if (item.BaseName.Equals(line.Name, StringComparison.OrdinalIgnoreCase)
                || item.Name.Equals(line.Name, StringComparison.OrdinalIgnoreCase)
                || item.ShownName.Equals(line.Name, StringComparison.OrdinalIgnoreCase)
                || (item.Names?.Values.Any(v => v.Equals(line.Name, StringComparison.OrdinalIgnoreCase)) ?? false))
                line.Name = item.ShownName;
        }
    }
}
