using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using evvoVik.Data;

namespace evvoVik.Models;

/// <summary>
/// List row for one past order; Total is the only field that changes after creation, so it alone
/// raises change notifications.
/// </summary>
public class OrderHistoryRow : ObservableObject
{
    private decimal _total;
    public int Id { get; init; }
    public decimal Total
    {
        get => _total;
        set
        {
            // Equal totals return early so the grid does not redraw the two derived amount texts
            // for no change.
            if (_total == value)
                return;
            _total = value;
            Raise(nameof(Total));
            Raise(nameof(TotalText));
            Raise(nameof(AmountText));
        }
    }
    public int? TableNo { get; init; }
    public int? TableId { get; init; }
    public int ItemCount { get; init; }
    public string OrderNo { get; init; } = "";
    /// <summary>
    /// Series letter (A B C…) banane ke liye order_no (ORD-…-A-seq) nikaalta hai.
    /// </summary>
    public string SeriesText =>
        string.IsNullOrWhiteSpace(OrderNo) ? "" : OrderNumbers.Series(OrderNo);
    public string Status { get; init; } = "";
    public string Type { get; init; } = "";
    public string Channel { get; init; } = "";
    public string? PaymentMethod { get; init; }
    public string? CustomerName { get; init; }
    public string? WaiterName { get; init; }
    public string? CaptainCode { get; init; }
    /// <summary>Order kis samay bana (listing ke elapsed "time since" ke liye).</summary>
    public string OpenedAt { get; init; } = "";
    /// <summary>
    /// Order kisne shuru kiya ("POS" ya captain ka naam). Report
    /// aur list ek hi label ka istemal karein.
    /// </summary>
    public string? StartedByText { get; init; }
    public string StartedBy
    {
        get
        {
            // A 4-character captain code wins over any stored started-by text; null codes become
            // empty so Length checks stay safe.
            var code = (CaptainCode ?? "").Trim();
            if (code.Length == 4) return Loc.T("captain") + " : " + code;
            if (!string.IsNullOrWhiteSpace(StartedByText))
                return StartedByText!.Trim();
            // Purane orders mein started-by text nahin, isliye purane
            // system logic ko hi identity source rakha gaya hai.
            if (!string.Equals(Channel, "waiter", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(WaiterName))
                return "POS";
            return string.IsNullOrWhiteSpace(WaiterName) ? Loc.T("captain") : WaiterName.Trim();
        }
    }
    public string FromText
    {
        get
        {
            // FromText needs the code to be all digits as well, and only uses the looked-up name
            // when one exists; otherwise it falls back to StartedBy.
            var code = (CaptainCode ?? "").Trim();
            // Identity ko immutable 4-digit code se read karein; rename hone
            // ke baad purana created-by text nahin rakhte.
            if (code.Length == 4 && code.All(char.IsDigit))
            {
                var name = PosStore.CaptainNameForCode(code);
                if (!string.IsNullOrWhiteSpace(name))
                    return Loc.T("captain") + " : " + name.Trim();
            }
            return StartedBy;
        }
    }
    public string TableText => Loc.TableLabel(TableNo);

    public string SectionTableText => PosStore.Current.SectionTableLabel(TableId, TableNo);

    /// <summary>
    /// Order banne ke baad kitna waqt hua — readable label.
    /// </summary>
    public string ElapsedText =>
        string.IsNullOrWhiteSpace(OpenedAt) ? "" : OrderClock.Elapsed(OpenedAt);

    /// <summary>Elapsed label ko live header tick par refresh karo.</summary>
    public void TickElapsed()
    {
        // Rows without an OpenedAt have an empty elapsed text, so a tick would only force a
        // useless rebind.
        if (!string.IsNullOrWhiteSpace(OpenedAt))
            Raise(nameof(ElapsedText));
    }

    /// <summary>Grid amount — display/sort currency: symbol ke saath.</summary>
    public string TotalText => $"₹{Total:0.00}";

    /// <summary>Grid amount — edit/copy-safe binding: plain number.</summary>
    public string AmountText => Total.ToString("0");

    /// <summary>
    /// True jab dono lists ki displayed rows ek jaisi hon (grid rebind ki zaroorat nahin).
    /// </summary>
    public static bool SameDisplayed(IReadOnlyList<OrderHistoryRow> current,
        IReadOnlyList<OrderHistoryRow> next)
    {
        // Order matters: the same rows in a different order count as changed, so a resorted list
        // is rebound.
        if (current.Count != next.Count) return false;
        for (int i = 0; i < current.Count; i++)
        {
            if (!SameRow(current[i], next[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// ItemCount, Channel, WaiterName, CaptainCode and StartedByText are left out here;
    /// OrderListEntry.SameDisplayed checks them itself.
    /// </summary>
    internal static bool SameRow(OrderHistoryRow a, OrderHistoryRow b)
        => a.Id == b.Id
           && string.Equals(a.Status, b.Status, StringComparison.Ordinal)
           // Totals are business values, not cosmetic text. Compare the
           // backing amount.
           && a.Total == b.Total
           && a.TableNo == b.TableNo
           && a.TableId == b.TableId
           && string.Equals(a.CustomerName, b.CustomerName, StringComparison.Ordinal)
           && string.Equals(a.Type, b.Type, StringComparison.Ordinal)
           && string.Equals(a.OrderNo, b.OrderNo, StringComparison.Ordinal)
           && string.Equals(a.OpenedAt, b.OpenedAt, StringComparison.Ordinal)
           // COD is stored beside the paid status and must cause a refresh.
           && a.CashOnDelivery == b.CashOnDelivery;

    /// <summary>
    /// Assumes a "yyyy-MM-dd HH:mm..." shape, so "2024-05-01 13:45:00" gives "13:45"; shorter
    /// strings show as they are, to avoid a Substring throw.
    /// </summary>
    public string TimeText =>
        OpenedAt.Length >= 16 ? OpenedAt.Substring(11, 5) : OpenedAt;

    /// <summary>
    /// Empty when OpenedAt is shorter than a date, which makes DateLabel return an empty string.
    /// </summary>
    public string DateKey =>
        OpenedAt.Length >= 10 ? OpenedAt.Substring(0, 10) : "";

    public string CustomerText =>
        string.IsNullOrWhiteSpace(CustomerName) ? Loc.T("walk_in") : CustomerName!;

    public string TypeTableText
    {
        get
        {
            var type = Loc.OrderType(Type);
            // Only a positive table number shows the section/table label; table 0 or null falls
            // through to the channel.
            if (TableNo is > 0) return type + " · " + SectionTableText;
            if (!string.IsNullOrWhiteSpace(Channel))
                return type + " · " + Channel;
            return type;
        }
    }

    /// <summary>Paid-only COD pill ke liye; unpaid COD ka status label alag rehta hai.</summary>
    public bool CashOnDelivery { get; init; }
    public bool IsPaid => string.Equals(Status, "paid", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The COD label replaces the status word whenever the flag is set, whatever the status.
    /// </summary>
    public string StatusLabel => CashOnDelivery
        ? Loc.T("cash_on_delivery")
        : Loc.StatusWord(Status);

    /// <summary>Group header ke liye date: aaj, kal, ya poori tareekh.</summary>
    public string DateLabel
    {
        get
        {
            // Tries the date part first, then the full stamp; if both fail the raw key is shown as
            // the header.
            if (!DateTime.TryParse(DateKey, out var date) && !DateTime.TryParse(OpenedAt, out date))
                return DateKey;
            if (date.Date == DateTime.Today) return Loc.T("today");
            if (date.Date == DateTime.Today.AddDays(-1)) return Loc.T("yesterday");
            return date.ToString("ddd, d MMM yyyy", Loc.Current.Culture);
        }
    }

    /// <summary>
    /// Status pill — halka tinted background aur gehra text color.
    /// </summary>
    public Brush StatusBgBrush => Status switch
    {
        "paid" => PaidBg,
        "running" => RunningBg,
        "hold" => HoldBg,
        "printed" => PrintedBg,
        "cancelled" => CancelledBg,
        _ => OtherBg
    };
    /// <summary>
    /// Status keys match case-sensitively here, unlike IsPaid, so "Paid" gets the Other colours.
    /// </summary>
    public Brush StatusFgBrush => Status switch
    {
        "paid" => PaidFg,
        "running" => RunningFg,
        "hold" => HoldFg,
        "printed" => PrintedFg,
        "cancelled" => CancelledFg,
        _ => OtherFg
    };
    // Status pill ke fixed colors; frozen brushes sabhi rows share karti hain.
    private static Brush Frozen(byte r, byte g, byte b)
    {
        // Freezing lets one static brush be shared by every row and used off the creating thread.
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    private static readonly Brush PaidBg = Frozen(0xE7, 0xF8, 0xF1);
    private static readonly Brush RunningBg = Frozen(0xE8, 0xF1, 0xFF);
    private static readonly Brush HoldBg = Frozen(0xFE, 0xF3, 0xC7);
    private static readonly Brush PrintedBg = Frozen(0xFE, 0xF0, 0xDF);
    private static readonly Brush CancelledBg = Frozen(0xFD, 0xEA, 0xEA);
    private static readonly Brush OtherBg = Frozen(0xF3, 0xF4, 0xF6);
    private static readonly Brush PaidFg = Frozen(0x17, 0xA6, 0x72);
    private static readonly Brush RunningFg = Frozen(0x3B, 0x82, 0xF6);
    private static readonly Brush HoldFg = Frozen(0xB4, 0x53, 0x09);
    private static readonly Brush PrintedFg = Frozen(0xF7, 0x94, 0x1D);
    private static readonly Brush CancelledFg = Frozen(0xDD, 0x4B, 0x4B);
    private static readonly Brush OtherFg = Frozen(0x6B, 0x72, 0x80);
}

/// <summary>
/// One row of the order list: either a group header (title and count) or an order row with its
/// action flags.
/// </summary>
public class OrderListEntry
{
    public bool IsGroup { get; init; }
    public string GroupTitle { get; init; } = "";
    public string GroupCount { get; init; } = "";
    public OrderHistoryRow? Order { get; init; }
    /// <summary>Row par View/Delete action dikhe ya nahin.</summary>
    public bool ShowView { get; init; }
    public bool ShowDelete { get; init; }

    /// <summary>Displayed rows ka structural comparison — grid rebind isi
    /// change par decide hota hai (View/Delete toggle bhi shamil).</summary>
    public static bool SameDisplayed(IReadOnlyList<OrderListEntry> current,
        IReadOnlyList<OrderListEntry> next)
    {
        if (current.Count != next.Count) return false;
        for (int i = 0; i < current.Count; i++)
        {
            var a = current[i];
            var b = next[i];
            if (a.IsGroup != b.IsGroup || a.ShowView != b.ShowView || a.ShowDelete != b.ShowDelete)
                return false;
            if (!string.Equals(a.GroupTitle, b.GroupTitle, StringComparison.Ordinal)
                || !string.Equals(a.GroupCount, b.GroupCount, StringComparison.Ordinal))
                return false;
            // A header and an order row at the same position count as different.
            if ((a.Order == null) != (b.Order == null)) return false;
            if (a.Order == null) continue;
            // Full row snapshot (total/status/time/payment/caption fields)
            // so a refreshed order updates the grid; not just ids/flags.
            if (!OrderHistoryRow.SameRow(a.Order, b.Order!)) return false;
            if (a.Order.ItemCount != b.Order.ItemCount) return false;
            if (!string.Equals(a.Order.Channel, b.Order.Channel, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.Order.WaiterName, b.Order.WaiterName, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.Order.CaptainCode, b.Order.CaptainCode, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.Order.StartedByText, b.Order.StartedByText, StringComparison.Ordinal)) return false;
        }
        return true;
    }

}
