using System.Globalization;

namespace evvoVik;

/// <summary>
/// Loose (weighed or measured) sale: the units GM, KG, ML and L, their conversion and how a
/// quantity reads on a line.
/// </summary>
public static partial class LooseSale
{
    /// <summary>The canonical unit (GM, KG, ML or L) for a unit as typed; anything else is "".</summary>
    public static string Norm(string? unit)
    {
        return (unit ?? "").Trim().ToUpperInvariant() switch
        {
            "G" or "GM" or "GMS" or "GRAM" or "GRAMS" => "GM",
            "KG" or "KGS" or "KILO" or "KILOS" => "KG",
            "ML" or "MLS" => "ML",
            "L" or "LTR" or "LITRE" or "LITRES" or "LITER" or "LITERS" => "L",
            _ => ""
        };
    }

    /// <summary>Converts between GM and KG, or between ML and L.</summary>
    public static decimal ToUnit(decimal amount, string from, string to)
    {
        return amount * Scale(Norm(from)) / Scale(Norm(to));
    }

    private static decimal Scale(string unit) => unit is "KG" or "L" ? 1000m : 1m;

    /// <summary>A quantity with its unit as a line shows it: "250g", "1.5kg", "750ml", "2L".</summary>
    public static string Format(decimal qty, string? unit)
    {
        var n = qty.ToString("0.###", CultureInfo.InvariantCulture);
        return Norm(unit) switch
        {
            "GM" => n + "g",
            "KG" => n + "kg",
            "ML" => n + "ml",
            "L" => n + "L",
            _ => string.IsNullOrWhiteSpace(unit) ? n : n + " " + unit.Trim()
        };
    }
}
