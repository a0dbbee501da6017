using System.Collections.Generic;
using System.Text.Json;
using evvoVik;
using evvoVik.Models;

namespace evvoVik.Data;

/// <summary>One half of a GST amount — tax is split equally between CGST and SGST.</summary>
public readonly record struct GstHalf(string Label, decimal Amount);

/// <summary>Tax on a checkout. <c>Shown</c> is all the tax on the bill; <c>Added</c>
/// is the part charged on top of the menu prices; <c>LabelPct</c> is the single
/// rate to name, or zero when the items carry mixed rates.</summary>
public readonly record struct TaxAmount(decimal Shown, decimal Added, decimal LabelPct);

/// <summary>Discount and tax applied when the bill is priced: a flat rate when the
/// kitchen charges one, otherwise the GST each item carries on its own page.</summary>
public static class BillRates
{
    /// <summary>The discount configured for checkout.</summary>
    public static DiscountModel? Enabled => SqliteStore.Current.EnabledDiscount();

    /// <summary>
    /// Needs both the switch and a positive value, so a switched-on zero discount never shows as
    /// on.
    /// </summary>
    public static bool DiscountOn => Flag("bill_discount_on") && (Enabled?.Value ?? 0m) > 0m;

    /// <summary>"pct" (default) or "fixed", as configured.</summary>
    public static string DiscountKind => Enabled?.Kind == "fixed" ? "fixed" : "pct";

    /// <summary>The discount when the switch is on. Percent discounts cap at 100;
    /// a fixed one takes the stated amount.</summary>
    public static decimal DiscountValue
    {
        get
        {
            if (!Flag("bill_discount_on")) return 0m;
            var discount = Enabled;
            if (discount is null) return 0m;
            var v = discount.Value;
            if (v < 0m) return 0m;
            // A fixed discount is not capped here; only percentages stop at 100.
            return discount.Kind == "fixed" ? v : (v > 100m ? 100m : v);
        }
    }

    /// <summary>The discount as a percentage — zero for a fixed discount.</summary>
    public static decimal DiscountPct => DiscountKind == "fixed" ? 0m : DiscountValue;

    public static bool TaxOn => Flag("bill_tax_on");
    public static decimal TaxPct => Parse("bill_tax_pct");

    /// <summary>The rate actually applied: the flat one wins, then one worked from what
    /// the items carry, then nothing. Kept for callers that print a single figure;
    /// the money calculation uses <see cref="Amount"/>, which never rounds the sum.</summary>
    public static decimal Rate(IEnumerable<CartLine> lines, decimal afterDiscount)
    {
        // A flat rate set and switched on overrides every per-item slab.
        if (TaxOn && TaxPct > 0m) return TaxPct;
        return ItemRate(lines, afterDiscount);
    }

