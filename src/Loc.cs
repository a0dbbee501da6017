/*
 * Supplies UI strings from a JSON table keyed by language code and then by string key, which is
 * loaded once from the app's embedded resources. The chosen language is read back from the SQLite
 * key-value store, and changing it raises notifications so that bindings through the indexer
 * refresh. Lookups fall back from the current language to English and then to the key itself.
 * Static helpers turn stored status, order type, payment and role words, and multilingual menu
 * names, into display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using evvoVik.Data;

namespace evvoVik;

/// <summary>
/// Single language source for the app UI; bundled Assets/i18n.json supplies the strings.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Current { get; } = new();

    /// <summary>Language codes that menu fields and the UI can use.</summary>
    public static readonly string[] MenuLangs = { "en", "hi", "gu", "mr", "te", "ta", "ml", "bn", "kn" };

    /// <summary>The language of a menu's base names (the names typed without a language).</summary>
    public const string BaseLang = "en";

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? Changed;

    /// <summary>
    /// The outer map is case-insensitive on language code. The inner maps come from deserialisation
    /// with default, case-sensitive key comparison.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _map =
        new(StringComparer.OrdinalIgnoreCase);

    private string _lang = "en";
    public string Lang => _lang;

    /// <summary>
    /// Each supported language maps to its Indian-region culture, and any other value maps to
    /// en-IN.
    /// </summary>
    public System.Globalization.CultureInfo Culture => _lang switch
    {
        "hi" => System.Globalization.CultureInfo.GetCultureInfo("hi-IN"),
        "gu" => System.Globalization.CultureInfo.GetCultureInfo("gu-IN"),
        "mr" => System.Globalization.CultureInfo.GetCultureInfo("mr-IN"),
        "te" => System.Globalization.CultureInfo.GetCultureInfo("te-IN"),
        "ta" => System.Globalization.CultureInfo.GetCultureInfo("ta-IN"),
        "ml" => System.Globalization.CultureInfo.GetCultureInfo("ml-IN"),
        "bn" => System.Globalization.CultureInfo.GetCultureInfo("bn-IN"),
        "kn" => System.Globalization.CultureInfo.GetCultureInfo("kn-IN"),
        _ => System.Globalization.CultureInfo.GetCultureInfo("en-IN")
    };

    /// <summary>
    /// The indexer lets XAML bind through `Loc.Current[key]`.
    /// </summary>
    public string this[string key] => Translate(key);

    public void Load()
    {
        // If the resource is missing or unreadable, the map stays empty and every lookup returns
        // its key.
        _map.Clear();
        try
        {
            var uri = new Uri("pack://application:,,,/Assets/i18n.json");
            var stream = System.Windows.Application.GetResourceStream(uri)?.Stream;
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                var root = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
                if (root != null)
                    foreach (var (lang, strings) in root)
                        _map[lang] = strings;
            }
        }
        catch { /* bundled file missing — keys pass through */ }

        var saved = SqliteStore.Current.GetKv("ui_lang");
        // The saved language is applied without writing it back to the store.
        SetLang(string.IsNullOrWhiteSpace(saved) ? "en" : saved!, persist: false);
    }

    public void SetLang(string lang, bool persist = true)
    {
        // Codes outside `MenuLangs` become "en", so "fr" falls back to English, and the check is
        // case-sensitive, so "HI" does too.
        lang = MenuLangs.Contains(lang) ? lang : "en";
        _lang = lang;
        Bridge.AppSettings.Language = lang;
        if (persist)
        {
            try { SqliteStore.Current.SetKv("ui_lang", lang); } catch { }
        }

        // Raising "Item[]" tells WPF to re-read every indexer binding.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        Changed?.Invoke();
    }

    public static string T(string key, object? n = null, object? paid = null,
        object? total = null, object? name = null)
        => Current.Translate(key, n, paid, total, name);

    /// <summary>Menu line from stored name + optional map {lang:text}.</summary>
    public static string MenuName(string fallback, Dictionary<string, string>? names, string? mode = null)
    {
        if (names != null)
        {
            // The preferred language is tried first, then each listed language in order. Blank
            // entries are skipped. For example, mode "gu" with {gu:"", en:"Tea"} returns "Tea".
            var order = new[] { MenuLang(mode) }.Concat(MenuLangs);
            foreach (var lang in order)
            {
                if (!names.TryGetValue(lang, out var n)) continue;
                if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
            }
        }
        return fallback ?? "";
    }

    /// <summary>Language used for menu names; defaults to UI language.</summary>
    public static string MenuLang(string? mode)
        => mode != null && MenuLangs.Contains(mode) ? mode : Current.Lang;

    public string Translate(string key, object? n = null, object? paid = null,
        object? total = null, object? name = null)
    {
        var text = Lookup(key);
        // A placeholder is replaced only when its argument is non-null, and numbers are formatted
        // invariantly. For example, "table_n" with 5 turns "{n}" into "5".
        if (n != null) text = text.Replace("{n}", Convert.ToString(n, System.Globalization.CultureInfo.InvariantCulture));
        if (paid != null) text = text.Replace("{paid}", Convert.ToString(paid, System.Globalization.CultureInfo.InvariantCulture));
        if (total != null) text = text.Replace("{total}", Convert.ToString(total, System.Globalization.CultureInfo.InvariantCulture));
        if (name != null) text = text.Replace("{name}", Convert.ToString(name, System.Globalization.CultureInfo.InvariantCulture));
        return text;
    }

    /// <summary>
    /// A missing or non-positive table number is shown as a parcel.
    /// </summary>
    public static string TableLabel(int? number)
        => number is > 0 ? T("table_n", number) : T("parcel");

    public static string StatusWord(string status)
        => (status ?? "").Trim().ToLowerInvariant() switch
        {
            "running" => T("status_running"),
            "hold" => T("status_hold"),
            "printed" => T("status_printed"),
            "pending" => T("status_pending"),
            "paid" => T("paid"),
            "cancelled" => T("cancelled"),
            _ => status ?? ""
        };

    public static string OrderType(string type)
    {
        // Hyphens and spaces become underscores, so "Dine-In" matches "dine_in". Unknown types are
        // shown as given, with underscores turned into spaces.
        var value = (type ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        return value switch
        {
            "dine_in" or "dinein" => T("dine_in"),
            "delivery" => T("delivery"),
            "pickup" => T("pickup"),
            "parcel" => T("parcel"),
            _ => string.IsNullOrWhiteSpace(type) ? "" : type.Replace('_', ' ')
        };
    }

    public static string PayMethod(string method)
    {
        // A null or blank method reads as unpaid, and an unknown method is returned as typed.
        var value = (method ?? "").Trim().ToLowerInvariant();
        return value switch
        {
            "cash" => T("cash"),
            "card" => T("card"),
            "upi" => T("upi"),
            "due" => T("due"),
            "other" => T("other"),
            "" => T("unpaid"),
            _ => method ?? T("unpaid")
        };
    }

    public static string RoleWord(string role)
        => (role ?? "").Trim().ToLowerInvariant() switch
        {
            "owner" => T("owner_role"),
            "manager" => T("manager_role"),
            "cashier" => T("cashier_role"),
            "captain" => T("captain"),
            "kitchen" => T("kitchen_role"),
            "parcel" => T("parcel_role"),
            "pickup" => T("pickup_role"),
            "waiting" => T("waiting_role"),
            "master_developer" => T("master_developer"),
            _ => role ?? ""
        };

    private string Lookup(string key)
    {
        // An empty translation counts as missing, so it falls through to English and then to the
        // raw key.
        if (_map.TryGetValue(_lang, out var dict) &&
            dict.TryGetValue(key, out var hit) && !string.IsNullOrEmpty(hit))
            return hit;
        if (_map.TryGetValue("en", out var en) &&
            en.TryGetValue(key, out var fallback) && !string.IsNullOrEmpty(fallback))
            return fallback;
        return key;
    }
}
