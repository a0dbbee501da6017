using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;
using OrderDto = evvoVik.Bridge.OrderDto;

namespace evvoVik.Views;

public partial class PointOfSaleView : UserControl
{
    /// <summary>
    /// Targeted in-place sync of an ObservableCollection to a new list: removes the
    /// items that are gone, moves retained items into the new order and inserts the
    /// new ones, so unchanged items keep their instances.
    /// </summary>
    private static void SyncShown(ObservableCollection<MenuItemModel> current,
                                  IReadOnlyList<MenuItemModel> next)
    {
        // Duplicate Ids make an in-place sync ambiguous, so rebuild the list outright.
        var distinctIds = next.Select(i => i.Id).Distinct().Count();
        // Two lines with the same Id cannot both be matched by Id, so the in-place path below
        // would leave the list out of step; clearing and re-adding is the only exact result.
        if (distinctIds != next.Count)
        {
            current.Clear();
            foreach (var x in next) current.Add(x);
            return;
        }

        // Hash set so the removal pass is O(1) per item instead of rescanning next for each
        // current entry.
        var nextIds = next.Select(i => i.Id).ToHashSet();

        // Drop removed first, so subsequent indices are stable.
        for (int i = current.Count - 1; i >= 0; i--)
            if (!nextIds.Contains(current[i].Id)) current.RemoveAt(i);

        // Walk the new order: move existing items into place, insert ones we don't have.
        // Because we deleted the gone-items up front, every retained item still sits at
        // index >= its target position; Move(from, to) never has to chase a moving target.
        for (int i = 0; i < next.Count; i++)
        {
            // Past the end of current, or a different Id at this slot, means the wanted item must
            // be moved in from further down or created.
            if (i >= current.Count || current[i].Id != next[i].Id)
            {
                int from = -1;
                // Search starts at i because slots before i are already final; a match earlier
                // would be a duplicate, which the check above rules out.
                for (int j = i; j < current.Count; j++)
                    if (current[j].Id == next[i].Id) { from = j; break; }
                // Move keeps the existing instance, so its bindings and any UI state stay
                // attached; Insert is only for Ids the list never held.
                if (from >= 0) current.Move(from, i);
                else          current.Insert(i, next[i]);
            }
        }
        // Defensive: if current is somehow longer than next at this point, trim the tail.
        while (current.Count > next.Count) current.RemoveAt(current.Count - 1);
    }

    void RefreshCart()
    {
        CartEmpty.Visibility = _cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecalcTotal();
    }

