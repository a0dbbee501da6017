using System.Globalization;
using System.Text.RegularExpressions;

namespace evvoVik.Models;

/// <summary>
/// Bill numbers. The till numbers its own bills 1, 2, 3…; the cloud's numbers read
/// ORD-…-A-seq, where the letter is the series and seq its running number.
/// </summary>
public static class OrderNumbers
{
    private static readonly Regex Cloud = new(@"^ORD-.*-([A-Za-z])-(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>The number shown on a bill: "A-12" for a cloud number, else the number itself.</summary>
    public static string Series(string? orderNo)
    {
        var s = (orderNo ?? "").Trim();
        var m = Cloud.Match(s);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() + "-" + m.Groups[2].Value : s;
    }

    /// <summary>The same bill number; a blank number is never the same as another.</summary>
    public static bool Same(string? a, string? b)
    {
        var x = (a ?? "").Trim();
        var y = (b ?? "").Trim();
        return x.Length > 0 && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A number of the till's own series (a plain positive whole number) and its place in it;
    /// cloud numbers and anything else do not count.
    /// </summary>
    public static bool CountsTowardSeries(string? orderNo, out int seq)
    {
        var s = (orderNo ?? "").Trim();
        if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out seq) && seq > 0)
            return true;
        seq = 0;
        return false;
    }
}
