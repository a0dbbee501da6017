/*
 * Runs the staff page. It lists employees from PosStore, filtered by a search box and an
 * active/inactive selector, and shows totals above the list. An add/edit dialog writes the
 * employee through PosStore and stores per-employee flags and a staff login in SqliteStore. A
 * connect popup shows a QR and pairing code for captain, pickup and waiting roles, or a shared
 * station code for kitchen and parcel roles. A timer started in Loaded and stopped in Unloaded
 * repaints presence and closes the popup once the paired employee reports CaptainConnected. The
 * dialog and popup share _editing, so whichever opened last decides which employee Remove
 * connection and Refresh code act on.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.LocalApi;
using evvoVik.Models;

namespace evvoVik.Views
{
    public partial class EmployeesView : UserControl
    {
        /// <summary>
        /// The employee shown in the dialog or connect popup; null in the dialog means add mode.
        /// BindCaptains re-fetches it by Id on each refresh, so it becomes null if that employee
        /// has left the store.
        /// </summary>
        private EmployeeModel? _editing;
        /// <summary>
        /// Id of the employee whose connect popup is open, or null once CloseWaiterQr runs;
        /// PresenceTick polls this employee for a finished pairing.
        /// </summary>
        private int? _qrEmployeeId;
        /// <summary>
        /// Guard for the async SaveDlg_Click, so a second click during the awaits cannot create or
        /// update the employee twice.
        /// </summary>
        private bool _savingEmployee;
        /// <summary>
        /// Set only by Role_Changed while the dialog is visible; ReadForm uses it to tell a real
        /// user choice from the selection made by SelectRole.
        /// </summary>
        private bool _rolePicked;

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Only acts when the view is hosted in a MainWindow; in any other host the click does
            // nothing.
            if (Window.GetWindow(this) is MainWindow main) main.ShowTables(true, false);
        }

        public EmployeesView()
        {
            InitializeComponent();
            // Loaded and Unloaded pair their subscriptions, so the store event and the timer live
            // only while the view is in the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so PresenceTick can touch controls
        /// directly; PresenceTick switches its interval between 1 s and 2 s.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _presenceTimer = new()
        {
            Interval = TimeSpan.FromSeconds(2),
        };

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PosStore.Current.PresenceChanged += OnStoreChanged;
            Refresh();
            // Keep the waiter list alive while this page is open. Every tick
            // (~1 s while the QR panel is showing, ~2 s otherwise) we re-paint
            // the presence chips and, if a pairing window is active, check
            // whether the employee's device has connected. As soon as it has
            // we close the QR popup automatically.
            _presenceTimer.Tick -= PresenceTick;
            // Removing the handler first keeps exactly one handler if Loaded fires again without
            // an Unloaded in between.
            _presenceTimer.Tick += PresenceTick;
            _presenceTimer.Start();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing from the shared store stops it from calling into a view that is no
            // longer shown.
            PosStore.Current.PresenceChanged -= OnStoreChanged;
            _presenceTimer.Stop();
            _presenceTimer.Tick -= PresenceTick;
        }

        private void OnStoreChanged()
        {
            // PresenceChanged may be raised off the UI thread; the handler then re-queues itself
            // on the dispatcher and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)OnStoreChanged);
                return;
            }
            BindCaptains();
        }

        // Refresh the captain-presence dot + the on-screen "device online"
        // chip on every tick, and close the QR popup the moment a waiter
        // has claimed a pairing slot — handshake finished, no need to leave
        // the window open.
        private void PresenceTick(object? sender, EventArgs e)
        {
            BindCaptains();
            // A pairing check is needed only while the popup is visible and tied to an employee.
            if (QrHost.Visibility == Visibility.Visible && _qrEmployeeId is int empId)
            {
                // If the worker already completed pairing the row in the store
                // shows CaptainConnected = true; close the QR popup so the
                // owner doesn't have to do it manually.
                var emp = PosStore.Current.Employees.FirstOrDefault(x => x.Id == empId);
                if (emp?.CaptainConnected == true)
                {
                    CloseWaiterQr();
                }
            }
            // The interval is chosen after a possible CloseWaiterQr, so a popup closed on this
            // tick drops the timer back to 2 s at once.
            _presenceTimer.Interval = QrHost.Visibility == Visibility.Visible
                ? TimeSpan.FromSeconds(1)
                : TimeSpan.FromSeconds(2);
        }

        public void ReloadFromStore()
        {
            // Calls before the view is loaded are ignored, because OnLoaded runs Refresh anyway.
            if (!IsLoaded)
            {
                return;
            }

            Refresh();
        }

        private void Refresh()
        {
            BindCaptains();
        }

        private void BindCaptains()
        {
            CaptainPresence.BindEmployees(PosStore.Current.Employees);
            if (_editing != null)
            {
                // Re-reading by Id swaps in the store's current instance of the employee being
                // edited.
                _editing = PosStore.Current.Employees.FirstOrDefault(e => e.Id == _editing.Id);
            }
            if (StatCaptainsOnline != null)
            {
                // Counts every employee with CaptainOnline, not only the filtered rows.
                StatCaptainsOnline.Text = PosStore.Current.Employees.Count(e => e.CaptainOnline).ToString();
            }
            // Runs after _editing is re-fetched, so the Remove connection button reflects the
            // fresh connection state.
            BindRemoveButton();
            Filter();
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            Filter();
        }

        private void Filter()
        {
            // These controls can still be null if a change event fires while the XAML is being
            // built; in that case nothing is painted.
            if (EmpList == null || EmptyText == null || ListCount == null) return;
            string q = SearchBox?.Text.Trim() ?? "";
            // The selected item's Tag is "active" or "inactive"; any other tag, or no selection,
            // applies no status filter.
            string status = (StatusBox?.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

            // An empty query matches everyone; otherwise name, role label or phone must contain
            // it, ignoring case. Each status clause excludes one case: with "active", an inactive
            // row fails the first clause; with "inactive", an active row fails the second.
            var rows = PosStore.Current.Employees
                .Where(e =>
                    (q.Length == 0
                     || e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.RoleLabel.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || e.Phone.Contains(q, StringComparison.OrdinalIgnoreCase))
                    && (status == "active" && !e.Active) == false
                    && (status == "inactive" && e.Active) == false)
                .ToList();

            EmpList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Exactly one row uses the singular text; every other count, zero included, goes
            // through "people_n" with the number.
            ListCount.Text = rows.Count == 1
                ? Loc.T("person_n")
                : Loc.T("people_n", rows.Count);

            // The totals come from the full employee list, so they do not change with the search
            // or status filter.
            var all = PosStore.Current.Employees;
            if (StatTotal != null)
            {
                StatTotal.Text = all.Count.ToString();
            }

            if (StatActive != null)
            {
                StatActive.Text = all.Count(e => e.Active).ToString();
            }

            if (StatInactive != null)
            {
                StatInactive.Text = all.Count(e => !e.Active).ToString();
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e) => OpenDlg(null);

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The row button carries its EmployeeModel in Tag; a click without one is ignored.
            if ((sender as FrameworkElement)?.Tag is not EmployeeModel e2) return;
            // Acts as a toggle: a connected device is signed out, and a popup open for this
            // employee is closed; otherwise the connect popup opens.
            if (e2.CaptainConnected)
            {
                LocalApi.LanOperations.SignOutWorkerDevice(e2.CaptainDeviceId);
                if (_qrEmployeeId == e2.Id) CloseWaiterQr();
                Refresh();
                return;
            }
            OpenConnect(e2);
        }

        /// <summary>Show pairing / station code for QUICK WORK (any device).</summary>
        private async void OpenConnect(EmployeeModel emp)
        {
            // Setting _editing here makes Remove connection and Refresh code target this employee,
            // even though the dialog is not open.
            _editing = emp;
            _qrEmployeeId = emp.Id;
            var pin = SqliteStore.Current.EmployeePin(emp.Id);
            ConnectPin.Text = string.IsNullOrWhiteSpace(pin) ? Loc.T("emp_pin_empty") : pin;
            WaiterQrTitle.Text = Loc.T("connect");
            WaiterQrSub.Text = emp.Name + " · " + emp.RoleLabel;

            // The role is trimmed and lower-cased, and a null role becomes "", so it falls to the
            // default branch.
            var role = (emp.Role ?? "").Trim().ToLowerInvariant();
            switch (role)
            {
                // Device roles get a fresh QR, a pairing code and the refresh button.
                case "captain":
                case "pickup":
                case "waiting":
                    ShowWaiterQr(emp);
                    CodeBlock.Visibility = Visibility.Visible;
                    RefreshCodeBtn.Visibility = Visibility.Visible;
                    break;
                // Station roles share a station-wide code and have no QR. Because of the await,
                // the popup becomes visible only after the code is ready.
                case "kitchen":
                case "parcel":
                    WaiterQrImage.Source = null;
                    QrFrame.Visibility = Visibility.Collapsed;
                    WaiterQrExpires.Text = "";
                    WaiterQrUrl.Text = "";
                    RefreshCodeBtn.Visibility = Visibility.Collapsed;
                    CodeCaption.Text = role == "kitchen" ? Loc.T("kitchen_role") : Loc.T("parcel_role");
                    WaiterQrCode.Text = await StationCodeAsync(role);
                    CodeBlock.Visibility = Visibility.Visible;
                    break;
                // Any other role sees only the title and the PIN line.
                default:
                    CodeBlock.Visibility = Visibility.Collapsed;
                    RefreshCodeBtn.Visibility = Visibility.Collapsed;
                    break;
            }

            QrHost.Visibility = Visibility.Visible;
        }

        private async Task<string> StationCodeAsync(string role)
        {
            // Kitchen maps to station "general" and parcel to "pickup"; each key matches the one
            // RemoveConnection_Click clears.
            var station = role == "kitchen" ? "general" : "pickup";
            var key = station == "general" ? "general_pin" : "pickup_pin";
            var existing = PosStore.Current.StationPin(station);
            // A 5-character PIN already on record is reused unchanged.
            if (existing.Length == 5) return existing;
            try
            {
                // When online, the store generates the PIN; any exception, or being offline, falls
                // through to a local code.
                if (PosStore.Current.IsOnline) return await PosStore.Current.GenerateStationPinAsync(station);
            }
            catch { /* offline: fall back to a local code */ }
            // GetInt32's upper bound is exclusive, so the value is 0–99999 and is zero-padded to
            // five digits, for example 42 → "00042". That satisfies the Length == 5 checks used
            // elsewhere.
            var code = RandomNumberGenerator.GetInt32(0, 100000).ToString("00000");
            SqliteStore.Current.SetKv(key, code);
            return code;
        }

        /// <summary>Disconnect this employee's device (clears pairing / station PIN).</summary>
        private void RemoveConnection_Click(object sender, RoutedEventArgs e)
        {
            if (_editing == null) return;
            var role = (_editing.Role ?? "").Trim().ToLowerInvariant();
            // A pickup employee with a device id takes this branch. Without a device id, pickup
            // falls through to the third branch and clears the pickup station PIN.
            if ((role == "captain" || role == "pickup" || role == "waiting")
                && !string.IsNullOrWhiteSpace(_editing.CaptainDeviceId))
            {
                LocalApi.LanOperations.SignOutWorkerDevice(_editing.CaptainDeviceId);
            }
            else if (role == "kitchen")
            {
                // Clearing the stored PIN makes BindRemoveButton's 5-character check fail, which
                // hides the button for kitchen.
                SqliteStore.Current.SetKv("general_pin", "");
            }
            else if (role == "parcel" || role == "pickup")
            {
                SqliteStore.Current.SetKv("pickup_pin", "");
            }
            Refresh();
        }

        private void RefreshWaiterQr_Click(object sender, RoutedEventArgs e)
        {
            // Fresh pairing PIN before the QR is shown again.
            SqliteStore.Current.RotatePairingCode();
            // Prefers the employee in _editing and falls back to the popup's employee id; if
            // neither resolves, no QR is built.
            var emp = _editing ?? PosStore.Current.Employees.FirstOrDefault(x => x.Id == _qrEmployeeId);
            if (emp != null) ShowWaiterQr(emp);
        }

        private void CloseWaiterQr(object sender, RoutedEventArgs e)
        {
            CloseWaiterQr();
        }

        /// <summary>
        /// Resets the popup state and clears the pairing employee in SqliteStore.
        /// </summary>
        private void CloseWaiterQr()
        {
            QrHost.Visibility = Visibility.Collapsed;
            WaiterQrImage.Source = null;
            _qrEmployeeId = null;
            SqliteStore.Current.SetPairingEmployee(null);
        }

        private void ShowWaiterQr(EmployeeModel emp)
        {
            _qrEmployeeId = emp.Id;
            // Build returns the QR payload, the visible code, the expiry time and a URL; only the
            // payload is rendered into the image.
            var (payload, code, expires, url) = WaiterPairingQr.Build(emp.Id, emp.Role);
            WaiterQrImage.Source = WaiterPairingQr.Render(payload);
            QrFrame.Visibility = Visibility.Visible;
            CodeCaption.Text = Loc.T("connection_code");
            WaiterQrCode.Text = code;
            // The expiry is shown in local time as HH:mm.
            WaiterQrExpires.Text = Loc.T("pairing_expires") + " " + expires.ToLocalTime().ToString("HH:mm");
            WaiterQrUrl.Text = url;

            // Publish the pairing code to the connected stations.
            PosStore.Current.PublishPairingCode(code, emp.Id, expires, emp.Role);
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is EmployeeModel e2)
            {
                OpenDlg(e2);
            }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // A row button supplies the employee through Tag; the dialog's delete button has none,
            // so it falls back to _editing.
            var emp = (sender as FrameworkElement)?.Tag as EmployeeModel ?? _editing;
            if (emp == null)
            {
                return;
            }

            var delRole = (emp.Role ?? "").Trim().ToLowerInvariant();
            // Owner and master_developer rows can never be deleted; OpenDlg applies the same rule
            // to hide the dialog's delete button.
            if (delRole is "owner" or "master_developer")
            {
                AppAlert.Show(Loc.T("delete_employee_blocked"), "Evvovik");
                return;
            }

            if (AppAlert.Show(
                    Loc.T("delete_employee_q", null, null, null, emp.Name),
                    Loc.T("delete_employee"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // If the delete fails, the message is shown and the popup, dialog and list stay as
                // they were.
                await PosStore.Current.DeleteEmployeeAsync(emp);
            }
            catch (Exception ex)
            {
                AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Closes the popup and the dialog when either one belongs to the deleted employee.
            if (_qrEmployeeId == emp.Id)
            {
                CloseWaiterQr();
            }

            if (_editing?.Id == emp.Id)
            {
                DlgHost.Visibility = Visibility.Collapsed;
                _editing = null;
            }

            Refresh();
        }

        private async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not EmployeeModel e2)
            {
                return;
            }
            // The model is flipped before the await, so the row and counts show the new state at
            // once; a failed update flips it back.
            e2.Active = !e2.Active;
            try
            {
                await PosStore.Current.UpdateEmployeeAsync(e2);
            }
            catch (Exception ex)
            {
                // Flips the flag back so the model matches the stored state.
                e2.Active = !e2.Active;
                AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs on success and on failure, so the list and counts repaint either way.
            Filter();
        }

        // ---------- Dialog ----------

        private void OpenDlg(EmployeeModel? emp)
        {
            // A null emp puts the dialog in add mode.
            _editing = emp;
            DlgTitle.Text = emp == null ? Loc.T("add_employee") : Loc.T("edit_employee");
            EmpName.Text = emp?.Name ?? "";
            EmpPhone.Text = emp?.Phone ?? "";
            EmpNote.Text = emp?.Note ?? "";
            // A new employee defaults to today's date as yyyy-MM-dd; an existing one shows
            // JoinedText, or AddedText when JoinedOn is blank.
            EmpJoined.Text = emp == null
                ? DateTime.Now.ToString("yyyy-MM-dd")
                : (string.IsNullOrWhiteSpace(emp.JoinedOn) ? emp.AddedText : emp.JoinedText);
            // Only the login name is loaded; the password box always starts empty.
            EmpLoginUser.Text = emp == null ? "" : SqliteStore.Current.StaffLoginName(emp.Id);
            EmpLoginPass.Password = "";
            _rolePicked = false;
            SelectRole(emp?.Role ?? "cashier");
            // Each flag control is null-guarded, and a new employee starts with every flag
            // unchecked.
            if (EmpPay != null) EmpPay.IsChecked = emp != null && SqliteStore.Current.EmployeePay(emp.Id);
            if (EmpEditOrder != null) EmpEditOrder.IsChecked = emp != null && SqliteStore.Current.EmployeeEditOrder(emp.Id);
            if (EmpParcel != null) EmpParcel.IsChecked = emp != null && SqliteStore.Current.EmployeeParcel(emp.Id);
            if (EmpCaptainPrinter != null) EmpCaptainPrinter.IsChecked = emp != null && SqliteStore.Current.EmployeeCaptainPrinter(emp.Id);
            if (EmpCaptainKot != null) EmpCaptainKot.IsChecked = emp != null && SqliteStore.Current.EmployeeCaptainKot(emp.Id);
            if (EmpSeparateData != null) EmpSeparateData.IsChecked = emp != null && SqliteStore.Current.EmployeeSeparateData(emp.Id);
            // Cleared again after SelectRole and the checkboxes, so programmatic selection never
            // counts as a user choice.
            _rolePicked = false;
            // EmpLoginKeep is shown only when editing an existing employee.
            if (EmpLoginKeep != null) EmpLoginKeep.Visibility = emp == null ? Visibility.Collapsed : Visibility.Visible;
            BindRemoveButton();
            if (DeleteEmployeeBtn != null)
            {
                var role = (emp?.Role ?? "").Trim().ToLowerInvariant();
                DeleteEmployeeBtn.Visibility = emp != null && role is not ("owner" or "master_developer")
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // The dialog becomes visible last, so Role_Changed ignored the SelectRole call above
            // if the dialog had been closed.
            DlgHost.Visibility = Visibility.Visible;
            EmpName.Focus();
            // Places the caret after the prefilled name.
            EmpName.CaretIndex = EmpName.Text.Length;
        }

        private void BindRemoveButton()
        {
            if (RemoveConnectionBtn == null) return;
            // The button shows only while the dialog is open with an existing employee.
            if (_editing == null || DlgHost.Visibility != Visibility.Visible)
            {
                RemoveConnectionBtn.Visibility = Visibility.Collapsed;
                return;
            }
            var role = (_editing.Role ?? "").Trim().ToLowerInvariant();
            // Device roles can be removed only while CaptainConnected is true; station roles need
            // a 5-character station PIN.
            var canRemove = role switch
            {
                "captain" or "pickup" or "waiting" => _editing.CaptainConnected,
                "kitchen" => PosStore.Current.StationPin("general").Length == 5,
                "parcel" => PosStore.Current.StationPin("pickup").Length == 5,
                _ => false,
            };
            RemoveConnectionBtn.Visibility = canRemove ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Role_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes while the dialog is hidden come from code, not the user.
            if (DlgHost == null || DlgHost.Visibility != Visibility.Visible) return;
            _rolePicked = true;
        }

        private void SelectRole(string role)
        {
            // The combo item is matched by its Tag. When no Tag matches, index 1 is selected.
            foreach (var obj in EmpRole.Items)
            {
                if (obj is ComboBoxItem it && it.Tag as string == role)
                {
                    EmpRole.SelectedItem = it;
                    return;
                }
            }
            if (EmpRole.Items.Count > 0)
            {
                EmpRole.SelectedIndex = 1;
            }
        }

        /// <summary>Returns false if validation fails. Empty username = no portal login (non-waiter roles).</summary>
        private bool ReadStaffLogin(out string username, out string password)
        {
            username = EmpLoginUser.Text.Trim();
            password = EmpLoginPass.Password;
            // With the login fields hidden, no login is read or saved.
            if (!EmpLoginUser.IsVisible)
            {
                username = "";
                password = "";
                return true;
            }
            var role = (EmpRole.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // Only captain and pickup must have a login; other roles may leave the username empty
            // to skip it.
            var waiterRole = role is "captain" or "pickup";
            if (!waiterRole && username.Length == 0)
            {
                return true;
            }
            var oldName = _editing == null ? "" : SqliteStore.Current.StaffLoginName(_editing.Id);
            var changedName = _editing != null
                && !string.Equals(oldName, username, StringComparison.OrdinalIgnoreCase);
            // A password is required for a new employee, a changed username (case-insensitive), or
            // an employee with no stored password. Example: editing with the same username and a
            // stored password allows an empty password.
            var needPassword = _editing == null
                || changedName
                || !SqliteStore.Current.HasStaffPassword(_editing.Id);
            // Usernames shorter than 3 characters are rejected.
            if (username.Length < 3 || (needPassword && password.Length == 0))
            {
                AppAlert.Show(Loc.T("staff_login_need"), "Evvovik");
                return false;
            }
            return true;
        }

        private void CancelDlg(object sender, RoutedEventArgs e)
        {
            // Discards the form without saving anything.
            DlgHost.Visibility = Visibility.Collapsed;
            _editing = null;
            BindRemoveButton();
        }

        private EmployeeModel ReadForm(EmployeeModel target)
        {
            target.Name = EmpName.Text.Trim();
            target.Phone = EmpPhone.Text.Trim();
            target.Note = EmpNote.Text.Trim();
            target.JoinedOn = EmpJoined.Text.Trim();
            var role = (EmpRole.SelectedItem as ComboBoxItem)?.Tag as string ?? "cashier";
            // In edit mode without a user pick, the stored role is kept even if the combo shows
            // another. This covers a role SelectRole could not match and replaced with the index-1
            // item.
            if (_editing != null && !_rolePicked
                && !string.Equals(_editing.Role, role, StringComparison.OrdinalIgnoreCase))
            {
                target.Role = _editing.Role;
            }
            else
            {
                target.Role = role;
            }
            return target;
        }

        private void SaveEmployeePay(int employeeId)
        {
            // An id of 0 means there is no employee id to write against, so the flag is skipped.
            if (employeeId == 0 || EmpPay == null) return;
            SqliteStore.Current.SetEmployeePay(employeeId, EmpPay.IsChecked == true);
        }

        private void SaveEmployeeEdit(int employeeId)
        {
            if (employeeId == 0 || EmpEditOrder == null) return;
            SqliteStore.Current.SetEmployeeEditOrder(employeeId, EmpEditOrder.IsChecked == true);
        }

        private void SaveEmployeeParcel(int employeeId)
        {
            if (employeeId == 0 || EmpParcel == null) return;
            SqliteStore.Current.SetEmployeeParcel(employeeId, EmpParcel.IsChecked == true);
        }

        private void SaveCaptainFlags(int employeeId)
        {
            if (employeeId == 0) return;
            if (EmpCaptainPrinter != null) SqliteStore.Current.SetEmployeeCaptainPrinter(employeeId, EmpCaptainPrinter.IsChecked == true);
            if (EmpCaptainKot != null) SqliteStore.Current.SetEmployeeCaptainKot(employeeId, EmpCaptainKot.IsChecked == true);
            if (EmpSeparateData != null) SqliteStore.Current.SetEmployeeSeparateData(employeeId, EmpSeparateData.IsChecked == true);
        }

        private async void SaveDlg_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs before the guard is set, so a failed check never leaves it set.
            if (_savingEmployee) return;
            if (string.IsNullOrWhiteSpace(EmpName.Text))
            {
                AppAlert.Show(Loc.T("enter_name"), "Evvovik");
                return;
            }
            if (!ReadStaffLogin(out var loginUser, out var loginPass)) return;

            _savingEmployee = true;
            try
            {
            if (_editing == null)
            {
                var draft = ReadForm(new EmployeeModel());
                // The new employee's PIN is a random four-digit number from 1000 to 9999.
                var generatedPin = RandomNumberGenerator.GetInt32(1000, 10000).ToString();
                await PosStore.Current.CreateEmployeeAsync(draft, generatedPin);
                // Flags are written against draft.Id as it stands after CreateEmployeeAsync; an id
                // of 0 makes these calls no-ops.
                SaveEmployeePay(draft.Id);
                SaveEmployeeEdit(draft.Id);
                SaveEmployeeParcel(draft.Id);
                SaveCaptainFlags(draft.Id);
                // The store's row for the new employee is found by case-insensitive name and role;
                // if its id differs from draft.Id, the flags are written to that id too.
                var saved = PosStore.Current.Employees.FirstOrDefault(person =>
                    string.Equals(person.Name, draft.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(person.Role, draft.Role, StringComparison.OrdinalIgnoreCase));
                if (saved != null && saved.Id != draft.Id)
                {
                    SaveEmployeePay(saved.Id);
                    SaveEmployeeEdit(saved.Id);
                    SaveEmployeeParcel(saved.Id);
                    SaveCaptainFlags(saved.Id);
                }
                try
                {
                    // The login is saved only for usernames of 3 or more characters, which
                    // ReadStaffLogin already validated.
                    if (loginUser.Length >= 3)
                    {
                        SqliteStore.Current.SaveStaffLogin(draft.Id, loginUser, loginPass);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // An InvalidOperationException from saving the login deletes the just-created
                    // employee locally, so no employee is left without its intended login.
                    if (draft.Id != 0) SqliteStore.Current.DeleteEmployee(draft.Id);
                    AppAlert.Show(ex.Message, "Evvovik");
                    Refresh();
                    return;
                }
                DlgHost.Visibility = Visibility.Collapsed;
                _editing = null;
                Refresh();
                // New waiter/captain → auto-open the pair flow so the owner
                // doesn't have to hunt for the new employee in the grid.
                var roleTag = draft.Role switch
                {
                    "captain" or "pickup" or "waiting" => draft.Role,
                    _ => "",
                };
                if (roleTag != "")
                {
                    // The employee is looked up again after Refresh, and the flags are re-applied
                    // if the id differs. OpenConnect then sets _editing to this row.
                    var reloaded = PosStore.Current.Employees.FirstOrDefault(
                        k => string.Equals(k.Name, draft.Name, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(k.Role, draft.Role, StringComparison.OrdinalIgnoreCase));
                    if (reloaded != null)
                    {
                        if (reloaded.Id != draft.Id)
                        {
                            SaveEmployeePay(reloaded.Id);
                            SaveEmployeeEdit(reloaded.Id);
                            SaveEmployeeParcel(reloaded.Id);
                            SaveCaptainFlags(reloaded.Id);
                        }
                        OpenConnect(reloaded);
                    }
                }
                return;
            }

            // Edit path: the form is written into the existing model before the update.
            ReadForm(_editing);
            await PosStore.Current.UpdateEmployeeAsync(_editing);
            SaveEmployeePay(_editing.Id);
            SaveEmployeeEdit(_editing.Id);
            SaveEmployeeParcel(_editing.Id);
            SaveCaptainFlags(_editing.Id);
            try
            {
                if (loginUser.Length >= 3)
                {
                    // An empty password is passed as null rather than as an empty string.
                    SqliteStore.Current.SaveStaffLogin(
                        _editing.Id,
                        loginUser,
                        string.IsNullOrEmpty(loginPass) ? null : loginPass);
                }
            }
            catch (InvalidOperationException ex)
            {
                // The employee update and flags are already saved at this point; only the login
                // failed, so the dialog stays open.
                AppAlert.Show(ex.Message, "Evvovik");
                return;
            }
            DlgHost.Visibility = Visibility.Collapsed;
            _editing = null;
            Refresh();
            }
            catch (Exception ex)
            {
                // Any other failure in create or update is shown, and the dialog stays open.
                AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Resets on every path, including the early returns inside the try.
                _savingEmployee = false;
            }
        }
    }
}
