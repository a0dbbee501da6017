/*
 * A WPF user control for building and editing the bill of one table, or of a parcel when IsParcel
 * holds. It keeps a cart of lines, favourite and category menu grids, discount and tax state, and
 * the customer fields. The constructor wires the control to the shared store, tax rates and order
 * panel, and the Unloaded handler removes those handlers again. Store pushes are merged into the
 * screen on the UI thread, and any cart lines not yet saved are kept through the merge. A request
 * to leave goes through AllowLeave, which may prompt to hold, erase or save before going home.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views
{
    public partial class BillingView : UserControl
    {
        /// <summary>
        /// The table this bill belongs to; CurrentOrderId reads its OrderId, and ClearParcelScreen
        /// writes its order fields back to a blank state.
        /// </summary>
        private readonly FloorTable _table;
        private string _activeCat = "all";
        private readonly ObservableCollection<CartLine> _cart = new();
        private readonly ObservableCollection<MenuItemModel> _favShown = new();
        private readonly ObservableCollection<MenuItemModel> _catShown = new();   // current category cards
        /// <summary>
        /// Holds the last seen result of OrderStamp; OnStoreChanged compares against it to skip
        /// pushes that change nothing this bill shows.
        /// </summary>
        private string _orderStamp = "";
        private string _catIds = "";

        // Ranked suggestions for the search box.
        private readonly List<SuggestItem> _menuMatches = new();
        private int _resumeIndex = -1;

        private string _discScope = "";
        private string _discReason = "";
        private string _discType = "pct";    // "pct" | "fixed"
        private string _discCoupon = "";
        private BillingMenuChoice? _menuPick;
        private MenuItemModel? _pendingVariantItem; // held until a variant is chosen
        private MenuVariant? _selectedVariant;
        private readonly HashSet<int> _editRemoved = new();
        private CartLine? _noteLine; // line whose note box is open
        private MenuItemModel? _editItem; // item under the Edit overlay
        private readonly Dictionary<int, int> _keptQty = new();
        private readonly HashSet<int> _keptOff = new();
        private string _captainGuestName = "";
        private string _captainGuestPhone = "";
        /// <summary>
        /// OnStoreChanged ignores every push until this is true.
        /// </summary>
        private bool _uiReady;
        private int _suggestIndex;
        private double _fitWidth = -1;
        private int _fitMode = -1;
        private bool _syncingCat;
        /// <summary>
        /// Debounces menu card layout: each ScheduleMenuCards call goes through this 150 ms timer
        /// before ShowMenuGridNow runs, and Unloaded stops it.
        /// </summary>
        private readonly DispatcherTimer _menuGridTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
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
        private bool _serviceChargeOn;
        private decimal _grandTotal;
        private bool _parcelClosed;
        /// <summary>
        /// True while a store push is being merged, so change events raised during ApplyOrderState
        /// are dropped; the finally block in OnStoreChanged clears it.
        /// </summary>
        private bool _applyingStore;
        private bool _editPrintedBill;
        private bool _orderEdit;
        private bool _editSaved;
        private bool _footOpen;
        private bool _payFootOpened;
        private bool _payDialog;
        private bool _cardQueued;
        private bool _fittingCards;
        private int _captainOfferId;
        private int _codShownFor;
        private bool _acting;
        /// <summary>
        /// When set, AllowLeave lets the screen go without any prompt.
        /// </summary>
        private bool _actionLeave;

        public event Action? CloseRequested;
        public event Action? AdvanceRequested;
        public event Action? OpenBillingRequested;

        /// <summary>
        /// Reads 0 when the table has no order.
        /// </summary>
        public int CurrentOrderId => _table.OrderId ?? 0;

        /// <summary>
        /// Wrapper over a dependency property, so XAML bindings and styles can read and set the
        /// card font.
        /// </summary>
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

        public BillingView(FloorTable table, bool editPrinted = false, bool orderEdit = false)
        {
            _table = table;
            _editPrintedBill = editPrinted;
            _orderEdit = orderEdit;
            // InitializeComponent must run before any named control below is touched, because it
            // creates CartList, FavGrid and the rest.
            InitializeComponent();
            if (IsPickupZone()) UsePickupLook();
            ApplyModeUi();
            CartList.ItemsSource = _cart;
            Loaded += BillingView_Loaded;
            Unloaded += BillingView_Unloaded;
            FavGrid.ItemsSource = _favShown;
            CatItemsGrid.ItemsSource = _catShown;
            // These shared sources outlive the control, so BillingView_Unloaded removes the same
            // four handlers.
            PosStore.Current.Changed += OnStoreChanged;
            PosStore.Current.MenuPatched += OnMenuPatched;
            BillRates.TaxChanged += OnCentralTax;
            _menuGridTimer.Tick += (_, _) => ShowMenuGridNow();
            OrderPanelState.Changed += OnOrderPanelCards;
            MenuScroll.SizeChanged += (_, _) => ScheduleMenuCards();
            // Each grid reports its own generator, so OnCardContainers knows which grid's cards
            // were just created.
            FavGrid.ItemContainerGenerator.StatusChanged += (_, _) => OnCardContainers(FavGrid);
            CatItemsGrid.ItemContainerGenerator.StatusChanged += (_, _) => OnCardContainers(CatItemsGrid);
        }

        // Closes the topmost overlay or popup; false when nothing was open.
        public bool TryHandleEscape()
        {
            // The checks run from the variant overlay down to the menu popup, so one Escape press
            // closes only the first open layer it finds.
            if (VariantOverlay.Visibility == Visibility.Visible)
            {
                VariantOverlay.Visibility = Visibility.Collapsed;
                // Dropping the held item stops a later variant pick from adding it.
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

        public bool AllowLeave()
        {
            if (_actionLeave) return true;
            // A parcel leaves without prompting once closed; otherwise it asks only when
            // ParcelHasWork, and a No keeps the screen.
            if (IsParcel)
            {
                if (_parcelClosed) return true;
                if (ParcelHasWork() &&
                    AppAlert.Show(Loc.T("leave_parcel"), Loc.T("leave_parcel_title"),
                                  MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return false;
                // The table's identity is copied before ClearParcelScreen nulls OrderId, so the
                // cancel that is not awaited still targets the right order.
                var closing = new FloorTable { Id = _table.Id, Number = _table.Number, OrderId = _table.OrderId };
                PosStore.Current.DiscardOpenParcels();
                _ = PosStore.Current.CancelAsync(closing);
                ClearParcelScreen();
                _parcelClosed = true;
                return true;
            }
            // Read before ConfirmQuitEdit, which sets _orderEdit to false; a confirmed quit from
            // an edit therefore skips the hold or erase offer.
            var wasEdit = _orderEdit;
            if (!ConfirmQuitEdit()) return false;
            if (!wasEdit && !OfferHoldOrErase()) return false;
            return true;
        }

        private bool OfferHoldOrErase()
        {
            // Only a cart with no unsaved lines returns true here; every dialog answer returns
            // false, and Yes and No queue async work that leaves later through GoHome.
            if (!HasDirtyCart()) return true;
            if (OrderAlreadyPlaced()) return OfferSaveNewItem();

            var choice = AppAlert.Choose(Loc.T("leave_hold_body"), Loc.T("leave_hold_title"),
                                         Loc.T("hold"), Loc.T("erase"));
            if (choice == MessageBoxResult.Yes)
            {
                Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    // Hold saves first, and marks the order held and goes home only if the save
                    // left the table with a nonzero order id.
                    await SaveBillAsync(false, false, false, false, true);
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
                    // Erase cancels only when an order exists, but goes home in either case.
                    if (_table.OrderId is int id && id != 0)
                        await PosStore.Current.CancelAsync(_table);
                    GoHome();
                }));
                return false;
            }
            return false;
        }

        private bool OrderAlreadyPlaced()
        {
            // An order counts as placed when any of three things holds: the table has a positive
            // id in a running, printed or hold state; a cart line has a server id; or the last
            // order's status, trimmed and lower-cased, is in the list. For example, a status of "
            // Printed " becomes "printed" and returns true.
            if (_table.OrderId is > 0 &&
                _table.Status is TableStatus.Running or TableStatus.Printed or TableStatus.Hold)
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
                // Read before the save, since the save may change the table's status.
                var keepHold = _table.Status == TableStatus.Hold;
                Dispatcher.BeginInvoke(new Func<Task>(async () =>
                {
                    // The count is taken before the save and compared after it; if lines were
                    // pending and some remain unsent, the view stays open.
                    var pending = UnsavedCartLines().Count;
                    await SaveBillAsync(false, false, false, false, true);
                    // Stay on the bill when the save left the new lines unsent.
                    if (pending > 0 && UnsavedCartLines().Count > 0) return;
                    if (keepHold && _table.OrderId is int id && id != 0)
                        PosStore.Current.MarkHeld(id, _table);
                    GoHome();
                }));
                return false;
            }
            if (choice == MessageBoxResult.No)
            {
                // Leaving a placed order without saving simply goes home, and the unsaved lines
                // are not sent.
                Dispatcher.BeginInvoke(new Action(GoHome));
                return false;
            }
            return false;
        }

        private bool ConfirmQuitEdit()
        {
            // No prompt is needed outside an order edit or after the edit was saved.
            if (!_orderEdit || _editSaved) return true;
            if (AppAlert.Show(Loc.T("quit_edit"), Loc.T("quit_edit_title"),
                              MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            _orderEdit = false;
            return true;
        }

        private bool HasDirtyCart() => UnsavedCartLines().Count > 0;

        private bool ParcelHasWork()
        {
            // Any one of these counts as work; the null-conditional Text reads a missing box as
            // blank.
            return _cart.Count > 0
                || (_table.OrderId ?? 0) != 0
                || _lastOrder != null
                || !string.IsNullOrWhiteSpace(CustNameBox?.Text)
                || !string.IsNullOrWhiteSpace(CustPhoneBox?.Text);
        }

        /// <summary>
        /// Resets every field back to an empty parcel: percent discount with zero value, zero
        /// delivery and total, and the table set to Blank with no order.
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
            _serviceChargeOn = false;
            if (TenderGive != null) TenderGive.Text = "";
            if (TenderTotal != null) TenderTotal.Text = "";
            if (TenderReturn != null) TenderReturn.Text = "";
            // Tender returns to cash, and the tender boxes are emptied.
            if (PayCash != null) PayCash.IsChecked = true;
            // The tax, note, cart and mode UI are rebuilt last, so totals are worked out from the
            // zeroed fields above.
            SelectMenuTax();
            BindCaptainNote(null);
            RefreshCart();
            ApplyModeUi();
        }

        private void BillingView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Leaving the screen must not keep a measuring timer alive on an
            // event loop nobody looks at.
            _menuGridTimer.Stop();
            OrderPanelState.Changed -= OnOrderPanelCards;
            PosStore.Current.Changed -= OnStoreChanged;
            PosStore.Current.MenuPatched -= OnMenuPatched;
            BillRates.TaxChanged  -= OnCentralTax;
        }

        private void OnCentralTax()
        {
            // A call from another thread re-posts itself to the UI thread and stops there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnCentralTax)); return; }
            // Central rates are ignored on the pay screen and after a manual tax choice; otherwise
            // menu tax is selected again and the total recalculated.
            if (PayScreen || _taxManual) return;
            _taxManual = false;
            SelectMenuTax();
            RecalcTotal();
        }

        // The same burst of changes can land here a handful of times;
        // coalesce bursts into a single pass on the UI thread.
        private int _storeQueued;

        private void OnStoreChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Exchange works as a flag: the first off-thread call sets it to 1 and posts one
                // Background pass, while later calls see 1 and return. If five pushes arrive
                // before the dispatcher runs, one pass handles them; the posted callback resets
                // the flag before running.
                if (Interlocked.Exchange(ref _storeQueued, 1) == 1) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Interlocked.Exchange(ref _storeQueued, 0);
                    OnStoreChanged();
                }), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            // The merge waits until the view is loaded and ready, and is skipped while a merge is
            // running or the cart is being edited.
            if (!IsLoaded || !_uiReady || _applyingStore || CartIsBeingEdited()) return;
            try
            {
                if (IsPickupBlank()) return;
                var cur = LocalEditOrder();
                var fresh = cur;
                // With no local edit order, the fresh copy comes from one of three places: by
                // order id for a printed-bill edit; by table id, number and order for table zones;
                // or by order id, then last order id, then 0 for pickup zones.
                if (cur == null)
                {
                    if (_editPrintedBill && _table.OrderId is int printedId && printedId != 0)
                        fresh = PosStore.Current.GetLocalOrder(printedId);
                    else if (!IsPickupZone())
                        fresh = PosStore.Current.GetLocalOpenOrder(_table.Id, _table.Number,
                                                                   _table.OrderId ?? _lastOrder?.Id);
                    else
                        fresh = PosStore.Current.GetLocalOrder(_table.OrderId ?? _lastOrder?.Id ?? 0);
                }
                // The bill is gone when there is no fresh order, or when it is paid or cancelled
                // while this is neither a printed-bill edit nor a local edit.
                var gone = fresh == null || (fresh.Status is "paid" or "cancelled" && !_editPrintedBill && cur == null);
                if (gone)
                {
                    // It closes only when this view had an order, so a blank table stays open.
                    if ((_table.OrderId ?? 0) != 0 || _lastOrder != null) CloseRequested?.Invoke();
                    return;
                }

                // Skip pushes that carry nothing this bill shows.
                if (OrderStamp(fresh) == _orderStamp) { ShowCaptainCustomer(fresh); return; }

                // Unsaved lines are taken before ApplyOrderState rebuilds the cart and are then
                // merged back. A line with the same Key and a note that differs only in case adds
                // its quantity: 2 unsent with note "Less spicy" onto a server line with "less
                // spicy" raises that line by 2.
                var extras = UnsavedCartLines();
                _applyingStore = true;
                ApplyOrderState(fresh);
                foreach (var extra in extras)
                {
                    var same = _cart.FirstOrDefault(c => c.Key == extra.Key &&
                                                         string.Equals(c.Note ?? "", extra.Note ?? "", StringComparison.OrdinalIgnoreCase));
                    if (same != null) same.Qty += extra.Qty;
                    else _cart.Add(extra);
                }
                // Local removals and kept-off lines are applied to the rebuilt cart before the UI
                // and totals refresh.
                DropEditedRemovals();
                DropKeptOffCart();
                ApplyModeUi();
                RefreshCart();
            }
            catch { }
            finally { _applyingStore = false; }
        }

        // Re-words every visible label after an online language change.
        public void ApplyLanguage()
        {
            // The grid is shown straight away rather than through the debounce timer, and totals
            // are recalculated last so they use the relabelled lines.
            ApplyModeUi();
            RefreshCategoryList();
            ShowMenuGridNow();
            PaintCartLanguage();
            BuildNoteChips();
            RecalcTotal();
        }

        // Cart lines keep the name they were added with; switch them to the
        // newly chosen language so nothing half-translated lingers.
        private void PaintCartLanguage()
        {
            foreach (var line in _cart)
            {
                // Lines whose item is no longer in the menu keep the name they were added with.
                var item = PosStore.Current.Menu.FirstOrDefault(i => i.Id == line.ItemId);
                if (item == null) continue;
                // Only a line still showing one of its own item's names
                // follows a language switch.
                if (item.BaseName.Equals(line.Name, StringComparison.OrdinalIgnoreCase) ||
                    item.Name.Equals(line.Name, StringComparison.OrdinalIgnoreCase) ||
                    item.ShownName.Equals(line.Name, StringComparison.OrdinalIgnoreCase) ||
                    (item.Names?.Values.Any(v => v.Equals(line.Name, StringComparison.OrdinalIgnoreCase)) ?? false))
                    line.Name = item.ShownName;
            }
        }
    }
}