    /// <summary>The tax on a checkout, line by line.
    ///
    /// An item carries its own slab in its <c>Tax</c> field: <c>"5"</c> is five
    /// per cent added on top of its price, and <c>"i12"</c> is twelve per cent
    /// already *inside* it. The two must never be mixed into one percentage: an
    /// inclusive slab yields tax when it is backed out of the price, so folding
    /// it into a plain bill would add tax on top of money that already paid it.
    ///
    /// So the plain slabs go on top of the subtotal (the added part) and the
    /// inclusive ones are backed out of their own total.
    ///
    /// Each line's tax is rounded to whole paise as it is worked, and the
    /// rounded amounts are added — never rounded again as one sum.</summary>
    public static TaxAmount Amount(IEnumerable<CartLine>? lines, decimal afterDiscount)
    {
        var list = lines?.ToList() ?? new List<CartLine>();
        var total = list.Sum(line => line.LineTotal);
        // With nothing to charge, an empty cart, or a bill discounted to zero, no tax at all is
        // reported.
        if (!TaxOn || total <= 0m || afterDiscount <= 0m) return new TaxAmount(0m, 0m, 0m);

        // For lines totalling 200 and 150 after discount, keep is 0.75 and each line is taxed on
        // three quarters of itself.
        var keep = afterDiscount / total;             // what fraction survived the discount
        // A bill above the line sum, such as after a surcharge, is never taxed on more than the
        // lines themselves.
        if (keep > 1m) keep = 1m;
        var slabs = ItemTaxes();

        decimal shown = 0m, added = 0m;               // all tax; the part on top
        decimal? onTop = null;                        // the slab every plain line shares, if any
        bool uniform = true;

        foreach (var line in list)
        {
            // Free or negative lines take no tax and do not affect the single-rate label.
            if (line.LineTotal <= 0m) continue;

            var slab = SlabFor(slabs, line.Name);
            if (slab.Pct <= 0m || slab.Included)
                uniform = false;                      // inclusive items break the single-rate label
            else if (onTop is null) onTop = slab.Pct;
            else if (onTop != slab.Pct) uniform = false;

            if (slab.Pct <= 0m) continue;

            var value = line.LineTotal * keep;        // the part of this line actually on the bill
            // "i17" gives 17/117 of the price — the maths of something already inside it.
            var tax = slab.Included
                ? value * slab.Pct / (100m + slab.Pct)
                : value * slab.Pct / 100m;
            // A 105.00 line at "i5" gives 5.00; at plain 5 % it gives 5.25. Each line is rounded
            // before summing.
            tax = decimal.Round(tax, 2, MidpointRounding.AwayFromZero);
            shown += tax;
            if (!slab.Included) added += tax;
        }

        // One slab for every item (the common case: everything at 5 %) keeps the
        // familiar single "on top" label; a mixed menu is honest about being worked
        // out per item.
        decimal effective;
        // Zero tells callers to print the tax without a rate.
        if (uniform && onTop.HasValue) effective = onTop.Value;
        else effective = 0m;

        return new TaxAmount(shown, added, effective);
    }

