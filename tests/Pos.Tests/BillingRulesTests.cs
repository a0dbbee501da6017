/*
 * Exercises the billing rules in BillRates, ServiceMode, InvoiceTax, OrderNumbers and LooseSale
 * with worked amounts. The rules read their settings from the temporary store. Tests that change
 * shared settings put them back before they end: menu_item_meta is emptied and delivery is saved
 * again with no charge and tax on, so other tests start from those values. Private.Call reaches
 * PosStore's OpenBillTaxPct, with a null target because it is called as a static method.
 */
using evvoVik.Bridge;
using evvoVik.Data;
using evvoVik.Models;
using evvoVik.Print;
using Xunit;

namespace evvoVik.Tests;

public class BillingRulesTests
{
    private static SqliteStore Store => TempDataRoot.Store;

    // The rules read their settings from the store, which must be open first.
    public BillingRulesTests() => _ = TempDataRoot.Store;

    private static CartLine Line(string name, decimal price, int qty) => new() { Name = name, Price = price, Qty = qty };

    [Fact]
    public void BillRates_TaxPerItemSlab_AndDiscount()
    {
        BillRates.SaveTax(true, 5m);
        // Item meta is JSON keyed by item name; Tea has no entry, so it falls to the outlet rate
        // saved just above.
        Store.SetKv("menu_item_meta", """{"Thali":{"tax":"i12"},"Water":{"tax":"0"}}""");
        var lines = new[] { Line("Tea", 100m, 1), Line("Thali", 112m, 1), Line("Water", 20m, 1) };

        // Tea takes the outlet's 5 % on top; Thali's 12 % is already inside its price; Water pays none.
        var tax = BillRates.Amount(lines, 232m);
        // Shown is Tea's 5 % of 100 = 5 plus the 12 inside Thali's 112 (112 − 100 = 12) = 17;
        // Added is only the 5 put on top; LabelPct is 0 for this mixed bill.
        Assert.Equal(5m + 12m, tax.Shown);
        Assert.Equal(5m, tax.Added);
        Assert.Equal(0m, tax.LabelPct);
        // After a discount each line is taxed on what is left of it.
        Assert.Equal(2.5m, BillRates.Amount(new[] { Line("Tea", 100m, 1) }, 50m).Added);
        // With nothing left after discount, no tax is shown.
        Assert.Equal(0m, BillRates.Amount(lines, 0m).Shown);

        // An open bill saved without its own rate takes the outlet's while tax is on, and none while it is off.
        var open = new OrderDto { Items = { new OrderLineDto { Name = "Tea", Price = 100m, Qty = 1 } } };
        Assert.Equal(5m, (decimal)Private.Call(typeof(PosStore), null, "OpenBillTaxPct", open)!);

        BillRates.SaveTax(false, 5m);
        Assert.Equal(0m, BillRates.Amount(lines, 232m).Shown);
        Assert.Equal(0m, (decimal)Private.Call(typeof(PosStore), null, "OpenBillTaxPct", open)!);
        Store.SetKv("menu_item_meta", "");

        // 5 % splits into two 2.5 % halves, and an amount of 0.05 splits as 0.03 and 0.02, so the
        // halves still add up to the whole.
        Assert.Equal(new[] { new GstHalf("CGST 2.5%", 0.03m), new GstHalf("SGST 2.5%", 0.02m) }, BillRates.Halves(5m, 0.05m));

        // With a 150 % discount enabled and SaveDiscount(true, 0), DiscountPct reads 100, the
        // percentage capped at 100.
        var festive = Store.SaveDiscount(new DiscountModel { Name = "Festive", Kind = "pct", Value = 150m });
        Store.SetDiscountEnabled(festive.Id, true);
        BillRates.SaveDiscount(true, 0m);
        Assert.True(BillRates.DiscountOn);
        Assert.Equal(100m, BillRates.DiscountPct);
        BillRates.SaveDiscount(false, 0m);
        // Switched off, the discount value reads 0.
        Assert.Equal(0m, BillRates.DiscountValue);
    }

