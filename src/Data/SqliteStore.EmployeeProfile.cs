/*
 * Holds the data shapes that the SQLite store and its callers pass around, with no storage logic
 * of their own. The private records and the posting row sit inside the partial SqliteStore. The
 * public classes carry order history totals, per-line report facts, sales bills and tax lines,
 * paired devices, table layout snapshots and operator access settings. The only computed member is
 * the online check on a paired device, which reads the clock each time it is evaluated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using evvoVik.Bridge;

namespace evvoVik.Data;

/// <summary>
/// Local SQLite data store.
/// </summary>
public sealed partial class SqliteStore
{
    /// <summary>
    /// A flat employee row that pairs identity fields with the same five contact fields that
    /// EmployeeProfile holds separately; Active is an int rather than a bool.
    /// </summary>
    private readonly record struct LocalEmployee(
        int Id,
        string Name,
        string Role,
        int Active,
        string CreatedAt,
        string Pin,
        string Phone,
        string Email,
        string Address,
        string Note,
        string JoinedOn);

    /// <summary>Contact/detail fields for an employee.</summary>
    private readonly record struct EmployeeProfile(
        string Phone,
        string Email,
        string Address,
        string Note,
        string JoinedOn);

    /// <summary>
    /// String members default to empty, so a row built without them yields "" rather than null;
    /// Debit and Credit are kept as two separate decimals.
    /// </summary>
    sealed class PostingRow
    {
        public int Id { get; init; }
        public string Date { get; init; } = "";
        public string Account { get; init; } = "";
        public string Group { get; init; } = "";
        public string Section { get; init; } = "";
        public decimal Debit { get; init; }
        public decimal Credit { get; init; }
        public string Ref { get; init; } = "";
        public string Note { get; init; } = "";
        public int EntryId { get; init; }
    }

}

/// <summary>
/// Orders starts as an empty list, so a pack with no orders still enumerates without a null check;
/// Cash, Upi and Bank are stored next to Amount and are not summed here.
/// </summary>
public sealed class HistoryPack
{
    public List<OrderHistoryDto> Orders { get; set; } = [];
    public int Total { get; set; }
    public int Paid { get; set; }
    public decimal Amount { get; set; }
    public decimal Cash { get; set; }
    public decimal Upi { get; set; }
    public decimal Bank { get; set; }
}

/// <summary>Flat one-order-line row for Reports &amp; Sales MIS sheets.</summary>
public sealed class ReportFact
{
    public string Item { get; init; } = "";
    public string Variant { get; init; } = "";       // the chosen size
    public int Qty { get; init; }
    public decimal Price { get; init; }
    /// <summary>
    /// Amount is stored as given and is not derived from Qty and Price in this class.
    /// </summary>
    public decimal Amount { get; init; }
    public string Category { get; init; } = "";     // Menu MIS
    public string Group { get; init; } = "";         // Item Group
    public string Note { get; init; } = "";
    public string Waiter { get; init; } = "";
    public string CollectedBy { get; init; } = "";   // Biller MIS
    public string Channel { get; init; } = "";       // Sales Channel MIS
    public string Type { get; init; } = "";          // Billing Type MIS
    public string Section { get; init; } = "";       // Seating Area MIS
    public string Payment { get; init; } = "";       // Payment MIS
    public string OpenedOn { get; init; } = "";      // Calendar
    public string OpenedAt { get; init; } = "";
    public int OrderId { get; init; }
    public string OrderNo { get; init; } = "";       // Order ID
    public string Tokens { get; init; } = "";        // Token ID MIS
    public string Status { get; init; } = "";        // Status
    public int Seats { get; init; }                  // Chairs MIS
    public string Elapsed { get; init; } = "";       // Duration MIS
    /// <summary>
    /// Every fact carries order-level fields, so facts from one order repeat them; summing
    /// OrderTotal over facts counts an order once per line unless grouped by OrderId.
    /// </summary>
    public decimal OrderTotal { get; init; }         // Order worth
}

/// <summary>
/// TaxPct and TaxAmt are stored side by side, and neither is recomputed from the other here.
/// </summary>
public sealed class SalesBill
{
    public int Id { get; init; }
    public string BillNo { get; init; } = "";
    public string OpenedOn { get; init; } = "";
    public string Customer { get; init; } = "";
    public decimal Amount { get; init; }
    public decimal TaxPct { get; init; }
    public decimal TaxAmt { get; init; }
}

public sealed class SalesTaxLine
{
    public int OrderId { get; init; }
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public int Qty { get; init; }
    public decimal DiscountAmt { get; init; }
}

public sealed class PairedDevice
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public DateTime? LastSeenUtc { get; init; }
    public int? EmployeeId { get; init; }
    /// <summary>Seen within the last 45 s.</summary>
    public const int OnlineSeconds = 45;
    /// <summary>
    /// Null LastSeenUtc means offline. Otherwise the value is converted to UTC, where an
    /// Unspecified Kind is treated as local time, and then compared with now: 30 s ago gives true,
    /// 46 s ago gives false. A future timestamp gives a negative gap and also counts as online.
    /// </summary>
    public bool Online => LastSeenUtc is { } t
        && DateTime.UtcNow - t.ToUniversalTime() <= TimeSpan.FromSeconds(OnlineSeconds);
}

/// <summary>Row shape for the join/live order queries.</summary>
public sealed class OpenOrderTableSnap
{
    public int TableId { get; init; }
    public int TableNo { get; init; }
    public int Seats { get; init; }
    public int SortOrder { get; init; }
    public int GridCols { get; init; }
    public int SectionId { get; init; }
    public int SectionSort { get; init; }
    public string SectionName { get; init; } = "";
}

public sealed class PosOperator
{
    public string Username { get; set; } = "";
    public string Label { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string LockPinHash { get; set; } = "";
    public bool HasLockPin { get; set; }
    /// <summary>
    /// Defaults to a dash rather than an empty string.
    /// </summary>
    public string PinText { get; set; } = "—";
    public string[] Pages { get; set; } = Array.Empty<string>();
    public string[] Menus { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Both access dictionaries ignore letter case, so "Reports" and "reports" name one entry; the
    /// Pages and Menus arrays carry no such comparer.
    /// </summary>
    public Dictionary<string, string> PageAccess { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> MenuAccess { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
