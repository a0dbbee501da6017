using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;

namespace evvoVik.Views;

/// <summary>
/// Settings page: account, users, connection, private/LAN mode, cloud sync, order view,
/// bill and KOT printers, kitchen display, waiting queue and the delete lock.
/// </summary>
public partial class SettingsView : UserControl
{
    // ===== Binding ==========================================================
    private void Bind()
    {
        // Every setter below raises change events; the guard keeps those handlers from saving
        // values that were only loaded from the store. It must be cleared at the end, or later
        // user changes would be ignored.
        _binding = true;
        BindAccount();
        string logoutLabel = Loc.T(PosAccess.IsAdmin ? "logout_restaurant" : "biller_logout");
        AccountLogoutBtn.Content = logoutLabel;
        SideLogoutBtn.Content = logoutLabel;
        ApplyRightMenu();
        // A non-admin cannot see the Users section, so leaving it open would show a panel with no
        // nav entry; the user is moved to Account.
        if (!PosAccess.IsAdmin && UsersPanel.Visibility == Visibility.Visible)
            ShowSection(NavAccount);
        EnsureRightBoxes();
        BindUsers();                                 // user permissions
        BindStartLock();

        // Server URL + restaurant code + terminal PIN (Connection)
        ApiBox.Text = Bridge.AppSettings.ApiBase;
        OutletBox.Text = Bridge.AppSettings.OutletCode;
        PinBox.Text = Bridge.AppSettings.Pin;

        // Cloud Sync + Private Mode + order view
        CloudSyncBox.IsChecked = PosStore.Current.CloudSyncEnabled;
        PrivateModeBox.IsChecked = PosStore.Current.PrivateMode;
        FloorViewBox.IsChecked = !PosStore.Current.DirectOrderView;
        DirectViewBox.IsChecked = PosStore.Current.DirectOrderView;
        PaintPrivateMode();
        PaintCloudSync();

        // This must run after the cloud sync and private mode cards are painted, because it hides
        // them and overwrites the status label when the install is local-only.
        PaintLocalRegistration();                   // hides the whole Online nav when local

        BindLan();

        // Print settings
        PrintSettingsModel p = PosStore.Current.Print;
        TypeInvoice.IsChecked = p.IsInvoice;
        TypeThermal.IsChecked = p.IsThermal;
        // Only "a5" and "landscape" are matched; any other stored value, including empty, falls
        // back to A4 and portrait.
        SizeA4.IsChecked = p.PageSize != "a5";
        SizeA5.IsChecked = p.PageSize == "a5";
        OrPortrait.IsChecked = p.Orientation != "landscape";
        OrLandscape.IsChecked = p.Orientation == "landscape";
        // The roll width ties into this: pick a thermal width, or Custom for paper rolls.
        bool customWidth = !PosStore.Current.Roll.IsSticker
                           && PosStore.Current.Roll.Preset.EndsWith("custom", System.StringComparison.Ordinal);
        WidthCustom.IsChecked = customWidth;
        Width58.IsChecked = !customWidth && p.ThermalWidth == "58mm";
        Width80.IsChecked = !customWidth && p.ThermalWidth != "58mm";
        FillPrinters(p.PrinterName);
        FillPaperPrinters(p.PrinterName);
        FillKotPrinters(p.KotPrinterName);
        PaintKotPrinters();
        KotEnabledBox.IsChecked = PosStore.Current.KotEnabled;
        KitchenDisplayBox.IsChecked = PosStore.Current.KitchenDisplay;
        PaintKotSetting();
        PaintKitchenDisplay();
        WaitingEnabledBox.IsChecked = PosStore.Current.WaitingEnabled; // Waiting queue card
        PaintWaitingSetting();
        DeleteLockBox.IsChecked = PosStore.Current.DeleteLock;
        PaintDeleteLock();
        TogglePrint();
        BindInvoices();
        BindRoll();
        _binding = false;
    }

