/*
 * View models for a WPF point-of-sale screen: menu dishes, menu categories, stock items, purchase
 * lines and staff logins. Each class derives from ObservableObject and stores editable values in
 * backing fields through SetField. When SetField reports a change, the setter also raises change
 * notices for the computed properties that read that field, so bound views refresh them. Display
 * text comes from Loc, and each RefreshLang method re-raises the language-dependent properties
 * after the language is switched. A dish pushes its LangMode down to its variants, so their names
 * follow the dish's language choice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using evvoVik.Bridge;

namespace evvoVik.Models
{
    /// <summary>
    /// A dish as listed, edited and billed. It keeps the raw values it is given and derives every
    /// label, brush and card-visibility flag from them on each read.
    /// </summary>
    public class MenuItemModel : ObservableObject
    {
        private string _name = "";
        private decimal _price;
        private bool _isFavorite;
        /// <summary>
        /// Starts true, so a newly built dish reads as On in ActiveLabel.
        /// </summary>
        private bool _isActive = true;

        public int      Id             { get; init; }
        public int      Code           { get; set; }      // Hotel run's own dish code (0 = none).
        /// <summary>
        /// Blank for zero or negative codes, so a dish without a code never shows "0".
        /// </summary>
        public string   CodeText       => Code > 0 ? Code.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // True when the query is a run of digits and this dish's Code starts with it
        public bool MatchesCode(string q){ if (Code<=0) return false;
            // The query is trimmed, must be non-empty and must be all ASCII digits, and it is
            // matched as a prefix of the code. For Code 123, " 12 " matches, while "2", "1a" and
            // null do not.
            var n=(q??"").Trim(); if (n.Length==0) return false;
            foreach (var c in n) if (c<'0'||c>'9') return false;
            return Code.ToString(System.Globalization.CultureInfo.InvariantCulture).StartsWith(n, System.StringComparison.Ordinal); }
        public string   CategoryId     { get; set; } = "";
        public string   CategoryName   { get; set; } = "";
        public int      CategoryDbId   { get; set; }   // db id of that category (0 = uncategorized)
        public string   BaseName       { get; set; } = "";   // fallback dish name (usually English)
        /// <summary>
        /// Has no initializer and may be null; it is passed to Loc.MenuName as it is.
        /// </summary>
        public System.Collections.Generic.Dictionary<string,string> Names { get; set; }   // per-language names
        private string _langMode = "auto";
        /// <summary>
        /// A blank value falls back to "auto", and the mode is copied to every current variant. The
        /// Variants setter does the same for a new list, so the two can be set in either order.
        /// </summary>
        public string   LangMode       { get => _langMode;
            set { _langMode = string.IsNullOrWhiteSpace(value) ? "auto" : value;
                  foreach (var v in Variants) v.LangMode = _langMode; } }
        /// <summary>
        /// Reads _name, or BaseName when _name is blank, and localizes it with LangMode. The setter
        /// also overwrites BaseName and raises ShownName, because both properties read _name.
        /// </summary>
        public string   Name           { get => Loc.MenuName(string.IsNullOrWhiteSpace(_name)?BaseName:_name, Names, LangMode);
                                          set { BaseName=value; if (SetField(ref _name, value)) Raise("ShownName"); } }
        /// <summary>
        /// Uses the same source name as Name but passes null instead of LangMode to Loc.MenuName.
        /// </summary>
        public string   ShownName      => Loc.MenuName(string.IsNullOrWhiteSpace(_name)?BaseName:_name, Names, null);
        public List<MenuComboPartDto> Combo { get; set; } = new();  // two or more parts => combo offer
        /// <summary>
        /// A single part does not count as a combo; at least two parts are needed.
        /// </summary>
        public bool     IsCombo        => Combo.Count >= 2;
        public List<LivePart> LiveParts { get; set; } = new();
        private List<MenuVariant> _variants = new();
        /// <summary>
        /// Raises both price labels because each of them shows Price when the dish has no variants.
        /// </summary>
        public decimal  Price          { get => _price;  set { if (SetField(ref _price, value)) { Raise("PriceLabel"); Raise("SalePriceLabel"); } } }
        public bool     IsFavorite     { get => _isFavorite; set { if (SetField(ref _isFavorite, value)) Raise("StarBrush"); } }
        public bool     IsActive       { get => _isActive;   set { if (SetField(ref _isActive, value)) Raise("ActiveLabel"); } }
        private bool _isLive;
        /// <summary>
        /// IsLive and IsLiveCombo each raise ShowPlainCard and ShowLooseCard, because both of those
        /// depend on the two flags.
        /// </summary>
        public  bool     IsLive         { get => _isLive; set { if (SetField(ref _isLive, value)) { Raise("ShowPlainCard"); Raise("ShowLooseCard"); } } }
        private bool _isLiveCombo;
        public  bool     IsLiveCombo    { get => _isLiveCombo; set { if (SetField(ref _isLiveCombo, value)) { Raise("ShowPlainCard"); Raise("ShowLooseCard"); } } }
        // Plain card, hidden for Live or LiveCombo dishes
        public Visibility ShowPlainCard => IsLive || IsLiveCombo ? Visibility.Collapsed : Visibility.Visible;
        private string _looseUnit = "";
        private decimal _loosePrice;
        public decimal  LoosePrice     { get => _loosePrice; set => SetField(ref _loosePrice, value); }
        // The canonical billing name: tiny English label ('GM','KG','L','ML') or empty otherwise
        public string   LooseLabel     { get { var c=(_looseUnit ?? "").Trim().ToUpperInvariant();
                                             // Matching is case-insensitive after trimming. " kg "
                                             // gives "KG", while "pcs" or "gram" give "".
                                             return c=="GM"||c=="KG"||c=="L"||c=="ML" ? c : ""; } }
        // The amount on the weighed card when the hotel sets one, falls back to the menu Price when empty
        public decimal  LooseSalePrice => LoosePrice > 0 ? LoosePrice : Price;
        // Only on Loose dishes that are not Live or LiveCombo, the weighed card shown beside the plain card
        public bool     ShowLooseCard  => ShowLoose && !IsLive && !IsLiveCombo;
        private bool   _looseOn;
        public bool     LooseOn       { get => _looseOn;     set { if (SetField(ref _looseOn, value)) { Raise("ShowLoose"); Raise("ShowLooseCard"); } } }
        /// <summary>
        /// A null unit is stored as "". LooseLabel is raised along with ShowLoose and
        /// ShowLooseCard, because both of those read it.
        /// </summary>
        public string   LooseUnit     { get => _looseUnit;   set { if (SetField(ref _looseUnit, value ?? "")) { Raise("ShowLoose"); Raise("ShowLooseCard"); Raise("LooseLabel"); } } }
        /// <summary>
        /// Needs the switch on and a recognized unit. LooseOn true with unit "pcs" still gives
        /// false.
        /// </summary>
        public bool     ShowLoose     => LooseOn && LooseLabel.Length > 0;
        /// <summary>
        /// A null list becomes an empty one, so HasVariants and the Select and Min calls below
        /// always have a list to work on.
        /// </summary>
        public List<MenuVariant> Variants { get => _variants; set { _variants = value ?? new(); foreach (var v in _variants) v.LangMode = _langMode; } }
        public bool     HasVariants    => Variants.Count > 0;
        /// <summary>
        /// Each variant shows BothNames, or DisplayName when BothNames is blank, with its price
        /// rounded to whole rupees, for example "Half ₹80, Full ₹150". With no variants the text is
        /// "—".
        /// </summary>
        public string   VariantsText   => HasVariants
                                        ? string.Join(", ", Variants.Select(v => $"{(string.IsNullOrWhiteSpace(v.BothNames)?v.DisplayName:v.BothNames)} ₹{v.Price:0}"))
                                        : "—";
        public string   ActiveLabel    => IsActive ? "On" : "Off";
        public string   VariantEditorText
        {
            // Builds one "name = price" line per variant. The setter discards its input, so
            // editing through a binding leaves Variants unchanged.
            get => string.Join(System.Environment.NewLine, Variants.Select(v => $"{v.Name} = {v.Price:0}"));
            set { }
        }
        /// <summary>
        /// Min runs only when variants exist, which avoids calling it on an empty list. With
        /// variants priced 80 and 150, "80" is passed to the "from_price" text.
        /// </summary>
        public string   PriceLabel     => HasVariants
            ? Loc.T("from_price", Variants.Min(v => v.Price).ToString("0"))
            : $"₹{Price:0}";
        /// <summary>
        /// Shows the same lowest variant price, but without the localized wording.
        /// </summary>
        public string   SalePriceLabel => HasVariants
            ? $"₹{Variants.Min(v => v.Price):0}"
            : $"₹{Price:0}";
        /// <summary>
        /// Builds a new brush on every read.
        /// </summary>
        public Brush    StarBrush      => IsFavorite
            ? new SolidColorBrush(Color.FromRgb(245, 158, 11))    // amber #F59E0B
            : new SolidColorBrush(Color.FromRgb(239, 228, 250));  // faint lavender (Electric Lavender #EFE4FA)

        private Brush _accent = Brushes.Transparent;
        public Brush    Accent         { get => _accent;    set => SetField(ref _accent, value); }

        private Brush _dietBrush = Brushes.Transparent;
        public Brush    DietBrush      { get => _dietBrush; set => SetField(ref _dietBrush, value); }

        private Brush _dietTagBrush = Brushes.Transparent;
        public Brush    DietTagBrush   { get => _dietTagBrush; set => SetField(ref _dietTagBrush, value); }

        private string _diet = "veg";
        public string   Diet           { get => _diet; set { if (SetField(ref _diet, value)) Raise("DietLabel"); } }
        /// <summary>
        /// "nonveg" maps to the "non_veg" key and "egg" to "egg". Any other value, including
        /// unknown ones, shows as veg.
        /// </summary>
        public string   DietLabel      => Loc.T(_diet == "nonveg" ? "non_veg" : _diet == "egg" ? "egg" : "veg");

        // Re-render everything language-sensitive after the hotel switches language live.
        public void RefreshLang() { Raise("PriceLabel"); Raise("SalePriceLabel"); Raise("Name"); Raise("ShownName"); Raise("VariantsText"); Raise("HasVariants"); Raise("DietLabel"); }

        // Card settings carried with the menu as it is saved and published.
        public bool     IsStockTracked { get; set; }
        /// <summary>
        /// These settings are plain auto-properties, and changing them raises no change notice.
        /// </summary>
        public decimal  Stock          { get; set; }
        public string   Unit           { get; set; } = "";
        public bool     HalfFull       { get; set; }
        public string   HalfLabel      { get; set; } = "";
        public string   FullLabel      { get; set; } = "";
        public bool     MulEnabled     { get; set; }
        public string   MulLabel       { get; set; } = "";
        public decimal  LooseRate      { get; set; }
        public bool     SoldByUnit     { get; set; }
        public int      KotPrinterId   { get; set; }
        public string   ImageUrl       { get; set; } = "";
        public string   BundledImage   { get; set; } = "";
        public bool     IsVegetarian   { get; set; }
        public bool     IsVegan        { get; set; }
        public bool     HasGst         { get; set; }
        public decimal  DiscountPct    { get; set; }
    }

    /// <summary>Frozen brushes for the category dots</summary>
    public static class CategoryDots
    {
        /// <summary>
        /// A frozen brush cannot be modified, so each static instance can be shared by every
        /// category and across threads.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(byte r,byte g,byte b){ var x=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r,g,b)); x.Freeze(); return x; }
        public static readonly System.Windows.Media.Brush Red   = Frozen(254,240,138);
        public static readonly System.Windows.Media.Brush Green = Frozen(187,247,208);
        public static readonly System.Windows.Media.Brush Pink  = Frozen(251,207,232);
    }
    /// <summary>
    /// Uses the same name fallback as a dish. LangMode here is a plain property that raises
    /// nothing, so views update the name only after RefreshLang.
    /// </summary>
    public class MenuCategory : ObservableObject
    {
        public int    DbId  { get; set; }
        public int    MenuId { get; set; }
        public string Id    { get; init; } = "";
        public System.Collections.Generic.Dictionary<string,string> Names { get; set; }
        private string _name = "";
        public string Name  { get => Loc.MenuName(string.IsNullOrWhiteSpace(_name)?BaseName:_name, Names, LangMode);
                              // The setter overwrites BaseName too, and raises ShownName because
                              // it also reads _name.
                              set { BaseName=value; if (SetField(ref _name, value)) Raise("ShownName"); } }
        public string ShownName => Loc.MenuName(string.IsNullOrWhiteSpace(_name)?BaseName:_name, Names, null);
        public string BaseName { get; set; } = "";
        public string LangMode { get; set; } = "auto";
        public string MenuName { get; set; } = "";
        public string Icon    { get; init; } = "\uE8A5";
        public int    KotPrinterId { get; set; }
        private int _count;
        public int    Count   { get => _count; set { if (SetField(ref _count, value)) Raise("CountText"); } }
        /// <summary>
        /// Formatted with the current culture.
        /// </summary>
        public string CountText=> Count.ToString();
        private string _dot = "";
        /// <summary>
        /// A null dot is stored as "". HasDot and PanelBrush are raised because both switch on
        /// _dot.
        /// </summary>
        public string Dot     { get => _dot; set { if (SetField(ref _dot, value ?? "")) { Raise("HasDot"); Raise("PanelBrush"); } } }
        /// <summary>
        /// Only the exact lowercase names "red", "green" and "pink" count; any other value gives a
        /// transparent panel.
        /// </summary>
        public bool   HasDot  => _dot is "red" or "green" or "pink";
        // Brush for the card tabs
        public Brush  PanelBrush => _dot switch
        {
            "red"  => CategoryDots.Red,
            "green"=> CategoryDots.Green,
            "pink" => CategoryDots.Pink,
            _      => Brushes.Transparent,
        };
        private Brush _accent = Brushes.Transparent;
        public Brush  Accent  { get => _accent; set => SetField(ref _accent, value); }
        public void RefreshLang() { Raise("Name"); Raise("ShownName"); }
    }

    /// <summary>
    /// An inventory item with on-hand and minimum quantities, a three-way out, low or ok status,
    /// and display strings for lists and pickers.
    /// </summary>
    public class StockItemModel : ObservableObject
    {
        private string _name = "", _unit = "pcs";
        private decimal _qty, _minQty;
        public int    Id            { get; set; }
        public string Name          { get => _name; set => SetField(ref _name, value); }
        public string Unit          { get => _unit; set => SetField(ref _unit, value); }
        /// <summary>
        /// Raises QtyText, IsLow, IsOut and StatusText, which are the properties that read Qty.
        /// </summary>
        public decimal Qty          { get => _qty; set { if (SetField(ref _qty, value)) { Raise("QtyText"); Raise("IsLow"); Raise("IsOut"); Raise("StatusText"); } } }
        public decimal MinQty       { get => _minQty; set { if (SetField(ref _minQty, value)) { Raise("IsLow"); Raise("StatusText"); } } }
        public bool   IsOut         => Qty <= 0;
        /// <summary>
        /// The lower bound is exclusive and the upper bound inclusive. Qty 3 with MinQty 5 is low,
        /// Qty 5 is still low, and Qty 6 is ok. With MinQty 0 an item is never low, only out.
        /// </summary>
        public bool   IsLow         => Qty > 0 && Qty <= MinQty;
        public string QtyText       => $"{Qty:0.##} {Unit}";
        public string StatusText    => IsOut ? Loc.T("stat_out") : IsLow ? Loc.T("stat_low") : Loc.T("stat_ok");
        /// <summary>
        /// Picks a background by the same out, low or ok order as StatusText, building a new brush
        /// on every read.
        /// </summary>
        public System.Windows.Media.Brush StatusBgBrush =>
            IsOut ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 234, 234))
          : IsLow ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 240, 223))
          :         new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(231, 248, 241));
        public System.Windows.Media.Brush StatusFgBrush =>
            IsOut ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 75, 75))
          : IsLow ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 148, 29))
          :         new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(23, 166, 114));
        public decimal CostPrice { get; set; }
        public int MenuItemId { get; set; }
        private bool _autoManage;
        public bool AutoManage { get => _autoManage; set { if (SetField(ref _autoManage, value)) { Raise("AutoText"); Raise("AutoVisibility"); } } }
        public string AutoText => AutoManage ? Loc.T("auto_stock") : "";
        public System.Windows.Visibility AutoVisibility => AutoManage ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Falls back to the localized "uncategorized" text when Category is empty.
        /// </summary>
        public string CategoryText => Category.Length > 0 ? Category : Loc.T("uncategorized");
        public string MinText   => $"{MinQty:0.##} {Unit}";
        public string CostText  => CostPrice>0 ? $"₹{CostPrice:0.##}" : "—";
        /// <summary>
        /// Joins the non-blank values of Description and Supplier with " · ". When both are blank
        /// the result is "", and SubVisibility collapses.
        /// </summary>
        public string SubText   => string.Join(" · ", new[]{Description,Supplier}.Where(s=>!string.IsNullOrWhiteSpace(s)));
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
        public string Supplier  { get; set; } = "";
        public System.Windows.Visibility SubVisibility => SubText.Length > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Text for item pickers, for example "Rice (12.5 kg)".
        /// </summary>
        public string PickLabel => $"{Name} ({Qty:0.##} {Unit})";
        /// <summary>
        /// Re-raises only the three properties that go through Loc.T.
        /// </summary>
        public void RefreshLang() { Raise("StatusText"); Raise("CategoryText"); Raise("AutoText"); }
    }

    /// <summary>One line of a stock purchase — item, qty, buy rate</summary>
    public class PurchaseLineModel : ObservableObject
    {
        private StockItemModel _item;
        /// <summary>
        /// A new item with a positive CostPrice overwrites Rate with that cost formatted as "0.##",
        /// so 12.50 becomes "12.5", and the Rate setter then raises AmountText. A null item or zero
        /// cost keeps the rate already typed.
        /// </summary>
        public StockItemModel Item { get => _item; set { if (SetField(ref _item, value)) { if (value!=null && value.CostPrice>0) Rate = value.CostPrice.ToString("0.##"); Raise("UnitText"); } } }
        /// <summary>
        /// Qty and Rate are kept as the text the user typed and are parsed only when read.
        /// </summary>
        private string _qty = "1", _rate = "0";
        public string Qty  { get => _qty;  set { if (SetField(ref _qty, value))  Raise("AmountText"); } }
        public string Rate { get => _rate; set { if (SetField(ref _rate, value)) Raise("AmountText"); } }
        /// <summary>
        /// Parsed with the current culture. Text that does not parse, or a zero or negative value,
        /// counts as 0.
        /// </summary>
        public decimal QtyValue  => decimal.TryParse(Qty, out var q) && q>0 ? q : 0;
        public decimal RateValue => decimal.TryParse(Rate, out var r) && r>0 ? r : 0;
        /// <summary>
        /// With Qty "2" and Rate "12.5" this gives 25, shown as "₹25". With Qty "abc" it gives 0.
        /// </summary>
        public decimal Amount    => QtyValue * RateValue;
        public string  AmountText=> $"₹{Amount:0.##}";
        public string  UnitText  => Item?.Unit ?? "";
    }

    /// <summary>
    /// A staff login with a role, an active flag, a possible four-digit captain code and the state
    /// of a connected waiting device. The connect labels shown depend on both the role and the
    /// device state.
    /// </summary>
    public class EmployeeModel : ObservableObject
    {
        private string _name = "", _role = "cashier";
        private bool _active = true;
        public int    Id      { get; set; }
        public string Name    { get => _name;  set { if (SetField(ref _name, value)) Raise("Initial"); } }
        public string CreatedAt { get; set; } = "";
        public string CaptainCode { get; set; } = "";       // waiting device code (4-digit)
        public string Phone { get; set; } = "";
        public string Email { get; set; } = "";
        public string Address { get; set; } = "";
        public string Note { get; set; } = "";
        public string JoinedOn { get; set; } = "";          // if left empty, shows the recorded date
        /// <summary>
        /// Raises every label that depends on the role, including the connect texts and the
        /// captain-code flags.
        /// </summary>
        public string Role    { get => _role;  set { if (SetField(ref _role, value)) { Raise("RoleLabel"); Raise("ConnectText"); Raise("ConnectActionLabel"); Raise("SessionLabel"); Raise("IsCaptainCode"); Raise("CaptainCodeText"); } } }
        public bool   Active  { get => _active; set { if (SetField(ref _active, value)) { Raise("StatusText"); Raise("ToggleLabel"); } } }

        // Captain users that have a 4-digit Captain code
        public bool IsCaptainCode => string.Equals((Role ?? "").Trim(), "captain", System.StringComparison.OrdinalIgnoreCase) && (CaptainCode ?? "").Trim().Length == 4;
        /// <summary>
        /// Returns the trimmed code only for a captain with exactly four characters; otherwise it
        /// is empty.
        /// </summary>
        public string CaptainCodeText => IsCaptainCode ? CaptainCode.Trim() : "";
        public string RoleLabel   => Loc.RoleWord(Role);
        public string StatusText  => Active ? Loc.T("active") : Loc.T("inactive");
        public string ToggleLabel => Active ? Loc.T("disable") : Loc.T("enable");
        /// <summary>
        /// Keeps the first ten characters of CreatedAt; shorter values are shown whole.
        /// </summary>
        public string AddedText   => CreatedAt.Length >= 10 ? CreatedAt.Substring(0, 10) : CreatedAt;
        /// <summary>
        /// Uses JoinedOn when it is not blank, otherwise CreatedAt, and cuts the result to ten
        /// characters in the same way.
        /// </summary>
        public string JoinedText { get { var d = string.IsNullOrWhiteSpace(JoinedOn) ? CreatedAt : JoinedOn; return d.Length >= 10 ? d.Substring(0, 10) : d; } }

        /// <summary>
        /// Takes the first character of the trimmed name in upper case; a blank name shows "?".
        /// </summary>
        public string Initial     => !string.IsNullOrWhiteSpace(Name) ? Name.Trim()[..1].ToUpperInvariant() : "?";

        // The Waiting phone id bound to this login
        public string CaptainDeviceId { get; private set; }
        /// <summary>
        /// These setters are private, so ApplyCaptain is the only way the device state changes.
        /// </summary>
        public string CaptainDeviceName { get; private set; } = "";
        public bool CaptainConnected { get; private set; }
        public bool CaptainOnline { get; private set; }
        public string CaptainStatusText { get; private set; } = "";   // Connected (Online or last seen)
        public string CaptainSeenText { get; private set; } = "";     // Today 2:10 PM (Online)

        /// <summary>
        /// Sets all the device fields together. Connected means deviceId is non-blank, and the
        /// status and seen texts are stored exactly as passed in. It then raises every property
        /// that reads them, including the connect labels.
        /// </summary>
        public void ApplyCaptain(string deviceId, string deviceName, bool online, string statusText, string seenText)
        {
            CaptainDeviceId = deviceId; CaptainDeviceName = deviceName ?? "";
            CaptainConnected = !string.IsNullOrWhiteSpace(deviceId); CaptainOnline = online;
            CaptainStatusText = statusText; CaptainSeenText = seenText;
            Raise("CaptainDeviceId"); Raise("CaptainDeviceName"); Raise("CaptainConnected"); Raise("CaptainOnline");
            Raise("CaptainStatusText"); Raise("CaptainSeenText"); Raise("ConnectText"); Raise("ConnectActionLabel"); Raise("SessionLabel");
        }
        // Connect to device vs Connection Code vs PIN
        public string ConnectText => (Role ?? "").Trim().ToLowerInvariant() switch
        {
            "captain" or "waiting" => CaptainConnected ? CaptainStatusText : Loc.T("captain_not_connected"),
            "kitchen" or "parcel" or "pickup" => Loc.T("connection_code"),
            _ => Loc.T("pin"),
        };

        // The button 'Connect' when not connected, 'Logout' when connected
        public string ConnectActionLabel => CaptainConnected ? Loc.T("logout") : Loc.T("connect");
        public string SessionLabel => CaptainConnected ? Loc.T("connected") : "";

        // Re-render the language-sensitive bits after the hotel switches language live.
        public void RefreshLang() { Raise("RoleLabel"); Raise("StatusText"); Raise("ToggleLabel"); Raise("ConnectText"); Raise("ConnectActionLabel"); Raise("SessionLabel"); Raise("JoinedText");
            // Rebuilds the status and seen texts from the stored state in the new language.
            // Connected and online gives "captain_online_now" with the device name. Connected and
            // offline gives "captain_offline" with the device name, then " · ", then the previous
            // seen text; with no name, the previous seen text alone. When not connected it gives
            // "captain_not_connected" and an empty seen text.
            ApplyCaptain(CaptainDeviceId, CaptainDeviceName, CaptainOnline,
                CaptainConnected ? (CaptainOnline ? Loc.T("captain_online_now") : Loc.T("captain_offline")) : Loc.T("captain_not_connected"),
                CaptainConnected ? (CaptainOnline ? CaptainDeviceName : (string.IsNullOrWhiteSpace(CaptainDeviceName) ? CaptainSeenText : CaptainDeviceName + " · " + CaptainSeenText)) : ""); }
    }
}
