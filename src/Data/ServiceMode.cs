using System.Globalization;
using evvoVik.Bridge;
using evvoVik.Models;

namespace evvoVik.Data;

/// The parcel service charge - Takeaway / Delivery — kept in kv as
/// service_<type>_charge / _rise / _tax, one set for delivery and one for
/// pickup. _charge is the flat upfront fee; _rise is a percentage (0-100)
/// added to every food price when that type is selected — 10% makes ₹100 into
/// ₹110 — so a bigger delivery order pays more without the cashier typing 110;
/// _tax is taxed / non-taxed. The values are read from Kv on every call rather
/// than kept in a static.
public static class ServiceMode
{
    /// <summary>
    /// The comparison is ordinal and ignores case, so "Delivery" and "PICKUP" both count. Null is
    /// never a service type.
    /// </summary>
    public static bool IsService(string? type) =>
        string.Equals(type, "delivery", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(type, "pickup", StringComparison.OrdinalIgnoreCase);

    public static decimal Charge(string? type)
    {
        // Non-service types carry no service charge.
        if (!IsService(type))
        {
            return 0m;
        }
        // A missing or unparsable charge reads as 0.
        return ReadMoney(Key(type, "charge"));
    }

    /// The selected service type's percentage rise, but only for a real service
    /// type — Dine-in / Counter / Swiggy / Zomato always return 0 so they never
    /// carry the money-making rise. Clamped to 0-100 to mirror the other money
    /// reads here: a negative rise would make food COST less. The other half of
    /// the charge — Charge alone cannot grow a big order.
    public static decimal Rise(string? type)
    {
        if (!IsService(type))
        {
            return 0m;
        }
        var rise = ReadMoney(Key(type, "rise"));
        if (rise < 0)
        {
            return 0m;
        }
        // For example, a stored 150 gives 100, which at most doubles a price.
        return rise > 100 ? 100 : rise;
    }

    /// Whether the selected service type is taxed. When its service_*_tax pref
    /// is unset, both delivery and pickup follow the global BillRates.TaxOn.
    /// Always false for non-service types.
    public static bool TaxSwitch(string? type)
    {
        // Anything but a service type is always taxed through the normal path.
        if (!IsService(type))
        {
            return false;
        }
        var value = SqliteStore.Current.GetKv(Key(type, "tax"));
        // A blank pref falls back to the global switch. Otherwise only "1" means taxed, and any
        // other stored text means untaxed.
        return string.IsNullOrWhiteSpace(value) ? BillRates.TaxOn : value == "1";
    }

    public static bool SectionWithoutTax(string? type, string? status)
    {
        // Orders that are paid, printed or cancelled never report an untaxed section.
        if (!IsService(type) || status is "paid" or "printed" or "cancelled")
        {
            return false;
        }
        // Unlike TaxSwitch, only an explicit "0" counts here, so an unset pref never reports the
        // order as untaxed.
        return SqliteStore.Current.GetKv(Key(type, "tax")) == "0";
    }

    public static bool TaxOff(string? type) =>
        IsService(type) && SqliteStore.Current.GetKv(Key(type, "tax")) == "0";

    // A service order already tax free at the counter keeps the committed
    // no-tax value printed and saved - a later global tax setting change must
    // not silently put the service tax back on an existing check.
    public static void ClearPrintedTax(OrderDto order)
    {
        if (!TaxOff(order.Type))
        {
            return;
        }
        // A carried amount is taken off only when the order had a positive tax percentage. For
        // example, with Total 550 and TaxAmt 50, the total becomes 500.
        var carried = order.TaxPct > 0 ? Math.Max(0m, order.TaxAmt) : 0m;
        // A TaxPct of -1 marks the check as saved with no tax, so TaxOff orders hold it at 0 even
        // if global settings change.
        order.TaxPct = -1m;
        order.TaxAmt = 0m;
        if (carried <= 0m)
        {
            return;
        }
        order.Total = Math.Round(Math.Max(0m, order.Total - carried), 2, MidpointRounding.AwayFromZero);
    }

    /// The item rate the cashier sees on the counter: the shown price raised by
    /// the service rise, so a delivery is always worth more and any discount
    /// applies to this, the real rate. With no rise it is the price itself.
    public static decimal Raised(string type, decimal price)
    {
        var rise = Rise(type);
        // Zero or negative prices pass through unraised, so free items stay free.
        if (rise <= 0m || price <= 0m)
        {
            return price;
        }
        // The raised rate is rounded to 2 places, with midpoints going away from zero. For
        // example, 100 at 10% gives 110.00, and 99.99 at 12.5% gives 112.49.
        return Math.Round(price * (1m + rise / 100m), 2, MidpointRounding.AwayFromZero);
    }

    /// A cart line with its rate raised for the current service — what the
    /// cashier sees. The line's own unit is untouched: the cart stores the menu
    /// rate and only the displayed rate, the discount basis, and the bill figure
    /// move, so the user's own unit never changes.
    public static CartLine RaiseLine(CartLine line, string type)
    {
        var raised = Raised(type, line.Price);
        // With no rise, the same line instance is returned instead of a copy.
        if (raised == line.Price)
        {
            return line;
        }
        return new CartLine
        {
            Key = line.Key,
            ItemId = line.ItemId,
            ServerLineId = line.ServerLineId,
            VariantId = line.VariantId,
            Name = line.Name,
            VariantName = line.VariantName,
            Price = raised,
            Qty = line.Qty,
            Note = line.Note,
            SyncedQty = line.SyncedQty,
            LooseQty = line.LooseQty,
            LooseUnit = line.LooseUnit,
            LooseRate = line.LooseRate,
            LooseButton = line.LooseButton,
        };
    }

    // A saved order has stored service tax only when unchanged service settings
    // created it. A report edit may replace the order type or charge; discard
    // the old number in that case and charge the new order normally.
    public static decimal ChargeTax(string? type, decimal charge, int orderId, string? status)
    {
        if (!IsService(type) || charge <= 0m)
        {
            return 0m;
        }
        // A non-zero id plus a final status means the stored service tax is reused rather than
        // worked out again. The status pattern binds before the && test, so both parts must hold.
        var saved = orderId != 0 && status is "paid" or "printed" or "cancelled";
        if (saved)
        {
            var stored = SqliteStore.Current.ServiceTaxAmount(orderId);
            // A negative stored amount means no service tax row exists yet, and the order is
            // charged 0.
            return stored >= 0m ? stored : 0m;
        }
        return LiveTax(type, charge);
    }

    public static decimal ChargeTax(OrderDto order)
    {
        // The order's DeliveryCharge is the charge that gets taxed.
        return ChargeTax(order.Type, order.DeliveryCharge, order.Id, order.Status);
    }

    // An order still to be billed should cover the full amount when a later
    // kitchen bill adds dishes. Keep the actual outlets tax and delivery parts.
    public static void CoverUnbilled(OrderDto order, decimal liveTotal,
        decimal taxPct, decimal taxAmt, decimal delivery, decimal serviceTax)
    {
        // An order that already carries a round-off is left exactly as it stands.
        if (order.RoundOff > 0m)
        {
            return;
        }
        var stored = Math.Round(Math.Max(0m, order.Total), 2, MidpointRounding.AwayFromZero);
        var like = Math.Round(Math.Max(0m, liveTotal), 2, MidpointRounding.AwayFromZero);
        // Nothing is done when no total is stored or the stored total already covers the live one.
        if (stored <= 0m || stored >= like)
        {
            return;
        }
        var oldTax = Math.Round(Math.Max(0m, order.TaxAmt), 2, MidpointRounding.AwayFromZero);
        var oldDelivery = Math.Round(Math.Max(0m, order.DeliveryCharge), 2, MidpointRounding.AwayFromZero);
        var taxSave = Math.Round(Math.Max(0m, taxAmt), 2, MidpointRounding.AwayFromZero);
        var deliverySave = Math.Round(Math.Max(0m, delivery), 2, MidpointRounding.AwayFromZero);
        // Only increases in tax and delivery count toward the addition, and the service tax is
        // added in full.
        var saveAdd = Math.Max(0m, taxSave - oldTax) + Math.Max(0m, deliverySave - oldDelivery)
            + Math.Round(Math.Max(0m, serviceTax), 2, MidpointRounding.AwayFromZero);
        if (saveAdd <= 0m)
        {
            return;
        }
        var gap = Math.Round(like - stored, 2, MidpointRounding.AwayFromZero);
        order.TaxPct = taxPct < 0m ? 0m : taxPct;
        order.TaxAmt = taxSave;
        order.DeliveryCharge = deliverySave;
        // The total grows by the smaller of the gap and the added parts. For example, with stored
        // 500, live 560 and added parts of 40, the total becomes 540.
        order.Total = Math.Round(stored + Math.Min(gap, saveAdd), 2, MidpointRounding.AwayFromZero);
    }

    // A service order is paid after dishes and service tax are inside the
    // payable. The copied delivery charge may change the total because this
    // is still the same order. Saved no-service paths still keep tax out.
    // The same saved-series check supplies old tax for tax additions too.
    public static void PutOnPayable(OrderDto order)
    {
        // The carried tax is recorded through Remember even when it is 0.
        var carried = ChargeTax(order);
        if (carried > 0m)
        {
            // Payable is dishes after discount, plus tax and delivery, rounded, plus the service
            // tax. For example, 500 - 50 + 22.50 + 40 = 512.50, plus 10 gives 522.50.
            var payable = Math.Round(Math.Round(Math.Max(0m, order.Subtotal - order.DiscountAmt) +
                order.TaxAmt + order.DeliveryCharge, 2, MidpointRounding.AwayFromZero) + carried, 2, MidpointRounding.AwayFromZero);
            // The total is only ever raised. The 0.001 margin stops a rounding-equal total from
            // being rewritten.
            if (order.Total + 0.001m < payable)
            {
                order.Total = payable;
            }
        }
        Remember(order, carried);
    }

    // Only a real source value fills Counter for a same saved series. Editing does
    // not recalculate old subtotal-wide values; clearing carries zero instead.
    public static void CopyCharge(OrderDto order, decimal charge)
    {
        // Unsaved orders and zero or negative charges are ignored.
        if (order.Id == 0 || charge <= 0m)
        {
            return;
        }
        if (order.Status is "paid" or "printed" or "cancelled")
        {
            return;
        }
        if (!IsService(order.Type))
        {
            return;
        }
        // An existing delivery charge is never overwritten.
        if (order.DeliveryCharge > 0m)
        {
            return;
        }
        order.DeliveryCharge = charge;
        PutOnPayable(order);
        if (order.Total < 0m)
        {
            order.Total = 0m;
        }
        SqliteStore.Current.SaveOrder(order, null);
    }

    /// Saves all three service numbers for delivery or pickup. A negative
    /// charge saves as 0 and the rise is clamped to 0-100.
    public static void Save(string type, decimal charge, decimal rise, bool taxOn)
    {
        // Any type other than pickup is saved under delivery.
        var normal = string.Equals(type, "pickup", StringComparison.OrdinalIgnoreCase)
            ? "pickup" : "delivery";
        if (charge < 0)
        {
            charge = 0;
        }
        if (rise < 0)
        {
            rise = 0;
        }
        if (rise > 100)
        {
            rise = 100;
        }
        // All three keys are written together, so a saved set never mixes old and new values.
        SqliteStore.Current.SetKv(Key(normal, "charge"), Money(charge));
        SqliteStore.Current.SetKv(Key(normal, "rise"), Money(rise));
        SqliteStore.Current.SetKv(Key(normal, "tax"), taxOn ? "1" : "0");
    }

    /// The charge exactly as stored — the settings field shows digits, not
    /// "40.00" with a currency symbol it could not parse back.
    public static string ChargeText(string type) => SqliteStore.Current.GetKv(Key(type, "charge")) ?? "";

    public static string RiseText(string type) => SqliteStore.Current.GetKv(Key(type, "rise")) ?? "";

    // Tax commits with the billed order. Do not leave an unsaved dine-in or
    // modified cart carrying the previous service tax amount.
    static void Remember(OrderDto order, decimal amount)
    {
        if (order.Id == 0)
        {
            return;
        }
        var stored = SqliteStore.Current.ServiceTaxAmount(order.Id);
        // Once a row exists and the order is in a final status, its service tax is frozen.
        var saved = stored >= 0m && order.Status is "paid" or "printed"
            or "cancelled";
        if (saved)
        {
            return;
        }
        // A zero amount does not create a row where none exists, so "no row" (negative) stays
        // distinct from a saved 0.
        if (amount == 0m && stored < 0m)
        {
            return;
        }
        // The row is skipped when it already holds this amount, which avoids a needless write.
        if (stored == amount)
        {
            return;
        }
        SqliteStore.Current.SaveServiceTax(order.Id, amount);
    }

    // A new order has no saved service tax series yet.
    // Service tax must wait for the saved tally so TaxPct, TaxAmt, and
    // Total can never disagree until after this order is committed.
    static decimal LiveTax(string? type, decimal charge) => 0m;

    static string Key(string? type, string part)
    {
        // Any type other than pickup, null included, reads and writes the delivery keys.
        var normal = string.Equals(type, "pickup", StringComparison.OrdinalIgnoreCase)
            ? "pickup" : "delivery";
        return "service_" + normal + "_" + part;
    }

    static decimal ReadMoney(string key)
    {
        // A currency sign or percent sign typed into the field is stripped before parsing, so
        // "₹40" and "10%" read as 40 and 10.
        var text = (SqliteStore.Current.GetKv(key) ?? "").Trim().Replace("₹", "").Replace("%", "").Trim();
        if (text.Length == 0)
        {
            return 0m;
        }
        // Settings show and store a culture invariant decimal, then try the
        // local decimal format for imported or manual values.
        if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
        {
            return value;
        }
        // If neither culture parses the text, it reads as 0 rather than failing.
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value) ? value : 0m;
    }

    // Stable dot-decimal store format for the charge and rise.
    static string Money(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
