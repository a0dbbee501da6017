/*
 * Shows a borderless modal that lists saved menu versions from SqliteStore and lets the user
 * export the selected one to an .xlsx file. Show fetches the rows once, builds Prompt, centres it
 * on the owner or the screen, and blocks until it closes. Prompt fills a ListBox with Row objects
 * whose ToString supplies the visible text. Export_Click reads the selected Row, asks for a path,
 * loads that version and hands it to MenuVersionExcel.Write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;
using Microsoft.Win32;

namespace evvoVik.Views;

public static class MenuVersionsWindow
{
    public static void Show(Window? owner)
    {
        var rows = SqliteStore.Current.ListMenuVersions();
        var prompt = new Prompt(rows);
        if (owner is not null)
        {
            prompt.Owner = owner;
            prompt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        prompt.ShowDialog();
    }

    private sealed class Prompt : Window
    {
        private readonly ListBox _list;

        public Prompt(List<(int Version, string SavedAt)> rows)
        {
            Title = Loc.T("menu_versions");
            Width = 460;
            Height = 420;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            // With WindowStyle.None there is no system title bar, so TitleBar supplies the caption
            // and a close button in row 0.
            WindowStyle = WindowStyle.None;

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(TitleBar());

            _list = new ListBox
            {
                Margin = new Thickness(18, 14, 18, 8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
            };
            // The list shows rows in the order ListMenuVersions returns them.
            foreach ((int version, string savedAt) in rows)
                _list.Items.Add(new Row(version, savedAt));

            // With no versions, a placeholder Row with version 0 is shown and both the list and
            // the export button are disabled. Otherwise the first row is pre-selected so Export
            // works straight away.
            if (rows.Count == 0)
            {
                _list.Items.Add(new Row(0, ""));
                _list.IsEnabled = false;
            }
            else
            {
                _list.SelectedIndex = 0;
            }

            Grid.SetRow(_list, 1);
            root.Children.Add(_list);

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(18, 8, 18, 16),
            };

            var export = new Button
            {
                Content = Loc.T("export_excel"),
                MinWidth = 140,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = rows.Count > 0,
            };
            export.Click += Export_Click;

            var close = new Button { Content = Loc.T("close"), MinWidth = 100, Height = 36 };
            close.Click += (_, _) => Close();

            actions.Children.Add(export);
            actions.Children.Add(close);
            Grid.SetRow(actions, 2);
            root.Children.Add(actions);
            Content = root;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Version 0 is the placeholder, so it is ignored along with an empty selection.
            if (_list.SelectedItem is not Row row || row.Version <= 0)
                return;

            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = "menu-v" + row.Version + ".xlsx",
                Title = Loc.T("export_excel"),
            };
            // The path is asked for before the version is loaded, so cancelling the save dialog
            // reads nothing from the store.
            if (dialog.ShowDialog(this) != true)
                return;

            var menu = SqliteStore.Current.LoadMenuVersion(row.Version);
            // A null menu shows an alert and writes no file.
            if (menu is null)
            {
                AppAlert.Show(Loc.T("menu_versions_empty"), Title);
                return;
            }

            MenuVersionExcel.Write(menu, dialog.FileName);
            // The success alert gets the version number formatted with the invariant culture.
            AppAlert.Show(Loc.T("menu_version_exported", row.Version.ToString(CultureInfo.InvariantCulture)), Title);
        }

        private Border TitleBar()
        {
            var bar = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var title = new TextBlock
            {
                Text = Loc.T("menu_versions"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27)),
            };

            // The glyph comes from the Segoe MDL2 Assets font; clicking closes the window just as
            // the Close button does.
            var close = new Button
            {
                Content = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Width = 36,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            close.Click += (_, _) => Close();

            Grid.SetColumn(close, 1);
            grid.Children.Add(title);
            grid.Children.Add(close);
            bar.Child = grid;
            Grid.SetRow(bar, 0);
            return bar;
        }

        /// <summary>
        /// Immutable list entry that the ListBox displays through ToString.
        /// </summary>
        private sealed class Row
        {
            public Row(int version, string savedAt)
            {
                Version = version;
                SavedAt = savedAt;
            }

            public int Version { get; }

            public string SavedAt { get; }

            public override string ToString()
            {
                // Zero or negative versions show the Loc.T text for menu_versions_empty.
                if (Version <= 0)
                    return Loc.T("menu_versions_empty");

                string when = SavedAt;
                // SavedAt is parsed with the invariant culture, keeping any UTC or offset marker,
                // then shown in local time as dd MMM yyyy HH:mm. ToLocalTime treats a value with
                // no marker as UTC, and an unparsable value is shown as stored.
                if (DateTime.TryParse(SavedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dt))
                    when = dt.ToLocalTime().ToString("dd MMM yyyy HH:mm", CultureInfo.CurrentCulture);

                // Loc.T receives the menu_version_row key, the version, a null and the time text.
                return Loc.T("menu_version_row", Version.ToString(CultureInfo.InvariantCulture), null, when);
            }
        }
    }
}
