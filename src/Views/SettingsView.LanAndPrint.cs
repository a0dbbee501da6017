/*
 * Backs the settings screen's panels for kitchen-order printer rows, the local network and device
 * pairing, printer media (normal roll or sticker), and invoice profile drafts. Click handlers read
 * the controls, write values through PosStore.Current or SqliteStore.Current, and then re-bind the
 * panel so it shows what was stored. While code sets checkboxes or text boxes, the shared _binding
 * flag stops the change handlers from reacting, and _invoiceBinding does the same for the invoice
 * editor. The roll summary and SavePrint_Click both read the media controls through ReadRoll, so
 * the summary shows the same values that get saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using evvoVik;
using evvoVik.Bridge;
using evvoVik.Connectivity;
using evvoVik.Data;
using evvoVik.LocalApi;
using evvoVik.Models;

namespace evvoVik.Views;

public partial class SettingsView : UserControl
{
    // ---------------- KOT printers (table -> printer) ----------------

    /// <summary>Write the printer each row currently selects into its in-memory dto.</summary>
    private async Task SaveKotRowsFromUi()
    {
        // Nothing is saved when the rows panel is absent.
        if (KotPrinterRows == null) return;
        foreach (var child in KotPrinterRows.Children)
        {
            if (child is not Grid grid) continue;
            // Each row is a Grid, and its first ComboBox holds the printer. Rows without a
            // ComboBox are skipped.
            var box = grid.Children.OfType<ComboBox>().FirstOrDefault();
            if (box == null) continue;
            // A name picked from the list wins. When nothing is picked, the editable text is used
            // instead.
            var selected = box.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected))
                selected = (box.Text ?? "").Trim();       // typed a fresh Windows printer name
            // A blank box is skipped rather than saved, so clearing it never removes a route.
            if (string.IsNullOrWhiteSpace(selected)) continue;

            // The cashier might be there to configure the printer, not change the route.
            var row = KotRowFor(box);
            // The match ignores case, so changing only the letter case of a name does not trigger
            // a save.
            if (row is null || string.Equals(row.PrinterName, selected, StringComparison.OrdinalIgnoreCase))
                continue;

            row.PrinterName = selected;
            // Each changed row is saved on its own, one after another. If a save throws, later
            // rows are left unsaved.
            await PosStore.Current.SaveKotPrinterAsync(row);
            // A typed name is now a real saved row — the box needs its id so Test still works.
            box.Tag = row.Id;
        }
    }

    private async void DeleteKotPrinter_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be an int id other than 0. Otherwise the click does nothing.
        if (sender is not Button b || b.Tag is not int id || id == 0) return;
        if (AppAlert.Show(Loc.T("delete"), "Evvovik", MessageBoxButton.YesNo)
            != MessageBoxResult.Yes) return;
        await PosStore.Current.DeleteKotPrinterAsync(id);
        // The list is repainted from the store so the deleted row disappears.
        PaintKotPrinters();
    }

    // ---------------- Network ----------------

    private void BindLan()
    {
        var store = SqliteStore.Current;
        var port = store.LanPort;
        // The shown URL is built from the stored LAN port.
        LanUrlBox.Text = MdnsAdvertiser.PrimaryLanUrl(port);
        // The status shows listening, or else the host's last error, and falls back to the stopped
        // text when no error was recorded.
        LanStatusBox.Text = LocalApiHost.Current.IsListening
            ? Loc.T("lan_listening")
            : string.IsNullOrWhiteSpace(LocalApiHost.Current.LastError) ? Loc.T("lan_stopped")
              : LocalApiHost.Current.LastError;

        var (code, expires) = store.GetPairingCode();
        PairCodeBox.Text = code;
        // The pairing expiry is converted to local time and shown as hours and minutes only.
        PairExpiresBox.Text = expires.ToLocalTime().ToString("HH:mm");
        PairedCountBox.Text = store.CountPairedDevices().ToString();
        BindCaptains();

        RelayStatusLabel.Text = Loc.T("relay_status") + ": "
            + (RelayClient.Current.IsEnabled ? Loc.T("relay_on") + " (" + RelayClient.Current.Status + ")" : Loc.T("relay_off"));

        // The warning and the Retry button appear only while the local API is not listening. The
        // reason uses the same error-or-stopped fallback as the status.
        var stopped = !LocalApiHost.Current.IsListening;
        LanWarnBox.Visibility = stopped ? Visibility.Visible : Visibility.Collapsed;
        LanRetryBtn.Visibility = stopped ? Visibility.Visible : Visibility.Collapsed;
        if (stopped)
        {
            var reason = string.IsNullOrWhiteSpace(LocalApiHost.Current.LastError)
                ? Loc.T("lan_stopped") : LocalApiHost.Current.LastError;
            LanWarnText.Text = Loc.T("lan_blocked", port) + " " + reason;
        }
    }

    private void BindCaptains()
    {
        if (CaptainList == null) return;
        var rows = CaptainPresence.Rows();
        CaptainList.ItemsSource = rows;
        if (CaptainEmpty != null)
            CaptainEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LanRetry_Click(object sender, RoutedEventArgs e)
    {
        // The panel is re-bound after the restart attempt, so status and warning show its outcome.
        await LocalConnectivity.StartAsync();
        BindLan();
    }

    private void NewPairCode_Click(object sender, RoutedEventArgs e)
    {
        // The employee tied to pairing is cleared before the code is rotated.
        SqliteStore.Current.SetPairingEmployee(null);
        SqliteStore.Current.RotatePairingCode();
        BindLan();
    }

    private void RemoveCaptain_Click(object sender, RoutedEventArgs e)
    {
        // The sender's Tag must be a non-blank string device id.
        if ((sender as FrameworkElement)?.Tag is not string id || string.IsNullOrWhiteSpace(id)) return;
        SqliteStore.Current.DeleteDevice(id);
        BindCaptains();
        // BindLan also updates the paired-device count.
        BindLan();
    }

    private void CopyLanUrl_Click(object sender, RoutedEventArgs e)
    {
        // A null URL becomes an empty string, and any clipboard failure is swallowed.
        try { System.Windows.Clipboard.SetText(LanUrlBox.Text ?? ""); } catch { }
    }

    private async void SaveConnection_Click(object sender, RoutedEventArgs e)
    {
        var apiText = ApiBox.Text;
        // The outlet code is trimmed and upper-cased, and the comparison with the current outlet
        // ignores case.
        var outlet = (OutletBox.Text ?? "").Trim().ToUpperInvariant();
        var pin = PinBox.Text ?? "";
        var previousOutlet = PosStore.Current.ResolvedOutletCode();

        // Picking up a different restaurant also changes which database file the app uses.
        // Say so before doing it.
        if (!string.IsNullOrWhiteSpace(outlet)
            && !string.Equals(previousOutlet, outlet, StringComparison.OrdinalIgnoreCase)
            && AppAlert.Show("Switch to this restaurant. The current restaurant's local data stays saved in its own file.", "Evvovik",
                   MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            if (!string.IsNullOrWhiteSpace(outlet))
            {
                // The API base is set and stored under "api_base" before the claim. If
                // ClaimRestaurantAsync throws, the new base stays saved.
                AppSettings.ApiBase = AppSettings.NormalizeCloudApiBase(apiText);
                SqliteStore.Current.SetKv("api_base", AppSettings.ApiBase);
                await PosStore.Current.ClaimRestaurantAsync(outlet, pin);
            }
            else
            {
                // A blank outlet skips the claim and only saves the connection settings.
                PosStore.Current.SaveConnectionSettings(apiText, outlet, pin);
            }
            // The whole view is re-bound so every panel reflects the new connection.
            Bind();
            AppAlert.Show(Loc.T("connection_saved"), "Evvovik");
        }
        catch (Exception ex)
        {
            // Any exception from either path is shown as a warning instead of escaping the async
            // void handler.
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void SavePrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyPrintFromUi();
            var p = PosStore.Current.Print;
            var roll = ReadRoll();

            // A normal roll with the 58mm or 80mm preset keeps that name. Another normal roll is
            // rounded by width, so 57 mm gives "58mm" and 72 mm gives "80mm". A sticker takes the
            // 58/80 radio choice.
            if (!roll.IsSticker && roll.Preset is "58mm" or "80mm") p.ThermalWidth = roll.Preset;
            else if (!roll.IsSticker) p.ThermalWidth = roll.WidthMm <= 60 ? "58mm" : "80mm";
            else p.ThermalWidth = Width58.IsChecked == true ? "58mm" : "80mm";

            // Roll, kitchen rows and print settings are saved in that order. An exception stops
            // the remaining steps, but earlier saves stay.
            PosStore.Current.SaveRoll(roll);
            await SaveKotRowsFromUi();
            await PosStore.Current.SavePrintSettingsAsync();
            AppAlert.Show(Loc.T("print_saved"), "Evvovik");
        }
        catch (Exception ex)
        {
            AppAlert.Show(ex.Message, "Evvovik", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---------------- Roll & labels (printer media) ----------------

    private void BindRoll()
    {
        var roll = PosStore.Current.Roll;
        RollSticker.IsChecked = roll.IsSticker;
        RollNormal.IsChecked = !roll.IsSticker;

        // Only custom presets fill the size boxes, formatted in the current culture: 72.5 becomes
        // "72.5" or "72,5". A zero height leaves its box empty.
        if (roll.Preset.EndsWith("custom", StringComparison.Ordinal))
        {
            var width = roll.WidthMm.ToString("0.##", CultureInfo.CurrentCulture);
            RollWidthBox.Text = width;
            RollHeightBox.Text = roll.HeightMm > 0 ? roll.HeightMm.ToString("0.##", CultureInfo.CurrentCulture) : "";
            if (!roll.IsSticker && ThermalWidthMm != null) ThermalWidthMm.Text = width;
        }

        // The boxes are filled first so that FillRollPresets, which seeds only blank boxes, does
        // not overwrite stored sizes.
        FillRollPresets(roll.Preset);
        ShowThermalCustom();
        PaintRollSummary();
    }

    private void Width_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        if (WidthCustom?.IsChecked == true)
        {
            // A custom width is for a normal roll, so leave the sticker side first.
            if (RollSticker?.IsChecked == true)
            {
                // Checking RollNormal fires RollKind_Changed. Under the flag that handler returns
                // at once, so it cannot replace the preset list.
                _binding = true;                    // switching the side must not change the size
                RollNormal.IsChecked = true;
                _binding = false;
            }
            FillRollPresets("roll-custom");
            // A blank custom width is seeded from the 80mm preset's width in both width boxes.
            if (ThermalWidthMm != null && string.IsNullOrWhiteSpace(ThermalWidthMm.Text))
            {
                var guess = PrinterRollSettings.FromChoice("80mm").WidthMm.ToString("0.##", CultureInfo.CurrentCulture);
                ThermalWidthMm.Text = guess;
                if (RollWidthBox != null) RollWidthBox.Text = guess;
            }
            ShowThermalCustom();
            PaintRollSummary();
        }
        else
        {
            ShowThermalCustom();
            // On the sticker side the 58/80 choice does not pick a preset, so only the summary is
            // refreshed.
            if (RollNormal == null || RollNormal.IsChecked != true) { PaintRollSummary(); return; }
            // Normal roll: follow the 58/80 choice.
            FillRollPresets(Width58.IsChecked == true ? "58mm" : "80mm");
            PaintRollSummary();
        }
    }

    /// <summary>Mirror the custom thermal width into the roll width box.</summary>
    private void ThermalCustomWidth_Changed(object sender, TextChangedEventArgs e)
    {
        if (_binding || RollWidthBox == null || ThermalWidthMm == null) return;
        // The flag stops RollCustom_Changed from copying the value straight back.
        _binding = true;
        RollWidthBox.Text = ThermalWidthMm.Text;
        _binding = false;
        PaintRollSummary();
    }

    private void ShowThermalCustom()
    {
        if (ThermalCustomRow == null) return;
        ThermalCustomRow.Visibility = WidthCustom?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RollKind_Changed(object sender, RoutedEventArgs e)
    {
        if (_binding || RollPresets == null) return;
        var kind = RollSticker.IsChecked == true ? "sticker" : "roll";

        // Keep the operator in the same size family rather than defaulting every time they flip the
        // side, unless their previous choice is not valid on this side.
        var current = SelectedPresetId() ?? "";
        // A custom-width normal roll keeps "roll-custom". Otherwise the current preset is kept if
        // it exists for the new kind. For example, "80mm" on the sticker side falls back to "4x6".
        var keep = kind != "sticker" && WidthCustom?.IsChecked == true ? "roll-custom" :
                   PrinterRollSettings.Choices.Any(c => c.Id == current && c.Kind == kind) ? current : (kind == "sticker" ? "4x6" : "80mm");
        FillRollPresets(keep);
        // Custom width is not allowed for stickers, so it is switched to 80 under the flag to
        // avoid re-entering Width_Changed.
        if (kind == "sticker" && WidthCustom?.IsChecked == true)
        {
            _binding = true;
            WidthCustom.IsChecked = false;
            Width80.IsChecked = true;
            _binding = false;
        }
        ShowThermalCustom();
        PaintRollSummary();
    }

    private void RollPreset_Checked(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        // The preset id is read from the radio's Tag, which FillRollPresets sets.
        var id = (sender as RadioButton)?.Tag as string;
        _binding = true;
        if (id == "roll-custom")
        {
            WidthCustom.IsChecked = true;
            Width58.IsChecked = false; Width80.IsChecked = false;
            // A blank thermal width is seeded from the roll width box.
            if (ThermalWidthMm != null && string.IsNullOrWhiteSpace(ThermalWidthMm.Text) && RollWidthBox != null)
                ThermalWidthMm.Text = RollWidthBox.Text;
        }
        else if (id is "58mm" or "80mm")
        {
            WidthCustom.IsChecked = false;
            Width58.IsChecked = id == "58mm";
            Width80.IsChecked = id != "58mm";
        }
        // The flag is cleared before the repaint, so the summary is read with the final checkbox
        // states.
        _binding = false;
        ShowThermalCustom();
        PaintRollSummary();
    }

    private void RollCustom_Changed(object sender, TextChangedEventArgs e)
    {
        if (_binding) return;
        // This is the reverse of ThermalCustomWidth_Changed. It copies only while custom width is
        // on, and the flag prevents a ping-pong between the two boxes.
        if (ThermalWidthMm != null && RollWidthBox != null && WidthCustom?.IsChecked == true)
        {
            _binding = true;
            ThermalWidthMm.Text = RollWidthBox.Text;
            _binding = false;
        }
        PaintRollSummary();
    }

    private void FillRollPresets(string selectId)
    {
        var kind = RollSticker.IsChecked == true ? "sticker" : "roll";
        // An id not offered for the current kind falls back to "4x6" for stickers or "80mm" for
        // rolls.
        if (!PrinterRollSettings.Choices.Any(c => c.Id == selectId && c.Kind == kind))
            selectId = kind == "sticker" ? "4x6" : "80mm";

        RollPresets.Children.Clear();
        foreach (var choice in PrinterRollSettings.Choices.Where(c => c.Kind == kind))
        {
            // IsChecked is set before the Checked handler is attached, so building the list does
            // not fire RollPreset_Checked.
            var radio = new RadioButton
            {
                Content = choice.Label,
                Tag = choice.Id,
                GroupName = "RollPreset",
                Style = (Style)FindResource("RollChip"),
                IsChecked = choice.Id == selectId,
            };
            radio.Checked += RollPreset_Checked;
            RollPresets.Children.Add(radio);
        }

        // Any id ending in "custom" shows the custom size boxes. The height column shows only for
        // stickers.
        var custom = selectId.EndsWith("custom", StringComparison.Ordinal);
        RollCustom.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        RollHeightCol.Visibility = kind == "sticker" ? Visibility.Visible : Visibility.Collapsed;
        // Blank custom boxes are seeded from the kind's default preset, with height only for
        // stickers.
        if (custom && string.IsNullOrWhiteSpace(RollWidthBox.Text))
        {
            var guess = PrinterRollSettings.FromChoice(kind == "sticker" ? "4x6" : "80mm");
            RollWidthBox.Text = guess.WidthMm.ToString("0.##", CultureInfo.CurrentCulture);
            if (kind == "sticker") RollHeightBox.Text = guess.HeightMm.ToString("0.##", CultureInfo.CurrentCulture);
        }
        if (custom && kind != "sticker" && ThermalWidthMm != null && string.IsNullOrWhiteSpace(ThermalWidthMm.Text))
            ThermalWidthMm.Text = RollWidthBox.Text;
        ShowThermalCustom();
    }

    private string? SelectedPresetId()
    {
        foreach (var child in RollPresets.Children)
            if (child is RadioButton r && r.IsChecked == true) return r.Tag as string;
        return null;
    }

    private PrinterRollSettings ReadRoll()
    {
        var kind = RollSticker.IsChecked == true ? "sticker" : "roll";
        // With nothing selected, the kind's default preset is used.
        var id = SelectedPresetId() ?? (kind == "sticker" ? "4x6" : "80mm");
        // The custom width checkbox overrides the preset on the normal side.
        if (kind != "sticker" && WidthCustom?.IsChecked == true)
            id = "roll-custom";
        var roll = PrinterRollSettings.FromChoice(id);

        if (id.EndsWith("custom", StringComparison.Ordinal))
        {
            roll.Kind = kind;
            roll.Preset = id;
            // Stickers, and normal rolls with a blank thermal box, read RollWidthBox. Otherwise
            // the thermal width box wins. Unparseable text keeps the preset's width.
            var widthText = kind == "sticker" || string.IsNullOrWhiteSpace(ThermalWidthMm?.Text) ? RollWidthBox.Text : ThermalWidthMm!.Text;
            if (TryMm(widthText, out var w)) roll.WidthMm = w;
            if (kind == "sticker" && TryMm(RollHeightBox.Text, out var h)) roll.HeightMm = h;
        }
        // Clamp runs on every returned roll, custom or preset.
        roll.Clamp();
        return roll;
    }

    private static bool TryMm(string? text, out double mm)
    {
        mm = 0;
        text = (text ?? "").Trim();
        // Thousands separators are rejected so "72,5" is never read as 725. In an en-US culture
        // the first parse fails and the second turns "72,5" into 72.5.
        const NumberStyles style = NumberStyles.Number & ~NumberStyles.AllowThousands;
        return double.TryParse(text, style, CultureInfo.CurrentCulture, out mm)
            || double.TryParse(text.Replace(',', '.'), style, CultureInfo.InvariantCulture, out mm);
    }

    private void PaintRollSummary()
    {
        if (RollFitNote == null) return;
        var roll = ReadRoll();
        // Stickers show width × height and rolls show width only, each with at most one decimal.
        var size = roll.IsSticker
            ? $"{roll.WidthMm:0.#} × {roll.HeightMm:0.#} mm"
            : $"{roll.WidthMm:0.#} mm";
        var known = PrinterRollSettings.Choices.FirstOrDefault(c => c.Id == roll.Preset);
        // A known non-custom preset shows its label. Stickers keep the measured size in
        // parentheses.
        if (known != null && !roll.Preset.EndsWith("custom", StringComparison.Ordinal))
            size = roll.IsSticker ? known.Label + " (" + size + ")" : known.Label;
        RollBadge.Text = size;
        RollFitNote.Text = roll.IsSticker
            ? Loc.T("roll_summary_sticker", size)
            : Loc.T("roll_summary_roll", size);
    }

    private void BindInvoices()
    {
        _invoiceBinding = true;
        // The picker is detached before the list it shows is cleared and refilled.
        InvoicePick.ItemsSource = null;
        _invoiceDrafts.Clear();
        // The editor works on this draft list built with PosStore.CloneInvoice, not on
        // PosStore.Current.InvoiceProfiles itself.
        _invoiceDrafts.AddRange(PosStore.Current.InvoiceProfiles.Select(PosStore.CloneInvoice));

        if (PickupTokenBox != null) PickupTokenBox.IsChecked = PosStore.Current.PickupToken;
        if (InvoiceBoldBox != null) InvoiceBoldBox.IsChecked = PosStore.Current.InvoiceBold;
        _invoiceBinding = false;
        // Painting happens after the flag is cleared.
        PaintPickupToken();
        PaintInvoiceBold();

        FillInvoicePick(_invoiceDrafts.FirstOrDefault()?.Id);
    }

    private void FillInvoicePick(string? selectId)
    {
        _invoiceBinding = true;
        // Resetting to null before reassigning the same list makes the ComboBox re-read its items.
        InvoicePick.ItemsSource = null;
        InvoicePick.ItemsSource = _invoiceDrafts;           // objects, so DisplayMemberPath shows Name
        InvoicePick.DisplayMemberPath = "Name";
        // An unknown or null id falls back to the first draft. An empty list leaves nothing
        // selected and _shownInvoiceId null.
        var profile = _invoiceDrafts.FirstOrDefault(p => p.Id == selectId) ?? _invoiceDrafts.FirstOrDefault();
        InvoicePick.SelectedItem = profile;
        _shownInvoiceId = profile?.Id;
        _invoiceBinding = false;
        ShowInvoiceDraft();
    }

    private InvoiceProfile? ShownDraft() => _invoiceDrafts.FirstOrDefault(p => p.Id == _shownInvoiceId);

    private void ShowInvoiceDraft()
    {
        var profile = ShownDraft();
        var has = profile != null;
        _invoiceBinding = true;
        InvEditor.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        InvEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        // A profile that is the billing, kitchen-order or pickup default cannot be deleted. Its
        // delete button is hidden and a note explains why, with kitchen-order checked first, then
        // pickup.
        var deleteL = profile != null && (profile.IsDefault || profile.IsKotDefault || profile.IsPickupDefault);
        InvDeleteBtn.Visibility = deleteL ? Visibility.Collapsed : Visibility.Visible;
        InvDefaultNote.Visibility = deleteL ? Visibility.Visible : Visibility.Collapsed;
        if (profile != null)
            InvDefaultNote.Text = profile.IsKotDefault ? Loc.T("invoice_kot_default_note")
                : profile.IsPickupDefault ? Loc.T("invoice_pickup_default_note")
                : Loc.T("invoice_default_note");
        if (profile != null)
        {
            InvName.Text = profile.Name;
            InvTitle.Text = profile.Title;
            InvSubtitle.Text = profile.Subtitle;
            InvAddress.Text = profile.Address ?? "";
            if (InvPhone != null) InvPhone.Text = profile.Phone ?? "";
            if (InvFooter != null) InvFooter.Text = profile.FooterNote ?? "";
            RebuildTermEditors(profile.TermPoints);
            // The title hint uses the outlet name, or "Evvovik" when it is blank.
            var hint = (evvoVik.Bridge.AppSettings.OutletName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(hint)) hint = "Evvovik";
            InvTitleHint.Text = Loc.T("invoice_title_hint", null, null, null, hint);
            // Billing and kitchen-order checkboxes only display the default flags and are
            // disabled. Pickup stays editable unless this profile is the pickup default, which is
            // always shown checked.
            InvScreenBilling.IsChecked = profile.IsDefault;
            InvScreenBilling.IsEnabled = false;
            InvScreenPickup!.IsChecked = profile.IsPickupDefault || HasScreen(profile, "pickup");
            InvScreenPickup.IsEnabled = !profile.IsPickupDefault;
            InvScreenDelivery.IsChecked = HasScreen(profile, "delivery");
            InvScreenKot.IsChecked = profile.IsKotDefault;
            InvScreenKot.IsEnabled = false;               // the default cannot be taken off itself
        }
        _invoiceBinding = false;
        // With no profile shown, the preview is refreshed directly. Otherwise PaintInvoiceLogo
        // handles the profile.
        if (profile == null) RefreshInvoicePreview();
        else PaintInvoiceLogo(profile);
    }

    /// <summary>
    /// Screen names are matched without regard to case.
    /// </summary>
    private static bool HasScreen(InvoiceProfile profile, string screen) =>
        profile.Screens.Any(s => string.Equals(s, screen, StringComparison.OrdinalIgnoreCase));
}
