using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using evvoVik.Models;

namespace evvoVik.Models;

// ---------------- Floor / tables ----------------

/// <summary>A table on the floor plan. Status drives the icon (blank/booked/printed).</summary>
public class FloorTable : ObservableObject
{
    public int Id       { get; set; }
    public string Zone  { get; set; } = "";          // "" when no sections configured
    private int _number;
    /// <summary>
    /// A number of 0 marks a blank grid cell, which RoomSection.TableCount leaves out.
    /// </summary>
    public int Number   { get => _number; set => SetField(ref _number, value); }
    public int Seats    { get; set; }
    public int? OrderId { get; set; }

    private TableStatus _status;
    /// <summary>Blank → Running (booked) → Printed; surfaces via the per-room icons.</summary>
    public TableStatus Status
    {
        get => _status;
        set
        {
            // Each computed property that reads Status is re-raised here; a new one that reads
            // Status must be added to this list.
            if (SetField(ref _status, value))
            {
                Raise(nameof(ImageSource));
                Raise(nameof(IsRunning));
                Raise(nameof(IsPrinted));
                Raise(nameof(ShowMeta));
                Raise(nameof(ShowTimer));
                Raise(nameof(ElapsedText));
                Raise(nameof(Tooltip));
                Raise(nameof(ChannelOpacity));
                Raise(nameof(ShowBookedDot));
                Raise(nameof(IsHeld));
            }
        }
    }

    /// <summary>True while the table carries a held sale.</summary>
    public bool IsHeld => Status == TableStatus.Hold;

    private bool _isBooked;
    /// <summary>A reservation guard — Blank bookable sat marked "Booked" on the desk.</summary>
    public bool IsBooked
    {
        get => _isBooked;
        // Only the dot depends on the booking flag; the icon and timer do not.
        set { if (SetField(ref _isBooked, value)) Raise(nameof(ShowBookedDot)); }
    }

    /// <summary>Small dot on a Blank desk so a reservation guard is findable even before a party is seated.</summary>
    public bool ShowBookedDot => IsBooked && Status == TableStatus.Blank;

    // ---- incoming / channel ---------------- drawn from active_orders
    private string _channel = "";
    /// <summary>Order source: "" / "waiter" / "zomato" / "swiggy" / "online".</summary>
    public string Channel
    {
        get => _channel;
        // Null is stored as "", so the channel comparisons never see null.
        set { if (SetField(ref _channel, value ?? "")) { RaiseChannelFlags(); Raise(nameof(ChannelImage)); } }
    }

    private bool _hasIncoming;
    /// <summary>True while an active tab or food-app lead maps to this table.</summary>
    public bool HasIncoming
    {
        get => _hasIncoming;
        set
        {
            // These are the computed properties that read HasIncoming; keep in step with Status
            // when adding one.
            if (SetField(ref _hasIncoming, value))
            {
                Raise(nameof(ChannelOpacity));
                Raise(nameof(ShowTimer));
                Raise(nameof(ShowMeta));
                Raise(nameof(ElapsedText));
                Raise(nameof(ImageSource));
            }
        }
    }

    private void RaiseChannelFlags()
    {
        Raise(nameof(ShowChannelBadge));
        Raise(nameof(ShowCaptainBadge));
        Raise(nameof(ShowPlatformBadge));
    }

    /// <summary>True when channel is set (captain / Zomato / Swiggy) — even on a free table.</summary>
    public bool ShowChannelBadge =>
        Channel is "waiter" or "zomato" or "swiggy" or "online";

    /// <summary>Order-slip card for walk-in captain workflow (not OTM folio tabs).</summary>
    public bool ShowCaptainBadge => Channel == "waiter";

    /// <summary>Bottom-left platform badge for Zomato/Swiggy/online when the desk is free.</summary>
    public bool ShowPlatformBadge => Channel is "zomato" or "swiggy" or "online";

    /// <summary>Bottom-left desk badge for captain/Zomato/Swiggy/online slips awaiting a number.</summary>
    public ImageSource? ChannelImage => Channel switch
    {
        "zomato" => AppImages.Zomato,
        "swiggy" => AppImages.Swiggy,
        "online" => AppImages.Evvovik,
        _ => null
    };

    /// <summary>Muted (not removed) while waiting for the waiter to seat the platform order.</summary>
    public double ChannelOpacity => HasIncoming && Status == TableStatus.Blank ? 0.55 : 1.0;

    private string _openedAt = "";
    /// <summary>Timestamp when the KOT was opened (from active_orders.opened_at).</summary>
    public string OpenedAt
    {
        get => _openedAt;
        // Null is stored as "" so the elapsed helpers get an empty stamp instead of null.
        set { if (SetField(ref _openedAt, value ?? "")) { Raise(nameof(ShowTimer)); Raise(nameof(ElapsedText)); } }
    }

