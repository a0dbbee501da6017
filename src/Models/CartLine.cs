using evvoVik.Data;

namespace evvoVik.Models;

public class CartLine : ObservableObject
{
    /// <summary>
    /// The key has the form itemId, or itemId:variantId for a variant line.
    /// </summary>
    public string Key { get; set; } = ""; // itemId or itemId:variantId
    public int ItemId { get; set; }
    public string VariantId { get; set; } = "";
    private string _lineName = "";
    public string Name
    {
        get => _lineName;
        set => SetField(ref _lineName, value);
    }
    /// <summary>Variant ka naam (agar line variant ki hai).</summary>
    public string? VariantName { get; set; } = "";
    public bool HasVariant => !string.IsNullOrWhiteSpace(VariantName);
    public decimal Price { get; set; }
    /// <summary>Loose-sale quantity (kg/litre jaisi unit mein).</summary>
    public decimal LooseQty { get; set; }
    /// <summary>Loose-sale unit price (per kg/litre).</summary>
    public decimal LooseRate { get; set; }
    public string LooseUnit { get; set; } = "";
    /// <summary>
    /// Sale mode button label ("100g", "750g", "250ml", …).
    /// </summary>
    public string LooseButton { get; set; } = "";
    public bool ShowLooseButton => !string.IsNullOrWhiteSpace(LooseButton);
    /// <summary>
    /// The loose quantity shows only with a positive amount and a unit; otherwise the piece count
    /// Qty is shown.
    /// </summary>
    public bool ShowLooseQty => LooseQty > 0 && !string.IsNullOrWhiteSpace(LooseUnit);
    public bool ShowPieceQty => !ShowLooseQty;
    /// <summary>Dikhne wali quantity: loose line par unit ke saath, warna Qty.</summary>
    public string ShownQty => ShowLooseQty ? LooseSale.Format(LooseQty, LooseUnit) : Qty.ToString();
    /// <summary>Server line id; non-zero means the line was already sent in a KOT.</summary>
    public int ServerLineId { get; set; }
    /// <summary>Line already went to kitchen.</summary>
    public bool IsSynced => ServerLineId != 0;

    public int SyncedQty { get; set; }
    /// <summary>The saved line's kitchen status ("held" until it goes to the kitchen).</summary>
    public string KitchenStatus { get; set; } = "";
    private int _qty;
    public int Qty
    {
        get => _qty;
        set
        {
            // Only Qty notifies totals; LineTotal is Price times Qty and ignores LooseQty and
            // LooseRate.
            if (!SetField(ref _qty, value)) return;
            // Qty badalne par derived amount aur shown quantity bhi refresh karo.
            Raise(nameof(LineTotal));
            Raise(nameof(LineTotalText));
            Raise(nameof(ShownQty));
        }
    }
    private string _note = "";
    public string Note
    {
        get => _note;
        set
        {
            if (!SetField(ref _note, value)) return;
            Raise(nameof(HasNote));
        }
    }
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
    public decimal LineTotal => Price * Qty;

    /// <summary>Grid amount column ke liye: rupaye, bina paise ke (100.00 → "₹100").</summary>
    public string LineTotalText => $"₹{LineTotal:0}";

    public string DisplayName => Name;
}
