/*
 * Shows a modal password prompt and reports whether the password was accepted. ConfirmAsync picks
 * an owner window: the active visible window first, then a visible main window. It centres the
 * prompt on that owner, or on the screen if there is none, and blocks in ShowDialog. Inside the
 * prompt, the save button awaits the store's password check. On success it sets DialogResult true;
 * otherwise it shows the error line and clears the box for another try.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using evvoVik.Data;

namespace evvoVik.Views;

/// <summary>Modal prompt for the store password (delete confirmation).</summary>
public static class OwnerPasswordWindow
{
    public static Task<bool> ConfirmAsync()
    {
        var dlg = new Prompt();
        var owner = ActiveOwner();
        if (owner != null)
        {
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // ShowDialog blocks until the prompt closes, so the returned task is already complete.
        // Cancel, Escape or the close box leave the result false or null, and both map to false.
        return Task.FromResult(dlg.ShowDialog() == true);
    }

    private static Window? ActiveOwner()
    {
        var app = Application.Current;
        if (app == null)
            return null;
        // Only a window that is both active and visible is taken, so an owner is always one that
        // is on screen.
        foreach (Window win in app.Windows)
        {
            if (win.IsActive && win.IsVisible)
                return win;
        }
        // Used when no window is active, for example when the app is not in the foreground. If the
        // main window is hidden as well, null makes the prompt centre on the screen.
        var main = app.MainWindow;
        return main is { IsVisible: true } ? main : null;
    }

    private sealed class Prompt : Window
    {
        private readonly PasswordBox _box;
        private readonly TextBlock _error;

        public string Password => _box.Password ?? "";

        public Prompt()
        {
            Title = Loc.T("delete_lock_password");
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.SingleBorderWindow;
            Background = Brushes.White;
            ShowInTaskbar = false;

            _box = new PasswordBox { Height = 40, FontSize = 16, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 0) };
            _error = new TextBlock
            {
                Text = Loc.T("delete_lock_bad"),
                Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };

            var save = new Button
            {
                Content = Loc.T("save"),
                MinWidth = 88,
                MinHeight = 34,
                Margin = new Thickness(8, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x2F, 0x80, 0xED)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                IsDefault = true
            };
            // The button is disabled for the duration of the await so that a second click, or
            // Enter through IsDefault, cannot start an overlapping check.
            save.Click += async (_, _) =>
            {
                save.IsEnabled = false;
                var ok = await PosStore.Current.ConfirmOwnerPasswordAsync(_box.Password);
                // The prompt may have been cancelled while the check was pending. WPF throws if
                // DialogResult is set on a dialog that is no longer open, so the handler stops
                // here.
                if (!IsVisible)
                    return;
                save.IsEnabled = true;
                // Setting DialogResult to true closes the prompt and makes ShowDialog return true.
                if (ok)
                    DialogResult = true;
                else
                    ShowError();
            };

            // IsCancel lets this button and the Escape key close the prompt with a false result
            // without a handler.
            var cancel = new Button
            {
                Content = Loc.T("cancel"),
                MinWidth = 88,
                MinHeight = 34,
                FontWeight = FontWeights.SemiBold,
                IsCancel = true
            };

            var rowBtns = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            rowBtns.Children.Add(cancel);
            rowBtns.Children.Add(save);

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = Loc.T("delete_lock_password"), FontSize = 14, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(_box);
            panel.Children.Add(_error);
            panel.Children.Add(rowBtns);
            Content = panel;

            // Focus is deferred to Loaded because the box is not yet part of a shown window inside
            // the constructor.
            Loaded += (_, _) => _box.Focus();
        }

        public void ShowError()
        {
            _error.Visibility = Visibility.Visible;
            // The rejected entry is cleared and the box refocused so the user can retype at once.
            // The error line stays visible from then on.
            _box.Password = "";
            _box.Focus();
        }
    }
}