    private string _printedAt = "";
    public string PrintedAt
    {
        get => _printedAt;
        set { if (SetField(ref _printedAt, value ?? "")) { Raise(nameof(ShowTimer)); Raise(nameof(ElapsedText)); } }
    }

    private string _frozenElapsed = "";
    /// <summary>Elapsed time frozen at print (stops the live timer for the cycle).</summary>
    public string FrozenElapsed
    {
        get => _frozenElapsed;
        set { if (SetField(ref _frozenElapsed, value ?? "")) Raise(nameof(ElapsedText)); }
    }

    /// <summary>
    /// A held table never shows the timer through ShowMeta, but an incoming order alone turns it
    /// on.
    /// </summary>
    public bool ShowTimer => Status is TableStatus.Running or TableStatus.Printed || HasIncoming;

    public string ElapsedText =>
        string.IsNullOrWhiteSpace(FrozenElapsed)
            ? OrderClock.Elapsed(OpenedAt, string.IsNullOrWhiteSpace(PrintedAt) ? null : PrintedAt)
            : FrozenElapsed;

    /// <summary>Force timer repaint (called by a 1 s timer on the floor grid).</summary>
    public void TickElapsed()
    {
        // Frozen or printed timers no longer change, so no repaint is raised for them.
        if (!string.IsNullOrWhiteSpace(FrozenElapsed) || !string.IsNullOrWhiteSpace(PrintedAt))
            return;
        // Printed tables are skipped here, since they always carry a stop stamp or a frozen value.
        if (Status == TableStatus.Running || HasIncoming)
            Raise(nameof(ElapsedText));
    }

    public static DateTime? ParseOpenedAt(string? raw) => OrderClock.StartedAt(raw);

    /// <summary>
    /// Amount feeds AmountText, so the setter raises it on change.
    /// </summary>
    private decimal _amount;
    /// <summary>Kitchen-bill total while booked, final money once printed.</summary>
    public decimal Amount { get => _amount; set { if (SetField(ref _amount, value)) Raise(nameof(AmountText)); } }

    /// <summary>Computed member (late-bound in XAML) needs the String-typed notify.</summary>
    public void NotifyAmount() => Raise(nameof(Amount));

    private bool _keepPrintImage;
    /// <summary>Keep the print icon through the booked state (dinein mode 1).</summary>
    public bool KeepPrintImage
    {
        get => _keepPrintImage;
        set { if (SetField(ref _keepPrintImage, value)) Raise(nameof(ImageSource)); }
    }

    // ---- view helpers ------------------
    public bool IsRunning => Status == TableStatus.Running;
    public bool IsPrinted => Status == TableStatus.Printed;

    /// <summary>Running / printed / incoming — any state except blank or held.</summary>
    public bool ShowMeta => !IsHeld && (Status is TableStatus.Running or TableStatus.Printed || HasIncoming);

    /// <summary>The desk artwork for the current state.</summary>
    public ImageSource ImageSource => Status switch
    {
        TableStatus.Hold => AppImages.BlankTable,          // still free; the guard rides on IsHeld
        TableStatus.Blank => AppImages.BlankTable,
        _ => KeepPrintImage || Status == TableStatus.Printed ? AppImages.PrintTable
           : Status == TableStatus.Running ? AppImages.BookTable
           : AppImages.BlankTable
    };

    /// <summary>Late-bound icon member repaints the desk after a print or recall.</summary>
    public void RefreshIcon() => Raise(nameof(ImageSource));

    /// <summary>Rupee total shown on a booked/printed table (whole rupees vs 0.00).</summary>
    public string AmountText => Amount == Math.Truncate(Amount)
        ? $"₹{Amount:0}"
        : $"₹{Amount:0.00}";

    /// <summary>Hover hint for the table artwork.</summary>
    public string Tooltip => Status switch
    {
        TableStatus.Running => Loc.T("booked_tap"),
        TableStatus.Printed => Loc.T("printed_tap"),
        _ => Loc.T("status_blank")
    };

    /// <summary>Late-bound tooltip member repaints hints after a culture swap.</summary>
    public void RefreshLang() => Raise(nameof(Tooltip));
}

