/*
 * Builds tax-ledger rows for sales bills and provides the helpers the stock view uses to filter
 * those rows by tax, read tax rates, total CGST, SGST and IGST, and format amounts. ShopBills
 * loads sales tax lines and bills from the current SQLite store and passes the bills through
 * Print.InvoiceTax.FillSales. It splits each bill's tax with BillRates.Halves and turns each bill
 * into a read-only BookLine. FilterTax then narrows the rows according to the _taxFilter field,
 * while TaxMoney, TaxPct and SumText work on the text amounts of BillItem lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using evvoVik.Data;

namespace evvoVik.Views;

public partial class StockView : UserControl
{
    private static readonly (string, string)[] AccountTags =
    {
        ("Cash", "Cash-in-hand"),
        ("Expense", "Various Expenses"),
        ("Purchase party", "Sundry Creditors"),
        ("Worker", "Workers"),
        ("Owner", "Owner")
    };

    private static readonly string[] Units = { "GM", "KG", "L", "ML", "POS" };

    private static readonly string[] TaxSlabs = { "No tax", "5%", "12%", "18%", "28%" };

    private List<BookLine> ShopBills(string from, string to)
    {
        // Groups the tax lines by order, so each bill Id maps to a comma-joined list of its
        // distinct, non-empty item names.
        var taxed = SqliteStore.Current.LoadSalesTaxLines().GroupBy(line => line.OrderId)
            .ToDictionary(group => group.Key, group => string.Join(", ",
                group.Select(line => line.Name).Where(name => name.Length > 0).Distinct()));
        var rows = new List<BookLine>();
        foreach (var bill in Print.InvoiceTax.FillSales(SqliteStore.Current.LoadSalesBills(from, to)))
        {
            // Halves can return fewer than two entries, so the Cgst and Sgst assignments below
            // guard each index and show a missing half as blank.
            var halves = BillRates.Halves(bill.TaxPct, bill.TaxAmt);
            taxed.TryGetValue(bill.Id, out string? itemNames);
            rows.Add(new BookLine {
                Id = bill.Id, SelectionKey = $"order:{bill.Id.ToString(CultureInfo.InvariantCulture)}", Date = bill.OpenedOn,
                Bill = string.IsNullOrWhiteSpace(bill.BillNo) ? bill.Id.ToString() : bill.BillNo.Trim(),
                Party = bill.Customer.Trim(), Item = itemNames ?? "", Amount = Plain(bill.Amount),
                Tax = bill.TaxPct <= 0 ? "No tax" : bill.TaxPct.ToString("0.##", CultureInfo.InvariantCulture) + "%",
                Cgst = MoneyText(halves.Count > 0 ? halves[0].Amount : 0),
                Sgst = MoneyText(halves.Count > 1 ? halves[1].Amount : 0),
                CanEdit = false, HasItems = !string.IsNullOrWhiteSpace(itemNames)
            });
        }
        return rows;
    }

    /// <summary>
    /// Any filter value other than "tax" or "none" returns the same list unfiltered.
    /// </summary>
    private List<BookLine> FilterTax(List<BookLine> rows) => _taxFilter switch
    {
        "tax" => rows.Where(HasTax).ToList(),
        "none" => rows.Where(row => !HasTax(row)).ToList(),
        _ => rows
    };

    private static bool HasTax(BookLine row)
    {
        // MoneyText writes "" for zero, so a GST column only counts here when it holds a non-zero
        // amount.
        if (row.Cgst.Length > 0 || row.Sgst.Length > 0 || row.Igst.Length > 0) return true;
        var tax = row.Tax.Trim();
        return tax.Length > 0 && !tax.Equals("No tax", StringComparison.OrdinalIgnoreCase) && tax != "0%";
    }

    private static string TaxRateText(IReadOnlyList<BillItem> lines)
    {
        var rates = lines.Select(line => line.Tax.Trim()).Where(tax => tax.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Rates are compared case-insensitively, so "5%", "5%" and "" give "5%", while "5%" and
        // "12%" give "5%, 12%".
        return rates.Count == 0 ? "No tax" : rates.Count == 1 ? rates[0] : string.Join(", ", rates);
    }

    private static decimal TaxMoney(IEnumerable<BillItem> lines, string part)
    {
        decimal total = 0;
        foreach (var line in lines)
        {
            var rate = TaxPct(line.Tax);
            if (rate <= 0 || !TryMoney(line.Amount, out var amount) || amount <= 0) continue;
            // Each line's tax is rounded to two places, away from zero; for example, an amount of
            // 105 at 5% gives 5.25.
            var tax = Math.Round(amount * rate / 100, 2, MidpointRounding.AwayFromZero);
            bool igst = line.TaxKind.Equals("IGST", StringComparison.OrdinalIgnoreCase);
            // IGST lines add only to the "igst" total, and other lines are halved into CGST and
            // SGST, so any other part name totals 0.
            if (part == "igst") { if (igst) total += tax; continue; }
            if (igst) continue;
            var halves = BillRates.Halves(rate, tax);
            if (part == "cgst" && halves.Count > 0) total += halves[0].Amount;
            if (part == "sgst" && halves.Count > 1) total += halves[1].Amount;
        }
        return total;
    }

    private static decimal TaxPct(string? tax)
    {
        var text = (tax ?? "").Trim();
        if (text.Length == 0 || text.Equals("No tax", StringComparison.OrdinalIgnoreCase)) return 0;
        // "12 %" becomes "12", and text that does not parse gives 0, so TaxMoney skips that line.
        text = text.TrimEnd('%').Trim();
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var pct) ? pct : 0;
    }

    private static string MoneyText(decimal value) => value == 0 ? "" : Plain(value);

    /// <summary>
    /// Whole values print with no decimals and others with up to two places, so 250 gives "250" and
    /// 12.5 gives "12.5".
    /// </summary>
    private static string Plain(decimal value) => value == decimal.Truncate(value)
        ? value.ToString("0", CultureInfo.InvariantCulture)
        : value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string SumText(IEnumerable<string> amounts)
    {
        decimal total = 0;
        // Amounts that TryMoney cannot read are skipped and do not affect the total.
        foreach (var amount in amounts) if (TryMoney(amount, out var value)) total += value;
        return total == decimal.Truncate(total)
            ? total.ToString("0", CultureInfo.InvariantCulture)
            : total.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