    void RecalcTotal()
    {
        if (TotalAmount == null) return; // events can fire before the page finishes loading
        ShowOpenTaxChoice();
        // Order kinds that carry no tax drop the tax pick to "No tax" here.
        if (ServiceMode.TaxOff(OrderKind())) SelectTaxPct(0m);

        // Subtotal is the raw sum of line totals before any discount; the discount is taken from
        // it and never pushes the base below zero.
        decimal subtotal = _cart.Sum(c => c.LineTotal);
        var discounted = Math.Max(0m, subtotal - DiscountAmtFor(subtotal));

        // Each line bills on its own item's tax, and taxes come back as separate CGST /
        // SGST lines. Manual scope still rates the whole bill at the operator's chosen %.
        decimal taxPct, taxAmt, taxAdded;
        if (NoTaxChosen() || ServiceMode.TaxOff(OrderKind()))
        {
            taxPct = 0m; taxAmt = 0m; taxAdded = 0m;
        }
        else if (ItemSlabs())
        {
            // Per-item slabs price each line on its own rate. A nonzero LabelPct means the whole
            // bill is treated as one rate, so tax is recomputed on the discounted base; otherwise
            // the slab split supplies separate shown and added amounts.
            var amount = BillRates.Amount(_cart, discounted);
            if (amount.LabelPct > 0)
            {
                taxPct = amount.LabelPct;
                // Example: discounted 1000.00 at 5% gives 50.00 tax.
                taxAmt = Math.Round(discounted * taxPct / 100m, 2);
                taxAdded = taxAmt;
            }
            else { taxPct = 0m; taxAmt = amount.Shown; taxAdded = amount.Added; }
        }
        else
        {
            taxPct = AppliedTaxPct();
            taxAmt = Math.Round(discounted * taxPct / 100m, 2);
            taxAdded = taxAmt;
        }

        // Any extra charge for this order kind is worked out from the delivery amount and the
        // saved order, and is added on top of tax and delivery.
        var extraCharge = ServiceMode.ChargeTax(OrderKind(), _delivery, _lastOrder?.Id ?? 0, _lastOrder?.Status);
        // Rounded once here so the tender, round-off and bill preview all work from the same
        // two-decimal total.
        var grand = Math.Round(discounted + taxAdded + _delivery + extraCharge, 2);
        _grandTotal = grand;
        // The CGST/SGST rows appear only when some tax is charged; both branches show the same
        // grand total.
        if (taxAmt > 0)
        {
            TotalAmount.Text = Money(grand);
            TotalAmount.FontSize = 18;
            TotalAmount.FontWeight = FontWeights.Black;

            // Halves may return fewer than two entries, so each label and amount is guarded by the
            // count.
            var halves = BillRates.Share(taxPct, taxAmt);
            TotalLabel.Text = Loc.T(IsPayMode ? "bill_amount" : "total");
            CgstLabel.Text = halves.Count > 0 ? halves[0].Label : "";
            CgstAmount.Text = halves.Count > 0 ? Money(halves[0].Amount) : "";
            SgstLabel.Text = halves.Count > 1 ? halves[1].Label : "";
            SgstAmount.Text = halves.Count > 1 ? Money(halves[1].Amount) : "";
            GstSplit.Visibility = Visibility.Visible;
            TaxAmountLabel.Visibility = Visibility.Collapsed;
            TaxAmount.Visibility = Visibility.Collapsed;
            FinalLabel.Visibility = Visibility.Collapsed;
            FinalAmount.Visibility = Visibility.Collapsed;
        }
        else
        {
            TotalAmount.Text = Money(grand);
            TotalAmount.FontSize = 18;
            TotalAmount.FontWeight = FontWeights.Black;
            GstSplit.Visibility = Visibility.Collapsed;
            TaxAmountLabel.Visibility = Visibility.Collapsed;
            TaxAmount.Visibility = Visibility.Collapsed;
            FinalLabel.Visibility = Visibility.Collapsed;
            FinalAmount.Visibility = Visibility.Collapsed;
            TotalLabel.Text = Loc.T(IsPayMode ? "bill_amount" : "total");
        }
        if (DiscAmountText != null) DiscAmountText.Text = Money(DiscountAmtFor(subtotal));
        PaintSubtotalDiscount(subtotal);
        ShowDiscName();
        // New grand total and tax: carry them onto the order being edited so the next
        // Send to KOT prints the right bill.
        if (_orderEdit && _lastOrder != null)
            ServiceMode.CoverUnbilled(_lastOrder, _grandTotal, taxPct, taxAmt, _delivery, extraCharge);
        // Tender must follow the grand total, because change and round-off are both measured
        // against it.
        SyncTender();
        if (IsPayMode) RefreshPayBill(); // keep the bill preview in step with the tender
        PaintEditedNet();
    }

    void PaintEditedNet()
    {
        if (!_orderEdit) return;
        var editRoundOff = ActiveEditRoundOff();
        // With no round-off in effect, the totals painted above already stand.
        if (editRoundOff <= 0) return;

        PaintRoundOff(editRoundOff);
        // Example: grand 502.40 with round-off 2.40 shows 500.00 as the total due, while the
        // tender field keeps the full 502.40.
        var net = Math.Max(0m, _grandTotal - editRoundOff);
        if (TenderTotal != null) TenderTotal.Text = _grandTotal.ToString("0.00");
        if (TotalLabel != null) TotalLabel.Text = Loc.T("total");
        if (TotalAmount != null) TotalAmount.Text = Money(net);
        if (FinalAmount != null && FinalAmount.Visibility == Visibility.Visible) FinalAmount.Text = Money(net);
    }

