/*
 * Holds the view-side data for the menu editor. VariantDraft and MenuRow raise PropertyChanged
 * only when a value actually changes, so bindings refresh without redundant events. ItemMeta is a
 * plain holder whose fields start with defaults. MenuRow wraps one MenuItemModel: Shown reads and
 * writes the item's IsActive, while Selected is kept on the row alone. Its text properties are
 * recomputed from the item on each read, and only Shown and Selected send notifications.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;
using evvoVik.Models;
#pragma warning disable CS8618   // WPF designer-filled fields/properties: assigned in InitializeComponent/factories, never by user code

namespace evvoVik.Views
{
    /// <summary>
    /// Editable label/price pair for one variant of a <see cref="MenuItemModel"/>,
    /// notifying on every change.
    /// </summary>
    public sealed class VariantDraft : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Both fields start empty, so a fresh draft binds as blank text fields.
        /// </summary>
        private string _label = "", _price = "";
        public string Label
        {
            get => _label;
            // The equality guard drops the event when a binding writes back the same text.
            set { if (_label == value) return; _label = value;
                  PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Label))); }
        }
        public string Price
        {
            get => _price;
            set { if (_price == value) return; _price = value;
                  PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Price))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Extra item form fields <see cref="MenuItemModel"/> has no columns for:
    /// two codes, the tax rate and the KOT flag.
    /// </summary>
    public sealed class ItemMeta
    {
        public string Code1 { get; set; } = "";
        public string Code2 { get; set; } = "";
        /// <summary>
        /// The rate is kept as text, like the form field, and defaults to "0".
        /// </summary>
        public string Tax { get; set; } = "0";
        /// <summary>Print to KOT — null = not set.</summary>
        public bool? Kot { get; set; }
    }

    /// <summary>Thin list row over <see cref="MenuItemModel"/> — Shown writes through
    /// to the item, Selected belongs to the row.</summary>
    public sealed class MenuRow : System.ComponentModel.INotifyPropertyChanged
    {
        public MenuRow(MenuItemModel item, bool selected, string diet,
                       string menuName = "")
        {
            Item = item; _selected = selected; Diet = diet;
            MenuName = menuName;
        }
        public MenuItemModel Item { get; }
        public string Name => Item.Name;
        /// <summary>
        /// A code of zero or less gives just the name. Otherwise CodeText comes first, then two
        /// spaces, then the name.
        /// </summary>
        public string CodeName => Item.Code > 0 ? Item.CodeText + "  " + Item.Name : Item.Name;
        public string CategoryName => Item.CategoryName;
        /// <summary>Consolidated view only: the menu this item belongs to.</summary>
        public string MenuName { get; }
        /// <summary>
        /// Rows built without a menu name have an empty string here, so the column collapses for
        /// them.
        /// </summary>
        public Visibility MenuNameVisibility =>
            MenuName.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The "0" format drops decimals by rounding, so a price of 149.6 shows as ₹150.
        /// </summary>
        public string PriceLabel => $"₹{Item.Price:0}";
        public string VariantsText => Item.VariantsText;
        public bool Shown
        {
            get => Item.IsActive;
            // The write goes to the shared item, but only this row raises the event. Other rows
            // wrapping the same item are not notified.
            set { if (Item.IsActive == value) return; Item.IsActive = value;
                  PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Shown))); }
        }
        public string Diet { get; }
        /// <summary>
        /// Any diet other than "nonveg" or "egg", including an empty or unknown value, falls back
        /// to the Veg brush.
        /// </summary>
        public System.Windows.Media.Brush DietBrush => Diet switch
        {
            "nonveg" => Brushes.NonVeg,
            "egg" => Brushes.Egg,
            _ => Brushes.Veg,
        };
        private static class Brushes
        {
            /// <summary>
            /// Freezing makes each brush immutable, so the three static instances can be shared by
            /// every row.
            /// </summary>
            private static System.Windows.Media.SolidColorBrush Freeze(System.Windows.Media.Color color)
            {
                var brush = new System.Windows.Media.SolidColorBrush(color);
                brush.Freeze();
                return brush;
            }
            public static readonly System.Windows.Media.SolidColorBrush Veg =
                Freeze(System.Windows.Media.Color.FromRgb(0x0F, 0x9D, 0x58));
            public static readonly System.Windows.Media.SolidColorBrush NonVeg =
                Freeze(System.Windows.Media.Color.FromRgb(0xE4, 0x3D, 0x3D));
            public static readonly System.Windows.Media.SolidColorBrush Egg =
                Freeze(System.Windows.Media.Color.FromRgb(0xE6, 0xA8, 0x17));
        }
        /// <summary>
        /// Selected exists only on the row. A new row for the same item starts with whatever the
        /// constructor is given.
        /// </summary>
        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set { if (_selected == value) return; _selected = value;
                  PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
