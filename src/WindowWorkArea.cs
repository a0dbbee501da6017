using System.Windows;

namespace evvoVik;

/// <summary>Opens a window over the screen's work area, maximized, so the taskbar stays in view.</summary>
public static class WindowWorkArea
{
    public static void OpenMaximized(Window w)
    {
        var area = SystemParameters.WorkArea;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = area.Left;
        w.Top = area.Top;
        w.Width = area.Width;
        w.Height = area.Height;
        w.WindowState = WindowState.Maximized;
    }
}
