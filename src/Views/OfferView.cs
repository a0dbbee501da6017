/*
 * Lists discounts from PosStore.Current and edits them in an in-place modal. The _editingDiscount
 * field links OpenDiscountEditor to SaveDiscount_Click: null means a new discount, otherwise the
 * listed row is updated. Row buttons and checkboxes find their discount through the control's Tag.
 * A successful save, a delete, each toggle and each closing of the editor all end in
 * RefreshDiscounts, which re-reads the whole list from the store and rebinds it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using evvoVik.Data;
using evvoVik.Models;
#pragma warning disable CS8618

namespace evvoVik.Views
{
    /// <summary>
    /// Offer view — manages the restaurant's discounts/coupons. Lists every
    /// discount with an edit/delete, and opens an editor modal to create/update one.
    /// </summary>
    public partial class OfferView : UserControl
    {
        public OfferView()
        {
            InitializeComponent();
            // Loaded can fire again each time the control re-enters the visual tree, so returning
            // to this view reloads the list.
            Loaded += (_, _) => RefreshDiscounts();
        }

        // ---------------------------------------------------------------
        // List + editor modal.
        // ---------------------------------------------------------------

        private DiscountModel? _editingDiscount;

        private void RefreshDiscounts()
        {
            if (DiscountList == null) return;   // fires before IC is wired
            // A new list is assigned as ItemsSource, so the rows need no change notifications of
            // their own. The empty-state element shows when the count is 0.
            var discounts = PosStore.Current.ListDiscounts();
            DiscountList.ItemsSource = discounts;
            if (DiscountEmpty != null)
                DiscountEmpty.Visibility = discounts.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CreateDiscount_Click(object sender, RoutedEventArgs e)
            => OpenDiscountEditor(null);

        private void EditDiscount_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from a button whose Tag is not a DiscountModel are ignored.
            if (sender is Button { Tag: DiscountModel row }) OpenDiscountEditor(row);
        }

        private void OpenDiscountEditor(DiscountModel? row)
        {
            _editingDiscount = row;
            DiscountDlgTitle.Text = Loc.T(row is null ? "create_discount" : "edit_discount");
            DiscountNameBox.Text = row?.Name ?? "";
            // A zero value leaves the box blank. "0.##" keeps up to two decimals, so 10 shows "10"
            // and 3.456 shows "3.46".
            DiscountValueBox.Text = row == null || row.Value == 0 ? "" : row.Value.ToString("0.##");
            DiscountCouponBox.Text = row?.Coupon ?? "";
            // Setting Text to its current value raises no TextChanged, so the hint is repainted
            // explicitly here.
            PaintCouponHint();
            // A new discount (null Kind) or any kind other than "fixed" selects percentage.
            DiscountKindPct.IsChecked = row?.Kind != "fixed";
            DiscountKindFixed.IsChecked = row?.Kind == "fixed";
            DiscountInstagramBox.IsChecked = row?.InstagramOn ?? false;
            DiscountEditor.Visibility = Visibility.Visible;
            DiscountNameBox.Focus();
        }

        private void DiscountEditorCancel_Click(object sender, RoutedEventArgs e)
        {
            DiscountEditor.Visibility = Visibility.Collapsed;
            RefreshDiscounts();
        }

        private void DiscountEditorDim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DiscountEditor.Visibility = Visibility.Collapsed;
            RefreshDiscounts();
        }

        // Stops a click inside the sheet from reaching the dimmer behind.
        private void DiscountEditorSheet_MouseDown(object sender, MouseButtonEventArgs e)
            => e.Handled = true;

        // CouponHint is a placeholder hint for the coupon box — shown only
        // while the box is empty.
        private void DiscountCouponBox_TextChanged(object sender, TextChangedEventArgs e)
            => PaintCouponHint();

        private void PaintCouponHint()
        {
            if (CouponHint == null) return;   // fires before IC is wired
            CouponHint.Visibility = string.IsNullOrEmpty(DiscountCouponBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void GenerateCoupon_Click(object sender, RoutedEventArgs e)
        {
            // Builds a code of four uppercase letters from Random.Shared, giving 26^4 = 456,976
            // combinations. Uniqueness is not checked here. Setting Text hides the hint through
            // TextChanged.
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            var code = new char[4];
            for (int i = 0; i < code.Length; i++)
                code[i] = chars[Random.Shared.Next(chars.Length)];
            DiscountCouponBox.Text = new string(code);
        }

        private void SaveDiscount_Click(object sender, RoutedEventArgs e)
        {
            // Create and update share this path; a null editing target produces a new model.
            var row = _editingDiscount ?? new DiscountModel();
            row.Name = DiscountNameBox.Text.Trim();
            row.Kind = DiscountKindFixed.IsChecked == true ? "fixed" : "pct";
            // If parsing fails, dv stays 0, so a blank or non-numeric entry saves a value of 0.
            // The current culture decides the decimal separator.
            decimal.TryParse(DiscountValueBox.Text, out var dv);
            row.Value = dv;
            row.Coupon = DiscountCouponBox.Text.Trim();
            row.InstagramOn = DiscountInstagramBox.IsChecked == true;
            // A row the store refuses comes back as an error message,
            // shown as a warning while the editor stays open.
            var error = PosStore.Current.SaveDiscount(row);
            // The editor and _editingDiscount are left as they are, so the next save retries the
            // same row.
            if (error != null)
            {
                AppAlert.Show(error, Loc.T("discount"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DiscountEditor.Visibility = Visibility.Collapsed;
            RefreshDiscounts();
        }

        private void DiscountOn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { Tag: DiscountModel row }) return;
            // IsChecked already holds the state after the click, so the new value is what gets
            // stored.
            PosStore.Current.SetDiscountEnabled(row.Id, ((CheckBox)sender).IsChecked == true);
            RefreshDiscounts();
        }

        private void DiscountCaptain_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { Tag: DiscountModel row }) return;
            PosStore.Current.SetDiscountOnCaptain(row.Id, ((CheckBox)sender).IsChecked == true);
            RefreshDiscounts();
        }

        private void DeleteDiscount_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: DiscountModel row }) return;
            // Only Yes proceeds. No, or dismissing the alert, leaves the discount in place.
            if (AppAlert.Show(Loc.T("remove_named", row.Name), "Evvovik", MessageBoxButton.YesNo)
                != MessageBoxResult.Yes) return;
            PosStore.Current.DeleteDiscount(row.Id);
            RefreshDiscounts();
        }
    }
}
