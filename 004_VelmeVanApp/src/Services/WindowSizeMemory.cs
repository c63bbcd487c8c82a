using System;
using System.Collections.Generic;
using Avalonia;

namespace VelmeVan.App.Services;

/// <summary>
/// Keeps a remembered window geometry on the screens that exist now.
///
/// Everything here is pure arithmetic on plain pixel values — no Avalonia window or screen instances — so it
/// can be exercised without a display. The window owns turning its size policy into limits and feeding the
/// resulting screen's work area in.
/// </summary>
public static class WindowSizeMemory
{
    /// <summary>Pins each dimension to [<paramref name="minWidth"/>, screen] where screen is the available size
    /// (or +∞ when that screen is unknown). A dimension that was never remembered comes back NaN — the window
    /// realises that as Width/Height = NaN and falls back to its designed default.</summary>
    public static (double width, double height) Clamp(
        double savedWidth, double savedHeight,
        double availableWidth, double availableHeight,
        double minWidth, double minHeight)
        => (
            ClampOne(savedWidth, availableWidth, minWidth),
            ClampOne(savedHeight, availableHeight, minHeight));

    private static double ClampOne(double saved, double available, double min)
    {
        // Zero, negative or NaN means nothing was remembered; NaN tells the window to use its
        // default.
        if (double.IsNaN(saved) || saved <= 0)
        {
            return double.NaN;
        }

        // No known screen to clamp against: keep the lower bound but set no upper one.
        double max = available > 0 ? Math.Max(available, min) : double.PositiveInfinity;
        // Example: saved 2000, available 1440, min 400 gives 1440; saved 300 gives 400.
        return Math.Clamp(saved, min, max);
    }

    /// <summary>Whether <paramref name="window"/> can still be seen and grabbed on the screens we know about — the
    /// test that rejects a position saved on a monitor which is no longer attached.
    ///
    /// The check is on a band at the window's top edge rather than on the whole rectangle, so a window whose title
    /// bar is on a screen stays where it was even when its lower part hangs off the work area. The band is clamped
    /// to the window's height, and the visible part of it must be at least
    /// <paramref name="minVisibleWidth"/> by <paramref name="minVisibleHeight"/> pixels on one screen.</summary>
    public static bool IsPositionUsable(
        PixelRect window,
        IReadOnlyList<PixelRect> workingAreas,
        int minVisibleWidth = 120,
        int minVisibleHeight = 40)
    {
        // An empty or inverted rectangle is never usable.
        if (window.Width <= 0 || window.Height <= 0)
        {
            return false;
        }

        // No screen work area to test against: nothing vouches for the position, so it is not used.
        if (workingAreas is null || workingAreas.Count == 0)
        {
            return false;
        }

        // Example: window (100, 50, 800×600) gives band (100, 50, 800×40); on screen (0, 0,
        // 1920×1040) the overlap is 800×40, so the position is usable.
        PixelRect band = new(window.X, window.Y, window.Width, Math.Min(minVisibleHeight, window.Height));
        foreach (PixelRect screen in workingAreas)
        {
            PixelRect overlap = screen.Intersect(band);
            // Both minimums must be met on a single screen; pieces on two screens are not added
            // up.
            if (overlap.Width >= minVisibleWidth && overlap.Height >= minVisibleHeight)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Which screen a point falls on. <c>-1</c> when it is on none.</summary>
    public static int IndexOfScreenAt(PixelPoint position, IReadOnlyList<PixelRect> workingAreas)
    {
        // A null list answers like an empty one.
        if (workingAreas is null)
        {
            return -1;
        }

        for (int index = 0; index < workingAreas.Count; index++)
        {
            // Where work areas overlap, the first listed one wins.
            if (workingAreas[index].Contains(position))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>Whether a just-closed window's size should replace what is remembered. A maximized/fullscreen/
    /// minimized window's own rectangle is the screen or an off-screen park coordinate, not something the user
    /// dragged, so it is left out — the alternative was a window that always relaunched maximized. A zero,
    /// negative or NaN size is rejected for the same reason, rather than trusted as a dragged size.</summary>
    public static bool ShouldRemember(bool isNormalState, double width, double height)
        => isNormalState && width > 0 && height > 0
            && !double.IsNaN(width) && !double.IsNaN(height);

    /// <summary>Whether a just-closed window's <i>position</i> should replace what is remembered — the same normal
    /// state <see cref="ShouldRemember"/> needed, for the same reason: a maximized/fullscreen window's position is a
    /// parked coordinate, not somewhere the user dragged.</summary>
    public static bool ShouldRememberPosition(bool isNormalState) => isNormalState;
}
