/*
 * Keeps one process-wide open/closed flag for the order panel. Toggle and Open always raise
 * Changed, but Close raises it only when the flag actually flips.
 */
namespace evvoVik.Views;

/// <summary>App-wide open/closed state of the right order panel.</summary>
internal static class OrderPanelState
{
    public static bool IsOpen { get; private set; }
    public static event Action? Changed;

    public static void Toggle()
    {
        IsOpen = !IsOpen;
        Changed?.Invoke();
    }

    public static void Open()
    {
        // Open on an already-open panel still raises Changed.
        if (IsOpen) { Changed?.Invoke(); return; }
        IsOpen = true;
        Changed?.Invoke();
    }

    public static void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        Changed?.Invoke();
    }
}
