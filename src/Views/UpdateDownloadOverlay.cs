/*
 * Covers an owner window with a borderless, transparent window showing a spinning dashed ring and
 * a percentage, and discards key and mouse input. OpenOverActive attaches it to the active visible
 * window, or else to the visible main window, and returns null when neither exists. Fit re-runs
 * whenever the owner moves, resizes or changes state, so the overlay stays on the owner's client
 * area. OnClosing cancels every close until Finish sets the flag. SetPercent may be called from
 * any thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace evvoVik.Views;

/// <summary>
/// Overlay that covers its owner window with a spinning ring and a percentage
/// while an installer downloads; it swallows keyboard and mouse input.
/// </summary>
public sealed class UpdateDownloadOverlay : Window
{
    private readonly TextBlock _percent;
    /// <summary>
    /// Set only by Finish; until then, OnClosing cancels any close request.
    /// </summary>
    private bool _allowClose;

    private UpdateDownloadOverlay(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = true;
        Focusable = true;
        Topmost = false;

        var blue = new SolidColorBrush(Color.FromRgb(47, 128, 237));
        var arc = new Ellipse
        {
            Width = 72,
            Height = 72,
            Stroke = blue,
            StrokeThickness = 5,
            StrokeDashArray = new DoubleCollection { 8, 4 },
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform()
        };
        // The ring turns once every 900 ms, repeating forever.
        arc.RenderTransform.BeginAnimation(
            RotateTransform.AngleProperty,
            new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900))
            { RepeatBehavior = RepeatBehavior.Forever });

        _percent = new TextBlock
        {
            Text = "0%",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = blue,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var content = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(arc);
        content.Children.Add(_percent);
        Content = new Grid { Background = Brushes.Transparent, Children = { content } };

        owner.LocationChanged += (_, _) => Fit(owner);
        owner.SizeChanged += (_, _) => Fit(owner);
        owner.StateChanged += (_, _) => Fit(owner);
        Loaded += (_, _) => { Fit(owner); Activate(); Focus(); };
        // Handling the preview events drops all key and mouse input that reaches the overlay.
        PreviewKeyDown += (_, e) => e.Handled = true;
        PreviewMouseDown += (_, e) => e.Handled = true;
    }

    public static UpdateDownloadOverlay? OpenOverActive()
    {
        // Prefers the active visible window; if there is none, it falls back to the main window,
        // but only while that is visible.
        var owner = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible) as Window
            ?? (Application.Current?.MainWindow is { IsVisible: true } main ? main : null);
        if (owner is null) return null;
        var overlay = new UpdateDownloadOverlay(owner);
        overlay.Fit(owner);
        overlay.Show();
        return overlay;
    }

    public void SetPercent(int percent)
    {
        // Calls from other threads are re-posted to the UI thread without waiting. Values are
        // clamped, so 150 shows 100% and -5 shows 0%.
        if (!Dispatcher.CheckAccess())
        { Dispatcher.BeginInvoke(() => SetPercent(percent)); return; }
        _percent.Text = Math.Clamp(percent, 0, 100) + "%";
    }

    public void Finish()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose) e.Cancel = true;
        base.OnClosing(e);
    }

    private void Fit(Window owner)
    {
        // Any exception while fitting is swallowed, which leaves the previous position and size.
        try
        {
            var top = owner.PointToScreen(new Point(0, 0));
            var source = PresentationSource.FromVisual(owner);
            // PointToScreen gives device pixels. TransformFromDevice converts them to WPF units
            // for Left and Top, and the identity matrix is used when the owner has no presentation
            // source.
            var toDevice = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var p = toDevice.Transform(top);
            Left = p.X;
            Top = p.Y;
            // Sizing from the owner's first visual child matches its client content. It falls back
            // to the owner's own size, and never goes below 1.
            var client = VisualTreeHelper.GetChildrenCount(owner) > 0
                ? VisualTreeHelper.GetChild(owner, 0) as FrameworkElement
                : null;
            Width = Math.Max(1, client?.ActualWidth ?? owner.ActualWidth);
            Height = Math.Max(1, client?.ActualHeight ?? owner.ActualHeight);
        }
        catch { }
    }
}