    /// <summary>The slab one item pays: the one its page recorded (from the
    /// "menu_item_meta" map kept there, keyed by name); an item with no record
    /// pays the outlet-wide floor, else none. A leading 'i' marks the slab
    /// inclusive.</summary>
    private static ItemSlab SlabFor(Dictionary<string, string> slabs, string? name)
    {
        var key = (name ?? "").Trim();

        if (key.Length > 0 && slabs.TryGetValue(key, out var raw))
        {
            var text = raw.Trim();
            // "i" with nothing after it, or a zero or negative number, falls through to the plain
            // parse, fails, and gives no tax.
            if (text.Length > 1 && (text[0] == 'i' || text[0] == 'I')
                && decimal.TryParse(text.AsSpan(1), System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var included)
                && included > 0m)
                return new ItemSlab(included, true);
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var plain)
                && plain > 0m)
                return new ItemSlab(plain, false);
            // An item recorded with an unreadable or zero slab pays nothing; the outlet-wide rate
            // does not stand in for it.
            return default;
        }

        // Only items absent from the map take the outlet rate, always as a plain slab added on
        // top.
        return TaxPct > 0m ? new ItemSlab(TaxPct, false) : default;
    }

    private readonly record struct ItemSlab(decimal Pct, bool Included);

    private static decimal ItemRate(IEnumerable<CartLine> lines, decimal afterDiscount)
    {
        var list = lines?.ToList() ?? new List<CartLine>();
        var total = list.Sum(line => line.LineTotal);
        if (total <= 0m || afterDiscount <= 0m) return 0m;

        var slabs = new HashSet<decimal>();
        decimal charged = 0m;
        bool uniform = true;
        foreach (var line in list)
        {
            var pct = ItemPct(line.Name);
            if (pct <= 0m) uniform = false; else slabs.Add(pct);
            charged += line.LineTotal * pct / 100m;
        }
        if (charged <= 0m) return 0m;
        // One slab for everything (the common case: all at 5 %) reports the actual
        // rate rather than something close to it.
        if (uniform && slabs.Count == 1) return slabs.First();
        // Rounded to the paisa like the GST components, then divided through, so the
        // displayed "GST N %" is the rate that was applied.
        var raw = decimal.Round(charged * afterDiscount / total, 2, MidpointRounding.AwayFromZero);
        if (raw <= 0m) return 0m;
        return raw / afterDiscount * 100m;
    }

    private static decimal ItemPct(string? name)
    {
        var key = (name ?? "").Trim();
        if (key.Length == 0) return 0m;
        // An inclusive "i12" does not parse here and so counts as no tax in this figure.
        if (!ItemTaxes().TryGetValue(key, out var raw)) return 0m;
        return decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out var pct) && pct > 0m ? pct : 0m;
    }

    private static Dictionary<string, string> ItemTaxes()
    {
        var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        var raw = SqliteStore.Current.GetKv("menu_item_meta");
        if (string.IsNullOrWhiteSpace(raw)) return map;
        try
        {
            var doc = JsonSerializer.Deserialize<Dictionary<string, ItemTaxMeta>>(raw,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (doc is null) return map;
            foreach (var entry in doc)
                if (!string.IsNullOrWhiteSpace(entry.Key))
                    map[entry.Key.Trim()] = entry.Value?.Tax ?? "0";
        }
        catch { return map; }
        return map;
    }

    private sealed class ItemTaxMeta
    {
        public string Tax { get; set; } = "0";
    }

    /// <summary>Splits a GST amount into the CGST and SGST halves the regulations ask
    /// for. A rounding sliver of a paisa goes to CGST, never to neither.</summary>
    public static IReadOnlyList<GstHalf> Halves(decimal taxPct, decimal taxAmt)
    {
        if (taxPct <= 0m || taxAmt <= 0m) return System.Array.Empty<GstHalf>();
        var pct = (taxPct / 2m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // For 0.05 CGST rounds to 0.03 and SGST gets the remaining 0.02, so the halves always add
        // back to the amount.
        var cgst = decimal.Round(taxAmt / 2m, 2, MidpointRounding.AwayFromZero);
        var sgst = decimal.Round(taxAmt - cgst, 2, MidpointRounding.AwayFromZero);
        return new[] { new GstHalf($"CGST {pct}%", cgst), new GstHalf($"SGST {pct}%", sgst) };
    }

    /// <summary>How a preview or bill breaks its tax down.
    ///
    /// A single tax rate is shared equally between CGST and SGST, and each half is
    /// named by its rate. Without a single rate the tax is only a <i>total</i>, so
    /// it is halved without naming a rate on either half.</summary>
    public static IReadOnlyList<GstHalf> Share(decimal taxPct, decimal taxAmt)
    {
        var named = Halves(taxPct, taxAmt);
        // A named split already exists, or there is no tax to split; only a positive amount with
        // no single rate reaches the unnamed halves.
        if (named.Count > 0 || taxAmt <= 0m) return named;
        var cgst = decimal.Round(taxAmt / 2m, 2, MidpointRounding.AwayFromZero);
        var sgst = decimal.Round(taxAmt - cgst, 2, MidpointRounding.AwayFromZero);
        return new[] { new GstHalf("CGST", cgst), new GstHalf("SGST", sgst) };
    }

    public static event System.Action? TaxChanged;

    public static void SaveDiscount(bool on, decimal pct)
    {
        SqliteStore.Current.SetKv("bill_discount_on", on ? "1" : "0");
        // Written with the current culture and read back by Parse likewise; the value is clamped
        // to 0–100 even though a fixed discount is an amount.
        SqliteStore.Current.SetKv("bill_discount_pct", Clamp(pct).ToString("0.##"));
    }

    public static void SaveTax(bool on, decimal pct)
    {
        SqliteStore.Current.SetKv("bill_tax_on", on ? "1" : "0");
        SqliteStore.Current.SetKv("bill_tax_pct", Clamp(pct).ToString("0.##"));
        TaxChanged?.Invoke();
    }

    private static bool Flag(string key) => SqliteStore.Current.GetKv(key) == "1";

    private static decimal Parse(string key) =>
        decimal.TryParse(SqliteStore.Current.GetKv(key), out var value) ? Clamp(value) : 0m;

    private static decimal Clamp(decimal pct)
    {
        if (pct < 0m) return 0m;
        if (pct > 100m) return 100m;
        return pct;
    }
}
