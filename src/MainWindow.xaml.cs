/*
 * Hosts the restaurant app's main shell: a header, a nav rail and one content area (MainHost) that
 * shows one view at a time, whether tables, billing, point of sale or a section page. Navigation
 * methods ask the outgoing view whether it may be left, then set the headings, the active nav
 * button and the pane's corner radius before swapping MainHost.Content. Store, language and notice
 * events are subscribed in the constructor, run their work through the dispatcher, and are
 * unsubscribed when the window closes or logs out. _pageKey, _lastTable and the cached
 * point-of-sale view carry state between these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Views;

namespace evvoVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once and reused, so its state survives switching away from the tables view and
        /// back.
        /// </summary>
        private readonly TablesView _tablesView = new TablesView();
        /// <summary>
        /// Maps page keys to nav buttons. SetActiveNav uses it to mark one button active, and
        /// NavPage_Click uses it in reverse to find the key of the clicked button.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons;
        /// <summary>
        /// Cached direct-order sale view, reused by OpenPointOfSale until its CloseRequested or
        /// ReloadOpenSection sets this back to null.
        /// </summary>
        private PointOfSaleView? _pointOfSale;
        /// <summary>
        /// Table of the last billing or sale opened. ShowTables uses it to restore focus, and
        /// OnLanguageChanged uses it to relabel the billing header.
        /// </summary>
        private FloorTable? _lastTable;
        /// <summary>
        /// Re-entrancy guard for UpdateShellStroke.
        /// </summary>
        private bool _updatingStroke;
        /// <summary>
        /// Top-left corner radius of the main pane; ApplyMainChrome sets it and UpdateShellStroke
        /// reads it.
        /// </summary>
        private double _shellRadius = 44;
        /// <summary>
        /// Key of the current page. ApplyShellLanguage uses it for the heading text, and the
        /// language and refresh handlers pass it to OpenPage to rebuild the page.
        /// </summary>
        private string _pageKey = "dashboard";
        /// <summary>
        /// Set while a ShowBilling call is queued, so repeated requests are dropped until it
        /// finishes; ShowTables also clears it.
        /// </summary>
        private bool _openingBilling;
        /// <summary>
        /// Stays false until the language combo has been synced to the current language, so that
        /// setup does not count as a user choice.
        /// </summary>
        private bool _langReady;

        protected override void OnSourceInitialized(EventArgs e)
        {
            // Runs before the base call, once the window handle exists but before the window is
            // shown.
            WindowWorkArea.OpenMaximized(this);
            base.OnSourceInitialized(e);
        }

        public MainWindow()
        {
            // Brand image, update glow and account popup chevron are set up before any content is
            // shown.
            InitializeComponent();
            BrandLogo.Source = AppImages.Logo;
            App.UpdateReadyChanged += ShowUpdateGlow;
            // Covers an update that became ready before this window was created, since the event
            // subscription only catches later changes.
            if (App.UpdateReady) ShowUpdateGlow();
            AccountPopup.Opened += (_, _) => AccountChevron.Text = "\uE70E";
            AccountPopup.Closed += (_, _) => AccountChevron.Text = "\uE70D";
            Closing += MainWindow_Closing;
            OrderPanelState.Changed += SyncOrderPanelArrow;
            _tablesView.OpenTableRequested += table => ShowBilling(table);
            // Keys must match the strings PosAccess, OpenPage and TitleFor use; the tables view
            // uses "dashboard".
            _navButtons = new Dictionary<string, Button>
            {
                ["dashboard"] = NavDashboard,
                ["orders"] = NavOrders,
                ["kitchen"] = NavKitchen,
                ["menu"] = NavMenu,
                ["stock"] = NavStock,
                ["employees"] = NavEmployees,
                ["reports"] = NavReports,
                ["settings"] = NavSettings,
                ["offer"] = NavOffer
            };

            // The tables view is shown first and the nav is filtered. If the user may not open the
            // dashboard, the first allowed page replaces it, or a no-access placeholder when none
            // is allowed.
            ShowTables(false);
            ApplyMenuRights();
            if (!PosAccess.CanOpen("dashboard"))
            {
                var first = PosAccess.FirstPage();
                if (first == null) MainHost.Content = new PlaceholderView(Loc.T("no_page_access"));
                else OpenPage(first);
            }

            // Work that needs measured sizes or populated controls waits until Loaded. The
            // selection handler is attached only after SyncLangSelect, so the initial selection
            // never calls SetLang.
            Loaded += (_, _) =>
            {
                SyncLangSelect();
                LangSelect.SelectionChanged += LangSelect_Changed;
                _langReady = true;
                ApplyShellLanguage();
                BindAccountHeader();
                UpdateShellStroke();
                FitShell();
            };
            SizeChanged += (_, _) => FitShell();
            // Static events are unsubscribed so the closed window is not kept alive or called.
            // During logout a LaunchWindow replaces this one, so the app is not asked to quit.
            Closed += (_, _) =>
            {
                PosStore.Current.Changed -= OnPosChanged;
                Loc.Current.Changed -= OnLanguageChanged;
                AppNotify.Posted -= OnNoticePosted;
                PosStore.Current.Incoming.CollectionChanged -= OnIncomingQueueChanged;
                if (_loggingOut) return;
                App.QuitIfLastWindow(this);
            };
            PosStore.Current.Changed += OnPosChanged;
            Loc.Current.Changed += OnLanguageChanged;
            AppNotify.Posted += OnNoticePosted;
            PosStore.Current.Incoming.CollectionChanged += OnIncomingQueueChanged;
            // Incoming orders that were queued before this window existed are revealed after
            // construction finishes, through the dispatcher.
            if (PosStore.Current.Incoming.Count > 0)
                Dispatcher.BeginInvoke(() => _tablesView.RevealIncomingRail(force: true));
        }

        /// <summary>
        /// Set by the logout and biller paths so Closing skips the backup prompt and Closed skips
        /// the quit check.
        /// </summary>
        private bool _loggingOut;

        /// <summary>
        /// Handlers are detached before the async logout, so store events raised during logout do
        /// not update this closing window. Logout errors are swallowed so the launch window is
        /// always shown. MainWindow is set to the launch window before Close, so the application's
        /// main window never points at a closed window.
        /// </summary>
        public async void LogoutToLaunch()
        {
            _loggingOut = true;
            PosStore.Current.Changed -= OnPosChanged;
            Loc.Current.Changed -= OnLanguageChanged;
            AppNotify.Posted -= OnNoticePosted;
            PosStore.Current.Incoming.CollectionChanged -= OnIncomingQueueChanged;
            try { await PosStore.Current.LogoutRestaurantAsync(); } catch { }
            var launch = new LaunchWindow(null, SqliteStore.Current.IsStartLocked());
            Application.Current.MainWindow = launch;
            launch.Show();
            Close();
        }

        /// <summary>
        /// Same handover as LogoutToLaunch but with no restaurant logout: a biller launch window is
        /// opened without a PIN prompt.
        /// </summary>
        public void OpenBillerLaunch()
        {
            _loggingOut = true;
            PosStore.Current.Changed -= OnPosChanged;
            Loc.Current.Changed -= OnLanguageChanged;
            AppNotify.Posted -= OnNoticePosted;
            PosStore.Current.Incoming.CollectionChanged -= OnIncomingQueueChanged;
            var launch = new LaunchWindow(null, askPin: false, biller: true);
            Application.Current.MainWindow = launch;
            launch.Show();
            Close();
        }

        /// <summary>
        /// Unread notice count shown on the bell badge, capped at 99.
        /// </summary>
        private int _alertCount;

        private void OnNoticePosted(AppNotice notice)
        {
            // Work is marshalled onto this window's dispatcher so controls are only touched on the
            // UI thread, whichever thread posted the notice.
            Dispatcher.BeginInvoke(() =>
            {
                // Incoming-order notices only open the incoming rail; they do not add to the bell
                // count.
                if (notice.Kind == AppNoticeKind.Incoming)
                {
                    _tablesView.RevealIncomingRail(force: true);
                    return;
                }
                _alertCount = Math.Min(_alertCount + 1, 99);
                RefreshAlertBadge();
                _tablesView.PostNotice(notice);
            });
        }

        private void OnIncomingQueueChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // force is false here, unlike notice-driven reveals, so the tables view can decide
            // whether a queue change should open the rail.
            Dispatcher.BeginInvoke(() => _tablesView.RevealIncomingRail(force: false));
        }

        private void OnPosChanged()
        {
            Dispatcher.BeginInvoke(() =>
            {
                BindAccountHeader();
                ApplyPickupButton();
            });
        }

        private void BindAccountHeader()
        {
            // Name fallback: the configured outlet name, then the resolved outlet code, then the
            // fixed brand text. For example, a blank name with code "A12" shows "A12".
            var name = (AppSettings.OutletName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) name = PosStore.Current.ResolvedOutletCode();
            if (string.IsNullOrWhiteSpace(name)) name = "Evvovik";
            OutletNameLabel.Text = name;
            // The popup controls are null-checked before use.
            if (HelpPhone != null) HelpPhone.Text = Loc.T("support_phone");
            if (AccountPopupName != null) AccountPopupName.Text = name;
            if (AccountPopupCode != null)
            {
                var code = PosStore.Current.ResolvedOutletCode();
                AccountPopupCode.Text = string.IsNullOrWhiteSpace(code) ? "" : code;
            }
        }

        private void AlertButton_Click(object sender, RoutedEventArgs e)
        {
            // Opening the bell marks every notice as read.
            _alertCount = 0;
            RefreshAlertBadge();

            // forNotifications stops ShowTables from redirecting to the point-of-sale view in
            // direct-order mode, so the notice list can be shown.
            if (!ReferenceEquals(MainHost.Content, _tablesView)) ShowTables(false, forNotifications: true);
            _tablesView.OpenFromBell();
        }

        private void RefreshAlertBadge()
        {
            if (AlertBadge == null || AlertCount == null) return;
            // Counts above 9 show "9+"; a count of 0 hides the badge.
            AlertCount.Text = _alertCount > 9 ? "9+" : _alertCount.ToString();
            AlertBadge.Visibility = _alertCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            // Header text is refreshed before toggling, so the popup never shows stale outlet
            // details.
            BindAccountHeader();
            AccountPopup.IsOpen = !AccountPopup.IsOpen;
        }

        private void HeaderLogout_Click(object sender, RoutedEventArgs e)
        {
            AccountPopup.IsOpen = false;
            LogoutCurrent();
        }

        public void LogoutCurrent()
        {
            // Non-admin users are billers. After confirming, they return to the owner's session
            // and stay in this window; admins log out fully to the launch window.
            bool Biller = !PosAccess.IsAdmin;
            if (AppAlert.Show(Loc.T(Biller ? "biller_logout_confirm" : "logout_confirm"),
                    "Evvovik", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (Biller)
            {
                PosStore.Current.ReturnToOwner();
                ApplySignedInUser();
            }
            else
            {
                LogoutToLaunch();
            }
        }

        /// <summary>
        /// Rebuilds the nav for whoever is now signed in and lands them on the dashboard, or on
        /// their first permitted page.
        /// </summary>
        public void ApplySignedInUser()
        {
            ApplyMenuRights();
            ShowTables(false);
            if (PosAccess.CanOpen("dashboard")) return;
            var first = PosAccess.FirstPage();
            if (first == null) MainHost.Content = new PlaceholderView(Loc.T("no_page_access"));
            else OpenPage(first);
        }

        /// <summary>
        /// Only views that read from the store are reloaded; any other content is left as it is.
        /// </summary>
        public void ReloadOpenSection()
        {
            BindAccountHeader();
            switch (MainHost.Content)
            {
                case SettingsView settings:
                    settings.ReloadFromStore();
                    break;
                case MenuView menu:
                    menu.ReloadFromStore();
                    break;
                case StockView stock:
                    stock.ReloadFromStore();
                    break;
                case EmployeesView employees:
                    employees.ReloadFromStore();
                    break;
                case ReportsView reports:
                    reports.ReloadFromStore();
                    break;
                // In direct-order mode the cached sale view is dropped and rebuilt, so it picks up
                // the reloaded store.
                case PointOfSaleView:
                    if (PosStore.Current.DirectOrderView)
                    {
                        _pointOfSale = null;
                        OpenPointOfSale();
                    }
                    break;
            }
        }

        private void BackupFolder_Click(object sender, RoutedEventArgs e)
        {
            // The live database's file name is preselected only when it is inside the current
            // restaurant data folder. Path errors just leave the name blank.
            var currentFolder = SqliteStore.Current.RestaurantDataFolder();
            var fileName = "";
            var live = SqliteStore.Current.DatabasePath;
            if (!string.IsNullOrWhiteSpace(live) && File.Exists(live))
            {
                try
                {
                    var liveFolder = Path.GetDirectoryName(Path.GetFullPath(live)) ?? "";
                    if (string.Equals(liveFolder, Path.GetFullPath(currentFolder), StringComparison.OrdinalIgnoreCase))
                        fileName = Path.GetFileName(live);
                }
                catch { }
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open",
                InitialDirectory = Directory.Exists(currentFolder) ? currentFolder : "",
                FileName = fileName,
                Filter = "SQLite (*.db)|*.db",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(this) != true || string.IsNullOrWhiteSpace(dialog.FileName)) return;

            try
            {
                var chosen = Path.GetFullPath(dialog.FileName);

                // A database inside the app's data directory is switched to in place. Any other
                // file is adopted, the app starts a new copy of itself and this instance shuts
                // down.
                if (AppDataPlace.ContainsFile(SqliteStore.Current.DataDirectory, chosen))
                {
                    PosStore.Current.OpenLiveDatabase(chosen);
                    ReloadOpenSection();
                    return;
                }

                AppDataPlace.Adopt(chosen);
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exe))
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // The exception text is shown when present, otherwise the localized backup-failure
                // message.
                AppAlert.Show(string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("backup_failed") : ex.Message,
                    "Open", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Set once the close has been allowed, so a repeated Closing does not ask
        /// BackupCloseWindow again.
        /// </summary>
        private bool _closeConfirmed;

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_loggingOut || _closeConfirmed) return;
            // BackupCloseWindow.Allow can veto the close; returning false cancels it.
            if (!BackupCloseWindow.Allow(this)) { e.Cancel = true; return; }
            _closeConfirmed = true;
        }

        private void SyncLangSelect()
        {
            var cur = Loc.Current.Lang;
            // Selects the item whose Tag equals the current language code, falling back to the
            // first item when none matches.
            foreach (ComboBoxItem item in LangSelect.Items)
            {
                if (item.Tag as string == cur) { LangSelect.SelectedItem = item; return; }
            }
            LangSelect.SelectedIndex = 0;
        }

        private void LangSelect_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made before setup finished; a user choice is saved through
            // persist: true.
            if (!_langReady) return;
            if (LangSelect.SelectedItem is ComboBoxItem item && item.Tag is string code)
                Loc.Current.SetLang(code, persist: true);
        }

        private void OnLanguageChanged()
        {
            // The view is refreshed according to what is showing. Billing and point of sale
            // relabel themselves, the tables view only updates its chrome, and any other page is
            // rebuilt through OpenPage.
            Dispatcher.BeginInvoke(() =>
            {
                ApplyShellLanguage();
                BindAccountHeader();
                if (MainHost.Content is BillingView)
                {
                    if (_lastTable != null)
                    {
                        ContextZone.Text = ZoneLabel(_lastTable);
                        ContextTable.Text = Loc.TableLabel(_lastTable.Number);
                        ApplyOrderStatusBadges(_lastTable.Status);
                    }
                    ((BillingView)MainHost.Content).ApplyLanguage();
                }
                else if (MainHost.Content is PointOfSaleView)
                {
                    ApplyHomeChrome();
                    ((PointOfSaleView)MainHost.Content).ApplyLanguage();
                }
                else if (MainHost.Content is TablesView)
                {
                    ApplyHomeChrome();
                }
                else
                    OpenPage(_pageKey);
            });
        }

        private void ApplyShellLanguage()
        {
            Title = "Evvovik | " + Loc.T("restaurant_manager");
            // The page heading is refreshed only while visible; otherwise the tables or billing
            // header is showing.
            if (PageHeading.Visibility == Visibility.Visible)
                PageHeading.Text = TitleFor(_pageKey);
        }

        private static string ZoneLabel(FloorTable table)
        {
            // Positive numbers are dining tables and use their zone, or "dining" when the zone is
            // blank. For number 0 with zone "Direct", the Number == 0 test returns "parcel". For
            // -1 with zone "Direct", the zone text itself is returned.
            if (table.Number > 0)
            {
                return string.IsNullOrWhiteSpace(table.Zone) ? Loc.T("dining") : table.Zone;
            }
            if (string.IsNullOrWhiteSpace(table.Zone)) return Loc.T("dining");
            if (table.Zone.Equals("Parcel", StringComparison.OrdinalIgnoreCase) || table.Number == 0)
                return Loc.T("parcel");
            return table.Zone;
        }

        /// <summary>
        /// Returns to the floor plan, unless the current view refuses to be left, and then
        /// optionally restores focus to the last table.
        /// </summary>
        public void ShowTables(bool restoreTableFocus = true, bool forNotifications = false)
        {
            if (MainHost.Content is BillingView leavingBilling && !leavingBilling.AllowLeave())
                return;
            if (MainHost.Content is PickupDeskView leaving && !leaving.AllowLeave())
                return;
            // In direct-order mode a sale is released from order editing rather than asked to
            // confirm leaving.
            if (MainHost.Content is PointOfSaleView leavingSale)
            {
                if (PosStore.Current.DirectOrderView)
                {
                    if (!leavingSale.ReleaseOrderEdit()) return;
                }
                else if (!leavingSale.AllowLeave()) return;
            }

            _openingBilling = false;
            // In direct-order mode the home screen is the point-of-sale view, unless tables were
            // requested for notifications.
            if (!forNotifications && PosStore.Current.DirectOrderView)
            {
                OpenPointOfSale();
                return;
            }
            _pageKey = "dashboard";
            SetActiveNav("dashboard");
            TablesHeading.Visibility = Visibility.Visible;
            PageHeading.Visibility = Visibility.Collapsed;
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Collapsed;
            BillingContext.Visibility = Visibility.Collapsed;
            // The tables view uses a 44 corner radius and no padding.
            ApplyMainChrome(44, new Thickness(0));
            ApplyHomeChrome();
            PaintServiceKind("");
            MainHost.Content = _tablesView;
            if (restoreTableFocus)
            {
                // Number 0 marks a direct or pickup sale, so focus goes to the pickup mode button
                // instead of a table.
                if (_lastTable?.Number == 0)
                    PickupModeBtn?.Focus();
                else
                    _tablesView.FocusTable(_lastTable);
            }
        }

        /// <summary>
        /// Shows the direct-order sale screen. The home chrome stays, and the pane is set
        /// square-cornered.
        /// </summary>
        private void OpenPointOfSale()
        {
            _pageKey = "dashboard";
            SetActiveNav("dashboard");
            TablesHeading.Visibility = Visibility.Visible;
            PageHeading.Visibility = Visibility.Collapsed;
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Collapsed;
            BillingContext.Visibility = Visibility.Collapsed;
            ApplyMainChrome(0, new Thickness(0));
            ApplyHomeChrome();

            if (_pointOfSale == null)
            {
                // The first visit creates the view for an unnumbered "Direct" table. On close, the
                // cached view is cleared and a fresh one opens, or the tables view returns when
                // direct mode is off.
                _pointOfSale = new PointOfSaleView(new FloorTable { Number = 0, Zone = "Direct", Status = TableStatus.Blank });
                _pointOfSale.CloseRequested += () =>
                {
                    _pointOfSale = null;
                    if (PosStore.Current.DirectOrderView) OpenPointOfSale();
                    else ShowTables();
                };
            }

            PaintServiceKind("");
            MainHost.Content = _pointOfSale;
        }

        private bool _refreshing;
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A click during a refresh is ignored; the button is also disabled until the finally
            // block.
            if (_refreshing) return;
            _refreshing = true;
            RefreshBtn.IsEnabled = false;
            try
            {
                await PosStore.Current.RefreshAsync(notifyNewOrders: false);
                // Only the editable section pages are rebuilt after a refresh; other content is
                // left to refresh itself from the store.
                if (MainHost.Content is MenuView or StockView or EmployeesView or SettingsView or OfferView)
                    OpenPage(_pageKey);
            }
            finally
            {
                _refreshing = false;
                RefreshBtn.IsEnabled = true;
            }
        }

        private void Pickup_Click(object sender, RoutedEventArgs e)
        {
            // A new sale opens only if the current view allows leaving.
            if (!LeaveOpenSale()) return;

            OpenPickupSale();
        }

        private void DeliveryMode_Click(object sender, RoutedEventArgs e)
        {
            if (!LeaveOpenSale()) return;
            OpenDeliverySale();
        }

        /// <summary>
        /// Returns false as soon as the current billing, pickup-desk or sale view refuses to be
        /// left; any other content may always be left.
        /// </summary>
        private bool LeaveOpenSale()
        {
            if (MainHost.Content is BillingView billing && !billing.AllowLeave()) return false;
            if (MainHost.Content is PickupDeskView desk && !desk.AllowLeave()) return false;
            if (MainHost.Content is PointOfSaleView sale && !sale.AllowLeave()) return false;
            return true;
        }

        private void OpenPickupSale()
        {
            // Each pickup sale gets a fresh view on a new "Direct" table numbered 0, so ShowTables
            // later focuses the pickup button.
            _lastTable = new FloorTable { Number = 0, Zone = "Direct", Status = TableStatus.Blank };
            _pageKey = "dashboard";
            SetActiveNav("dashboard");
            TablesHeading.Visibility = Visibility.Visible;
            PageHeading.Visibility = Visibility.Collapsed;
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Collapsed;
            BillingContext.Visibility = Visibility.Collapsed;
            ApplyMainChrome(0, new Thickness(0));
            ApplyHomeChrome();
            if (NewOrderBtn != null) NewOrderBtn.Visibility = Visibility.Visible;

            var sale = new PointOfSaleView(_lastTable);
            // The sale reports service-kind changes back, so the header mode buttons keep showing
            // the active kind.
            sale.ServiceKindChanged += PaintServiceKind;
            sale.OpenAsPickupSale();
            if (NavOrderArrow != null)
                NavOrderArrow.Text = OrderPanelState.IsOpen ? "\uE76B" : "\uE76C";
            sale.CloseRequested += () => ShowTables();
            MainHost.Content = sale;
            PaintServiceKind("pickup");
        }

        private void OpenDeliverySale()
        {
            // Same flow as OpenPickupSale, except the sale starts in delivery mode and the
            // delivery button is highlighted.
            _lastTable = new FloorTable { Number = 0, Zone = "Direct", Status = TableStatus.Blank };
            _pageKey = "dashboard";
            SetActiveNav("dashboard");
            TablesHeading.Visibility = Visibility.Visible;
            PageHeading.Visibility = Visibility.Collapsed;
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Collapsed;
            BillingContext.Visibility = Visibility.Collapsed;
            ApplyMainChrome(0, new Thickness(0));
            ApplyHomeChrome();
            if (NewOrderBtn != null) NewOrderBtn.Visibility = Visibility.Visible;

            var sale = new PointOfSaleView(_lastTable);
            sale.ServiceKindChanged += PaintServiceKind;
            sale.OpenAsDeliverySale();
            if (NavOrderArrow != null)
                NavOrderArrow.Text = OrderPanelState.IsOpen ? "\uE76B" : "\uE76C";
            sale.CloseRequested += () => ShowTables();
            MainHost.Content = sale;
            PaintServiceKind("delivery");
        }

        private void OpenPickupDesk()
        {
            _lastTable = new FloorTable { Number = 0, Zone = "Pickup", Status = TableStatus.Blank };
            _pageKey = "dashboard";
            SetActiveNav("dashboard");
            TablesHeading.Visibility = Visibility.Collapsed;
            PageHeading.Visibility = Visibility.Visible;
            PageHeading.Text = Loc.T("pickup");
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Visible;
            BillingContext.Visibility = Visibility.Collapsed;
            ApplyMainChrome(16, new Thickness(8));

            var desk = new PickupDeskView();
            desk.CloseRequested += () => ShowTables();
            MainHost.Content = desk;
        }

        private void ApplyPickupButton()
        {
            // Both service-mode buttons are hidden in direct-order view.
            var hidden = PosStore.Current.DirectOrderView;
            if (DeliveryModeBtn != null) DeliveryModeBtn.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
            if (PickupModeBtn != null) PickupModeBtn.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
        }

        private void PaintServiceKind(string kind)
        {
            // The matching button's Tag is set to "on" and the other's cleared. An empty kind, as
            // passed when leaving a sale, clears both.
            if (DeliveryModeBtn != null)
                DeliveryModeBtn.Tag = string.Equals(kind, "delivery", StringComparison.OrdinalIgnoreCase) ? "on" : null;
            if (PickupModeBtn != null)
                PickupModeBtn.Tag = string.Equals(kind, "pickup", StringComparison.OrdinalIgnoreCase) ? "on" : null;
        }

        private void NewOrder_Click(object sender, RoutedEventArgs e)
        {
            // The new-order request goes to whichever sale view is showing; on any other content
            // the click does nothing.
            if (MainHost.Content is PointOfSaleView sale)
                sale.StartNewOrder();
            else if (MainHost.Content is PickupDeskView desk)
                desk.StartNewOrder();
        }

        private void BillFind_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter searches; marking it handled stops the key from reaching other handlers.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            OpenFound(SqliteStore.Current.FindOrderIdByBill(BillFind.Text), "bill_not_found", BillFind);
        }

        private void KotFind_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            OpenFound(SqliteStore.Current.FindOrderIdByKot(KotFind.Text), "kot_not_found", KotFind);
        }

        private void OpenFound(int? id, string missingKey, TextBox box)
        {
            // A lookup with no result shows the matching not-found message. The box is cleared
            // only when a sale view is showing and actually opened the order.
            if (id is not int order) { AppAlert.Show(Loc.T(missingKey), "Evvovik"); return; }
            if (MainHost.Content is PointOfSaleView sale && sale.OpenSavedOrder(order)) box.Clear();
        }

        private void ApplyHomeChrome()
        {
            // Direct-order view hides the settings toggle and shows the new-order button and the
            // bill and KOT search boxes; table view does the reverse.
            var direct = PosStore.Current.DirectOrderView;
            SettingsToggle.Visibility = direct ? Visibility.Collapsed : Visibility.Visible;
            TablesTitle.Text = Loc.T(direct ? "view_direct" : "tables");

            var finder = direct ? Visibility.Visible : Visibility.Collapsed;
            if (NewOrderBtn != null) NewOrderBtn.Visibility = finder;
            if (BillFind != null) BillFind.Visibility = finder;
            if (KotFind != null) KotFind.Visibility = finder;
            ApplyPickupButton();
        }

        public void OpenHeldOrder(OrderDto order)
        {
            // Id 0 is treated as no order.
            if (order.Id == 0) { return; }
            // In direct-order mode the held order opens in the cached sale view; otherwise it
            // opens on its table's billing screen.
            if (PosStore.Current.DirectOrderView)
            {
                OpenPointOfSale();
                _pointOfSale?.OpenSavedOrder(order.Id);
                return;
            }
            ShowBilling(BillingTable(order));
        }

        public void OpenHistoryBill(OrderDto order, bool edit)
        {
            if (order.Id == 0) { return; }
            // A request to edit is downgraded to view-only when bill editing is disabled in the
            // store.
            if (edit && !PosStore.Current.BillEditEnabled) edit = false;
            if (PosStore.Current.DirectOrderView)
            {
                OpenPointOfSale();
                if (edit) _pointOfSale?.BeginOrderEdit(order.Id);
                else _pointOfSale?.OpenSavedOrder(order.Id);
                return;
            }
            var table = BillingTable(order);
            table.OrderId = order.Id;
            // The stored status string is mapped onto the table: "printed" and "hold" map
            // directly, and anything else counts as running.
            table.Status = order.Status switch
            {
                "printed" => TableStatus.Printed,
                "hold" => TableStatus.Hold,
                _ => TableStatus.Running
            };
            // When a printed bill is edited, its print image is kept.
            if (edit && order.Status == "printed") table.KeepPrintImage = true;
            ShowBilling(table, editPrinted: edit, orderEdit: edit);
        }

        /// <summary>
        /// Finds the floor table an order belongs to. An exact TableId match wins at once.
        /// Otherwise a number match in the room named by SectionName is used, and otherwise a
        /// number match only when it is unique. For example, table 5 exists in "Hall" and "Garden":
        /// section "Garden" picks Garden's table, while a blank section gives two hits and no
        /// match.
        /// </summary>
        private static FloorTable BillingTable(OrderDto order)
        {
            FloorTable? table = null;
            FloorTable? matchedByName = null;
            FloorTable? matchedByNumber = null;
            int numberHits = 0;
            var section = (order.SectionName ?? "").Trim();

            foreach (var room in PosStore.Current.Rooms)
            {
                foreach (var t in room.Tables)
                {
                    if (order.TableId is int tid && tid != 0 && t.Id == tid)
                    {
                        table = t;
                        // This break leaves only the inner loop; the check after the loop ends the
                        // room scan.
                        break;
                    }
                    if (order.TableNo is int no and > 0 && t.Number == no)
                    {
                        numberHits++;
                        matchedByNumber = t;
                        if (section.Length > 0 &&
                            string.Equals(room.Name, section, StringComparison.OrdinalIgnoreCase))
                            matchedByName = t;
                    }
                }
                if (table != null) break;
            }

            table ??= matchedByName ?? (numberHits == 1 ? matchedByNumber : null);

            var type = (order.Type ?? "").Trim().ToLowerInvariant();
            // Without a matched table, the zone comes from the order type: "pickup" or "parcel",
            // with anything else counting as dining.
            var zone = table?.Zone ?? (type switch
            {
                "pickup" => "Pickup",
                "parcel" => "Parcel",
                _ => "Dining",
            });
            // A new FloorTable is returned rather than the store's own. The order's positive table
            // number wins over the matched one, and seats default to 4 when no table matched.
            return new FloorTable
            {
                Id = table?.Id ?? order.TableId ?? 0,
                Number = order.TableNo is int tableNo && tableNo > 0 ? tableNo : table?.Number ?? 0,
                Seats = table?.Seats ?? 4,
                Zone = zone,
                OrderId = order.Id,
            };
        }

        public void ShowBilling(FloorTable table, bool editPrinted = false, bool orderEdit = false)
        {
            // Null tables and requests made while an open is pending are ignored. The open runs
            // later at Input priority, and the flag is cleared in finally, so a failed open does
            // not block later ones.
            if (table == null || _openingBilling) return;
            _openingBilling = true;
            Dispatcher.BeginInvoke(() =>
            {
                try { OpenBillingCore(table, editPrinted, orderEdit); }
                catch (Exception ex)
                {
                    AppAlert.Show(Loc.T("could_not_open", Loc.T("billing")) + "\n" + ex.Message,
                        "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally { _openingBilling = false; }
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OpenBillingCore(FloorTable table, bool editPrinted = false, bool orderEdit = false)
        {
            // With bill editing enabled, reopening a printed order always goes into edit mode and
            // keeps its print image.
            if (PosStore.Current.BillEditEnabled &&
                table.Status == TableStatus.Printed &&
                table.OrderId is int openedOrder && openedOrder != 0)
            {
                editPrinted = true;
                orderEdit = true;
                table.KeepPrintImage = true;
            }
            if (editPrinted)
                PosStore.Current.KeepPrintedOrder(table);
            _lastTable = table;
            _pageKey = "dashboard";
            SetActiveNav("dashboard");
            TablesHeading.Visibility = Visibility.Collapsed;
            PageHeading.Visibility = Visibility.Collapsed;
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Collapsed;
            // The billing header replaces the page headings and shows zone, table and status
            // badges; the pane becomes square-cornered.
            BillingContext.Visibility = Visibility.Visible;
            ContextZone.Text = ZoneLabel(table);
            ContextTable.Text = Loc.TableLabel(table.Number);
            ApplyOrderStatusBadges(table.Status);
            ApplyMainChrome(0, new Thickness(0));

            var billing = new BillingView(table, editPrinted, orderEdit);
            billing.CloseRequested += () => ShowTables();
            MainHost.Content = billing;
        }

        private void ApplyOrderStatusBadges(TableStatus status)
        {
            // The table badge colour is fixed. The status and payment badges change with the
            // status: running shows one style, printed adds a visible payment-remaining badge, and
            // anything else shows pending or new.
            TableBadge.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(14, 64, 130));

            switch (status)
            {
                case TableStatus.Running:
                    StatusLabel.Text = Loc.T("order_is_running");
                    StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(236, 30, 121));
                    StatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(253, 234, 243));
                    PaymentBadge.Visibility = Visibility.Collapsed;
                    break;

                case TableStatus.Printed:
                    StatusLabel.Text = Loc.T("bill_printed");
                    StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(23, 166, 114));
                    StatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(231, 248, 241));
                    PaymentLabel.Text = Loc.T("payment_remaining");
                    PaymentLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(247, 148, 29));
                    PaymentBadge.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(254, 240, 223));
                    PaymentBadge.Visibility = Visibility.Visible;
                    break;

                default:
                    // In the default case, a table with incoming orders shows "pending" instead of
                    // "new order".
                    StatusLabel.Text = _lastTable?.HasIncoming == true
                        ? Loc.T("status_pending")
                        : Loc.T("new_order");
                    StatusLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(14, 64, 130));
                    StatusBadge.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(243, 236, 255));
                    PaymentBadge.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Only the top-left corner is rounded. The stroke is rebuilt straight away so its arc
        /// follows the new radius.
        /// </summary>
        private void ApplyMainChrome(double radius, Thickness padding)
        {
            _shellRadius = radius;
            MainPane.CornerRadius = new CornerRadius(radius, 0, 0, 0);
            MainPane.Padding = padding;
            UpdateShellStroke();
        }

        /// <summary>
        /// Scales the header down on windows smaller than the 1844x900 design size. For example,
        /// 1383x900 gives min(0.75, 1) = 0.75, clamped to 0.85, so the header is 64 × 0.85 = 54.4
        /// high. At 1800x900 the scale is about 0.976 and stays, because only values above 0.985
        /// snap to 1.
        /// </summary>
        private void FitShell()
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // Skipped until the window has real size and the named layout elements exist.
            if (w < 8 || h < 8 || HeaderFit == null || NavFit == null) return;
            const double designW = 1844;
            const double designH = 900;
            const double fullH = 64;
            const double fullW = 56;
            double scale = Math.Min(1.0, Math.Min(w / designW, h / designH));
            if (scale > 0.985) scale = 1.0;
            else if (scale < 0.85) scale = 0.85;
            double hdrH = scale >= 1.0 ? fullH : fullH * scale;
            // The nav column keeps its full width at every scale.
            double navW = fullW;

            // Nothing is set when all values are already within tolerance, so repeated SizeChanged
            // events do not reassign layout properties.
            if (Math.Abs(HeaderFit.Scale - scale) < 0.004 &&
                Math.Abs(NavFit.Scale - 1.0) < 0.004 &&
                Math.Abs(ShellHeaderRow.Height.Value - hdrH) < 0.4 &&
                Math.Abs(ShellNavColumn.Width.Value - navW) < 0.4 &&
                NavLinks != null &&
                NavLinks.Margin.Left == 0 &&
                NavLinks.Margin.Right == 0) return;

            HeaderFit.Scale = scale;
            NavFit.Scale = 1.0;
            ShellHeaderRow.Height = new GridLength(hdrH);
            ShellNavColumn.Width = new GridLength(navW);
            if (NavLinks != null) NavLinks.Margin = new Thickness(0);
        }

        private void MainPaneHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.WidthChanged || e.HeightChanged) UpdateShellStroke();
        }

        private void UpdateShellStroke()
        {
            // The guard stops a nested call, such as from a SizeChanged raised while this runs,
            // from rebuilding again. Tiny sizes are skipped because the geometry would be
            // degenerate.
            if (_updatingStroke || MainPaneHost.ActualWidth <= 2 || MainPaneHost.ActualHeight <= 2) return;

            _updatingStroke = true;
            try
            {
                double w = MainPaneHost.ActualWidth;
                double h = MainPaneHost.ActualHeight;
                const double inset = 1.625;
                // The stroke sits 1.625 inside the edge, so its arc radius is the shell radius
                // minus the inset, but never below 8. For example, radius 44 gives 42.375, while
                // radius 0 still draws an 8 arc.
                double innerRadius = Math.Max(8, _shellRadius - inset);
                double width = w - inset;
                double top = inset;

                var clip = new StreamGeometry();
                using (var ctx = clip.Open())
                {
                    // The clip is the pane's rectangle with the top-left corner cut by an arc of
                    // the current radius; a radius of 0 leaves a plain rectangle.
                    double r = Math.Max(0, _shellRadius);
                    ctx.BeginFigure(new Point(0, r), isFilled: true, isClosed: true);
                    ctx.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, true);
                    ctx.LineTo(new Point(w, 0), true, false);
                    ctx.LineTo(new Point(w, h), true, false);
                    ctx.LineTo(new Point(0, h), true, false);
                }
                // Frozen geometry cannot be modified afterwards.
                clip.Freeze();
                MainPane.Clip = clip;

                var stroke = new StreamGeometry();
                using (var ctx = stroke.Open())
                {
                    // An open, unfilled path: up the left edge, round the top-left arc and along
                    // the top edge, leaving the bottom and right edges undrawn.
                    ctx.BeginFigure(new Point(inset, h - inset), false, false);
                    ctx.LineTo(new Point(inset, top + innerRadius), true, false);
                    ctx.ArcTo(new Point(top + innerRadius, inset), new Size(innerRadius, innerRadius), 0, false, SweepDirection.Clockwise, true, true);
                    ctx.LineTo(new Point(width, inset), true, false);
                }
                stroke.Freeze();
                ShellStroke.Data = stroke;
            }
            finally
            {
                _updatingStroke = false;
            }
        }

        private void SettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            // The settings panel belongs to the tables view, so the tables view is shown first.
            if (MainHost.Content is not TablesView)
                ShowTables(false);
            _tablesView.ToggleSettings();
        }

        private void SyncOrderPanelArrow()
        {
            if (NavOrderArrow == null) return;
            NavOrderArrow.Text = OrderPanelState.IsOpen ? "\uE76B" : "\uE76C";
        }

        private void NavOrderPanel_Click(object sender, RoutedEventArgs e)
        {
            // OrderPanelState is shared, and its Changed event also calls SyncOrderPanelArrow; the
            // direct call updates the arrow immediately.
            OrderPanelState.Toggle();
            SyncOrderPanelArrow();
        }

        private void NavDashboard_Click(object sender, RoutedEventArgs e) => ShowTables(restoreTableFocus: true);

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is handled in stages. Billing first lets the view handle Escape itself, then
            // returns to tables if leaving is allowed. A sale view always consumes the key and
            // stays. Other pages go back to tables, and on the tables view it only closes an open
            // settings panel.
            if (e.Key != Key.Escape) return;
            if (MainHost.Content is BillingView billing)
            {
                if (billing.TryHandleEscape()) { e.Handled = true; return; }
                if (!billing.AllowLeave()) { e.Handled = true; return; }
                ShowTables(restoreTableFocus: true);
                e.Handled = true;
                return;
            }
            if (MainHost.Content is PointOfSaleView sale)
            {
                if (sale.TryHandleEscape()) { e.Handled = true; return; }
                sale.AllowLeave();
                e.Handled = true;
                return;
            }
            if (MainHost.Content is not TablesView)
            {
                ShowTables(restoreTableFocus: true);
                e.Handled = true;
                return;
            }
            if (_tablesView.CloseSettingsIfOpen())
                e.Handled = true;
        }

        public void NavigateTo(string key) => OpenPage(key);

        public void SetHeading(string text)
        {
            PageHeading.Text = text;
            PageHeading.Visibility = Visibility.Visible;
        }

        private bool _updateGlowing;

        /// <summary>
        /// Runs once. It colours the update glyph and pulses its shadow blur between 4 and 16 and
        /// its opacity between 0.35 and 0.95, 850 ms each way, without stopping.
        /// </summary>
        private void ShowUpdateGlow()
        {
            if (_updateGlowing || UpdateGlyph == null) return;
            _updateGlowing = true;
            var blue = System.Windows.Media.Color.FromRgb(47, 128, 237);
            UpdateGlyph.Foreground = new System.Windows.Media.SolidColorBrush(blue);
            var glow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = blue,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.55
            };
            UpdateGlyph.Effect = glow;
            var sine = new System.Windows.Media.Animation.SineEase
            {
                EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
            };
            var radius = new System.Windows.Media.Animation.DoubleAnimation(4, 16, TimeSpan.FromMilliseconds(850))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = sine
            };
            var opacity = new System.Windows.Media.Animation.DoubleAnimation(0.35, 0.95, TimeSpan.FromMilliseconds(850))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = sine
            };
            glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, radius);
            glow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty, opacity);
        }

        private bool _checkingUpdate;
        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            // Requires permission to show the update entry. The flag and the disabled button stop
            // overlapping checks, and finally restores them even if the check throws.
            if (!PosAccess.CanShow("update")) return;
            if (_checkingUpdate) return;
            _checkingUpdate = true;
            NavUpdate.IsEnabled = false;
            try
            {
                await App.CheckForUpdatesInteractiveAsync();
            }
            finally
            {
                _checkingUpdate = false;
                NavUpdate.IsEnabled = true;
            }
        }

        private void NavPage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            string? key = null;
            // Finds the page key by reference to the clicked button; a button that is not in the
            // map is ignored.
            foreach (var pair in _navButtons)
            {
                if (ReferenceEquals(pair.Value, btn)) { key = pair.Key; break; }
            }
            if (string.IsNullOrEmpty(key)) return;

            OpenPage(key);
        }

        private void OpenPage(string key)
        {
            // "online" and "offer" are gated by the settings right. Access is checked before the
            // current view is asked whether it may be left.
            if (!PosAccess.CanOpen(key == "online" || key == "offer" ? "settings" : key))
            {
                AppAlert.Show(Loc.T("no_page_access"), "Evvovik");
                return;
            }
            if (MainHost.Content is BillingView leaving && !leaving.AllowLeave()) return;
            if (MainHost.Content is PointOfSaleView leavingSale && !leavingSale.AllowLeave()) return;
            if (MainHost.Content is TablesView leavingTables && !leavingTables.AllowLeave()) return;

            // "online" is not its own page: it opens Settings, which then switches to its online
            // section.
            bool openOnline = key == "online";
            if (openOnline) key = "settings";
            _pageKey = key;
            SetActiveNav(key);
            TablesHeading.Visibility = Visibility.Collapsed;
            PageHeading.Text = TitleFor(key);
            PageHeading.Visibility = Visibility.Visible;
            if (PickupNewBtn != null) PickupNewBtn.Visibility = Visibility.Collapsed;
            BillingContext.Visibility = Visibility.Collapsed;
            // The shell state is set before the view is built, so it stays in place even if the
            // view's constructor throws and only the alert is shown.
            ApplyMainChrome(44, new Thickness(0));

            try
            {
                // A new view is built on every visit. Keys not listed here, including "dashboard",
                // get a placeholder titled by TitleFor, which falls back to the brand name.
                object view = key switch
                {
                    "orders" => new OrdersView(),
                    "kitchen" => new KitchenView(),
                    "menu" => new MenuView(),
                    "stock" => new StockView(),
                    "employees" => new EmployeesView(),
                    "reports" => new ReportsView(),
                    "settings" => new SettingsView(),
                    "offer" => new OfferView(),
                    _ => new PlaceholderView(TitleFor(key))
                };
                MainHost.Content = view;
                if (openOnline && view is SettingsView settings) settings.ShowOnline();
            }
            catch (Exception ex)
            {
                AppAlert.Show(Loc.T("could_not_open", TitleFor(key)) + "\n" + ex.Message,
                    "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string TitleFor(string key)
        {
            // Any key not listed falls back to the brand name.
            return key switch
            {
                "orders" => Loc.T("order_history"),
                "online" => Loc.T("online_orders"),
                "kitchen" => Loc.T("live_view"),
                "menu" => Loc.T("nav_menu"),
                "stock" => Loc.T("nav_stock"),
                "employees" => Loc.T("nav_employees"),
                "reports" => Loc.T("nav_reports"),
                "settings" => Loc.T("nav_settings"),
                "offer" => Loc.T("nav_offer"),
                _ => "Evvovik"
            };
        }

        private void ApplyMenuRights()
        {
            NavDashboard.Visibility = MenuGate("dashboard");
            NavOrders.Visibility = MenuGate("orders");
            NavKitchen.Visibility = MenuGate("kitchen");
            NavMenu.Visibility = MenuGate("menu");
            NavStock.Visibility = MenuGate("stock");
            NavEmployees.Visibility = MenuGate("employees");
            NavReports.Visibility = MenuGate("reports");
            NavSettings.Visibility = MenuGate("settings");
            // The Offer button follows the settings right, matching the gate in OpenPage.
            NavOffer.Visibility = MenuGate("settings");
            NavUpdate.Visibility = MenuGate("update");
            // Admins see a restaurant-logout label and billers see a biller-logout label, matching
            // the two paths in LogoutCurrent.
            if (HeaderLogoutBtn != null)
                HeaderLogoutBtn.Content = Loc.T(PosAccess.IsAdmin ? "logout_restaurant" : "biller_logout");
        }

        /// <summary>
        /// A nav entry is visible only when the user may both see and open it; "update" needs only
        /// the show right.
        /// </summary>
        private static Visibility MenuGate(string key) =>
            PosAccess.CanShow(key) && (key == "update" || PosAccess.CanOpen(key))
                ? Visibility.Visible : Visibility.Collapsed;

        private void SetActiveNav(string key)
        {
            foreach (var pair in _navButtons)
            {
                // Only the button for the key gets the "active" tag; a key not in the map clears
                // every button.
                pair.Value.Tag = pair.Key == key ? "active" : null;
            }
        }
    }
}