    decimal EditedBillAmount()
    {
        if (!_orderEdit) return _grandTotal;
        var editRoundOff = ActiveEditRoundOff();
        return editRoundOff > 0 ? Math.Max(0m, _grandTotal - editRoundOff) : _grandTotal;
    }

    decimal ActiveEditRoundOff()
    {
        if (!_orderEdit) return 0m;
        // An amount typed into the tender box takes precedence; otherwise the round-off saved with
        // the order is reused.
        return CustomerGive() > 0 ? RoundOffAmount() : SavedEditRoundOff();
    }

    decimal SavedEditRoundOff()
    {
        if (!_orderEdit || _lastOrder == null || _grandTotal <= 0) return 0m;
        var saved = Math.Round(Math.Max(0m, _lastOrder.RoundOff), 2);
        // Orders saved without an explicit round-off still imply one when the stored total is
        // below the current grand. Example: stored 500.00 against grand 502.40 gives 2.40.
        if (saved <= 0)
        {
            var savedTotal = Math.Round(Math.Max(0m, _lastOrder.Total), 2);
            if (savedTotal > 0 && savedTotal < _grandTotal) saved = Math.Round(_grandTotal - savedTotal, 2);
        }
        // A round-off at or above the grand total would wipe out the bill, so it is dropped.
        return saved > 0 && saved < _grandTotal ? saved : 0m;
    }

    void RememberEditedRemoval(CartLine line)
    {
        // Lines with ServerLineId 0 have no server row to remove, so they are not recorded.
        if (!_orderEdit || line.ServerLineId == 0) return;
        _editRemoved.Add(line.ServerLineId);
    }

    void DropEditedRemovals()
    {
        if (!_orderEdit || _editRemoved.Count == 0) return;
        // Walking backwards keeps the remaining indices valid while RemoveAt shifts the tail.
        for (var i = _cart.Count - 1; i >= 0; i--)
            if (_editRemoved.Contains(_cart[i].ServerLineId)) _cart.RemoveAt(i);
    }

