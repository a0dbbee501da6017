/*
 * Declares private nested types of StockView: plain string-only shapes for expense rows, saved
 * bills, displayed items and editable bill items, plus a row of input controls for one voucher
 * line. Every string property defaults to an empty string and every list to an empty list, so an
 * instance built without some values never holds null there.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using evvoVik.Data;

namespace evvoVik.Views;

public partial class StockView : UserControl
{
    private sealed class ExpenseLine
    {
        public string Item { get; init; } = "";
        public string Qty { get; init; } = "";
        public string Unit { get; init; } = "";
        public string Rate { get; init; } = "";
        public string Tax { get; init; } = "";
        public string Amount { get; init; } = "";
    }

    private sealed class SavedBill
    {
        public List<int> Ids { get; init; } = new();
        public string Date { get; init; } = "";
        public string Bill { get; init; } = "";
        public string Party { get; init; } = "";
        public string Account { get; init; } = "";
        public string Cash { get; init; } = "";
        public string Pay { get; init; } = "";
        public string Note { get; init; } = "";
        /// <summary>
        /// Lines holds BillItem, whose properties have public setters unlike SavedBill's init-only
        /// ones, so line values can still change after the bill is built.
        /// </summary>
        public List<BillItem> Lines { get; init; } = new();
    }

    private sealed class ItemView
    {
        public string Sr { get; init; } = "";
        public string Item { get; init; } = "";
        public string Qty { get; init; } = "";
        public string Unit { get; init; } = "";
        public string Rate { get; init; } = "";
        public string Amount { get; init; } = "";
        public string Tax { get; init; } = "";
    }

    private sealed class BillItem
    {
        public string Item { get; set; } = "";
        public string Qty { get; set; } = "";
        public string Unit { get; set; } = "";
        public string Rate { get; set; } = "";
        public string Amount { get; set; } = "";
        public string Tax { get; set; } = "";
        /// <summary>
        /// Unlike the other properties, TaxKind starts as "Default" rather than empty when not set.
        /// </summary>
        public string TaxKind { get; set; } = "Default";
    }

    private sealed class VoucherLine
    {
        /// <summary>
        /// Each VoucherLine creates its own controls when constructed, and the getters keep
        /// returning those same instances.
        /// </summary>
        public TextBlock Sr { get; } = new();
        /// <summary>
        /// Only the item lookup sets AcceptNew; the unit and tax lookups keep their default.
        /// </summary>
        public BookLookup Item { get; } = new() { AcceptNew = true };
        public TextBox Qty { get; } = new();
        public BookLookup Unit { get; } = new();
        public TextBox Rate { get; } = new();
        public TextBlock Amount { get; } = new();
        public BookLookup Tax { get; } = new();
    }
}
