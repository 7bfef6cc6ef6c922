/*
 * Converts a window's position and size to and from a whole-number PanePlacement for the floating
 * pane. Invalid placements come back as null from Capture and are ignored by Restore.
 */
using System.Windows;

namespace EasyPhotoViewer;

public static class FloatingPanePosition
{
    public static PanePlacement? Capture(Window window)
    {
        // When the window is minimized or maximized, Left, Top and its actual size describe that
        // state, so RestoreBounds supplies the normal bounds instead.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
            : window.RestoreBounds;
        var placement = new PanePlacement((int)Math.Round(bounds.X), (int)Math.Round(bounds.Y),
            (int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
        return placement.IsValid ? placement : null;
    }

    public static void Restore(Window window, PanePlacement placement)
    {
        if (!placement.IsValid) return;
        window.Left = placement.X;
        window.Top = placement.Y;
        window.Width = placement.Width;
        window.Height = placement.Height;
    }
}