    // Name the active discount over the mode-tile Discount row, so the bill shows which one applied.
    void ShowDiscName()
    {
        if (DiscNameText == null) return;
        var name = DiscountTitle();
        DiscNameText.Text = name;
        DiscNameText.Visibility = name.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    void PaintSubtotalDiscount(decimal subtotal)
    {
        if (SubtotalAmount != null) SubtotalAmount.Text = Money(subtotal);
        if (OfferDiscLabel == null || OfferDiscAmount == null) return;

        var discount = DiscountAmtFor(subtotal);
        var showDiscount = discount > 0m;
        OfferDiscLabel.Visibility = showDiscount ? Visibility.Visible : Visibility.Collapsed;
        OfferDiscAmount.Visibility = showDiscount ? Visibility.Visible : Visibility.Collapsed;
        if (!showDiscount) return;

        var title = DiscountTitle();
        OfferDiscLabel.Text = title.Length == 0 ? Loc.T("discount") : title;
        OfferDiscAmount.Text = "−" + Money(discount);
    }

    // Name of the discount in effect: the enabled menu discount, else the one picked by scope.
    string DiscountTitle()
    {
        if (UseMenuDiscount && BillRates.DiscountOn)
            return (BillRates.Enabled?.Name ?? "").Trim();
        if (int.TryParse(_discScope, out var id) && id != 0)
            return (PosStore.Current.FindDiscount(id)?.Name ?? "").Trim();
        return "";
    }

    // True when the saved order carries no tax or the operator picked the 0% option.
    bool NoTaxChosen()
    {
        // A saved order stamped with no tax stays untaxed on the Pay screen unless the
        // operator changed the rate.
        if (IsPayMode && !_taxManual && (_lastOrder?.TaxPct ?? 0m) < 0m) return true;

        var item = TaxSelect?.SelectedItem as ComboBoxItem;
        // The 0% option is read from a numeric Tag; a missing or non-numeric tag counts as tax
        // chosen.
        if (item?.Tag is string s && decimal.TryParse(s, out var v))
            return v <= 0m;
        return false;
    }

    // Give each menu line the GST on its own item rather than billing the whole bill
    // at one rate. Manual Pay-screen pick still rates everything at the operator's %.
    bool ItemSlabs()
    {
        if (ServiceMode.TaxOff(OrderKind())) return false;
        if (!BillRates.TaxOn || _taxManual) return false;
        if (IsPayMode && PayScreenTaxPct() > 0m) return false; // the Pay-screen radio overrides
        return true;
    }

    // The rate stamped on the order: -1 = no tax, else the %.
    decimal CurrentTaxPct()
    {
        if (NoTaxChosen() || ServiceMode.TaxOff(OrderKind())) return -1m;
        if (!ItemSlabs()) return AppliedTaxPct();
        // Slabs need the same discounted base the saved order is priced on, so an
        // edited invoice re-derives the identical CGST/SGST split.
        var lines = _cart.Sum(c => c.LineTotal);
        var discounted = Math.Max(0m, lines - DiscountAmtFor(lines));
        return BillRates.Amount(_cart, discounted).LabelPct;
    }

    decimal DiscountAmtFor(decimal subtotal)
    {
        if (UseMenuDiscount)
        {
            if (!BillRates.DiscountOn) return 0m;
            // A fixed discount is capped at the subtotal, so it can never exceed the bill. A
            // percentage is rounded to paise, e.g. 10% of 333.33 is 33.33.
            return BillRates.DiscountKind == "fixed"
                ? Math.Min(BillRates.DiscountValue, subtotal)
                : Math.Round(subtotal * BillRates.DiscountValue / 100m, 2);
        }
        if (_discValue <= 0) return 0m;
        return _discType == "fixed"
            ? Math.Min(_discValue, subtotal)
            : Math.Round(subtotal * _discValue / 100m, 2);
    }

    /// <summary>
    /// Rounded before formatting so every amount on screen is shown to two decimals.
    /// </summary>
    static string Money(decimal n) => $"₹{Math.Round(n, 2):0.00}";

    PayPayload BuildChargesPayload() => new PayPayload
    {
        Payment = PayCard.IsChecked == true ? "card" : PayUpi.IsChecked == true ? "upi" : PayDue.IsChecked == true ? "due" : PayOther.IsChecked == true ? "other" : "cash",
        DiscountType = UseMenuDiscount ? BillRates.DiscountKind : _discType,
        DiscountValue = UseMenuDiscount ? BillRates.DiscountValue : _discValue,
        DiscountPct = AppliedDiscountPct(),
        DeliveryCharge = _delivery,
        TaxPct = CurrentTaxPct(),
        KeepTaxPct = true,
        RoundOff = RoundOffAmount()
    };

    // What the customer handed over, parsed locale-tolerant. "" / null = nothing entered.
    decimal CustomerGive()
    {
        // Negative or unparsable input counts as nothing handed over.
        if (TenderGive == null || !TryMoney(TenderGive.Text, out var give)) return 0m;
        return give > 0 ? give : 0m;
    }

    static bool TryMoney(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // The currency sign and spaces are stripped, so pasted "₹ 500" parses.
        var t = text.Trim().Replace("₹", "").Replace(" ", "");
        // The current culture is tried first only when its decimal separator appears in the text,
        // so "500.50" parses even where a comma is the decimal separator.
        var culture = t.Contains(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)
            ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
        return decimal.TryParse(t, NumberStyles.Number, culture, out value)
            || decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out value);
    }

    // Shortfall between the bill and the amount the customer handed over, written off
    // as round-off. Zero when nothing was entered or the amount covers the bill.
    decimal RoundOffAmount()
    {
        var give = CustomerGive();
        // Only an underpayment produces round-off. Example: grand 502.40 with 500 handed over
        // writes off 2.40; paying 502.40 or more writes off nothing.
        if (give <= 0 || give >= _grandTotal) return 0m;
        return Math.Round(_grandTotal - give, 2);
    }

    // Round-off to show and print. While entering a new round-off, preview the customer's
    // note. After save on Edit, reopen from persisted bill and keep that amount visible.
    decimal ShownRoundOff()
    {
        return !_orderEdit ? RoundOffAmount() : ActiveEditRoundOff();
    }