/// <summary>Wall-clock stamps and elapsed-time text for orders.</summary>
public static class OrderClock
{
    /// <summary>Create a wall-clock stamp (never UTC).</summary>
    public static string NowStamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>Normalise a stored opened_at to `yyyy-MM-dd HH:mm:ss` wall time.</summary>
    public static string Normalize(string raw)
    {
        var dt = StartedAt(raw);
        // An unreadable or blank stamp is replaced by the current time.
        return dt is null ? NowStamp() : dt.Value.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>Human-friendly elapsed text (MM:SS, or HH:MM:SS past an hour). Ticks against wall clock.</summary>
    public static string Elapsed(string openedAt, string? until = null)
    {
        var start = StartedAt(openedAt);
        // An unreadable start shows "00:00" rather than failing.
        if (start is null) return "00:00";
        // A blank end means now; an end that is present but unreadable falls back to start, giving
        // zero elapsed.
        var end = StartedAt(until)
                  ?? (string.IsNullOrWhiteSpace(until) ? (DateTime?)DateTime.Now : start.Value);
        var span = Wall(end!.Value) - Wall(start.Value);
        // A start later than the end, such as after a clock change, clamps to zero instead of
        // going negative.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        // Hours are not wrapped at 24, so 26 h 5 m 3 s reads "26:05:03".
        int hours = (int)span.TotalHours;
        return hours < 1
            ? $"{span.Minutes:00}:{span.Seconds:00}"
            : $"{hours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>
    /// Parse a stored timestamp and expose it as **wall-clock in the machine's local zone**.
    ///
    /// The app writes local; legacy rows may have `…Z` or `+00:00`. Those are converted to
    /// local once here — never assume every string is already local or every Z-string is UTC.
    /// </summary>
    public static DateTime? StartedAt(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();

        // Only Z, +00:00 and -00:00 stamps are taken as UTC and shifted to local; any other offset
        // is stripped and read as local wall time.
        if (IsUtcStamp(s) &&
            DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeUniversal, out var asUtc))
            return Wall(asUtc.ToLocalTime().DateTime);

        var wall = StripZone(s);
        // Invariant parsing comes first; the current culture is the fallback for stamps saved in a
        // local format.
        if (DateTime.TryParse(wall, CultureInfo.InvariantCulture, DateTimeStyles.None, out var inv) ||
            DateTime.TryParse(wall, CultureInfo.CurrentCulture, DateTimeStyles.None, out inv))
            return Wall(inv);

        return null;
    }

    /// <summary>Whole seconds with no kind, so values compare as plain wall time.</summary>
    private static DateTime Wall(DateTime value) =>
        new(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, DateTimeKind.Unspecified);

    private static bool IsUtcStamp(string text) =>
        text.EndsWith("Z", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("+00:00", StringComparison.Ordinal) ||
        text.Contains("-00:00", StringComparison.Ordinal);

    /// <summary>Drop trailing Z or a non-zero offset so the text is wall-clock only.</summary>
    private static string StripZone(string text)
    {
        if (text.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            text = text[..^1].Trim();
        int plus = text.LastIndexOf('+');
        // Index 11 or later skips the date's own characters, so only a '+' in the time part counts
        // as an offset.
        if (plus >= 11)
            return text[..plus].Trim();
        int tz = text.IndexOf('T');
        if (tz < 0)
            tz = text.IndexOf(' ');
        if (tz > 0)
        {
            // A '-' after the date/time separator is read as an offset; dashes inside the date
            // come before it and stay.
            int lastMinus = text.LastIndexOf('-');
            if (lastMinus > tz)
                return text[..lastMinus].Trim();
        }

        return text.Trim();
    }
}

public class IncomingLineVm
{
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
    public string Qty { get; init; } = "";
    public string Name { get; init; } = "";
    public string Note { get; init; } = "";
}

// ---------------- Kitchen queue ----------------

public class KitchenItemVm
{
    public int Id { get; init; }
    public int OrderId { get; init; }
    public string Qty { get; init; } = "";
    public string Name { get; init; } = "";
    public string Note { get; init; } = "";
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

public class KitchenTicketVm : ObservableObject
{
    public int OrderId { get; init; }
    public int DispatchId { get; init; }
    public string OrderNo { get; init; } = "";
    public string Place { get; init; } = "";
    public string Channel { get; init; } = "";
    public string Total { get; init; } = "";
    public List<KitchenItemVm> Items { get; init; } = new();
    public string PrintedAt { get; init; } = "";
    public string FrozenElapsed { get; init; } = "";

    private string _openedAt = "";
    public string OpenedAt { get => _openedAt; init => _openedAt = value ?? ""; }

    /// <summary>Ticks off the item's start time while the ticket waits on the pass (stops once printed).</summary>
    public string Elapsed => string.IsNullOrWhiteSpace(FrozenElapsed)
        ? OrderClock.Elapsed(OpenedAt, string.IsNullOrWhiteSpace(PrintedAt) ? null : PrintedAt)
        : FrozenElapsed;

    public void TickElapsed()
    {
        if (!string.IsNullOrWhiteSpace(FrozenElapsed) || !string.IsNullOrWhiteSpace(PrintedAt))
            return;
        Raise(nameof(Elapsed));
    }
}

// ---------------- Floor sections ----------------

/// <summary>A floor section (Roof, Ground Floor, …) from `floor_rooms`.</summary>
public class RoomSection : ObservableObject
{
    public int Id { get; set; }
    private string _name = "";
    public string Name
    {
        get => _name;
        set { if (SetField(ref _name, value)) Raise(nameof(CountLabel)); }
    }
    public int GridCols { get; set; } = 8;
    /// <summary>Cells in the section, pre-filled 1 → capacity; Number 0 = blank.</summary>
    public ObservableCollection<FloorTable> Tables { get; } = new();

    public RoomSection()
    {
        // Tables added or removed are wired to or unwired from OnTableChanged, so count labels
        // follow number and status edits.
        Tables.CollectionChanged += (_, ch) =>
        {
            if (ch.NewItems != null)
                foreach (FloorTable t in ch.NewItems) t.PropertyChanged += OnTableChanged;
            if (ch.OldItems != null)
                foreach (FloorTable t in ch.OldItems) t.PropertyChanged -= OnTableChanged;
            RefreshCount();
        };
    }

    private void OnTableChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FloorTable.Number) or nameof(FloorTable.Status))
            RefreshCount();
    }

    /// <summary>
    /// Blank cells with Number 0 are not counted.
    /// </summary>
    public int TableCount => Tables.Count(t => t.Number > 0);

    /// <summary>Computed (reflection-only) — late-bound + named notify.</summary>
    public string CountLabel => Loc.T("tables_count", TableCount);

    public void RefreshCount() => Raise(nameof(CountLabel));
}

// ---------------- Menu ----------------

/// <summary>Multilingual menu/category/option name — every non-blank language matches the picker.</summary>
public class MenuVariant
{
    public string Id { get; init; } = "";
    public int ItemId { get; init; }
    public string Icon { get; init; } = "";
    public string Name { get; init; } = "";
    public decimal Price { get; init; }
    public Dictionary<string, string>? Names { get; init; }
    public string LangMode { get; set; } = "auto";

