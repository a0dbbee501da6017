/*
 * Holds the text for one bill slip as init-only properties, so an object initializer fills it once
 * and it is then only read. Amounts are kept as strings rather than numbers, and item rows are
 * BillSlipLine objects in a read-only list.
 */
using System;
using System.Collections.Generic;

namespace evvoVik.Views;

/// <summary>Data shown/printed on the 80mm bill slip.</summary>
public sealed class BillSlipModel
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string Phone { get; init; } = "";
    /// <summary>
    /// Has no default, so unlike most text properties it is null when not set.
    /// </summary>
    public string LogoPath { get; init; }
    public string Token { get; init; } = "";
    public string PickupToken { get; init; } = "";
    public string BillNo { get; init; } = "";
    public string Address { get; init; } = "";
    public string Heading { get; init; } = "";
    public string When { get; init; } = "";
    /// <summary>Bill date only (yyyy-MM-dd).</summary>
    public string DateText { get; init; } = "";
    /// <summary>Bill time only (HH:mm:ss AM/PM).</summary>
    public string TimeText { get; init; } = "";
    public string Cashier { get; init; } = "";
    public string Service { get; init; } = "";
    public string Customer { get; init; } = "";
    public string CustomerPhone { get; init; } = "";
    public string CustomerAddress { get; init; } = "";
    /// <summary>
    /// Notes, Lines and Points start as empty arrays, so they are not null unless an initializer
    /// assigns null.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<BillSlipLine> Lines { get; init; } = Array.Empty<BillSlipLine>();
    public string EmptyText { get; init; } = "";
    public string Subtotal { get; init; } = "";
    /// <summary>
    /// Discount, RoundOffDiscount, Tax and Delivery have no default and stay null unless given,
    /// while Subtotal, Cgst and Sgst default to empty.
    /// </summary>
    public string Discount { get; init; }
    public string RoundOffDiscount { get; init; }
    public string TaxLabel { get; init; } = "";
    public string Tax { get; init; }
    public string CgstLabel { get; init; } = "";
    public string Cgst { get; init; } = "";
    public string SgstLabel { get; init; } = "";
    public string Sgst { get; init; } = "";
    public string Delivery { get; init; }
    public string Total { get; init; } = "";
    public string FooterNote { get; init; } = "";
    public IReadOnlyList<string> Points { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One item row of the slip; every field is text that defaults to empty.
/// </summary>
public sealed class BillSlipLine
{
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Rate { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Note { get; init; } = "";
}
