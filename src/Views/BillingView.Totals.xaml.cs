/*
 * Works out the cart's money figures and paints them on the billing screen: subtotal, discount,
 * tax (one flat rate or per-category slabs), delivery, the grand total, the tender readout and the
 * pay-screen bill slip. RefreshCart leads into RecalcTotal, which stores `_grandTotal` and then
 * calls SyncTender, RefreshPayBill and PaintEditedNet, which all read that stored total. While an
 * order is being edited (`_orderEdit` with `_lastOrder`), a round off taken from the Give box or
 * from the saved order is subtracted to get the net figure shown. The discount editor fields
 * (`_discType`, `_discValue`, `_discScope`, `_discCoupon`) are filled either from the enabled menu
 * discount or from a stored offer, and they feed DiscountAmtFor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;

namespace evvoVik.Views
{
    public partial class BillingView
    {
        /// <summary>
        /// A dot in the category ribbon: assigns the clicked dot to the active
        /// category (never to "all") and repaints the dots.
        /// </summary>
        private void CatDot_Click(object sender, RoutedEventArgs e)
        {
            // Marking the routed click as handled keeps ordinary handlers on ancestor elements
            // from also reacting to it.
            e.Handled = true;
            // The "all" pseudo-category has no dot of its own. The sender must carry the dot value
            // as a string Tag, or the click is ignored.
            if (_activeCat == "all" || !(sender is FrameworkElement { Tag: string dot })) return;
            PosStore.Current.AssignCategoryDot(_activeCat, dot);
            PaintCatDots(true);
        }

        /// <summary>
        /// Bring the shown menu collection in line with the next list in place:
        /// drop missing items, move or insert the rest into order. A list with
        /// duplicate ids is copied over whole.
        /// </summary>
        private static void SyncShown(ObservableCollection<MenuItemModel> current, IReadOnlyList<MenuItemModel> next)
        {
            // The alignment below matches items by id, so repeated ids in `next` would make it
            // ambiguous. For example, next ids [3,3] give one distinct id against a count of two,
            // so the collection is rebuilt from scratch instead.
            if (next.Select(i => i.Id).Distinct().Count() != next.Count)
            {
                current.Clear();
                foreach (var item in next)
                {
                    current.Add(item);
                }
                return;
            }

            // First pass: drop every item whose id is absent from `next`. Walking backwards keeps
            // RemoveAt from shifting indices not yet visited.
            var keep = next.Select(i => i.Id).ToHashSet();
            for (int i = current.Count - 1; i >= 0; i--)
            {
                if (!keep.Contains(current[i].Id))
                {
                    current.RemoveAt(i);
                }
            }

            // Second pass: after step i, positions 0..i hold next's ids in order, so the search
            // for a match starts at i. Example: current [A,B,C], next [C,A,B]; at i=0, C is found
            // at 2 and moved to 0, giving [C,A,B], and the later steps all hit the continue.
            for (int i = 0; i < next.Count; i++)
            {
                if (i < current.Count && current[i].Id == next[i].Id)
                {
                    continue;
                }

                int found = -1;
                for (int j = i; j < current.Count; j++)
                {
                    if (current[j].Id == next[i].Id)
                    {
                        found = j;
                        break;
                    }
                }

                if (found >= 0)
                {
                    // A match keeps the existing object in `current`, and so does the continue
                    // above. The instance from `next` is only used when nothing with that id is
                    // present.
                    current.Move(found, i);
                }
                else
                {
                    current.Insert(i, next[i]);
                }
            }

            // Whatever ends up past the last position of `next` is cut off here, such as a second
            // copy of an id that `current` already held.
            while (current.Count > next.Count)
            {
                current.RemoveAt(current.Count - 1);
            }
        }

        private void RefreshCart()
        {
            // The empty-cart placeholder shows only when there are no lines, and the totals are
            // always recalculated afterwards.
            CartEmpty.Visibility = _cart.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            RecalcTotal();
        }

        /// <summary>
        /// Recompute the cart totals: discount, tax (slab or flat rate),
        /// delivery charge and the grand total, then repaint the totals card,
        /// the tender readout and, on the pay screen, the bill slip.
        /// </summary>
        private void RecalcTotal()
        {
            // Before the XAML controls exist, the whole method returns early, so neither the
            // tender nor the slip is touched.
            if (TotalAmount is null) return; // not mounted
            ShowOpenTaxChoice();
            // Order kinds with tax off force the picker to 0 first, so later reads of the picker
            // agree with the kind.
            if (ServiceMode.TaxOff(OrderKind()))
                SelectTaxPct(0m);
            var subtotal = _cart.Sum(c => c.LineTotal);
            // The discount is based on the pre-tax subtotal. Flooring the payable at zero covers a
            // discount larger than the subtotal.
            var discountAmount = DiscountAmtFor(subtotal);
            // Payable after discount, before tax.
            var rawPayable = Math.Max(0m, subtotal - discountAmount);
            decimal taxPct, taxAmt, taxAdded;
            // Tax is taken one of three ways. It is zero when "no tax" is chosen or the kind is
            // tax-off. It comes from the slab result when slabs apply. Otherwise it is the flat
            // applied rate on the payable, e.g. 5% of 200.00 gives 10.00, which is both shown and
            // added.
            if (NoTaxChosen() || ServiceMode.TaxOff(OrderKind())) { taxPct = 0m; taxAmt = 0m; taxAdded = 0m; }
            else if (ItemSlabs())
            {
                // A positive LabelPct means the slabs resolve to one rate, so the tax is
                // recomputed on the payable at that rate. Otherwise the slab's Shown amount is
                // displayed and its Added amount goes into the total, and the two may differ.
                var slab = BillRates.Amount(_cart, rawPayable);
                if (slab.LabelPct > 0m) { taxPct = slab.LabelPct; taxAmt = Math.Round(rawPayable * taxPct / 100m, 2); taxAdded = taxAmt; }
                else { taxPct = 0m; taxAmt = slab.Shown; taxAdded = slab.Added; }
            }
            else { taxPct = AppliedTaxPct(); taxAmt = Math.Round(rawPayable * taxPct / 100m, 2); taxAdded = taxAmt; }
            // The value returned by ServiceMode.ChargeTax is added to the total in addition to
            // `_delivery` itself.
            var delivery = ServiceMode.ChargeTax(OrderKind(), _delivery,
                _lastOrder?.Id ?? 0, _lastOrder?.Status);
            // Example: payable 200.00 + tax added 10.00 + `_delivery` 30.00 + returned charge 0
            // gives a grand total of 240.00.
            _grandTotal = Math.Round(rawPayable + taxAdded + _delivery + delivery, 2);

            // The tax split rows are used only when there is a shown tax amount. In the slab case
            // taxPct can be 0 here while taxAmt is positive.
            if (taxAmt > 0m)
            {
                TotalAmount.Text = Money(_grandTotal);
                TotalAmount.FontSize = 18;
                TotalAmount.FontWeight = FontWeights.Black;

                // Share returns up to two labelled parts. A missing part leaves its label and
                // amount blank.
                var parts = BillRates.Share(taxPct, taxAmt);
                TotalLabel.Text = Loc.T(PayScreen ? "bill_amount" : "total"); // “Total” reads odd on the payment
                CgstLabel.Text = parts.Count > 0 ? parts[0].Label : "";
                CgstAmount.Text = parts.Count > 0 ? Money(parts[0].Amount) : "";
                SgstLabel.Text = parts.Count > 1 ? parts[1].Label : "";
                SgstAmount.Text = parts.Count > 1 ? Money(parts[1].Amount) : "";
                GstSplit.Visibility = Visibility.Visible;
                TaxAmountLabel.Visibility = Visibility.Collapsed;
                TaxAmount.Visibility = Visibility.Collapsed;
                FinalLabel.Visibility = Visibility.Collapsed;
                FinalAmount.Visibility = Visibility.Collapsed;
            }
            else
            {
                TotalAmount.Text = Money(_grandTotal);
                TotalAmount.FontSize = 18;
                TotalAmount.FontWeight = FontWeights.Black;
                GstSplit.Visibility = Visibility.Collapsed;
                TaxAmountLabel.Visibility = Visibility.Collapsed;
                TaxAmount.Visibility = Visibility.Collapsed;
                FinalLabel.Visibility = Visibility.Collapsed;
                FinalAmount.Visibility = Visibility.Collapsed;

                TotalLabel.Text = Loc.T(PayScreen ? "bill_amount" : "total");
            }

            // A second readout of the same discount amount, painted only when the control exists.
            if (DiscAmountText is not null) DiscAmountText.Text = Money(DiscountAmtFor(subtotal));
            PaintSubtotalDiscount(subtotal);
            ShowDiscName();
            // While a loaded order is being edited, the fresh totals and both delivery values are
            // passed to ServiceMode.CoverUnbilled.
            if (_orderEdit && _lastOrder is not null)
                ServiceMode.CoverUnbilled(_lastOrder, _grandTotal, taxPct, taxAmt, _delivery, delivery);
            // SyncTender reads `_grandTotal`, so it has to run after the total above is stored.
            SyncTender();
            // Rebuild the on-screen pay card from the new numbers while it is up.
            if (PayScreen) RefreshPayBill();
            // Runs last so that, when editing, its net figures replace the TotalAmount, TotalLabel
            // and TenderTotal text written above.
            PaintEditedNet();
        }

        /// <summary>Keep the working bill figure net of the round off while
        /// editing an order.</summary>
        private void PaintEditedNet()
        {
            // Outside order editing, and whenever there is no positive round off, the gross
            // figures painted by RecalcTotal stay as they are.
            if (!_orderEdit)
            {
                return;
            }

            var roundOff = ActiveEditRoundOff();
            if (roundOff <= 0m)
            {
                return;
            }

            PaintRoundOff(roundOff);
            // Example: a grand total of 243.40 with a round off of 3.40 shows 240.00, floored at
            // zero.
            var net = Math.Max(0m, _grandTotal - roundOff);
            if (TenderTotal is not null)
            {
                // The tender box keeps the gross total, matching what SyncTender wrote. Only the
                // totals card shows the net figure.
                TenderTotal.Text = _grandTotal.ToString("0.00");
            }
            if (TotalLabel is not null)
            {
                // The label switches to "total" even on the pay screen, replacing the
                // "bill_amount" label RecalcTotal chose.
                TotalLabel.Text = Loc.T("total");
            }
            if (TotalAmount is not null)
            {
                TotalAmount.Text = Money(net);
            }
            // FinalAmount is only updated while visible. RecalcTotal collapses it on every run.
            if (FinalAmount is not null && FinalAmount.Visibility == Visibility.Visible)
            {
                FinalAmount.Text = Money(net);
            }
        }

        /// <summary>
        /// The bill amount for edits: the same net figure PaintEditedNet paints, or the plain grand
        /// total when not editing or when there is no round off.
        /// </summary>
        private decimal EditedBillAmount()
        {
            if (!_orderEdit)
            {
                return _grandTotal;
            }

            var roundOff = ActiveEditRoundOff();
            return roundOff > 0m ? Math.Max(0m, _grandTotal - roundOff) : _grandTotal;
        }

        /// <summary>
        /// The round off that applies while editing: a keyed Give amount wins,
        /// otherwise the round off saved on the loaded order.
        /// </summary>
        private decimal ActiveEditRoundOff()
        {
            if (!_orderEdit)
            {
                return 0m;
            }

            // Any positive Give amount switches to the live shortfall, which is 0 when the Give
            // covers the total. In that case the saved round off is ignored.
            return CustomerGive() > 0m
                ? RoundOffAmount()
                : SavedEditRoundOff();
        }

        private decimal SavedEditRoundOff()
        {
            // The saved round off only counts during an edit, with a loaded order and a positive
            // grand total.
            if (!_orderEdit || _lastOrder is null || _grandTotal <= 0m)
            {
                return 0m;
            }

            // A negative saved round off is clamped to zero. That then triggers the fallback
            // below.
            var resolved = Math.Round(Math.Max(0m, _lastOrder.RoundOff), 2);
            if (resolved <= 0m)
            {
                // Fallback: infer the round off as the gap to the saved total. Example: saved
                // RoundOff 0, saved Total 240.00, grand total 243.40 gives 3.40.
                var savedNet = Math.Round(Math.Max(0m, _lastOrder.Total), 2);
                if (savedNet > 0m && savedNet < _grandTotal)
                {
                    resolved = Math.Round(_grandTotal - savedNet, 2);
                }
            }

            // The result must lie strictly between zero and the grand total. A round off equal to
            // or above the whole bill yields 0.
            return resolved > 0m && resolved < _grandTotal
                ? resolved
                : 0m;
        }

        /// <summary>Remember a server line removed while editing an order.</summary>
        private void RememberEditedRemoval(CartLine line)
        {
            // Lines with a ServerLineId of 0 are ignored, and so is any removal made while not
            // editing an order.
            if (!_orderEdit || line.ServerLineId == 0)
            {
                return;
            }

            _editRemoved.Add(line.ServerLineId);
        }

        /// <summary>Drop lines removed while editing again, so they are not
        /// resurrected.</summary>
        private void DropEditedRemovals()
        {
            if (!_orderEdit || _editRemoved.Count == 0)
            {
                return;
            }

            // Walks backwards so RemoveAt does not skip the line that slides into a freed slot.
            for (int i = _cart.Count - 1; i >= 0; i--)
            {
                if (_editRemoved.Contains(_cart[i].ServerLineId))
                {
                    _cart.RemoveAt(i);
                }
            }
        }

        /// <summary>The discount title; empty title hides the row.</summary>
        private void ShowDiscName()
        {
            if (DiscNameText is null) return;
            var name = DiscountTitle();
            DiscNameText.Text = name;
            // A blank title collapses the row instead of leaving an empty line.
            DiscNameText.Visibility = name.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The subtotal and the offer discount rows; the offer rows
        /// drop while there is no discount.</summary>
        private void PaintSubtotalDiscount(decimal subtotal)
        {
            if (SubtotalAmount is not null) SubtotalAmount.Text = Money(subtotal);
            // Both offer controls must exist. The subtotal is painted even when they don't.
            if (OfferDiscLabel is null || OfferDiscAmount is null) return;
            var offer = DiscountAmtFor(subtotal);
            bool show = offer > 0m;
            OfferDiscLabel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            OfferDiscAmount.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;
            var who = DiscountTitle();
            // With no discount title, the localized generic "discount" label is used.
            OfferDiscLabel.Text = who.Length == 0 ? Loc.T("discount") : who;
            OfferDiscAmount.Text = "−" + Money(offer);
        }

        /// <summary>The discount's customer-facing name: the enabled menu
        /// discount first, else the picked offer.</summary>
        private string DiscountTitle()
        {
            // The menu discount's name is used only when menu discounts are in use and switched
            // on. Otherwise `_discScope` is read as an offer id, and empty, non-numeric or 0 gives
            // an empty title.
            if (UseMenuDiscount && BillRates.DiscountOn)
            {
                return (BillRates.Enabled?.Name ?? "").Trim();
            }

            return int.TryParse(_discScope, out int id) && id != 0
                ? (PosStore.Current.FindDiscount(id)?.Name ?? "").Trim() : "";
        }

        /// <summary>
        /// Is "no tax" chosen? On the pay screen a saved negative rate means
        /// no tax unless the rate was picked by hand; else the tax picker's
        /// selected rate decides.
        /// </summary>
        private bool NoTaxChosen()
        {
            if (PayScreen || IsPayMode)
            {
                // On the pay screen, a negative TaxPct saved on the order means no tax, but a
                // hand-picked rate (`_taxManual`) overrides this.
                if (!_taxManual && (_lastOrder?.TaxPct ?? 0m) < 0m) return true;
            }
            var sel = TaxSelect?.SelectedItem as ComboBoxItem;
            // The picker Tag holds the rate as text, and zero or below counts as "no tax". With no
            // selection or an unparsable tag, tax is treated as chosen.
            if (sel?.Tag is string s && decimal.TryParse(s, out var v)) return v <= 0m;
            return false;
        }

        /// <summary>
        /// Per-category tax slabs apply unless the order kind is tax-free, tax
        /// is off, the rate was set by hand, or the pay screen has a fixed rate.
        /// </summary>
        private bool ItemSlabs()
        {
            if (ServiceMode.TaxOff(OrderKind())) return false;
            if (!BillRates.TaxOn || _taxManual) return false;
            // A positive fixed pay-screen rate takes the flat-rate path instead of the slabs.
            if (PayScreen && PayScreenTaxPct() > 0m) return false;
            return true;
        }

        /// <summary>
        /// The tax rate sent with the payment; -1 means no tax.
        /// </summary>
        private decimal CurrentTaxPct()
        {
            // The -1 sentinel stands for no tax, which keeps it apart from a 0 rate.
            if (NoTaxChosen() || ServiceMode.TaxOff(OrderKind())) return -1m;
            if (!ItemSlabs()) return AppliedTaxPct();
            var subtotal = _cart.Sum(c => c.LineTotal);
            var payable = Math.Max(0m, subtotal - DiscountAmtFor(subtotal));
            // In slab mode this returns the slab's single rate, which is 0 when the slab result
            // has no single rate.
            return BillRates.Amount(_cart, payable).LabelPct;
        }

        private decimal DiscountAmtFor(decimal subtotal)
        {
            if (UseMenuDiscount)
            {
                if (!BillRates.DiscountOn)
                {
                    return 0m;
                }

                // A fixed discount is capped at the subtotal. A percentage is rounded to paise,
                // e.g. 12.5% of 99.99 = 12.49875, giving 12.50. Percentages are not capped here;
                // RecalcTotal floors the payable at zero.
                return BillRates.DiscountKind == "fixed"
                    ? Math.Min(BillRates.DiscountValue, subtotal)
                    : Math.Round(subtotal * BillRates.DiscountValue / 100m, 2);
            }

            if (_discValue <= 0m)
            {
                return 0m;
            }

            // The same rules as the menu branch, applied to the editor's own type and value. A
            // value of zero or less means no discount.
            return _discType == "fixed"
                ? Math.Min(_discValue, subtotal)
                : Math.Round(subtotal * _discValue / 100m, 2);
        }

        private static string Money(decimal n)
        {
            // Rounds to two places, then prefixes the rupee sign. The decimal separator follows
            // the current culture.
            return $"₹{Math.Round(n, 2):0.00}";
        }

        /// <summary>
        /// The billing screen's charge picks as one payload.
        /// </summary>
        private PayPayload BuildChargesPayload() => new()
        {
            Payment = (PayCard.IsChecked ?? false) ? "card"
                : (PayUpi.IsChecked ?? false) ? "upi" : (PayDue.IsChecked ?? false) ? "due" : "cash",
            DiscountType = UseMenuDiscount ? BillRates.DiscountKind : _discType,
            DiscountValue = UseMenuDiscount ? BillRates.DiscountValue : _discValue,
            DiscountPct = AppliedDiscountPct(), DeliveryCharge = _delivery,
            TaxPct = CurrentTaxPct(),
            KeepTaxPct = true,
            RoundOff = RoundOffAmount()
        };

        /// <summary>Parse the cashier's optional Give amount; 0 when empty or invalid.</summary>
        private decimal CustomerGive()
        {
            // A missing box, blank or unparsable text, or a non-positive amount all count as
            // "nothing given".
            if (TenderGive is null || !TryMoney(TenderGive.Text, out var give) ||
                give <= 0m)
            {
                return 0m;
            }

            return give;
        }

        private static bool TryMoney(string text, out decimal value)
        {
            value = 0m;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // The currency sign and spaces are stripped. The current culture is tried first without
            // group separators, then the invariant culture, so "1,234.50" and "500.50" parse
            // either way.
            var clean = text.Trim().Replace("₹", "").Replace(" ", "");
            // In a culture whose decimal separator is a comma, "1,5" is read as 1.5 by this first
            // attempt.
            if (decimal.TryParse(clean, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            return decimal.TryParse(clean, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Shortfall = grand total − what was given, when less than the total was given.
        /// </summary>
        private decimal RoundOffAmount()
        {
            var give = CustomerGive();
            // Example: grand total 243.40 and Give 240.00 gives 3.40. A Give of 250.00 gives 0,
            // since a surplus is shown as change by SyncTender instead.
            return give > 0m && give < _grandTotal
                ? Math.Round(_grandTotal - give, 2)
                : 0m;
        }

        /// <summary>The round off shown: the edit value while editing, else the
        /// live shortfall.</summary>
        private decimal ShownRoundOff()
        {
            // While editing, the saved round off also counts. Otherwise only a Give below the
            // total does.
            return _orderEdit
                ? ActiveEditRoundOff()
                : RoundOffAmount();
        }

        private void PaintRoundOff(decimal roundOff)
        {
            // A zero or negative round off clears the text and hides the line.
            if (RoundOffText is not null)
                RoundOffText.Text = roundOff > 0m ? "−" + Money(roundOff) : "";
            if (RoundOffLine is not null)
                RoundOffLine.Visibility = roundOff > 0m ? Visibility.Visible : Visibility.Collapsed;
        }

        // Tender: shows the total, the change to return for a surplus, or the
        // round off for a shortfall.
        private void SyncTender()
        {
            // All three tender controls are needed. Without them nothing here is painted.
            if (TenderTotal is null || TenderReturn is null || TenderGive is null) return;
            TenderTotal.Text = _grandTotal.ToString("0.00");
            var give = CustomerGive();
            if (give <= 0m)
            {
                // With no Give amount, both the change and the round off are cleared.
                TenderReturn.Text = "";
                PaintRoundOff(0m);
                return;
            }

            // Typing a Give amount selects cash as the payment method.
            if (PayCash is not null) PayCash.IsChecked = true;
            // Example: Give 250.00 against 243.40 gives a diff of 6.60, shown as change. Give
            // 240.00 gives -3.40, shown as a 3.40 round off.
            var diff = Math.Round(give - _grandTotal, 2);
            if (diff >= 0m)
            {
                TenderReturn.Text = diff.ToString("0.00"); // return only surplus
                PaintRoundOff(0m);
            }
            else
            {
                TenderReturn.Text = "";
                PaintRoundOff(-diff);
            }
        }

        /// <summary>
        /// Rebuild the pay screen's bill slip from the current cart, discount,
        /// tax halves, delivery and round off.
        /// </summary>
        private void RefreshPayBill()
        {
            if (PayThermal is null) return;
            // The slip is rebuilt from scratch each time. Old children are cleared before
            // painting.
            PayThermal.Children.Clear();

            var subtotal = _cart.Sum(c => c.LineTotal);
            var disc = DiscountAmtFor(subtotal);
            var taxPct = CurrentTaxPct();

            // The slip's tax is recomputed from CurrentTaxPct on the discounted subtotal and then
            // split into halves for the CGST and SGST rows.
            var tax = Math.Round(Math.Max(0m, subtotal - disc) * taxPct / 100m, 2);
            var halves = BillRates.Halves(taxPct, tax);
            var roundOff = ShownRoundOff();
            // The printed total is the grand total less the shown round off, e.g. 243.40 − 3.40 =
            // 240.00.
            var paidAmount = Math.Max(0m, _grandTotal - roundOff);
            // The outlet name comes from the order first, then the app setting, then a fixed
            // literal.
            var outletName = string.IsNullOrWhiteSpace(_lastOrder?.OutletName)
                ? (string.IsNullOrWhiteSpace(AppSettings.OutletName) ? "Evvovik" : AppSettings.OutletName)
                : _lastOrder.OutletName;
            var billNo = _lastOrder?.OrderNo ?? "";
            var when = _lastOrder?.OpenedAt ?? "";
            // Keeps the first 16 characters of the stamp and replaces a 'T' separator with a
            // space.
            if (when.Length >= 16) when = when.Substring(0, 16).Replace("T", " ");
            var cust = CustNameBox?.Text?.Trim() ?? "";
            var phone = CustPhoneBox?.Text?.Trim() ?? "";
            // THIS order's service mode profile; fall back to the default.
            var invKind = string.IsNullOrWhiteSpace(_lastOrder?.Type)
                ? (IsPickupZone() ? "pickup" : (TabDelivery.IsChecked ?? false) ? "delivery" : "dine_in")
                : _lastOrder!.Type;
            // The invoice profile for this kind's screen, or the store default when none is found.
            var inv = PosStore.Current.InvoiceForScreen(InvoiceScreens.ForOrder(invKind))
                      ?? PosStore.Current.DefaultInvoice;
            var invPhone = InvoiceProfile.DisplayPhone(inv.Phone);
            var invTitle = string.IsNullOrWhiteSpace(inv.Title) ? outletName : inv.Title.Trim();
            var invBillNo = string.IsNullOrWhiteSpace(billNo) ? "" : OrderNumbers.Series(billNo);
            // The heading names the table when one is set. Otherwise it shows the order type,
            // defaulting to pickup.
            var tableNo = _table.Number > 0 ? Loc.T("bill_to_table", _table.Number) : Loc.OrderType(string.IsNullOrWhiteSpace(_lastOrder?.Type) ? "pickup" : _lastOrder.Type);
            var (invDate, invTime) = BillStamp(when);
            var invSvc = Loc.OrderType(invKind);
            if (string.IsNullOrWhiteSpace(invSvc))
                invSvc = string.Equals(invKind, "dine_in", StringComparison.OrdinalIgnoreCase)
                    ? Loc.T("dine_in") : Loc.T("pickup");
            // The screen's table wins. Otherwise the order's saved table number is used, and 0
            // adds nothing to the service text.
            var invTableNo = _table.Number > 0 ? _table.Number : _lastOrder?.TableNo ?? 0;
            if (invTableNo > 0)
                invSvc += $" : {invTableNo.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            // The pickup layout is used when the profile defaults to pickup or the kind is pickup.
            // Phone and address print only for delivery.
            var invPickup = inv.IsPickupDefault || string.Equals(invKind, "pickup", StringComparison.OrdinalIgnoreCase);
            var invAddress = string.Equals(invKind, "delivery", StringComparison.OrdinalIgnoreCase);
            var collectedNote = PosStore.OrderCollectedNote(_lastOrder);
            var slip = new BillSlipModel
            {
                LogoPath = InvoiceFiles.FullPath(inv),
                Title = invTitle, Subtitle = inv.Subtitle ?? "", Phone = invPhone, BillNo = invBillNo,
                Token = KotToken(_lastOrder),
                PickupToken = invPickup ? PosStore.Current.PickupTokenNumber(_lastOrder?.Id ?? 0) : "",
                Address = inv.Address ?? "",
                Heading = invPickup || string.IsNullOrWhiteSpace(invBillNo) ? tableNo
                    : $"{invBillNo} · {tableNo}",
                When = when, DateText = invDate, TimeText = invTime, Cashier = BillCashier(_lastOrder), Service = invSvc,
                Customer = cust, CustomerPhone = invAddress ? phone : "",
                CustomerAddress = invAddress ? CustAddressBox?.Text?.Trim() ?? "" : "",
                Notes = string.IsNullOrWhiteSpace(collectedNote) ? [] : [collectedNote],
                EmptyText = Loc.T("cart_empty"),
                Lines = _cart.Select(line => new BillSlipLine
                {
                    Name = ComboCaption.LineName(line.ItemId, line.Name, line.VariantName),
                    Qty = line.LooseQty > 0m && !string.IsNullOrWhiteSpace(line.LooseUnit)
                        ? LooseSale.Format(line.LooseQty, line.LooseUnit)
                        : line.Qty.ToString(),
                    Rate = Money(line.LooseRate > 0m ? line.LooseRate : line.Price),
                    Amount = Money(line.LineTotal),
                    Note = line.Note ?? ""
                }).ToList(),
                Subtotal = Money(subtotal),
                Discount = disc > 0m ? "−" + Money(disc) : null,
                RoundOffDiscount = roundOff > 0m ? "−" + Money(roundOff) : null,
                TaxLabel = "", Tax = null,
                CgstLabel = halves.Count > 0 ? halves[0].Label : "",
                Cgst = halves.Count > 0 ? Money(halves[0].Amount) : "",
                SgstLabel = halves.Count > 1 ? halves[1].Label : "",
                Sgst = halves.Count > 1 ? Money(halves[1].Amount) : "",
                Delivery = _delivery > 0m ? Money(_delivery) : null,
                Total = Money(paidAmount), FooterNote = inv.FooterNote ?? "",
                Points = inv.TermPoints
            };
            // The chosen layout paints into the cleared PayThermal panel.
            if (invPickup)
                BillSlip.PaintPickup(PayThermal, slip);
            else
                BillSlip.Paint(PayThermal, slip);
        }

        /// <summary>
        /// The order's date and time for the slip; the current clock when the
        /// stamp cannot be parsed.
        /// </summary>
        private static (string Date, string Time) BillStamp(string opened)
        {
            // Tries the current culture, then the invariant culture. An empty or unparsable stamp
            // prints the current date and time instead.
            if (DateTime.TryParse(opened, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var stamp) ||
                DateTime.TryParse(opened, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out stamp))
                return (stamp.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), stamp.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            var now = DateTime.Now;
            return (now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The cashier name printed on the bill.
        /// </summary>
        private static string BillCashier(OrderDto? order) => PosStore.Current.BillCashierName(order);

        /// <summary>
        /// KOT numbers for the slip: from the local store, else from the
        /// order's own list.
        /// </summary>
        private static string KotToken(OrderDto? order)
        {
            // Orders with no id have no KOT numbers to print.
            if (order is null || order.Id == 0) return "";
            var parsedTokens = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
            // Falls back to the order's own list: positives only, deduplicated and sorted, e.g.
            // [3,0,1,3] gives "1, 3".
            if (parsedTokens.Count == 0)
                parsedTokens = (order.KotNumbers ?? [])
                    .Where(n => n > 0).Distinct().OrderBy(n => n).ToList();

            return parsedTokens.Count == 0 ? "" : string.Join(", ", parsedTokens);
        }

        /// <summary>Carry a created-order discount into the loaded editor.</summary>
        private bool SelectCaptainOffer(OrderDto order)
        {
            // A missing offer id, or an id with no stored discount, returns false and leaves the
            // editor fields unchanged.
            if (order.OfferId <= 0)
            {
                return false;
            }

            var discount = PosStore.Current.FindDiscount(order.OfferId);
            if (discount is null)
            {
                return false;
            }

            // Any kind other than "fixed" becomes a percentage. Values are clamped to 0 or more,
            // and percentages to at most 100, e.g. 120 becomes 100.
            _discType = discount.Kind == "fixed" ? "fixed" : "pct";
            var value = discount.Value < 0m ? 0m : discount.Value;
            if (_discType == "pct" && value > 100m)
            {
                value = 100m;
            }

            _discValue = value;
            _discCoupon = discount.Coupon ?? "";
            _discScope = discount.Id.ToString();
            // Marks the discount as set by hand and records the offer id alongside it.
            _discManual = true;
            _captainOfferId = discount.Id;
            return true;
        }

        /// <summary>
        /// Mirror the enabled menu discount into the discount fields.
        /// </summary>
        private void ApplyMenuDiscountFields()
        {
            var d = BillRates.Enabled;
            // With no enabled discount, this falls back to a percentage type with an empty scope.
            // The value is 0 whenever menu discounts are off.
            _discType = d?.Kind == "fixed" ? "fixed" : "pct";
            _discValue = BillRates.DiscountOn ? BillRates.DiscountValue : 0m;
            _discCoupon = d?.Coupon ?? "";
            _discScope = d != null ? d.Id.ToString() : "";
        }

        /// <summary>Scope picker: the stored discounts by name.</summary>
        private void FillDiscTypes()
        {
            if (DiscScope is null) return;
            // `_syncingDisc` is held true during the rebuild and reset afterwards. DiscOpen_Click
            // raises it again around its own control writes.
            _syncingDisc = true;
            DiscScope.Items.Clear();
            foreach (var d in PosStore.Current.ListDiscounts())
                DiscScope.Items.Add(new ComboBoxItem { Content = d.Name, Tag = d.Id.ToString() });
            DiscScope.SelectedIndex = -1;
            _syncingDisc = false;
        }

        /// <summary>Select a menu offer by id; none selected on a miss.</summary>
        private void SelectDiscScope(string id)
        {
            if (DiscScope is null) return;
            // Matches on the id string stored in the Tag. If nothing matches, the selection is
            // cleared.
            foreach (ComboBoxItem it in DiscScope.Items.OfType<ComboBoxItem>())
                if (it.Tag as string == id) { DiscScope.SelectedItem = it; return; }
            DiscScope.SelectedIndex = -1;
        }

        /// <summary>Fill the editor row from one offer record.</summary>
        private void ShowDiscRow(DiscountModel row)
        {
            DiscTypePct.IsChecked = row.Kind != "fixed";
            DiscTypeFixed.IsChecked = row.Kind == "fixed";
            // "0.##" drops trailing zeros, e.g. 12.50 shows as "12.5".
            DiscValue.Text = row.Value.ToString("0.##");
            DiscCoupon.Text = row.Coupon ?? "";
        }

        private void HideDiscCouponHint()
        {
            if (DiscCouponHint is null) return;
            DiscCouponHint.Visibility = Visibility.Collapsed;
        }

        private void DiscOpen_Click(object sender, RoutedEventArgs e)
        {
            // The picker is rebuilt first, with no selection. The menu discount is then mirrored
            // so `_discScope` points at it before the scope is selected below.
            FillDiscTypes();
            // Mirror the applied menu discount into the editor on open.
            if (UseMenuDiscount)
            {
                ApplyMenuDiscountFields();
            }

            _syncingDisc = true;
            SelectDiscScope(_discScope);
            DiscReason.Text = _discReason;
            DiscCoupon.Text = _discCoupon;
            DiscValue.Text = _discValue.ToString("0.##");
            DiscTypePct.IsChecked = _discType != "fixed";
            DiscTypeFixed.IsChecked = _discType == "fixed";
            HideDiscCouponHint();
            _syncingDisc = false;
            // The overlay opens only after every field is filled, and focus goes to the scope
            // picker.
            DiscOverlay.Visibility = Visibility.Visible;
            DiscScope.Focus();
        }
    }
}