    private void KotEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding)
            return;
        PosStore.Current.SetKotEnabled(KotEnabledBox.IsChecked == true);
        PaintKotSetting();
    }

    private void PaintKotSetting()
    {
        if (KotStatus == null)
            return;
        KotStatus.Text = Loc.T(PosStore.Current.KotEnabled ? "kot_status_on" : "kot_status_off");
    }

    private void KitchenDisplay_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding)
            return;
        PosStore.Current.SetKitchenDisplay(KitchenDisplayBox.IsChecked == true);
        PaintKitchenDisplay();
    }

    private void PaintKitchenDisplay()
    {
        if (KitchenDisplayStatus == null)
            return;
        KitchenDisplayStatus.Text = Loc.T(PosStore.Current.KitchenDisplay ? "kitchen_display_on" : "kitchen_display_off");
    }

    private void WaitingEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding)
            return;
        PosStore.Current.SetWaitingEnabled(WaitingEnabledBox.IsChecked == true);
        PaintWaitingSetting();
    }

    private void PaintWaitingSetting()
    {
        if (WaitingStatus == null)
            return;
        WaitingStatus.Text = Loc.T(PosStore.Current.WaitingEnabled ? "waiting_status_on" : "waiting_status_off");
    }
    private async void DeleteLock_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding)
            return;
        bool on = DeleteLockBox.IsChecked == true;
        // A tick that matches the stored value changes nothing, so no password prompt is shown.
        if (on == PosStore.Current.DeleteLock)
            return;
        if (!await OwnerPasswordWindow.ConfirmAsync())   // only the owner can change this
        {
            // Setting IsChecked raises DeleteLock_Changed again; holding the guard stops that
            // second pass from asking for the owner password a second time.
            _binding = true;   // revert the tick without firing this again
            DeleteLockBox.IsChecked = PosStore.Current.DeleteLock;
            _binding = false;
            return;
        }
        PosStore.Current.SetDeleteLock(on);
        PaintDeleteLock();
    }

    private void PaintDeleteLock()
    {
        if (DeleteLockStatus == null)
            return;
        DeleteLockStatus.Text = Loc.T(PosStore.Current.DeleteLock ? "delete_lock_on" : "delete_lock_off");
    }

    private void ViewMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        // Either radio can raise the event. The sender's own state decides; when the floor box
        // fires, direct is the inverse of its tick.
        bool direct = sender == DirectViewBox ? DirectViewBox.IsChecked == true : FloorViewBox.IsChecked != true;
        PosStore.Current.SetDirectOrderView(direct);
        // Both radio boxes are set together under the guard so they never disagree, and their own
        // Checked events do not save a second time.
        _binding = true; FloorViewBox.IsChecked = !direct; DirectViewBox.IsChecked = direct; _binding = false;
    }

    private void CloudSync_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        PosStore.Current.SetCloudSyncEnabled(CloudSyncBox.IsChecked == true);
        PaintCloudSync();
    }

    /// <summary>Owns the next checked-changed event from this click, and ignores the rest.</summary>
    private void ArmPrivateToggle()
    {
        _privateArmed = true;
        // Clearing at Background priority lets the checked-changed events raised by the click run
        // first, because they are dispatched at higher priority; after that the arm lapses even if
        // no event consumed it.
        Dispatcher.BeginInvoke((Func<bool>)(() => _privateArmed = false),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Turning Private Mode on overwrites this PC with the restaurant's latest snapshot, so it is
    /// confirmed and shows progress instead of silently flipping a flag.
    /// </summary>
    private async void PrivateMode_Changed(object sender, RoutedEventArgs e)
    {
        // The flag is read and cleared before any other check, so only the one event raised by the
        // click that armed it gets through; a programmatic IsChecked change, or a second event
        // after the click, is ignored.
        bool armed = _privateArmed;
        _privateArmed = false;
        if (_binding || !armed) return;

        bool want = PrivateModeBox.IsChecked == true;
        // Turning private mode off needs no confirmation or download; only turning it on replaces
        // local data.
        if (!want)
        {
            PosStore.Current.SetPrivateMode(false);
            PaintPrivateMode();
            return;
        }

        if (AppAlert.Show(Loc.T("private_mode_takeover_q"), Loc.T("private_mode"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            RevertPrivateBox(false);
            return;
        }

        string outlet = PosStore.Current.ResolvedOutletCode();
        if (string.IsNullOrWhiteSpace(outlet))
        {
            RevertPrivateBox(false);
            AppAlert.Show(Loc.T("login_failed"), "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The box stays disabled during the download so a second click cannot start another
        // takeover while the first is running.
        PrivateModeBox.IsEnabled = false;
        if (PrivateModeStatus != null) PrivateModeStatus.Text = Loc.T("private_mode_downloading");
        // On success the finally block repaints from the box, which stays checked; on failure the
        // box is reverted before the repaint.
        try { await PosStore.Current.TakePrivateModeAsync(outlet); }
        catch (Exception ex)
        {
            RevertPrivateBox(false);
            // The exception message is used as a localisation key.
            AppAlert.Show(Loc.T(ex.Message), Loc.T("private_mode"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            PrivateModeBox.IsEnabled = true;
            PaintPrivateMode();
        }
    }

    private void RevertPrivateBox(bool on)
    {
        _binding = true;
        PrivateModeBox.IsChecked = on;
        _binding = false;
        PaintPrivateMode();
    }

    /// <summary>Sets whether this computer is the main computer on the LAN.</summary>
    private void LanMain_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding || LanMainBox == null) return;
        PosStore.Current.SetLanMainComputer(LanMainBox.IsChecked == true);
        PaintPrivateMode();
    }

    /// <summary>
    /// Renders the LAN state: on = this machine is the main computer and serves the network;
    /// off = it follows the main computer on the LAN.
    /// </summary>
    private void PaintPrivateMode()
    {
        // Event handlers can fire during XAML load before these named elements exist, so painting
        // is skipped until they are all present.
        if (PrivateModeStatus == null || PrivateModeWrap == null || PrivateModeBox == null) return;

        // The state comes from the checkbox rather than the store, so an unconfirmed or failed
        // takeover shows as off once the box is reverted.
        bool local = PrivateModeBox.IsChecked == true;
        if (LanMainBox != null)
        {
            LanMainBox.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
            // Setting IsChecked fires LanMain_Changed, so hold the binding guard around it; this
            // would otherwise save a value the user never touched.
            bool was = _binding; _binding = true;
            LanMainBox.IsChecked = PosStore.Current.LanMainComputer;
            _binding = was;
        }

        // The order of checks sets priority: local-only beats everything, then the private switch,
        // then whether this machine is the main one, and only then whether a main computer has
        // been found.
        if (PosStore.Current.LocalOnly)
        {
            PrivateModeStatus.Text = Loc.T("private_label");
        }
        else if (!local)
        {
            PrivateModeStatus.Text = Loc.T("private_mode_off");
        }
        else if (PosStore.Current.LanMainComputer)
        {
            PrivateModeStatus.Text = Loc.T("lan_main_on");
        }
        else if (LanShare.HasAdmin)
        {
            PrivateModeStatus.Text = Loc.T("lan_follow_on");
        }
        else
        {
            PrivateModeStatus.Text = Loc.T("lan_follow_wait");
        }
    }


    /// <summary>Cloud Sync card state: a label and tinted border/background.</summary>
    private void PaintCloudSync()
    {
        bool on = CloudSyncBox.IsChecked == true;
        CloudSyncStatus.Text = Loc.T(on ? "cloud_sync_on" : "cloud_sync_off");
        CloudSyncWrap.BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0x17, 0xA6, 0x72)
                                                           : Color.FromRgb(0xEF, 0xE4, 0xFA));
        CloudSyncWrap.Background = new SolidColorBrush(on ? Color.FromRgb(0xE7, 0xF8, 0xF1)
                                                          : Color.FromRgb(0xFF, 0xFF, 0xFF));
    }

    /// <summary>What the current account is allowed to see in the right menu.</summary>
    private void ApplyRightMenu()
    {
        bool admin = PosAccess.IsAdmin;
        if (NavUsers != null) NavUsers.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        bool local = PosStore.Current.LocalOnly;
        if (NavConnection != null) NavConnection.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        if (NavOnline != null) NavOnline.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Local-only: Cloud Sync and the Private Mode switch hide, the connection nav goes away.
    /// </summary>
    private void PaintLocalRegistration()
    {
        bool local = PosStore.Current.LocalOnly;
        ApplyRightMenu();
        if (CloudSyncWrap != null) CloudSyncWrap.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        if (PrivateModeBox != null) PrivateModeBox.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
        if (PrivateModeTitle != null) PrivateModeTitle.Text = local ? Loc.T("private_label") : Loc.T("private_mode");
        if (local && PrivateModeStatus != null) PrivateModeStatus.Text = Loc.T("private_label");
        // Never strand the user on the connection section once it is hidden.
        if (local && ConnectionPanel.Visibility == Visibility.Visible) ShowSection(NavAccount);
    }

    private void PrintType_Changed(object sender, RoutedEventArgs e)
    {
        TogglePrint();
        // The options panels are toggled even while binding, so the right panel shows at load;
        // saving is skipped until the page is loaded and bound.
        if (_binding || !IsLoaded) return; // Checked can fire before settings are bound
        ApplyPrintFromUi();
        _ = PersistPrintAsync();
    }

    private void TogglePrint()
    {
        bool thermal = TypeThermal.IsChecked == true;
        InvoiceOpts.Visibility = thermal ? Visibility.Collapsed : Visibility.Visible;
        ThermalOpts.Visibility = thermal ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Rescan installed printers and preselect the suggested bill device for the current format.</summary>
    private void Detect_Click(object sender, RoutedEventArgs e)
    {
        // The current choice is read before the combos are refilled, because refilling replaces
        // the items and can change the selection.
        string selected = SelectedBillPrinter();
        bool was = _binding;
        // Refilling the combos raises SelectionChanged; the guard stops each one from saving on
        // its own, and a single apply-and-save follows once all are refilled.
        _binding = true;
        try
        {
            FillPrinters(selected);
            FillPaperPrinters(selected);
            FillKotPrinters(KotPrinterSelect.SelectedItem as string);
            PaintKotPrinters();
        }
        finally { _binding = was; }
        ApplyPrintFromUi();
        _ = PersistPrintAsync();
    }

    private void DetectKot_Click(object sender, RoutedEventArgs e)
    {
        FillKotPrinters(KotPrinterSelect.SelectedItem as string);
        PaintKotPrinters();
    }

    private void MultiKotToggle_Click(object sender, RoutedEventArgs e)
    {
        // The chevron points up when it expands.
        bool open = MultiKotBody.Visibility != Visibility.Visible;
        MultiKotBody.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        MultiKotArrow.Text = open ? "\uE70E" : "\uE70D";
    }

    private void FillPrinters(string? selected) => BindPrinterCombo(PrinterSelect, selected);
    private void FillPaperPrinters(string? selected) => BindPrinterCombo(PaperPrinterSelect, selected, preferThermal: false);

    /// <summary>The device that actually produces the bill for the current format.</summary>
    private string SelectedBillPrinter()
    {
        // Each format prefers its own dropdown and falls back to the other, so a name is returned
        // whenever either one has a pick; the result is empty only when both are empty.
        if (TypeThermal.IsChecked == true)
        {
            return PrinterSelect.SelectedItem as string ?? PaperPrinterSelect?.SelectedItem as string ?? "";
        }
        return PaperPrinterSelect?.SelectedItem as string ?? PrinterSelect.SelectedItem as string ?? "";
    }

    private void ApplyPrintFromUi()
    {
        PrintSettingsModel p = PosStore.Current.Print;
        p.PrintType = TypeThermal.IsChecked == true ? "thermal" : "invoice";
        p.PageSize = SizeA5.IsChecked == true ? "a5" : "a4";
        p.Orientation = OrLandscape.IsChecked == true ? "landscape" : "portrait";
        string bill = SelectedBillPrinter();
        // An empty pick leaves the stored printer names unchanged instead of clearing them.
        if (!string.IsNullOrWhiteSpace(bill))
            p.PrinterName = bill;
        string? kot = KotPrinterSelect.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(kot))
            kot = (KotPrinterSelect.Text ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(kot))
            p.KotPrinterName = kot;
    }

    private void KotPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignoring events with no added items skips a selection that was only cleared, such as
        // when ItemsSource is replaced.
        if (_binding || !IsLoaded || e.AddedItems.Count == 0) return;
        ApplyPrintFromUi();
        _ = PersistPrintAsync();
    }

    /// <summary>A new bill printer choice is applied and saved right away.</summary>
    private void BillPrinter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_binding) return;
        ApplyPrintFromUi();
        _ = PersistPrintAsync();
    }

    private async Task PersistPrintAsync()
    {
        // The save runs without being awaited; a failure is swallowed so the event handler never
        // throws, and the values stay in memory.
        try { await PosStore.Current.SavePrintSettingsAsync(); }
        catch { /* keep chosen values in memory if save fails */ }
    }

    private void FillKotPrinters(string? selected) => BindPrinterCombo(KotPrinterSelect, selected);

    // ===== Printers =========================================================

    /// <summary>
    /// Fill the printer dropdown (Windows printer queues, all types) and pre-select the best
    /// match for the current picker context. The combo is editable, so a name can always be typed.
    /// </summary>
    private static void BindPrinterCombo(ComboBox? box, string? selected,
        bool requirePick = true, bool preferThermal = true)
    {
        if (box == null) return;
        List<string> names = PrintService.InstalledPrinters().ToList();
        // A remembered name that is no longer installed is placed at the top so the saved choice
        // still shows and stays selected. Names are compared without regard to case.
        if (!string.IsNullOrWhiteSpace(selected) &&
            !names.Any(n => n.Equals(selected, StringComparison.OrdinalIgnoreCase)))
            names.Insert(0, selected!.Trim()); // keep a remembered device even if unplugged
        box.ItemsSource = names;
        string pick = preferThermal
            ? PrintService.SuggestedThermal(selected)
            : PrintService.SuggestedPaper(selected);
        // A saved name always wins. Otherwise, with requirePick, the suggested device is chosen,
        // then the first entry; with requirePick false an unset name stays unselected.
        string? hit = names.FirstOrDefault(n =>
            !string.IsNullOrEmpty(selected)
            && n.Equals(selected, StringComparison.OrdinalIgnoreCase));
        if (hit != null)
        {
            box.SelectedItem = hit;
        }
        else if (requirePick && !string.IsNullOrEmpty(pick))
        {
            string? hitPick = names.FirstOrDefault(n =>
                n.Equals(pick, StringComparison.OrdinalIgnoreCase));
            if (hitPick != null)
                box.SelectedItem = hitPick;
            else if (names.Count > 0)
                box.SelectedIndex = 0;
            else
                box.SelectedIndex = -1;
        }
        else if (requirePick && names.Count > 0)
        {
            box.SelectedIndex = 0;
        }
        else
        {
            box.SelectedIndex = -1;
        }
    }

    /// <summary>All KOT printers: an editable row for each, one to add another.</summary>
    private void PaintKotPrinters()
    {
        if (KotPrinterRows == null) return;
        // The previous guard value is restored rather than cleared, because this also runs inside
        // Bind and Detect_Click, which still hold the guard.
        bool was = _binding;
        _binding = true;
        try
        {
            string? pick = KotNewDevice?.SelectedItem as string;
            BindPrinterCombo(KotNewDevice, pick);
            // Rows are rebuilt from the store each time, so the new handlers are attached only to
            // fresh combos and old ones are dropped.
            KotPrinterRows.Children.Clear();
            var printers = PosStore.Current.ListKotPrinters();
            if (KotPrinterEmpty != null)
                KotPrinterEmpty.Visibility = printers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (KotPrinterDto printer in printers)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var name = new TextBlock
                {
                    Text = printer.Name,
                    FontSize = 13, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                };

                // Device is an editable dropdown: pick from the installed printers or type one.
                var device = new ComboBox { Height = 36, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(8, 0, 0, 0), Tag = printer.Id };
                // With requirePick false, a row with no device stays blank instead of taking the
                // first installed printer.
                BindPrinterCombo(device, printer.PrinterName, requirePick: false);
                device.SelectionChanged += KotRowDevice_Changed;

                var delete = new Button { Content = Loc.T("delete"), Style = FindResource("GhostButton") as Style,
                    Margin = new Thickness(8, 0, 0, 0), Tag = printer.Id };
                delete.Click += DeleteKotPrinter_Click;

                Grid.SetColumn(device, 1);
                Grid.SetColumn(delete, 2);
                row.Children.Add(name);
                row.Children.Add(device);
                row.Children.Add(delete);
                KotPrinterRows.Children.Add(row);
            }
        }
        finally { _binding = was; }
    }

    private async void CreateKotPrinter_Click(object sender, RoutedEventArgs e)
    {
        string name = (KotNewName?.Text ?? "").Trim();
        if (name.Length == 0) { KotNewName?.Focus(); return; }
        // A non-empty return value is an error message, which is shown to the user; the typed name
        // is kept so it can be corrected.
        string? error = await PosStore.Current.SaveKotPrinterAsync(new KotPrinterDto
        {
            Name = name, PrinterName = KotNewDevice?.SelectedItem as string ?? "",
        });
        if (!string.IsNullOrEmpty(error)) { AppAlert.Show(error, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (KotNewName != null) KotNewName.Text = "";
        PaintKotPrinters();
    }

    /// <summary>
    /// Changing a row's device saves it on the spot, with no separate Save button. Targets the
    /// printer by its stored id, falling back to the row's name.
    /// </summary>
    private async void KotRowDevice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_binding || e.AddedItems.Count == 0 || sender is not ComboBox box) return;
        string? device = box.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(device))
            device = (box.Text ?? "").Trim();
        // A choice that is empty, or the same as the stored device ignoring case, causes no save.
        if (string.IsNullOrWhiteSpace(device)) return;
        KotPrinterDto? row = KotRowFor(box);
        if (row == null || string.Equals(row.PrinterName, device, StringComparison.OrdinalIgnoreCase)) return;
        row.PrinterName = device;
        await PosStore.Current.SaveKotPrinterAsync(row);
        box.Tag = row.Id; // keep the dropdown tied to the saved printer
    }

    private static KotPrinterDto? KotRowFor(ComboBox box)
    {
        // An id of zero or less is treated as unsaved, so the row is looked up by the name shown
        // in its TextBlock.
        if (box.Tag is int id && id > 0)
        {
            KotPrinterDto? found = PosStore.Current.FindKotPrinter(id);
            if (found != null) return found;
        }
        // Fallback for a row created before its id was wired (same session): match by the stored name.
        var row = box.Parent as Grid;
        string name = row?.Children.OfType<TextBlock>().Select(t => (t.Text ?? "").Trim())
            .FirstOrDefault(t => t.Length > 0) ?? "";
        // A row with no name text cannot be matched, so nothing is saved.
        if (name.Length == 0) return null;
        return PosStore.Current.ListKotPrinters()
            .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
