/*
 * Shows a borderless modal picker of backup restaurants and restores the chosen one's file through
 * PosStore. The list's text entries are added in the same order as `_rows`, so the selected index
 * maps straight back to the row holding the file path. Double-clicking an entry or pressing the
 * restore button runs RestoreSelected, while skip closes the dialog with a false result. A
 * successful restore closes it with true; a failure shows an alert and leaves it open for another
 * try.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using evvoVik.Data;

namespace evvoVik.Views;

/// <summary>
/// In-app restaurant picker shown after the user selects a backup file.
/// Backups are stored per restaurant, so we need to know which tenant the
/// file belongs to before restoring it (or skip the restore entirely).
/// </summary>
internal sealed class RestorePrompt : Window
{
    /// <summary>
    /// Holds only display strings ("name · code"), so the matching BackupRestaurant is found by
    /// index in `_rows`, never from the item itself.
    /// </summary>
    private readonly ListBox _list;
    private readonly IReadOnlyList<BackupRestaurant> _rows;

    public RestorePrompt(Window owner, IReadOnlyList<BackupRestaurant> rows)
    {
        _rows = rows;

        Title = Loc.T("backup_restore_title");
        Width = 480;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = owner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        // With no system title bar, the blue 48-pixel bar in row 0 is the only visible heading,
        // and the window has no caption close button.
        WindowStyle = WindowStyle.None;

        var root = new Grid();
        // Row 0 is fixed at 48 to match the bar's Height; row 1 sizes to its content, which
        // together with SizeToContent.Height lets the window's height follow the list.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var bar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)),
            Height = 48,
            Child = new TextBlock
            {
                Text = Loc.T("backup_restore_title"),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(18, 0, 18, 0)
            }
        };
        root.Children.Add(bar);

        var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("backup_restore_sub"),
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        _list = new ListBox
        {
            MinHeight = 160,
            MaxHeight = 280,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        };
        foreach (var r in rows)
            _list.Items.Add(r.Name + "  ·  " + r.Code);
        // Preselecting the first row lets restore work without a click; with no rows nothing is
        // selected and RestoreSelected returns at once.
        if (_list.Items.Count > 0)
            _list.SelectedIndex = 0;
        _list.MouseDoubleClick += (_, _) => RestoreSelected();
        panel.Children.Add(_list);

        var btns = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var skip = new Button
        {
            Content = Loc.T("backup_restore_skip"),
            Height = 40,
            Padding = new Thickness(16, 0, 16, 0),
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand
        };
        // Setting DialogResult closes the window, which requires that it was opened with
        // ShowDialog.
        skip.Click += (_, _) => { DialogResult = false; };
        var go = new Button
        {
            Content = Loc.T("backup_restore"),
            Height = 40,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(16, 0, 16, 0),
            Background = new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)),
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        go.Click += (_, _) => RestoreSelected();
        btns.Children.Add(skip);
        btns.Children.Add(go);
        panel.Children.Add(btns);

        Grid.SetRow(panel, 1);
        root.Children.Add(panel);

        Content = root;
    }

    private void RestoreSelected()
    {
        // SelectedIndex is -1 when nothing is selected, so both bounds are checked before indexing
        // `_rows`.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _rows.Count)
            return;
        try
        {
            PosStore.Current.ApplyRestoredBackup(_rows[_list.SelectedIndex].Path);
            // Set only after ApplyRestoredBackup returns, so an exception skips it and the dialog
            // stays open.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // A blank exception message falls back to the localized generic failure text.
            AppAlert.Show(string.IsNullOrWhiteSpace(ex.Message) ? Loc.T("backup_failed") : ex.Message,
                Loc.T("backup_restore_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
