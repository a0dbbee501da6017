/*
 * A WPF screen for online ordering that shows a master accepting switch, per-channel on/off
 * buttons and a filterable menu list whose checkboxes set each item's active flag, all read from
 * and written to PosStore.Current. Bind runs on every Loaded event. It copies the stored channel
 * state into the controls and rebuilds the category list while _binding is set, so change handlers
 * fired by those assignments return early instead of saving. User actions update the store, save,
 * then repaint the master box and re-run Filter. Prices are edited through a small modal prompt
 * built in code.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;
using evvoVik.Models;

namespace evvoVik.Views
{
    public partial class OnlineOrdersView : UserControl
    {
        /// <summary>
        /// True only while the view itself sets control values; Master_Changed, Filter_Changed and
        /// Online_Changed check it so those programmatic changes are not saved or refiltered.
        /// </summary>
        private bool _binding;

        public OnlineOrdersView()
        {
            InitializeComponent();
            BannerImage.Source = AppImages.OnlineBanner;
            // Because binding happens on Loaded, the view re-reads the store each time Loaded
            // fires, not just once at construction.
            Loaded += (_, _) => Bind();
        }

        private void Bind()
        {
            _binding = true;
            var ch = PosStore.Current.OnlineChannels;
            AcceptingBox.IsChecked = ch.Accepting;
            SetChannel(ZomatoBtn, ch.Zomato);
            SetChannel(SwiggyBtn, ch.Swiggy);
            SetChannel(BbBtn, ch.Evvovik);
            PaintMaster();
            // Clearing is needed because Bind can run more than once; otherwise the categories
            // would be appended again.
            CatBox.Items.Clear();
            // The empty Tag is what Filter reads as no category filter, which is why the store's
            // own "all" category is skipped below.
            CatBox.Items.Add(new ComboBoxItem { Content = Loc.T("all_categories"), Tag = "", IsSelected = true });
            foreach (var c in PosStore.Current.Categories.Where(c => c.Id != "all"))
                CatBox.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c.Id });
            Filter();
            _binding = false;
        }

        private void Filter()
        {
            var q = SearchBox.Text.Trim();
            // A missing selection or a non-string Tag falls back to "", which matches every
            // category.
            var cat = (CatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            // Example: with q "pan" and cat "" every item whose name contains "Pan" in any letter
            // case is kept; a non-empty cat also requires an exact CategoryId match.
            var rows = PosStore.Current.Menu
                .Where(i => (cat.Length == 0 || i.CategoryId == cat)
                    && (q.Length == 0 || i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Assigning a new list re-renders every card, which is how Master_Changed gets the
            // cards repainted.
            MenuList.ItemsSource = rows;
            ItemCount.Text = Loc.T("items_n", rows.Count);
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PaintMaster()
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as off.
            bool on = AcceptingBox.IsChecked == true;
            MasterBox.BorderBrush = new SolidColorBrush(on ? Color.FromRgb(0x17, 0xA6, 0x72) : Color.FromRgb(0xEF, 0xE4, 0xFA));
            MasterBox.Background = new SolidColorBrush(on ? Color.FromRgb(0xE7, 0xF8, 0xF1) : Color.FromRgb(0xFF, 0xFF, 0xFF));
        }

        private static void SetChannel(System.Windows.Controls.Button btn, bool on)
        {
            btn.Tag = on ? "on" : "off";
            btn.Content = on ? Loc.T("on") : Loc.T("off");
        }

        // ---------------------------------------------------------------

        private void Master_Changed(object sender, RoutedEventArgs e)
        {
            if (_binding) return;
            bool on = AcceptingBox.IsChecked == true;
            PosStore.Current.OnlineChannels.Accepting = on;
            PosStore.Current.SaveOnlineChannels();
            PaintMaster();
            Filter();  // Accepting changed -> every card re-paints
        }

        private void ChannelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            // The new state is the inverse of the Tag, so any Tag other than "on", including null,
            // turns the channel on.
            bool on = btn.Tag?.ToString() != "on";
            SetChannel(btn, on);
            var ch = PosStore.Current.OnlineChannels;
            // Any button that is neither Zomato nor Swiggy is treated as the Evvovik channel.
            if (btn == ZomatoBtn) ch.Zomato = on;
            else if (btn == SwiggyBtn) ch.Swiggy = on;
            else ch.Evvovik = on;
            PosStore.Current.SaveOnlineChannels();
        }

        private void ChannelSettings_Click(object sender, RoutedEventArgs e)
        {
            // open Settings > Aggregators Connection.
            var settings = FindSettings();
            if (settings != null) { settings.ShowConnection(); return; }

            // fall back to the top-level Settings page
            if (Application.Current.MainWindow is MainWindow mw)
                mw.NavigateTo("settings");
        }

        private SettingsView? FindSettings()
        {
            // Walks up the visual parents from this view; a SettingsView is found only when this
            // view is hosted inside one.
            for (DependencyObject? d = this; d != null; d = VisualTreeHelper.GetParent(d))
                if (d is SettingsView s) return s;
            return null;
        }

        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is MainWindow mw)
                mw.NavigateTo("menu");
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) { if (!_binding) Filter(); }

        private async void AllOn_Click(object sender, RoutedEventArgs e)
        {
            await PosStore.Current.SetAllItemsActiveAsync(true);
            PosStore.Current.OnlineChannels.Accepting = true;
            PosStore.Current.SaveOnlineChannels();
            // Assigning IsChecked can raise Master_Changed, so _binding wraps it to avoid a second
            // save and repaint.
            _binding = true; AcceptingBox.IsChecked = true; _binding = false;
            PaintMaster();
            Filter();
        }

        private async void AllOff_Click(object sender, RoutedEventArgs e)
        {
            await PosStore.Current.SetAllItemsActiveAsync(false);
            PosStore.Current.OnlineChannels.Accepting = false;
            PosStore.Current.SaveOnlineChannels();
            _binding = true; AcceptingBox.IsChecked = false; _binding = false;
            PaintMaster();
            Filter();
        }

        private async void Online_Changed(object sender, RoutedEventArgs e)
        {
            if (_binding) return;
            // The comparison skips the store write when the checkbox already matches
            // item.IsActive; a null IsChecked differs from both values and marks the item
            // inactive.
            if (sender is CheckBox cb && cb.Tag is MenuItemModel item
                && cb.IsChecked != item.IsActive)
                await PosStore.Current.SetItemActiveAsync(item, cb.IsChecked == true);
        }

        private async void EditPrice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement el || el.Tag is not MenuItemModel item) return;
            // The "0.##" format shows at most two decimals, so 12.50 appears as "12.5".
            var raw = Prompt(Loc.T("edit_price"), item.Price.ToString("0.##"));
            // A cancelled prompt gives null, which TryParse rejects, so cancel, non-numeric text
            // and negative values all leave the price unchanged; parsing uses the current culture.
            if (!decimal.TryParse(raw, out var value) || value < 0) return;
            item.Price = value;
            await PosStore.Current.UpdateItemAsync(item);
            Filter();
        }

        /// <summary>Small inline text prompt. Returns null when cancelled.</summary>
        private static string? Prompt(string title, string value)
        {
            var win = new Window
            {
                Title = title, Width = 360, Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Application.Current.MainWindow,
            };
            var box = new TextBox { Style = Application.Current.FindResource("FieldBox") as Style,
                                    Margin = new Thickness(16), Text = value };
            var save = new Button { Content = Loc.T("save"),
                                    Style = Application.Current.FindResource("PrimaryButton") as Style,
                                    Margin = new Thickness(16, 0, 16, 16),
                                    HorizontalAlignment = HorizontalAlignment.Right };
            // Setting DialogResult closes the window and makes ShowDialog return true; closing it
            // any other way returns false, so Prompt returns null.
            save.Click += (_, _) => { win.DialogResult = true; };
            win.Content = new StackPanel { Children = { box, save } };
            // Focus and selection wait for Loaded so the existing value can be typed over straight
            // away.
            win.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
            return win.ShowDialog() == true ? box.Text.Trim() : null;
        }
    }
}
