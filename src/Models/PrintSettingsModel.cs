/*
 * Holds two kinds of print setup: an observable model of print type, page, printers and outlet
 * details for binding, and a plain paper-shape record built from a fixed preset table. Changing
 * PrintType also raises change notices for the derived IsInvoice and IsThermal flags.
 * PrinterRollSettings comes from ForWidth or FromChoice, which fall back to the 80 mm roll preset.
 * Clamp keeps custom sizes in range.
 */
using System.Linq;

namespace evvoVik.Models;

/// <summary>Print settings: print type, page, printers aur outlet details.</summary>
public class PrintSettingsModel : ObservableObject
{
    private string _printType = "thermal";
    private string _pageSize = "a4";
    private string _orientation = "portrait";
    private string _thermalWidth = "80mm";
    private string _printerName = "";
    private string _kotPrinterName = "";
    private string _outletName = "";
    private string _outletPhone = "";

    public string PrintType
    {
        get => _printType;
        set
        {
            // SetField returns false when the value is unchanged, so the derived flags are raised
            // only on a real change. Without these two raises, bindings on IsInvoice and IsThermal
            // would keep stale values.
            if (!SetField(ref _printType, value)) return;
            Raise(nameof(IsInvoice));
            Raise(nameof(IsThermal));
        }
    }
    public string PageSize { get => _pageSize; set => SetField(ref _pageSize, value); }
    public string Orientation { get => _orientation; set => SetField(ref _orientation, value); }
    public string ThermalWidth { get => _thermalWidth; set => SetField(ref _thermalWidth, value); }
    public string PrinterName { get => _printerName; set => SetField(ref _printerName, value); }
    public string KotPrinterName { get => _kotPrinterName; set => SetField(ref _kotPrinterName, value); }
    public string OutletName { get => _outletName; set => SetField(ref _outletName, value); }
    public string OutletPhone { get => _outletPhone; set => SetField(ref _outletPhone, value); }

    /// <summary>
    /// The comparison is case-sensitive, so any other value, even "Thermal", counts as invoice. The
    /// two flags are always opposite.
    /// </summary>
    public bool IsInvoice => PrintType != "thermal";
    public bool IsThermal => PrintType == "thermal";
}

/// <summary>
/// Printer ke paper ki shakal: thermal roll (sirf width) ya sticker
/// label (width aur height).
/// </summary>
public sealed class PrinterRollSettings
{
    public string Kind { get; set; } = "roll";
    public string Preset { get; set; } = "80mm";
    public double WidthMm { get; set; } = 80;
    public double HeightMm { get; set; }

    /// <summary>
    /// Index 1 (80 mm roll) is the fallback in FromChoice. Both custom entries carry zero width and
    /// height, so FromChoice supplies the width.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<RollChoice> Choices { get; } =
        new RollChoice[]
        {
            new RollChoice { Id = "58mm", Label = "58 mm", Kind = "roll", WidthMm = 58 },
            new RollChoice { Id = "80mm", Label = "80 mm", Kind = "roll", WidthMm = 80 },
            new RollChoice { Id = "roll-custom", Label = "Custom", Kind = "roll" },
            new RollChoice { Id = "4x6", Label = "4 × 6 in", Kind = "sticker", WidthMm = 101.6, HeightMm = 152.4 },
            new RollChoice { Id = "4x4", Label = "4 × 4 in", Kind = "sticker", WidthMm = 101.6, HeightMm = 101.6 },
            new RollChoice { Id = "4x3", Label = "4 × 3 in", Kind = "sticker", WidthMm = 101.6, HeightMm = 76.2 },
            new RollChoice { Id = "4x2", Label = "4 × 2 in", Kind = "sticker", WidthMm = 101.6, HeightMm = 50.8 },
            new RollChoice { Id = "100x150", Label = "100 × 150 mm", Kind = "sticker", WidthMm = 100, HeightMm = 150 },
            new RollChoice { Id = "sticker-custom", Label = "Custom", Kind = "sticker" }
        };

    public bool IsSticker => string.Equals(Kind, "sticker",
        System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Purane 58/80 roll printer record se paper width parhe.</summary>
    public static PrinterRollSettings ForWidth(string? thermalWidth)
        => FromChoice(string.Equals(thermalWidth, "58mm",
            System.StringComparison.OrdinalIgnoreCase) ? "58mm" : "80mm");

    /// <summary>Preset (aur custom value) se poori shakal banao.</summary>
    public static PrinterRollSettings FromChoice(string? id)
    {
        // A null or unknown id falls back to the 80 mm roll. Id matching is exact and
        // case-sensitive.
        var choice = Choices.FirstOrDefault(c => c.Id == id) ?? Choices[1];
        // For example, "sticker-custom" gives 101.6 mm wide and 0 high, and "roll-custom" gives 80
        // mm wide.
        return new PrinterRollSettings
        {
            Kind = choice.Kind,
            Preset = choice.Id,
            WidthMm = choice.WidthMm > 0 ? choice.WidthMm
                      : choice.Kind == "sticker" ? 101.6 : 80,
            HeightMm = choice.HeightMm
        };
    }

    public void Clamp()
    {
        // Any kind other than a case-insensitive "sticker" becomes "roll". This also rewrites
        // "STICKER" to lower case.
        Kind = IsSticker ? "sticker" : "roll";
        // A zero or negative width becomes 80, then the width is held to 40–120 mm, so 150 becomes
        // 120. Sticker height goes from 0 to 152.4 and is held to 25–300; roll height is forced to
        // 0.
        WidthMm = System.Math.Clamp(WidthMm <= 0 ? 80 : WidthMm, 40, 120);
        if (IsSticker)
            HeightMm = System.Math.Clamp(HeightMm <= 0 ? 152.4 : HeightMm, 25, 300);
        else
            HeightMm = 0;
    }
}

public sealed class RollChoice
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Kind { get; init; } = "roll";
    public double WidthMm { get; init; }
    public double HeightMm { get; init; }
}
