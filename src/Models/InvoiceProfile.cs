using System;
using System.Collections.Generic;
using System.Linq;

namespace evvoVik.Models;

/// <summary>Invoice ka badlav-yogya profile: outlet, logo, pata aur shartein.</summary>
public sealed class InvoiceProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    /// <summary>KOT ka default profile.</summary>
    public bool IsKotDefault { get; set; }
    /// <summary>Pickup slip ka default profile.</summary>
    public bool IsPickupDefault { get; set; }
    public string LogoFile { get; set; } = "";
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string FooterNote { get; set; } = "";
    public string Terms { get; set; } = "";
    /// <summary>Shartein alag points ke roop mein; Terms inhi se banta hai.</summary>
    public List<string> TermPoints { get; set; } = new();
    /// <summary>Jahan profile chalega: billing, pickup, delivery, parcel, kot.</summary>
    public List<string> Screens { get; set; } = new();

    /// <summary>
    /// Empty points are first split from Terms line by line; after that, the cleaned points always
    /// rebuild Terms, so Terms edits made while points exist are overwritten.
    /// </summary>
    public void NormalizePoints()
    {
        TermPoints ??= new List<string>();
        if (TermPoints.Count == 0 && !string.IsNullOrWhiteSpace(Terms))
            TermPoints = Terms.Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n').Select(CleanPoint)
                .Where(point => point.Length > 0).ToList();
        else
            TermPoints = TermPoints.Select(CleanPoint)
                .Where(point => point.Length > 0).ToList();
        // Purane callers Terms se padhte rahein; point editor hi source rahe.
        Terms = string.Join("\n", TermPoints);
    }

    /// <summary>Address alag lines ki tarah print ho (pickup/delivery outlet ka pata).</summary>
    public IReadOnlyList<string> AddressLines()
    {
        // Line endings are made uniform and outer blank lines trimmed; an empty address gives no
        // lines instead of one empty line.
        var address = (Address ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n');
        return address.Length == 0 ? Array.Empty<string>()
            : address.Split('\n');
    }

    /// <summary>Blank/*/- wala phone reh jaye to khaali text lauta do, dash print na ho.</summary>
    public static string DisplayPhone(string? value)
    {
        var phone = (value ?? "").Trim();
        if (phone.Length == 0) return "";
        var compact = new string(phone.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (compact.Length == 0) return "";
        if (compact.Equals("blank", StringComparison.OrdinalIgnoreCase)) return "";
        // Returns the original trimmed text as soon as any character is not a placeholder mark; "-
        // -" or "***" gives an empty string.
        foreach (var c in compact)
            if (c is not ('*' or '-' or '.' or '_' or '·' or '–' or '—' or '•' or '…'))
                return phone;
        return "";
    }

    private static string CleanPoint(string? value)
    {
        var point = (value ?? "").Trim();
        // Strips repeated bullet marks, so "* - Tip" becomes "Tip".
        while (point.Length > 0 && point[0] is '*' or '-' or '·' or '•')
            point = point.Substring(1).Trim();
        return point;
    }
}

/// <summary>Invoice profile ke screen naam; order type se screen chunta hai.</summary>
public static class InvoiceScreens
{
    public const string Billing = "billing", Pickup = "pickup", Delivery = "delivery", Parcel = "parcel", Kot = "kot";
    public static readonly string[] All = { Billing, Pickup, Delivery, Parcel, Kot };
    public static bool IsKnown(string screen) => All.Any(s => string.Equals(s, screen, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// The type is normalized, so "Home Delivery" becomes "home_delivery" and gets Billing; only
    /// exact pickup/delivery/parcel keep their own screen.
    /// </summary>
    public static string ForOrder(string? type) => (type ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_')
        is Pickup or Delivery or Parcel ? (type ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_') : Billing;
}