    public string DisplayName => Loc.MenuName(Name, Names, LangMode);

    /// <summary>The name plus every saved language, without repeats, joined with " · ".</summary>
    public string BothNames
    {
        get
        {
            // A list rather than a set keeps the first-seen order for display.
            var seen = new List<string>();
            Add(Name);
            if (Names is not null)
                foreach (var lang in Loc.MenuLangs)
                    if (Names.TryGetValue(lang, out var hint))
                        Add(hint);
            return string.Join(" · ", seen);

            void Add(string? text)
            {
                var value = (text ?? "").Trim();
                // Blank entries and case-insensitive repeats are skipped.
                if (value.Length == 0 || seen.Any(s => s.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    return;
                seen.Add(value);
            }
        }
    }

    /// <summary>
    /// Language-label options ("en","hi","gu","ta"…) are rows in the editor, never sale portions.
    /// </summary>
    private static readonly HashSet<string> LanguageLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "hi", "gu", "mr", "te", "ta", "ml", "bn", "kn",
        "english", "hindi", "gujarati", "gujrati", "marathi", "telugu", "tamil",
        "malayalam", "malyalam", "bengali", "bangla", "kannada", "kannad",
        "हिन्दी", "हिंदी", "ગુજરાતી", "मराठी", "తెలుగు", "தமிழ்", "മലയാളം", "বাংলা", "ಕನ್ನಡ"
    };

    /// <summary>
    /// Variants the tap sheet / browse grid should show for a portion: drop language
    /// labels, and collapse the old editor mis-saves where a portion had one base-language
    /// copy (name = Hindi @₹0) plus another option holding the same Gujarati/price.
    /// </summary>
    public static List<MenuVariant> ForSale(IReadOnlyList<MenuVariant> variants)
    {
        // Variants with no name or named after a language are dropped before any merging.
        var clean = variants
            .Where(v => !string.IsNullOrWhiteSpace(v.BothNames) && !IsLanguageLabel(v.Name)
                        && !IsLanguageLabel(v.BothNames))
            .ToList();
        if (clean.Count <= 1) return clean;

        // Exactly two variants in different scripts are taken as one portion saved twice, so one
        // is kept.
        if (clean.Count == 2 && DifferentScript(clean[0], clean[1]))
            return new() { Prefer(clean) };

        var kept = new List<MenuVariant>();
        foreach (var variant in clean)
            if (!kept.Any(have => SamePortion(have, variant)))
                kept.Add(variant);
        // When everything merged into one, Prefer picks which copy represents the portion.
        if (kept.Count <= 1) return new() { Prefer(clean) };
        return kept;
    }

    private static MenuVariant Prefer(List<MenuVariant> variants)
    {
        string lang = Loc.Current.Lang;
        // Order of preference: a name in the current UI language, then the first priced variant,
        // then the first.
        return variants.FirstOrDefault(v =>
                   v.Names is not null
                   && v.Names.TryGetValue(lang, out var hint)
                   && !string.IsNullOrWhiteSpace(hint))
               ?? variants.FirstOrDefault(v => v.Price > 0m)
               ?? variants[0];
    }

    private static bool SamePortion(MenuVariant left, MenuVariant right)
    {
        // A shared name in any language, ignoring case, means the same portion whatever the price.
        if (Labels(left).Overlaps(Labels(right)))
            return true;
        return left.Price == right.Price && DifferentScript(left, right);
    }

    private static bool DifferentScript(MenuVariant left, MenuVariant right)
    {
        var kindA = ScriptOf(left);
        var kindB = ScriptOf(right);
        // Unknown or mixed scripts never count as different, so such variants are only merged by a
        // shared name.
        return kindA != ScriptKind.None && kindB != ScriptKind.None && kindA != kindB;
    }

    private static ScriptKind ScriptOf(MenuVariant variant)
    {
        var text = string.Join(" ", Labels(variant));
        bool latin = false, other = false;
        foreach (var ch in text)
        {
            if ((ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z'))
                latin = true;
            else if (ch is >= '\u0900' and <= '\u0D7F')
                other = true;
        }

        if (latin && !other) return ScriptKind.Latin;
        if (other && !latin) return ScriptKind.Other;
        return ScriptKind.None;
    }

    private static HashSet<string> Labels(MenuVariant variant)
    {
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(variant.Name))
            labels.Add(variant.Name.Trim());
        if (variant.Names is not null)
        {
            foreach (var value in variant.Names.Values)
                if (!string.IsNullOrWhiteSpace(value))
                    labels.Add(value.Trim());
        }
        return labels;
    }

    private static bool IsLanguageLabel(string? value)
    {
        var v = (value ?? "").Trim();
        // Blank text is never treated as a language label.
        return v.Length > 0 && LanguageLabels.Contains(v);
    }

    private enum ScriptKind { None, Latin, Other }

    /// <summary>
    /// Does this popup option stand for the tapped variant — by its own name, or by
    /// any of its per-language aliases? (POS persists the whole variant but can only
    /// flag back one option when the item is reopened.)
    /// </summary>
    public bool Matches(string name)
    {
        // A blank name never matches, even against a blank option.
        if (string.IsNullOrWhiteSpace(name))
            return false;
        if (Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            return true;
        // Null Names gives false through the == true comparison.
        return Names?.Values.Any(v => v.Equals(name, StringComparison.OrdinalIgnoreCase)) == true;
    }
}

/// <summary>One discount in the FOLIO discounts dock.</summary>
public class DiscountModel : ObservableObject
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "pct";            // "pct" or "fixed"
    public decimal Value { get; set; }
    public string Coupon { get; set; } = "";

    private bool _enabled;
    public bool Enabled { get => _enabled; set => SetField(ref _enabled, value); }

    private bool _captainOn;
    public bool CaptainOn { get => _captainOn; set => SetField(ref _captainOn, value); }

    private bool _instagramOn;
    /// <summary>Extra folio lever for Instagram posts — same stacking rules as Captain.</summary>
    public bool InstagramOn { get => _instagramOn; set => SetField(ref _instagramOn, value); }

    /// <summary>
    /// Any Kind other than "fixed", in any case, counts as a percentage.
    /// </summary>
    public string KindLabel => string.Equals(Kind, "fixed", StringComparison.OrdinalIgnoreCase)
        ? Loc.T("fixed")
        : Loc.T("percentage");

    public string ValueLabel => string.Equals(Kind, "fixed", StringComparison.OrdinalIgnoreCase)
        ? "₹" + Value.ToString("0.##")
        : Value.ToString("0.##") + "%";

    public string CouponLabel => string.IsNullOrWhiteSpace(Coupon) ? "—" : Coupon.Trim();
}

/// <summary>Live keep-warming part contributing to a running order (not yet printed).</summary>
public sealed class LivePart
{
    public int Id { get; set; }              // bill_item_id
    public string Name { get; set; } = "";
}
