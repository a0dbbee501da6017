using System;
using System.Collections.Generic;
using System.Linq;
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Print;

/// <summary>
/// Single definition of the "tax on the discounted subtotal" rule applied
/// before an order is persisted or printed.
///
/// Idempotent: Apply() does nothing if TaxAmt is already set, so it can
/// be called defensively at every persist boundary without risk of double
/// taxing an order.
/// </summary>
public static class InvoiceTax
{
    /// <summary>
    /// Applies TaxPct on the discounted subtotal when tax is missing; does
    /// nothing when TaxAmt is already set, TaxPct is not positive, or the
    /// order has no chargeable amount.
    ///
    /// Mutates the order in place. The tax portion is added to Total only --
    /// Subtotal stays the pre-discount sum.
    /// </summary>
    public static void Apply(OrderDto order)
    {
        // Tax under half a cent counts as unset, so a stored 0.004 is replaced rather than kept.
        if (order.TaxAmt > 0.004m || order.TaxPct <= 0)
            return;

        // A missing subtotal is rebuilt from the lines: price 4.50 times qty 2 gives 9.00.
        var subtotal = order.Subtotal > 0
            ? order.Subtotal
            : order.Items.Sum(line => line.Price * line.Qty);

        var discount = ClampDiscount(order.DiscountAmt, subtotal);
        // A discount given only as a percentage is turned into an amount here.
        if (discount <= 0 && order.DiscountPct > 0)
            discount = ClampDiscount(Math.Round(subtotal * order.DiscountPct / 100m, 2, MidpointRounding.AwayFromZero), subtotal);
        // Tax is charged on this discounted amount: subtotal 20.00 with 10% off gives 18.00.
        var goodsTotal = subtotal - discount;
        if (goodsTotal <= 0)
            return;

        // Preserve an explicitly applied tax rate; a missing rate falls back
        // to the bill rate table.
        var pct = order.TaxPct > 0 ? order.TaxPct : BillRates.Rate(Cart(order.Items), goodsTotal);
        // At 5% on 18.00 this is 0.90, rounded to cents with halves away from zero.
        var taxAmt = TaxAmount(goodsTotal, pct);
        if (taxAmt <= 0)
            return;

        order.Subtotal = subtotal;
        order.DiscountAmt = discount;
        order.TaxPct = pct;
        order.TaxAmt = taxAmt;
        // Delivery charge is added after tax and is never taxed: 18.00 + 0.90 + 3.00 = 21.90.
        order.Total = Math.Round(goodsTotal + taxAmt + order.DeliveryCharge,
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Deliberately a no-op: returns the bills unchanged.
    /// </summary>
    public static List<SalesBill> FillSales(List<SalesBill> bills) => bills;

    private static decimal ClampDiscount(decimal discount, decimal subtotal)
    {
        if (discount < 0) return 0;
        if (discount > subtotal) return subtotal;
        return discount;
    }

    private static decimal TaxAmount(decimal after, decimal pct)
    {
        if (pct <= 0 || after <= 0) return 0;
        return Math.Round(after * pct / 100m, 2, MidpointRounding.AwayFromZero);
    }

    private static IEnumerable<CartLine> Cart(IEnumerable<OrderLineDto> items)
        => items.Select(line => new CartLine { Name = line.Name ?? "", Price = line.Price, Qty = line.Qty });
}