    [Fact]
    public void ServiceMode_ChargeAndRiseOnlyForServiceOrders()
    {
        // Rise reads 100 though 150 was saved, and Raised(100) gives 200; Charge matches
        // "Delivery" regardless of case.
        ServiceMode.Save("delivery", 30m, 150m, taxOn: false);
        Assert.Equal(30m, ServiceMode.Charge("Delivery"));
        Assert.Equal(100m, ServiceMode.Rise("delivery"));
        Assert.Equal(200m, ServiceMode.Raised("delivery", 100m));
        // Dine-in takes no service charge and keeps its price.
        Assert.Equal(0m, ServiceMode.Charge("dine_in"));
        Assert.Equal(100m, ServiceMode.Raised("dine_in", 100m));

        var order = new OrderDto { Type = "delivery", TaxPct = 5m, TaxAmt = 50m, Total = 550m };
        ServiceMode.ClearPrintedTax(order);
        // With delivery tax off, ClearPrintedTax marks the rate -1, zeroes the tax and takes it
        // off the total: 550 − 50 = 500.
        Assert.Equal((-1m, 0m, 500m), (order.TaxPct, order.TaxAmt, order.Total));

        // A saved open delivery order takes the copied charge and keeps its total.
        var saved = new OrderDto
        {
            Id = Store.NextLocalId("orders"), OrderNo = Store.NextOrderNo(), Status = "running", Type = "delivery",
            OpenedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Subtotal = 100m, Total = 100m,
            Items = { new OrderLineDto { ItemId = 11, Name = "Tea", Qty = 5, Price = 20m } },
        };
        Store.SaveOrder(saved);
        // CopyCharge stores 30 as the saved order's delivery charge while its total stays 100.
        ServiceMode.CopyCharge(saved, 30m);
        Assert.Equal((30m, 100m), (Store.LoadOrder(saved.Id)!.DeliveryCharge, Store.LoadOrder(saved.Id)!.Total));
        // Puts delivery back to no charge, no rise and tax on for the other tests.
        ServiceMode.Save("delivery", 0m, 0m, taxOn: true);
    }

    [Fact]
    public void InvoiceTax_AddsMissingTaxOnTheDiscountedSubtotal()
    {
        var order = new OrderDto { TaxPct = 5m, DiscountPct = 10m, DeliveryCharge = 3m };
        order.Items.Add(new OrderLineDto { Name = "Tea", Price = 4.5m, Qty = 4 });
        InvoiceTax.Apply(order);
        // Worked: subtotal 4.5 × 4 = 18, discount 10 % = 1.8, tax 5 % of 16.2 = 0.81, total 16.2 +
        // 0.81 + 3 delivery = 20.01.
        Assert.Equal((18m, 1.8m, 0.81m, 20.01m), (order.Subtotal, order.DiscountAmt, order.TaxAmt, order.Total));

        // Tax already on the order stays as it is.
        var taxed = new OrderDto { TaxPct = 5m, TaxAmt = 2m, Total = 42m, Subtotal = 40m };
        // A TaxAmt of 2 is already present, so the total of 42 is left alone.
        InvoiceTax.Apply(taxed);
        Assert.Equal(42m, taxed.Total);
    }

    [Fact]
    public void OrderNumbers_SeriesAndSameness()
    {
        // The "ORD-" prefix and date segment are dropped, giving "A-12"; a bare number is only
        // trimmed.
        Assert.Equal("A-12", OrderNumbers.Series("ORD-20261213-A-12"));
        Assert.Equal("42", OrderNumbers.Series(" 42 "));
        Assert.True(OrderNumbers.Same("ord-1-a-2", "ORD-1-A-2"));
        // Comparison ignores case, but two empty numbers never count as the same.
        Assert.False(OrderNumbers.Same("", ""));
        // Only a plain positive number counts toward the series: "41" gives 41, while a full order
        // number and "-3" do not.
        Assert.True(OrderNumbers.CountsTowardSeries("41", out var seq) && seq == 41);
        Assert.False(OrderNumbers.CountsTowardSeries("ORD-20261213-A-12", out _));
        Assert.False(OrderNumbers.CountsTowardSeries("-3", out _));
    }

    [Fact]
    public void LooseSale_UnitsNormalisedConvertedAndShown()
    {
        // Spellings map to short codes ("grams" to GM, "ltr" to L); an unknown unit gives "".
        Assert.Equal("GM", LooseSale.Norm(" grams"));
        Assert.Equal("L", LooseSale.Norm("ltr"));
        Assert.Equal("", LooseSale.Norm("box"));
        // 250 GM is 0.25 KG and 1.5 L is 1500 ML; Format writes the amount with a lower-case unit
        // and no space.
        Assert.Equal(0.25m, LooseSale.ToUnit(250m, "GM", "KG"));
        Assert.Equal(1500m, LooseSale.ToUnit(1.5m, "L", "ML"));
        Assert.Equal("750g", LooseSale.Format(750m, "gm"));
        Assert.Equal("1.5kg", LooseSale.Format(1.5m, "KG"));
    }
}
