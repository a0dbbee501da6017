/*
 * Binds a view's order-panel grid column and its slide transform to OrderPanelState. Attach
 * subscribes on Loaded and unsubscribes on Unloaded, so a view listens only while it is in the
 * tree. Apply looks up the grid and column again on every call. It then either snaps, on the first
 * apply, a visibility return or any collapse, or it widens the column and animates the slide from
 * its current X to 0 over 220 ms.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace evvoVik.Views;

/// <summary>
/// Wires a view's order panel column to the app-wide open/closed state. Collapsing
/// snaps the column to 0; expanding restores the width and slides the panel in.
/// </summary>
internal static class OrderRail
{
    /// <summary>
    /// Serves both as the open column width and as the negative X offset that hides the panel to
    /// the left.
    /// </summary>
    public const double Width = 340;

    public static void Attach(FrameworkElement lifetime, Func<Grid?> layout,
        Func<int> column, TranslateTransform slide, Action<bool>? onCollapsed = null)
    {
        void Apply(bool animate)
        {
            var grid = layout();
            if (grid is null || lifetime.Visibility != Visibility.Visible) return;
            int col = column();
            if (col < 0 || col >= grid.ColumnDefinitions.Count) return;

            bool open = OrderPanelState.IsOpen;
            var def = grid.ColumnDefinitions[col];
            onCollapsed?.Invoke(!open);
            SidePanelButton.SetNeighborGap(grid, col, collapsed: !open);
            if (!animate || !open) // first apply or collapsing: snap
            {
                // The running animation must be cleared first, because an active animation would
                // otherwise keep overriding the X set next.
                slide.BeginAnimation(TranslateTransform.XProperty, null);
                slide.X = open ? 0 : -Width;
                def.Width = new GridLength(open ? Width : 0);
            }
            else
            {
                def.Width = new GridLength(Width);
                var x = new DoubleAnimation(slide.X, 0, TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                slide.BeginAnimation(TranslateTransform.XProperty, x);
            }
        }

        void OnStateChanged()
        {
            if (!lifetime.IsLoaded) return;
            // State changes raised from another thread are marshalled onto the view's dispatcher
            // before any layout is touched.
            if (!lifetime.Dispatcher.CheckAccess())
            {
                lifetime.Dispatcher.BeginInvoke(() => Apply(true));
                return;
            }
            Apply(true);
        }

        lifetime.Loaded += (_, _) =>
        {
            // Removing the handler first keeps a single subscription when Loaded fires more than
            // once.
            OrderPanelState.Changed -= OnStateChanged;
            OrderPanelState.Changed += OnStateChanged;
            Apply(false);
        };
        lifetime.Unloaded += (_, _) => OrderPanelState.Changed -= OnStateChanged;
        // Changes skipped while hidden are caught up when the view becomes visible again.
        lifetime.IsVisibleChanged += (_, _) => { if (lifetime.IsLoaded && lifetime.IsVisible) Apply(false); };
    }
}
