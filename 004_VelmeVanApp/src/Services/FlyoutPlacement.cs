using Avalonia;

namespace VelmeVan.App.Services;

/// <summary>
/// Where the quick-search window goes when it is shown. Pulled out of the window
/// itself so it can be tested on a machine with no screen.
/// </summary>
public static class FlyoutPlacement
{
    /// <summary>
    /// Horizontally centred, a little over a fifth of the way down, measured
    /// against the working area of the screen the window is going onto.
    /// </summary>
    public static PixelPoint TopThird(PixelRect workingArea, double windowWidth, double scaling)
    {
        // The width is scaled to physical pixels to match the working area. For example, 600 at
        // scaling 2.0 on a 2880-pixel area gives X + 840.
        var width = (int)(windowWidth * scaling);
        return new PixelPoint(
            workingArea.X + (workingArea.Width - width) / 2,
            workingArea.Y + (int)(workingArea.Height * 0.22));
    }
}
