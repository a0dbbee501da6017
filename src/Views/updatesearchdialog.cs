/*
 * Shows a borderless white card with a blue outline and the localized "searching for updates"
 * text. It is centered on the active visible window, or on the visible main window, or on the
 * screen when neither exists. OpenOverActive shows the card without blocking and returns it.
 * CloseSearch closes it at most once and can be called from any thread.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace evvoVik.Views;

/// <summary>
/// Non-modal "searching for updates" card shown over the active window.
/// Closing it closes the window instance rather than hiding it.
/// </summary>
public sealed class UpdateSearchDialog : Window
{
    /// <summary>
    /// Set just before Close. Later calls return early, and a call queued from another thread
    /// checks the flag again on the UI thread.
    /// </summary>
    private bool _closed;

    private UpdateSearchDialog(Window? owner)
    {
        // With an owner, the card is centered over it; without one, it is centered on the screen.
        if (owner is not null)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        Title = "Evvovik";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        // The window sizes itself to the card. The card's 18-unit margin leaves room for the
        // 18-unit blurred shadow inside the transparent window.
        SizeToContent = SizeToContent.WidthAndHeight;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        Topmost = false;
        FontFamily = new FontFamily("Segoe UI");

        var outline = new SolidColorBrush(Color.FromRgb(47, 128, 237));
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = outline,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(18),
            MinWidth = 340,
            MaxWidth = 460,
            Effect = new DropShadowEffect
            {
                BlurRadius = 18,
                ShadowDepth = 0,
                Opacity = 0.18,
                Color = Color.FromRgb(31, 78, 153)
            }
        };
        // The text wraps within the card's 340 to 460 width range.
        card.Child = new TextBlock
        {
            Text = Loc.T("update_searching"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(17, 17, 17)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22)
        };
        Content = card;
    }

    public static UpdateSearchDialog OpenOverActive()
    {
        var owner = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible) as Window
            ?? (Application.Current?.MainWindow is { IsVisible: true } main ? main : null);
        var dialog = new UpdateSearchDialog(owner);
        // Show rather than ShowDialog returns at once, so the caller keeps running while the card
        // is visible.
        dialog.Show();
        return dialog;
    }

    public void CloseSearch()
    {
        if (_closed) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(CloseSearch);
            return;
        }
        _closed = true;
        Close();
    }
}
