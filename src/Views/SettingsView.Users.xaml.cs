/*
 * Runs the user-management, start-lock PIN and service-charge parts of the settings page. The user
 * grid is filled from the store. Picking a row or pressing New opens the user form, whose rights
 * check boxes are tagged "key|mode". Saving reads those boxes back into key-to-mode maps and hands
 * them to the store, then refills the grid. The _bindingUsers and _binding flags are raised
 * whenever this code changes a selection or check box itself, so the matching change handlers skip
 * that change. Service charges are loaded from ServiceMode and are reloaded after each save.
 */
using evvoVik.Data;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace evvoVik.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Raised while the start-lock box or the service fields are set from code, so
    /// StartLock_Changed ignores those changes.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Raised while the user grid's items or selection are changed from code, so
    /// UserGrid_SelectionChanged does not open the form for that change.
    /// </summary>
    private bool _bindingUsers;
    /// <summary>
    /// Username of the operator open in the form; null or empty means the form is creating a new
    /// operator.
    /// </summary>
    private string? _editingUser;
    /// <summary>Set while the invoice form is filled in from a profile, so its handlers save nothing.</summary>
    private bool _invoiceBinding;
    /// <summary>The invoice profile the form shows; the form is written back to it before another is shown.</summary>
    private string? _shownInvoiceId;
    /// <summary>The rights grids are built once.</summary>
    private bool _rightsReady;
    /// <summary>Set while one rights box updates its siblings.</summary>
    private bool _rightsClick;
    /// <summary>Set while a missing data file is being recovered, so the page does not start a second recovery.</summary>
    private bool _recoveringFile;
    /// <summary>Set by a real click on the Private Mode box, so only that click's change is acted on.</summary>
    private bool _privateArmed;

    /// <summary>
    /// Returns the first check box in the row whose Tag is exactly "key|mode", or null when there
    /// is none. This is the same tag format that SetRights and CheckedRights split on '|'.
    /// </summary>
    private static CheckBox? FindBox(Grid row, string key, string mode)
    {
        var tag = key + "|" + mode;
        foreach (var child in row.Children)
        {
            if (child is CheckBox box && box.Tag is string t && t == tag) return box;
        }
        return null;
    }

    private void BindUsers()
    {
        // Non-admins get no list, and the grid keeps whatever it held.
        if (!PosAccess.IsAdmin) return;
        _bindingUsers = true;
        // The selected username is kept before the items are replaced, so the same operator can be
        // selected again in the fresh list.
        var selected = (UserGrid.SelectedItem as PosOperator)?.Username;
        UserGrid.ItemsSource = null;
        var all = SqliteStore.Current.ListOperators();
        UserGrid.ItemsSource = all;
        UserEmpty.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The match ignores case. If the operator is gone, FirstOrDefault gives null and nothing
        // stays selected.
        if (selected is not null) UserGrid.SelectedItem = all.FirstOrDefault(u => string.Equals(u.Username, selected, StringComparison.OrdinalIgnoreCase));
        _bindingUsers = false;
    }

    private void NewUser_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection under the flag stops the selection handler from reopening the
        // form for the old user.
        _bindingUsers = true;
        UserGrid.SelectedItem = null;
        _bindingUsers = false;
        OpenUserForm(null);
    }

    private void CancelUser_Click(object sender, RoutedEventArgs e)
    {
        UserForm.Visibility = Visibility.Collapsed;
        _editingUser = null;
        // Selection is cleared under the flag, so the form just hidden is not opened again.
        _bindingUsers = true;
        UserGrid.SelectedItem = null;
        _bindingUsers = false;
    }

    private void SwitchBiller_Click(object sender, RoutedEventArgs e)
    {
        (Window.GetWindow(this) as MainWindow)?.OpenBillerLaunch();
    }

    private void UserGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_bindingUsers) return;
        if (UserGrid.SelectedItem is not PosOperator picked) return;
        // The operator is reread from the store, so the form shows stored data rather than the
        // grid row. If the store has no such operator, the form is left as it is.
        var user = SqliteStore.Current.GetOperator(picked.Username);
        if (user is null) return;
        OpenUserForm(user);
    }

    private void ViewPages_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the mouse event handled so it goes no further up the element tree.
        e.Handled = true;
        if (sender is not FrameworkElement el || el.DataContext is not PosOperator picked) return;
        // Falls back to the row's own object when the store no longer returns this operator.
        var user = SqliteStore.Current.GetOperator(picked.Username) ?? picked;
        ShowPageRights(user);
    }

    private void ShowPageRights(PosOperator user)
    {
        // A blank label falls back to the username for the dialog heading.
        var who = string.IsNullOrWhiteSpace(user.Label) ? user.Username : user.Label;
        var dialog = new Window
        {
            Title = Loc.T("page_rights"),
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = Brushes.White,
            FontFamily = FontFamily
        };

        var root = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
        var close = new Button { Content = Loc.T("close"), HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(16, 8, 16, 8), IsCancel = true, Cursor = System.Windows.Input.Cursors.Hand };
        // The ghost style is applied only if that resource is found; otherwise the button keeps
        // the default style.
        if (TryFindResource("GhostButton") is Style ghost) close.Style = ghost;
        close.Click += (_, _) => dialog.Close();
        // The close button is added before the scroll area, so it stays docked at the bottom while
        // the list fills the rest.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = who,
            FontSize = 16d,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("page_rights"),
            FontSize = 13d,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            Margin = new Thickness(0, 0, 0, 12)
        });

        var shown = 0;
        // Only page access is listed, in PageKeys order; menu access is not shown here. Pages with
        // a missing or blank mode are skipped.
        foreach (var key in PosAccess.PageKeys)
        {
            if (user.PageAccess.TryGetValue(key, out var mode) && !string.IsNullOrWhiteSpace(mode))
            {
                panel.Children.Add(PageRightRow(key, mode));
                shown++;
            }
        }
        // When no page has a mode, one message line is shown instead of an empty list.
        if (shown == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Loc.T("no_page_rights"),
                FontSize = 14d,
                Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39))
            });
        }

        root.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel
        });

        dialog.Content = root;
        // The dialog is modal, so this call returns only when the dialog is closed.
        dialog.ShowDialog();
    }

    private static Grid PageRightRow(string key, string mode)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var name = new TextBlock
        {
            Text = LabelFor(key),
            FontSize = 14d,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            VerticalAlignment = VerticalAlignment.Center
        };
        var right = new TextBlock
        {
            Text = ModeLabel(mode),
            FontSize = 13d,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(47, 128, 237)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0)
        };
        Grid.SetColumn(right, 1);
        row.Children.Add(name);
        row.Children.Add(right);
        return row;
    }

    /// <summary>
    /// Modes other than read, write and both are shown as their raw text.
    /// </summary>
    private static string ModeLabel(string mode) => mode switch
    {
        "read" => Loc.T("right_read"),
        "write" => Loc.T("right_write"),
        "both" => Loc.T("right_both"),
        _ => mode
    };

    private void OpenUserForm(PosOperator? user)
    {
        UserForm.Visibility = Visibility.Visible;
        // A null user means a new operator is being added.
        var creating = user is null;
        _editingUser = user?.Username;
        UserFormTitle.Text = Loc.T(creating ? "add_new_user" : "edit_user");
        OperatorLabelBox.Text = user?.Label ?? "";
        OperatorNameBox.Text = user?.Username ?? "";
        // When editing, the username cannot be changed, because SaveOperator receives it as the
        // operator's name.
        OperatorNameBox.IsReadOnly = !creating;
        // Password and PIN boxes always start empty; stored secrets are never put back into the
        // form.
        OperatorPassBox.Password = "";
        OperatorPinBox.Password = "";
        PasswordHint.Visibility = creating ? Visibility.Collapsed : Visibility.Visible;
        // The PIN hint and the clear-PIN option appear only when editing an operator who already
        // has a lock PIN.
        PinHint.Visibility = !creating && user?.HasLockPin == true ? Visibility.Visible : Visibility.Collapsed;
        ClearLockPinBox.Visibility = !creating && user?.HasLockPin == true ? Visibility.Visible : Visibility.Collapsed;
        ClearLockPinBox.IsChecked = false;
        DeleteUserBtn.Visibility = creating ? Visibility.Collapsed : Visibility.Visible;

        var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A new operator starts with "both" on every page and menu key, so every box is checked.
        foreach (var k in PosAccess.PageKeys.Concat(PosAccess.MenuKeys)) defaults[k] = "both";
        SetRights(PageRightsHost, creating ? defaults : user!.PageAccess);
        SetRights(MenuRightsHost, creating ? defaults : user!.MenuAccess);
    }

    private static void SetRights(Panel host, IReadOnlyDictionary<string, string> access)
    {
        foreach (var child in host.Children)
        {
            if (child is not Grid row) continue;
            foreach (var item in row.Children)
            {
                if (item is not CheckBox box || box.Tag is not string tag) continue;
                var parts = tag.Split('|');
                if (parts.Length != 2) continue;
                access.TryGetValue(parts[0], out var mode);
                mode ??= "";
                // A box is checked when the stored mode is "both" or equals the box's own mode.
                // For example, mode "read" checks only "key|read", while "both" checks every box
                // of that key. A missing key becomes "" and leaves all its boxes unchecked. Mode
                // text is compared with case.
                box.IsChecked = mode == "both" || mode == parts[1];
            }
        }
    }

    private static Dictionary<string, string> CheckedRights(Panel host)
    {
        var read = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var write = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var both = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var child in host.Children)
        {
            if (child is not Grid row) continue;
            foreach (var item in row.Children)
            {
                // Only checked boxes whose tag has exactly one '|' count.
                if (item is not CheckBox box || box.IsChecked != true || box.Tag is not string tag) continue;
                var parts = tag.Split('|');
                if (parts.Length != 2) continue;
                if (parts[1] == "read") read.Add(parts[0]);
                else if (parts[1] == "write") write.Add(parts[0]);
                else if (parts[1] == "both") both.Add(parts[0]);
            }
        }
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in read.Concat(write).Concat(both))
        {
            // Checked read and write together also give "both". For example, read plus write gives
            // "both", write alone gives "write", and a key with no checked box is left out of the
            // result.
            if (both.Contains(key) || (read.Contains(key) && write.Contains(key))) result[key] = "both";
            else if (read.Contains(key)) result[key] = "read";
            else if (write.Contains(key)) result[key] = "write";
        }
        return result;
    }

    private void BindStartLock()
    {
        _binding = true;
        StartLockBox.IsChecked = SqliteStore.Current.IsStartLocked();
        _binding = false;
    }

    private void StartLock_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        if (StartLockBox.IsChecked == true)
        {
            var pin = StartPinBox.Password ?? "";
            // A valid 4-digit entry replaces the stored PIN. With any other entry, an already
            // stored PIN is kept and the lock is still turned on.
            if (pin.Length == 4 && pin.All(char.IsDigit)) SqliteStore.Current.SetStartPin(pin);
            else if (!SqliteStore.Current.HasStartPin())
            {
                // With no usable PIN, the box is unchecked again under the flag, so this handler
                // does not run a second time for that change.
                _binding = true;
                StartLockBox.IsChecked = false;
                _binding = false;
                AppAlert.Show(Loc.T("pin_need_4"), icon: MessageBoxImage.Warning);
                StartPinBox.Focus();
                return;
            }
            SqliteStore.Current.SetStartLock(true);
            StartPinBox.Password = "";
            AppAlert.Show(Loc.T("pin_saved"));
        }
        else
        {
            // Turning the lock off does not remove the stored PIN.
            SqliteStore.Current.SetStartLock(false);
            AppAlert.Show(Loc.T("pin_cleared"));
        }
    }

    private void SaveStartPin_Click(object sender, RoutedEventArgs e)
    {
        var pin = StartPinBox.Password ?? "";
        if (pin.Length != 4 || pin.Any(ch => !char.IsDigit(ch)))
        {
            AppAlert.Show(Loc.T("pin_need_4"), icon: MessageBoxImage.Warning);
            return;
        }
        SqliteStore.Current.SetStartPin(pin);
        // A new PIN turns the lock on only when the lock box is already checked.
        if (StartLockBox.IsChecked == true) SqliteStore.Current.SetStartLock(true);
        StartPinBox.Password = "";
        AppAlert.Show(Loc.T("pin_saved"));
    }

    private void ClearStartPin_Click(object sender, RoutedEventArgs e)
    {
        // Clears the stored PIN and turns the lock off. The box is then unchecked under the flag,
        // so StartLock_Changed does not run.
        SqliteStore.Current.SetStartPin(null);
        SqliteStore.Current.SetStartLock(false);
        StartPinBox.Password = "";
        _binding = true;
        StartLockBox.IsChecked = false;
        _binding = false;
        AppAlert.Show(Loc.T("pin_cleared"));
    }

    private void SaveUser_Click(object sender, RoutedEventArgs e)
    {
        var label = (OperatorLabelBox.Text ?? "").Trim();
        var username = (OperatorNameBox.Text ?? "").Trim();
        var password = OperatorPassBox.Password ?? "";
        var pin = OperatorPinBox.Password ?? "";
        // Creating versus editing follows _editingUser, not the read-only state of the name box.
        var creating = string.IsNullOrEmpty(_editingUser);
        // Label is required, the trimmed username needs at least 3 characters, and a password is
        // required only for a new operator.
        if (label.Length == 0 || username.Length < 3 || (creating && password.Length == 0))
        {
            AppAlert.Show(Loc.T("user_need"), icon: MessageBoxImage.Warning);
            return;
        }
        // An empty PIN is allowed; any other PIN must be exactly four digits.
        if (pin.Length > 0 && (pin.Length != 4 || pin.Any(ch => !char.IsDigit(ch))))
        {
            AppAlert.Show(Loc.T("pin_need_4"), icon: MessageBoxImage.Warning);
            return;
        }

        var pages = CheckedRights(PageRightsHost);
        var menus = CheckedRights(MenuRightsHost);
        try
        {
            SqliteStore.Current.SaveOperator(label, username, password,
                clearPin: ClearLockPinBox.IsChecked == true,
                lockPin: pin,
                pages: pages, menus: menus, isNew: creating);
            UserForm.Visibility = Visibility.Collapsed;
            _editingUser = null;
            BindUsers();
            AppAlert.Show(Loc.T("user_saved"));
        }
        catch (InvalidOperationException ex)
        {
            // The exception message is used as a localization key. The form stays open so the
            // entry can be corrected.
            AppAlert.Show(Loc.T(ex.Message), icon: MessageBoxImage.Warning);
        }
    }

    private void DeleteUser_Click(object sender, RoutedEventArgs e)
    {
        // Only an operator opened for editing can be deleted.
        if (string.IsNullOrEmpty(_editingUser)) return;
        SqliteStore.Current.DeleteOperator(_editingUser);
        _editingUser = null;
        UserForm.Visibility = Visibility.Collapsed;
        BindUsers();
        AppAlert.Show(Loc.T("user_deleted"));
    }

    private void LoadServiceSettings()
    {
        // The previous flag value is restored in finally rather than set to false, so a caller
        // that already raised it keeps it raised.
        var wasBinding = _binding;
        _binding = true;
        try
        {
            DeliveryChargeBox.Text = ServiceMode.ChargeText("delivery");
            DeliveryRiseBox.Text = ServiceMode.RiseText("delivery");
            DeliveryTaxBox.IsChecked = ServiceMode.TaxSwitch("delivery");
            PickupChargeBox.Text = ServiceMode.ChargeText("pickup");
            PickupRiseBox.Text = ServiceMode.RiseText("pickup");
            PickupTaxBox.IsChecked = ServiceMode.TaxSwitch("pickup");
        }
        finally
        {
            _binding = wasBinding;
        }
    }

    private void SaveDeliveryService_Click(object sender, RoutedEventArgs e)
    {
        // Both fields must parse before anything is saved.
        if (!TryServiceNumber(DeliveryChargeBox.Text, out var charge)
            || !TryServiceNumber(DeliveryRiseBox.Text, out var rise))
        {
            AppAlert.Show(Loc.T("service_invalid"));
            return;
        }
        ServiceMode.Save("delivery", charge, rise, DeliveryTaxBox.IsChecked == true);
        // Reloading puts the texts that ServiceMode now returns back into the boxes.
        LoadServiceSettings();
    }

    private void SavePickupService_Click(object sender, RoutedEventArgs e)
    {
        if (!TryServiceNumber(PickupChargeBox.Text, out var charge)
            || !TryServiceNumber(PickupRiseBox.Text, out var rise))
        {
            AppAlert.Show(Loc.T("service_invalid"));
            return;
        }
        ServiceMode.Save("pickup", charge, rise, PickupTaxBox.IsChecked == true);
        LoadServiceSettings();
    }

    /// <summary>Parses a rupee / percent field. Empty is allowed (0).</summary>
    private static bool TryServiceNumber(string? text, out decimal value)
    {
        // The rupee sign and percent sign are removed, so "₹ 40" parses as 40 and "5%" as 5.
        value = 0;
        var s = (text ?? "").Trim().Replace("₹", "").Replace("%", "").Trim();
        if (s.Length == 0) return true;
        // The invariant culture is tried first, without thousands separators, so "12.5" reads as
        // 12.5 under any culture. A value like "1,250" fails this step and falls through to the
        // current culture, which does allow group separators.
        if (decimal.TryParse(s, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value))
            return value >= 0;
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            return value >= 0;
        return false;
    }
}
