/*
 * Holds process-wide mutable settings that the bridge classes read when they build requests and
 * device identity. It also normalizes a custom API base URL: loopback and cloud hosts collapse to
 * the fixed cloud base, and any other absolute URL is kept.
 */
using System;

namespace evvoVik.Bridge;

public static class AppSettings
{
    /// <summary>Only cloud. POS must always sync with production server.</summary>
    public const string CloudApiBase = "https://www.evvovik.com/api";

    /// <summary>Normalize custom API URL; localhost → evvovik.com.</summary>
    public static string NormalizeCloudApiBase(string? value)
    {
        var s = (value ?? "").Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(s))
            return CloudApiBase;
        // A relative string such as "api/v1" fails to parse as absolute and falls back to the
        // cloud base.
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            return CloudApiBase;
        var host = uri.Host.Trim().ToLowerInvariant();
        if (host is "127.0.0.1" or "localhost" or "0.0.0.0")
            return CloudApiBase;
        if (host is "evvovik.com" or "www.evvovik.com")
            return CloudApiBase;
        return s;
    }

    public static string ApiBase { get; set; } = CloudApiBase;
    // Default empty — user logs in with the restaurant code given by the admin.
    public static string OutletCode { get; set; } = "";
    public static string Pin { get; set; } = "1234";
    public static string DeviceType { get; set; } = "pos";
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);
    public static int OutletId { get; set; } = 1;
    public static string OutletName { get; set; } = "";
    public static string OutletPhone { get; set; } = "";
    public static string Language { get; set; } = "en";
    public static string UpdateFeed { get; set; } = "https://www.evvovik.com/downloads/updates";
}
