/*
 * Swaps a null, empty or whitespace-only string for a fallback value.
 */
namespace evvoVik.Print;

internal static class StringExtensions
{
    public static string IfEmpty(this string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
