/*
 * Edits invoice profiles as in-memory drafts and builds the grids of user-rights checkboxes for
 * this settings view. The editor form shows one draft at a time, the one whose id is in
 * _shownInvoiceId. Every action that switches, adds or saves drafts first copies the form back
 * into the shown draft through WriteInvoiceForm, so typed edits are not lost. Drafts reach the
 * store only when Save is clicked, but the pickup-token and bold-text switches are stored as soon
 * as they change. The _invoiceBinding flag mutes the form's handlers while code changes controls,
 * and _rightsClick does the same for the rights checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using evvoVik.Models;
using evvoVik.Data;
using evvoVik.Bridge;

namespace evvoVik.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Copies the editor controls back into the draft with this id. It does nothing when no draft
    /// matches, including a null id, or when the editor is hidden, so a hidden form's stale text
    /// never overwrites a draft.
    /// </summary>
    private void WriteInvoiceForm(string? id)
    {
        // Looked up by id rather than by the picker's selection, because callers pass the id that
        // was shown before the selection moved.
        var p = _invoiceDrafts.FirstOrDefault(x => x.Id == id);
        if (p == null || InvEditor.Visibility != Visibility.Visible) return;
        p.Name = (InvName.Text ?? "").Trim();
        p.Title = (InvTitle.Text ?? "").Trim();
        p.Subtitle = (InvSubtitle.Text ?? "").Trim();
        // awkward line breaks ('\r' mixed in) are tidied up as they are read in
        p.Address = (InvAddress.Text ?? "")
                    .Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        // Address and footer keep their inner lines: "a\r\nb\r" becomes "a\nb\n" and then "a\nb"
        // once the outer newlines are trimmed.
        p.Phone = (InvPhone?.Text ?? "").Trim();
        p.FooterNote = (InvFooter?.Text ?? "")
                    .Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        // Points are read from the live rows of boxes, so blank rows are dropped here and never
        // stored.
        p.TermPoints = ReadTermPoints();
        p.NormalizePoints();
        // Screens are rebuilt from the four checkboxes in a fixed order, so any screen the form
        // has no box for is dropped from the draft.
        p.Screens = new List<string>();
        if (InvScreenBilling.IsChecked == true) p.Screens.Add("billing");
        if (InvScreenPickup.IsChecked == true) p.Screens.Add("pickup");
        if (InvScreenDelivery.IsChecked == true) p.Screens.Add("delivery");
        if (InvScreenKot.IsChecked == true) p.Screens.Add("kot");
    }

    private void InvoicePick_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Set while code rebinds or refreshes the picker, so the switch below runs only on a real
        // user selection.
        if (_invoiceBinding) return;
        // Must run before _shownInvoiceId changes. Otherwise the old form's text would be written
        // into the newly picked draft.
        WriteInvoiceForm(_shownInvoiceId);
        _shownInvoiceId = (InvoicePick.SelectedItem as InvoiceProfile)?.Id;
        ShowInvoiceDraft();
    }

    private void InvName_LostFocus(object sender, RoutedEventArgs e)
    {
        var p = ShownDraft();
        if (p == null) return;
        var typed = (InvName.Text ?? "").Trim();
        // An empty name is not written back, so the picker keeps the last non-empty name until
        // Save fills in a default.
        if (typed.Length == 0) return;
        p.Name = typed;
        // Refreshing the view can raise SelectionChanged. The flag stops that handler from writing
        // the form and switching drafts in the middle of the refresh.
        _invoiceBinding = true;
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_invoiceDrafts);
        view?.Refresh();
        _invoiceBinding = false;
    }

    private void InvoiceNew_Click(object sender, RoutedEventArgs e)
    {
        // Flushes the current form before the new draft is added and selected, so edits to the
        // previous profile survive.
        WriteInvoiceForm(_shownInvoiceId);
        var p = new InvoiceProfile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = NextInvoiceName(),
            Screens = new List<string>()
        };
        _invoiceDrafts.Add(p);
        // Presumably repopulates the picker and selects the new id, which then shows it through
        // the selection handler.
        FillInvoicePick(p.Id);
    }

    /// <summary>
    /// Picks a name that no draft uses yet, comparing without regard to case. The very first draft
    /// gets the main name and later drafts get the new-invoice name. If that is taken, the name
    /// gets a suffix from 2 to 49. For example, with drafts already named with the base name and
    /// with the base name plus " 2", the result is the base name plus " 3".
    /// </summary>
    private string NextInvoiceName()
    {
        string first = _invoiceDrafts.Count == 0 ? Loc.T("invoice_main_name") : Loc.T("invoice_new_name");
        if (_invoiceDrafts.All(p => !string.Equals(p.Name, first, StringComparison.OrdinalIgnoreCase)))
            return first;
        for (int i = 2; i < 50; i++)
        {
            var candidate = Loc.T("invoice_new_name") + " " + i;
            if (_invoiceDrafts.All(p => !string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                return candidate;
        }
        // Reached only when suffixes 2 to 49 are all taken, and then the plain base name is reused
        // even though it already exists.
        return Loc.T("invoice_new_name");
    }

    private void InvoiceDelete_Click(object sender, RoutedEventArgs e)
    {
        var p = ShownDraft();
        // The three built-in profiles, the default, kitchen and pickup ones, cannot be deleted.
        if (p == null || p.IsDefault || p.IsKotDefault || p.IsPickupDefault) return;
        // An unnamed draft is called by the generic new-invoice name in the question, so the
        // prompt never shows a blank.
        var name = string.IsNullOrWhiteSpace(p.Name) ? Loc.T("invoice_new_name") : p.Name;
        if (AppAlert.Show(Loc.T("invoice_delete_q", null, null, null, name), "Evvovik",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _invoiceDrafts.Remove(p);
        // Selects the first remaining draft, or passes null when the list is now empty.
        FillInvoicePick(_invoiceDrafts.FirstOrDefault()?.Id);
    }

    private void InvoiceUploadLogo_Click(object sender, RoutedEventArgs e)
    {
        var p = ShownDraft();
        if (p == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("invoice_upload_logo"),
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.tif;*.tiff",
            CheckFileExists = true
        };
        var window = Window.GetWindow(this);
        // Owns the dialog to the hosting window when there is one, so the dialog stays in front of
        // it.
        if ((window == null ? dlg.ShowDialog() : dlg.ShowDialog(window)) != true) return;
        // If Store returns false, the draft keeps its previous logo and only a warning is shown.
        if (!InvoiceFiles.Store(p, dlg.FileName))
        {
            AppAlert.Show(Loc.T("invoice_logo_failed"), "Evvovik",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        PaintInvoiceLogo(p);
    }

    private void InvoiceRemoveLogo_Click(object sender, RoutedEventArgs e)
    {
        var p = ShownDraft();
        if (p == null) return;
        // Only the draft is changed. The repaint then shows whatever the cleared path resolves to,
        // and nothing is saved until Save.
        p.LogoFile = "";
        PaintInvoiceLogo(p);
    }

    // --- pickup document display ------------------------------------------------------

    /// <summary>Pickup token in the corner of every pickup order.</summary>
    private void PickupToken_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers the handler firing before the checkbox field is set. The flag
        // skips changes made while the view is being filled.
        if (_invoiceBinding || PickupTokenBox == null) return;
        // Written to the store straight away, not held in the draft, so this setting does not wait
        // for Save.
        PosStore.Current.SetPickupToken(PickupTokenBox.IsChecked == true);
        PaintPickupToken();
        RefreshInvoicePreview();
    }

    private void PaintPickupToken()
    {
        if (PickupTokenStatus == null) return;
        PickupTokenStatus.Text = Loc.T(PosStore.Current.PickupToken
            ? "pickup_token_on" : "pickup_token_off");
    }

    /// <summary>Bold text on the invoice.</summary>
    private void InvoiceBold_Changed(object sender, RoutedEventArgs e)
    {
        // Same pattern as the pickup token: stored at once, then the status text and the preview
        // are repainted.
        if (_invoiceBinding || InvoiceBoldBox == null) return;
        PosStore.Current.SetInvoiceBold(InvoiceBoldBox.IsChecked == true);
        PaintInvoiceBold();
        RefreshInvoicePreview();
    }

    private void PaintInvoiceBold()
    {
        if (InvoiceBoldStatus == null) return;
        InvoiceBoldStatus.Text = Loc.T(PosStore.Current.InvoiceBold
            ? "invoice_bold_on" : "invoice_bold_off");
    }

    private void InvoiceField_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Every text edit repaints the sample, but the draft itself is only updated by
        // WriteInvoiceForm.
        if (_invoiceBinding) return;
        RefreshInvoicePreview();
    }

    /// <summary>Repaint the sample beside the profile being edited — the sample of the
    /// invoice currently selected.</summary>
    private void RefreshInvoicePreview()
    {
        // Builds the sample from the live form controls rather than from the draft, so unsaved
        // typing shows at once. The empty title falls back to the outlet name, and the empty
        // outlet name falls back to "Evvovik". The shown draft decides the layout: pickup, then
        // kitchen, otherwise the customer bill.
        if (InvPreview == null) return;
        var outlet = (AppSettings.OutletName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(outlet)) outlet = "Evvovik";
        var title = (InvTitle?.Text ?? "").Trim();
        if (title.Length == 0) title = outlet;
        var p = ShownDraft();
        // Blank term rows are left out here, just as they are when the form is written back.
        var points = ReadTermPoints();
        if (InvPreviewCaption != null)
            InvPreviewCaption.Text = p?.IsKotDefault == true ? Loc.T("invoice_kot_preview")
                : p?.IsPickupDefault == true ? Loc.T("invoice_pickup_preview")
                : Loc.T("invoice_preview");
        // The pickup check comes before the kitchen check, so the pickup layout wins for a profile
        // flagged as both.
        if (p?.IsPickupDefault == true)
        {
            // The pickup invoice and what a pickup order prints follow the same setting.
            BillSlip.PaintPickup(InvPreview, new BillSlipModel
            {
                LogoPath = InvoiceFiles.FullPath(p),
                Title = title,
                Subtitle = InvSubtitle?.Text ?? "",
                Address = InvAddress?.Text ?? "",
                Phone = (InvPhone?.Text ?? "").Trim(),
                Token = "1, 2",
                PickupToken = PosStore.Current.PickupToken ? "24" : "",
                Heading = Loc.T("pickup"),
                When = DateTime.Now.ToString("dd/MM/yy HH:mm"),
                DateText = DateTime.Now.ToString("dd/MM/yyyy"),
                TimeText = DateTime.Now.ToString("HH:mm"),
                Cashier = "biller", Customer = "Asha", Service = Loc.T("pickup"),
                Lines = new[]
                {
                    new BillSlipLine { Name = "Masala Dosa", Qty = "2", Rate = "₹80.00", Amount = "₹160.00" },
                    new BillSlipLine { Name = "Filter Coffee", Qty = "1", Rate = "₹40.00", Amount = "₹40.00" }
                },
                Subtotal = "₹200.00", Total = "₹200.00",
                FooterNote = InvFooter?.Text ?? "",
                Points = points
            });
            // Stops here so the customer-bill layout below is not painted over the pickup sample.
            return;
        }
        // In the kitchen sample, the Amount field carries the quantity (2 and 1), with no rates or
        // totals.
        if (p?.IsKotDefault == true)
        {
            // The condensed kitchen slip, not the billing invoice — so the preview shows
            // what the printer actually produces for this profile.
            BillSlip.PaintKot(InvPreview, new BillSlipModel
            {
                LogoPath = InvoiceFiles.FullPath(p),
                Title = title,
                Subtitle = InvSubtitle?.Text ?? "",
                Address = InvAddress?.Text ?? "",
                Token = "12",
                Heading = Loc.T("bill_to_table", 4),
                When = DateTime.Now.ToString("dd/MM/yy HH:mm"),
                Lines = new[]
                {
                    new BillSlipLine { Name = "Masala Dosa", Amount = "2", Note = "Less spicy" },
                    new BillSlipLine { Name = "Filter Coffee", Amount = "1" }
                },
                FooterNote = InvFooter?.Text ?? "",
                Points = points
            });
            // Stops here so the kitchen slip is not replaced by the bill layout.
            return;
        }
        // The same layout a customer bill is printed on. The profile's own logo is the one
        // in the preview, since there is no saved bill to point at.
        BillSlip.Paint(InvPreview, new BillSlipModel
        {
            LogoPath = InvoiceFiles.FullPath(p),
            Title = title,
            Subtitle = InvSubtitle?.Text ?? "",
            Address = InvAddress?.Text ?? "",
            Phone = (InvPhone?.Text ?? "").Trim(),
            // Sample order for the preview: two lines whose amounts add up to the total.
            BillNo = "12",
            Token = "1, 2",
            Heading = "12 · " + Loc.T("bill_to_table", 4),
            When = DateTime.Now.ToString("dd/MM/yy HH:mm"),
            DateText = DateTime.Now.ToString("dd/MM/yyyy"),
            TimeText = DateTime.Now.ToString("HH:mm"),
            Cashier = "biller", Customer = "Asha", Service = Loc.T("dine_in"),
            Lines = new[]
            {
                new BillSlipLine { Name = "Masala Dosa", Qty = "2", Rate = "₹80.00", Amount = "₹160.00" },
                new BillSlipLine { Name = "Filter Coffee", Qty = "1", Rate = "₹40.00", Amount = "₹40.00" }
            },
            Subtotal = "₹200.00", Total = "₹200.00",
            FooterNote = InvFooter?.Text ?? "",
            Points = points
        });
    }

    /// <summary>
    /// One bordered point per box with a − and a + beside it. Only the row the − was
    /// pressed on goes away — every other box keeps its place, its text and its focus.
    /// </summary>
    private void RebuildTermEditors(IEnumerable<string>? points)
    {
        // Replaces all rows with one row per point. Blank points are dropped and the rest trimmed,
        // so ["  a ", "", " "] gives a single row "a". If no points are left, or the input is
        // null, one empty row remains to type into.
        if (InvTermList == null) return;
        InvTermList.Children.Clear();
        var keep = points?.Where(p => !string.IsNullOrWhiteSpace(p))
                          .Select(p => p.Trim()).ToList() ?? new List<string>();
        if (keep.Count == 0) keep.Add("");
        foreach (var point in keep)
            InvTermList.Children.Add(TermRow(point));
    }

    /// <summary>A box, a − and a + on one line. + adds a fresh box at the end of the list,
    /// − takes this one away.</summary>
    private System.Windows.Controls.Grid TermRow(string text)
    {
        // Column 0 is a star column for the text box, which stays in column 0 by default, and the
        // two Auto columns hold − and +.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

        var box = new TextBox { Text = text, Style = (Style)FindResource("FieldBox"), MinHeight = 36,
                                VerticalContentAlignment = VerticalAlignment.Center };
        // A change to any line repaints the sample. The list itself is not rebuilt — that
        // is what kept a half-typed line from "falling off" into an empty box.
        box.TextChanged += InvoiceField_Changed;

        // Each button carries its own row, which is how RemoveTerm_Click knows which row to take
        // away.
        var remove = TermIcon("−", row);
        remove.Click += RemoveTerm_Click;
        var add = TermIcon("+", row);
        add.Click += InvoiceAddTerm_Click;

        Grid.SetColumn(remove, 1);
        Grid.SetColumn(add, 2);
        row.Children.Add(box);
        row.Children.Add(remove);
        row.Children.Add(add);
        return row;
    }

    private Button TermIcon(string glyph, Grid row)
    {
        var b = new Button { Content = glyph, Style = (Style)FindResource("GhostButton"),
                             Width = 36, Height = 36, MinWidth = 36,
                             Padding = new Thickness(0), FontSize = 18,
                             FontWeight = FontWeights.SemiBold,
                             Margin = new Thickness(6, 0, 0, 0),
                             VerticalAlignment = VerticalAlignment.Center,
                             HorizontalContentAlignment = HorizontalAlignment.Center,
                             VerticalContentAlignment = VerticalAlignment.Center };
        // The Tag links the button to its row, and RemoveTerm_Click relies on it.
        b.Tag = row;
        return b;
    }

    private void InvoiceAddTerm_Click(object sender, RoutedEventArgs e)
    {
        // The new row always goes at the end, whichever row's + was pressed, and its box gets
        // focus. No repaint is needed because an empty box adds no point.
        var row = TermRow("");
        InvTermList.Children.Add(row);
        row.Children.OfType<TextBox>().FirstOrDefault()?.Focus();
    }

    private void RemoveTerm_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a tagged button, so only rows built by TermRow can be
        // removed.
        if (sender is not Button b || b.Tag is not Grid row) return;
        InvTermList.Children.Remove(row);
        // Never let the editor end up with nothing to type into.
        if (InvTermList.Children.Count == 0)
            InvTermList.Children.Add(TermRow(""));
        // Repaints because the removed row may have held a point that was in the sample.
        RefreshInvoicePreview();
    }

    /// <summary>
    /// Collects the trimmed, non-empty text of each row's first text box, in on-screen order.
    /// Children that are not grids are skipped, and a missing list gives an empty list.
    /// </summary>
    private List<string> ReadTermPoints()
    {
        var points = new List<string>();
        if (InvTermList == null) return points;
        foreach (var child in InvTermList.Children)
        {
            if (child is not Grid row) continue;
            var box = row.Children.OfType<TextBox>().FirstOrDefault();
            var point = box?.Text?.Trim() ?? "";
            if (point.Length > 0) points.Add(point);
        }
        return points;
    }

    private void PaintInvoiceLogo(InvoiceProfile profile)
    {
        // A null bitmap shows the placeholder and hides the remove button. A loaded image does the
        // opposite.
        var img = InvoiceFiles.LoadBitmap(InvoiceFiles.FullPath(profile));
        if (img == null)
        {
            InvLogoImage.Source = null;
            InvLogoImage.Visibility = Visibility.Collapsed;
            InvLogoEmpty.Visibility = Visibility.Visible;
            InvRemoveLogo.Visibility = Visibility.Collapsed;
        }
        else
        {
            InvLogoImage.Source = img;
            InvLogoImage.Visibility = Visibility.Visible;
            InvLogoEmpty.Visibility = Visibility.Collapsed;
            InvRemoveLogo.Visibility = Visibility.Visible;
        }
        // The preview's logo comes from the same profile path, so it is repainted as well.
        RefreshInvoicePreview();
    }

    private void SaveInvoice_Click(object sender, RoutedEventArgs e)
    {
        // The shown draft is flushed first, so its checkbox choices take part in settling which
        // profile gets each screen.
        WriteInvoiceForm(_shownInvoiceId);
        var winner = _shownInvoiceId;
        // The profile being shown goes first, so it keeps a screen that another profile
        // also claims; every screen ends up on one profile only.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorts the shown draft first. OrderBy keeps the other drafts in their existing order, so
        // earlier ones win ties. For example, if the shown profile B has "billing" and another
        // profile A has "Billing" and "kot", B keeps billing and A is left with kot only.
        foreach (var p in _invoiceDrafts.OrderBy(p => p.Id == winner ? 0 : 1))
        {
            // A blank name is filled by the profile's role, checked in this order: kitchen,
            // pickup, default, then the main name.
            if (string.IsNullOrWhiteSpace(p.Name))
                p.Name = p.IsKotDefault ? Loc.T("invoice_kot_default_name")
                    : p.IsPickupDefault ? Loc.T("invoice_pickup_default_name")
                    : p.IsDefault ? Loc.T("invoice_default_name") : Loc.T("invoice_main_name");
            var screens = new List<string>();
            foreach (var screen in p.Screens)
            {
                if (!InvoiceScreens.IsKnown(screen)) continue;
                // Unknown screens are dropped, and a screen already claimed is skipped without
                // regard to case. A kept screen is stored in its spelling from InvoiceScreens.All.
                if (taken.Add(screen)) screens.Add(InvoiceScreens.All.First(s => string.Equals(s, screen, StringComparison.OrdinalIgnoreCase)));
            }
            p.Screens = screens;
        }
        PosStore.Current.SaveInvoiceProfiles(_invoiceDrafts);
        // The id is captured before BindInvoices, so the same profile is reselected after the
        // lists are rebuilt.
        var refreshId = _shownInvoiceId;
        BindInvoices();
        if (!string.IsNullOrWhiteSpace(refreshId)) FillInvoicePick(refreshId);
        AppAlert.Show(Loc.T("invoice_saved"), "Evvovik");
    }

    /// <summary>Make the rights grids and their checkboxes exist, once.</summary>
    private void EnsureRightBoxes()
    {
        // The flag is set before any building is done, so the rows are added to the hosts only
        // once.
        if (_rightsReady) return;
        _rightsReady = true;
        // The user list is generated from the model, so its column titles are named here with
        // the rest of the pane's text — otherwise the grid shows property names in English.
        if (UserGrid.Columns.Count >= 3)
        {
            UserGrid.Columns[0].Header = Loc.T("user_label");
            UserGrid.Columns[1].Header = Loc.T("login_user");
            UserGrid.Columns[2].Header = Loc.T("user_lock_pin");
        }
        FillRights(PageRightsHost, PosAccess.PageKeys);
        FillRights(MenuRightsHost, PosAccess.MenuKeys);
        DeleteUserBtn.Visibility = Visibility.Collapsed;
        UserForm.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Any key not listed here is shown as the raw key.
    /// </summary>
    private static string LabelFor(string key) => key switch
    {
        "dashboard" => Loc.T("home"),
        "orders" => Loc.T("nav_orders"),
        "kitchen" => Loc.T("live_view"),
        "menu" => Loc.T("nav_menu"),
        "stock" => Loc.T("nav_stock"),
        "employees" => Loc.T("nav_employees"),
        "reports" => Loc.T("nav_reports"),
        "settings" => Loc.T("nav_settings"),
        "update" => Loc.T("nav_update"),
        _ => key
    };

    /// <summary>
    /// Adds a header row, then one row per key: a label in the star column and read, write and both
    /// checkboxes in three 88-pixel columns that line up with the header.
    /// </summary>
    private void FillRights(Panel host, IEnumerable<string> keys)
    {
        host.Children.Add(RightHead());
        foreach (var key in keys)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(88) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(88) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(88) });
            row.Children.Add(new TextBlock { Text = LabelFor(key), VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x18, 0x27)) });
            AddRightBox(row, key, "read", 1);
            AddRightBox(row, key, "write", 2);
            AddRightBox(row, key, "both", 3);
            host.Children.Add(row);
        }
    }

    /// <summary>
    /// Uses the same four column widths as the rows in FillRights, so each header sits over its
    /// checkboxes.
    /// </summary>
    private static Grid RightHead()
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(88) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(88) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(88) });
        AddHead(row, Loc.T("right_read"), 1);
        AddHead(row, Loc.T("right_write"), 2);
        AddHead(row, Loc.T("right_both"), 3);
        return row;
    }

    private static void AddHead(Grid row, string text, int column)
    {
        var t = new TextBlock { Text = text, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x18, 0x27)), HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(t, column);
        row.Children.Add(t);
    }

    private void AddRightBox(Grid row, string key, string mode, int column)
    {
        // The Tag "key|mode" tells Right_Changed which feature and mode the box is for.
        var box = new CheckBox { Tag = key + "|" + mode, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        box.Checked += Right_Changed;
        box.Unchecked += Right_Changed;
        Grid.SetColumn(box, column);
        row.Children.Add(box);
    }

    private void Right_Changed(object sender, RoutedEventArgs e)
    {
        // _rightsClick is set while this handler changes the boxes itself. Setting IsChecked
        // raises Checked or Unchecked again, and without the guard those nested calls would
        // recurse.
        if (_rightsClick || sender is not CheckBox box || box.Tag is not string tag) return;
        var parts = tag.Split('|');
        // A tag that does not split into exactly two parts is ignored, so a key that contains '|'
        // gets no linking between its boxes.
        if (parts.Length != 2 || box.Parent is not Grid row) return;
        _rightsClick = true;
        var read = FindBox(row, parts[0], "read");
        var write = FindBox(row, parts[0], "write");
        var both = FindBox(row, parts[0], "both");
        // Ticking "both" sets read and write to match. Ticking read or write sets "both" to
        // whether both are ticked: read on and write off gives both off, and then ticking write
        // turns both on.
        if (parts[1] == "both") { var on = box.IsChecked == true; if (read != null) read.IsChecked = on; if (write != null) write.IsChecked = on; }
        else if (both != null && read != null && write != null) both.IsChecked = read.IsChecked == true && write.IsChecked == true;
        _rightsClick = false;
    }
}
