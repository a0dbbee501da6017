/*
 * Lays out a ListBox of menu tiles as a fixed-column grid. Square and Columns pick the tile size
 * and column count, and Apply pushes the column count into the list's UniformGrid and a width onto
 * each generated item container.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace evvoVik.Views;

/// <summary>
/// Square tiles: the base square depends on whether a panel is open.
/// 4 columns when four squares fit the viewport, otherwise 3.
/// </summary>
internal static class MenuCardGrid
{
    public static double Square(bool panelOpen) => panelOpen ? 112 : 132;

    /// <summary>
    /// With square 132 the threshold is (132+8)*4 = 560, so a 560 viewport gets 4 columns and 559
    /// gets 3; with 112 it is 480.
    /// </summary>
    public static int Columns(double viewport, double square) =>
        viewport >= (square + 8) * 4 ? 4 : 3;

    public static void Apply(ListBox list, int columns, double height, double viewport)
    {
        if (list is null || viewport <= 0 || columns < 1)
            return;

        list.HorizontalAlignment = HorizontalAlignment.Stretch;
        list.Width = viewport;

        // A depth-first search takes the first UniformGrid in the list's visual tree. Before the
        // template is applied none exists, and the column count is left unchanged.
        UniformGrid? grid = FindGrid(list);
        if (grid is not null)
        {
            if (grid.Columns != columns)
                grid.Columns = columns;
            grid.HorizontalAlignment = HorizontalAlignment.Stretch;
            grid.ClearValue(FrameworkElement.WidthProperty);
        }

        // Each container gets the larger of height and the per-column share minus 8. A viewport of
        // 600 over 4 columns gives 142, which beats a height of 132.
        double height2 = Math.Max(height, viewport / columns - 8);
        for (int i = 0; i < list.Items.Count; i++)
        {
            // Items whose containers are not generated yet get no container back and keep their
            // old size.
            if (list.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement element)
                continue;

            element.Width = height2;
            element.ClearValue(FrameworkElement.HeightProperty);
            element.ClipToBounds = true;
        }
    }

    private static UniformGrid? FindGrid(DependencyObject root)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is UniformGrid grid)
                return grid;
            UniformGrid? inner = FindGrid(child);
            if (inner is not null)
                return inner;
        }

        return null;
    }
}
