using System;
using System.Runtime.InteropServices;
using Avalonia;

namespace VelmeVan.App.Services;

/// <summary>
/// Die Mausposition in Bildschirmpixeln, wie Avalonias Screens sie erwarten.
/// </summary>
public static class MacPointer
{
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerIndex(nint receiver, nint selector, nuint index);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint SendUInteger(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern double SendDouble(nint receiver, nint selector);

    /// <summary>
    /// Two doubles, returned by value from mouseLocation.
    /// </summary>
    private struct Point
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// Four doubles, as returned by value from frame (the same shape MacFocusSnapshot reads).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public double X;
        public double Y;
        public double W;
        public double H;
    }

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern Point SendPoint(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern Rect SendRectDirect(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend_stret")]
    private static extern Rect SendRectStret(nint receiver, nint selector);

    private static Rect SendRect(nint receiver, nint selector) =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? SendRectStret(receiver, selector)
            : SendRectDirect(receiver, selector);

    /// <summary>
    /// Wo der Mauszeiger steht, oder null, wenn sich das nicht lesen lässt (auch außerhalb von macOS).
    /// </summary>
    public static PixelPoint? Location()
    {
        if (!OperatingSystem.IsMacOS())
            return null;

        // mouseLocation is in points, with the origin at the bottom left of the first screen.
        var mouse = SendPoint(objc_getClass("NSEvent"), sel_registerName("mouseLocation"));
        var screens = SendPointer(objc_getClass("NSScreen"), sel_registerName("screens"));
        var count = screens == nint.Zero ? 0 : SendUInteger(screens, sel_registerName("count"));
        if (count == 0)
            return null;

        var objectAtIndex = sel_registerName("objectAtIndex:");
        var primary = SendRect(SendPointerIndex(screens, objectAtIndex, 0), sel_registerName("frame"));
        // The scale comes from the screen under the pointer; the first screen if none contains it.
        var scale = 1.0;
        for (nuint index = 0; index < count; index++)
        {
            var screen = SendPointerIndex(screens, objectAtIndex, index);
            var frame = SendRect(screen, sel_registerName("frame"));
            if (index == 0 || (mouse.X >= frame.X && mouse.X < frame.X + frame.W
                               && mouse.Y >= frame.Y && mouse.Y < frame.Y + frame.H))
                scale = SendDouble(screen, sel_registerName("backingScaleFactor"));
        }

        // Flipped so y grows downwards from the top of the first screen, as Avalonia counts.
        return new PixelPoint((int)Math.Round(mouse.X * scale),
            (int)Math.Round((primary.H - mouse.Y) * scale));
    }
}