    void PaintRoundOff(decimal roundOff)
    {
        if (RoundOffText != null) RoundOffText.Text = roundOff > 0 ? "−" + Money(roundOff) : "";
        if (RoundOffLine != null) RoundOffLine.Visibility = roundOff > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void SyncTender()
    {
        if (TenderTotal == null || TenderReturn == null || TenderGive == null) return;
        TenderTotal.Text = _grandTotal.ToString("0.00");

        var give = CustomerGive();
        if (give <= 0) { TenderReturn.Text = ""; PaintRoundOff(0m); return; }
        // Entering a tendered amount forces the cash payment option.
        if (PayCash != null) PayCash.IsChecked = true; // a handed-over amount means cash
        // Positive balance is change to return. Example: 600 handed over on 502.40 returns 97.60.
        // A negative balance is shown as round-off instead.
        var balance = Math.Round(give - _grandTotal, 2);
        if (balance >= 0) { TenderReturn.Text = balance.ToString("0.00"); PaintRoundOff(0m); }
        else { TenderReturn.Text = ""; PaintRoundOff(-balance); }
    }

    void RefreshPayBill()
    {
        if (PayThermal == null) return;
        PayThermal.Children.Clear();
        var subtotal = _cart.Sum(c => c.LineTotal);
        var discount = DiscountAmtFor(subtotal);
        var taxPct = CurrentTaxPct();
        // Tax for the preview is recomputed from the subtotal less discount at the stamped rate,
        // then split into halves for the slip.
        var taxAmt = Math.Round(Math.Max(0m, subtotal - discount) * taxPct / 100m, 2);
        var halves = BillRates.Halves(taxPct, taxAmt);
        var roundOff = ShownRoundOff();
        // The printed total is net of round-off and floored at zero.
        var net = Math.Max(0m, _grandTotal - roundOff);

        var name = !string.IsNullOrWhiteSpace(_lastOrder?.OutletName)
            ? _lastOrder!.OutletName!
            : string.IsNullOrWhiteSpace(AppSettings.OutletName) ? "Evvovik" : AppSettings.OutletName;
        var orderRef = _lastOrder?.OrderNo ?? "";
        var opened = _lastOrder?.OpenedAt ?? "";
        // Keeps "yyyy-MM-ddTHH:mm" and drops seconds and any zone suffix, so the slip shows
        // minutes only.
        if (opened.Length >= 16) opened = opened[..16].Replace('T', ' ');
        var custName = CustNameBox?.Text?.Trim() ?? "";
        var custPhone = CustPhoneBox?.Text?.Trim() ?? "";
        string orderKind = _lastOrder?.Type
            ?? (IsPickupZone() ? "pickup" : TabDelivery.IsChecked == true ? "delivery" : "dine_in");
        var invoice = PosStore.Current.InvoiceForScreen(InvoiceScreens.ForOrder(orderKind)) ?? PosStore.Current.DefaultInvoice;
        var showPhone = InvoiceProfile.DisplayPhone(invoice.Phone);
        var title = string.IsNullOrWhiteSpace(invoice.Title) ? name : invoice.Title.Trim();
        var billNo = string.IsNullOrWhiteSpace(orderRef) ? "" : OrderNumbers.Series(orderRef);
        var headingBase = _table.Number > 0 ? Loc.T("bill_to_table", _table.Number) : Loc.OrderType(_lastOrder?.Type ?? "pickup");
        var (billDate, billTime) = BillStamp(opened);
        var service = Loc.OrderType(orderKind);
        if (string.IsNullOrWhiteSpace(service))
            service = string.Equals(orderKind, "dine_in", StringComparison.OrdinalIgnoreCase) ? Loc.T("dine_in") : Loc.T("pickup");
        var context = _table.Number > 0 ? _table.Number : _lastOrder?.TableNo ?? 0;
        if (context > 0) service += " : " + context.ToString(CultureInfo.InvariantCulture);
        var isPickupSlip = invoice.IsPickupDefault || string.Equals(orderKind, "pickup", StringComparison.OrdinalIgnoreCase);
        var isDeliverySlip = string.Equals(orderKind, "delivery", StringComparison.OrdinalIgnoreCase);
        var collectedNote = PosStore.OrderCollectedNote(_lastOrder);
        var slip = new BillSlipModel
        {
            LogoPath = InvoiceFiles.FullPath(invoice),
            Title = title,
            Subtitle = invoice.Subtitle ?? "",
            Phone = showPhone,
            BillNo = billNo,
            Token = KotToken(_lastOrder),
            PickupToken = isPickupSlip ? PosStore.Current.PickupTokenNumber(_lastOrder?.Id ?? 0) : "",
            Address = invoice.Address ?? "",
            Heading = isPickupSlip || string.IsNullOrWhiteSpace(billNo) ? headingBase : billNo + " · " + headingBase,
            When = opened,
            DateText = billDate,
            TimeText = billTime,
            Cashier = BillCashier(_lastOrder),
            Service = service,
            Customer = custName,
            CustomerPhone = isDeliverySlip ? custPhone : "",
            CustomerAddress = isDeliverySlip ? (CustAddressBox?.Text?.Trim() ?? "") : "",
            Notes = string.IsNullOrWhiteSpace(collectedNote) ? Array.Empty<string>() : new[] { collectedNote },
            EmptyText = Loc.T("cart_empty"),
            Lines = _cart.Select(line => new BillSlipLine
            {
                Name = ComboCaption.LineName(line.ItemId, line.Name, line.VariantName),
                Qty = line.LooseQty > 0 && !string.IsNullOrWhiteSpace(line.LooseUnit)
                    ? LooseSale.Format(line.LooseQty, line.LooseUnit) : line.Qty.ToString(),
                Rate = Money(line.LooseRate > 0 ? line.LooseRate : line.Price),
                Amount = Money(line.LineTotal),
                Note = line.Note ?? ""
            }).ToList(),
            Subtotal = Money(subtotal),
            Discount = discount > 0 ? "−" + Money(discount) : null,
            RoundOffDiscount = roundOff > 0 ? "−" + Money(roundOff) : null,
            TaxLabel = "",      // the two halves carry the tax lines on the bill,
            Tax = null,         // exactly as the customer is charged them
            CgstLabel = halves.Count > 0 ? halves[0].Label : "",
            Cgst = halves.Count > 0 ? Money(halves[0].Amount) : "",
            SgstLabel = halves.Count > 1 ? halves[1].Label : "",
            Sgst = halves.Count > 1 ? Money(halves[1].Amount) : "",
            Delivery = _delivery > 0 ? Money(_delivery) : null,
            Total = Money(net),
            FooterNote = invoice.FooterNote ?? "",
            Points = invoice.TermPoints
        };
        // Pickup slips use their own layout, and the standard bill is not painted as well.
        if (isPickupSlip)
        {
            BillSlip.PaintPickup(PayThermal, slip);
            return;
        }
        BillSlip.Paint(PayThermal, slip);
    }

    // Split a stored opened_at ("yyyy-MM-dd HH:mm" or ISO "yyyy-MM-ddTHH:mm") into the
    // bill's date and time.
    static (string date, string time) BillStamp(string opened)
    {
        // Stored stamps may come in either culture's format, so the current culture is tried, then
        // invariant.
        if (DateTime.TryParse(opened, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var d)
            || DateTime.TryParse(opened, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d))
            return (d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    d.ToString("HH:mm", CultureInfo.InvariantCulture));
        // Falling back to the current time means an unreadable stamp still prints a date and time.
        var now = DateTime.Now; // fall back to now so the bill never prints without a date
        return (now.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                now.ToString("HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The cashier name printed on the bill.
    /// </summary>
    static string BillCashier(OrderDto? order) => PosStore.Current.BillCashierName(order);

    static string KotToken(OrderDto? order)
    {
        if (order == null || order.Id == 0) return "";
        var printed = SqliteStore.Current.KotTicketNumbers(order.Id, order.OrderNo);
        // If no printed ticket numbers are found, the numbers carried on the order are used,
        // keeping only positive ones, each once, in ascending order.
        if (printed.Count == 0) printed = (order.KotNumbers ?? new List<int>()).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
        return printed.Count > 0 ? string.Join(", ", printed) : "";
    }

    void ApplyMenuDiscountFields()
    {
        var on = BillRates.Enabled;
        // Any kind other than "fixed" is treated as a percentage.
        _discType = on?.Kind == "fixed" ? "fixed" : "pct";
        // A disabled menu discount leaves the value at zero, so DiscountAmtFor returns nothing for
        // it.
        _discValue = BillRates.DiscountOn ? BillRates.DiscountValue : 0m;
        _discCoupon = on?.Coupon ?? "";
        _discScope = on != null ? on.Id.ToString() : "";
    }

    void FillDiscTypes()
    {
        if (DiscScope == null) return;
        // Repopulating the combo raises SelectionChanged; the flag makes the handler ignore it, so
        // stored fields are not overwritten.
        _syncingDisc = true;
        DiscScope.Items.Clear();
        foreach (var row in PosStore.Current.ListDiscounts())
        {
            DiscScope.Items.Add(new ComboBoxItem
            {
                Content = row.Name,
                Tag = row.Id.ToString()
            });
        }
        // Nothing is preselected; the caller picks the scope after filling.
        DiscScope.SelectedIndex = -1;
        _syncingDisc = false;
    }

    void SelectDiscScope(string id)
    {
        if (DiscScope == null) return;
        foreach (var raw in DiscScope.Items)
        {
            if (raw is ComboBoxItem item && (item.Tag as string) == id) { DiscScope.SelectedItem = item; return; }
        }
        DiscScope.SelectedIndex = -1;
    }

    void ShowDiscRow(DiscountModel row)
    {
        DiscTypePct.IsChecked = row.Kind != "fixed";
        DiscTypeFixed.IsChecked = row.Kind == "fixed";
        DiscValue.Text = row.Value.ToString("0.##");
        DiscCoupon.Text = row.Coupon ?? "";
    }

    void HideDiscCouponHint()
    {
        if (DiscCouponHint != null) DiscCouponHint.Visibility = Visibility.Collapsed;
    }

    private void DiscOpen_Click(object sender, RoutedEventArgs e)
    {
        FillDiscTypes();
        if (UseMenuDiscount) ApplyMenuDiscountFields();
        // Writing the dialog fields must not trigger the scope handler, which would reload a
        // stored row over the values being restored.
        _syncingDisc = true;
        SelectDiscScope(_discScope);
        DiscReason.Text = _discReason;
        DiscCoupon.Text = _discCoupon;
        DiscValue.Text = _discValue.ToString("0.##");
        DiscTypePct.IsChecked = _discType != "fixed";
        DiscTypeFixed.IsChecked = _discType == "fixed";
        HideDiscCouponHint();
        _syncingDisc = false;
        DiscOverlay.Visibility = Visibility.Visible;
        DiscScope.Focus();
    }

    private void DiscScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingDisc || DiscScope?.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        HideDiscCouponHint();
        // Only a numeric tag names a stored discount.
        if (!int.TryParse(tag, out var id)) return;
        var row = PosStore.Current.FindDiscount(id);
        if (row != null) ShowDiscRow(row);
    }

    private void DiscCancel_Click(object sender, RoutedEventArgs e) => DiscOverlay.Visibility = Visibility.Collapsed;
    /// <summary>
    /// Marks the press handled so it does not bubble out of the sheet to the parent elements.
    /// </summary>
    private void DiscSheet_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
    private void DiscClear_Click(object sender, RoutedEventArgs e)
    {
        _discScope = ""; _discReason = ""; _discType = "pct"; _discValue = 0; _discCoupon = "";
        // Flags the discount as set by hand after clearing, then recomputes so totals drop the
        // discount at once.
        _discManual = true;
        DiscOverlay.Visibility = Visibility.Collapsed;
        RecalcTotal();
    }
}
