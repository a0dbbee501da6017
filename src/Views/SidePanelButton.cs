using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace evvoVik.Views;

/// <summary>
/// Builds the content of the order panel's toggle button for both the expanded and the collapsed
/// rail state.
/// </summary>
internal static class SidePanelButton
{
    /// <summary>Left panel-toggle: a chevron alone when expanded, "View Order" plus chevron when collapsed.</summary>
    public static void Set(Button button, bool collapsed)
    {
        // Both resources must exist in the application resources; FindResource throws when a key
        // is missing.
        var brush = (Brush)Application.Current.FindResource("BbPurple");
        var iconFont = (FontFamily)Application.Current.FindResource("IconFont");
        var chevron = new TextBlock
        {
            Text = collapsed ? "\uE76C" : "\uE76B", // ChevronRight : ChevronLeft
            FontFamily = iconFont, FontSize = 12, Width = 32,
            TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = brush
        };
        if (!collapsed)
        {
            button.Content = chevron;
            // While expanded the chevron sits above neighbouring content; collapsed it drops below
            // with a ZIndex of -1.
            Panel.SetZIndex(button, 1);
        }
        else
        {
            // Rail: label + chevron.
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text = Loc.T("view_order"),
                FontFamily = new FontFamily("Segoe UI"), FontSize = 13, FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 2, 0),
                Foreground = brush
            });
            content.Children.Add(chevron);
            button.Content = content;
            Panel.SetZIndex(button, -1);
        }
    }

    /// <summary>Width the rail needs to show the button's content; falls back to 160
    /// when the measured width is under 48.</summary>
    public static double RailWidth(Button button)
    {
        // Measures with unbounded width so DesiredSize reports the full label plus chevron, and
        // the 4 added gives some slack.
        button.Measure(new Size(double.PositiveInfinity, 40));
        var desired = Math.Ceiling(button.DesiredSize.Width) + 4;
        // Under 48 usually means the button was measured before its content could size, e.g. a 32
        // px chevron plus 4 gives 36, so 160 is used.
        return desired < 48 ? 160 : desired;
    }

    /// <summary>Sets the left margin of the elements in the column next to the panel
    /// to 8 while collapsed and back to 24 when expanded.</summary>
    public static void SetNeighborGap(Grid parent, int panelColumn, bool collapsed)
    {
        int keptColumn = panelColumn + 1;
        foreach (UIElement child in parent.Children)
        {
            // Only elements in the column right after the panel are touched.
            if (Grid.GetColumn(child) != keptColumn || child is not FrameworkElement fe) continue;
            var m = fe.Margin;
            // Only margins already at 24 or 8 are switched, so elements with any other left margin
            // keep their own spacing.
            if (m.Left is 24 or 8)
                fe.Margin = new Thickness(collapsed ? 8 : 24, m.Top, m.Right, m.Bottom);
        }
    }
}
