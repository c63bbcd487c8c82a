/*
 * Changes native AppKit settings on the Cocoa objects behind an Avalonia Window by sending
 * Objective-C messages through objc_msgSend, with each message signature bound as its own extern.
 * Every public method first checks for macOS and a nonzero platform handle, and otherwise returns
 * 0 or false. A handle whose class name contains "Window" is treated as the window itself. The
 * blur methods then move to its contentView and walk the view tree recursively, counting each
 * NSVisualEffectView they change. The window methods set window properties directly, and selectors
 * are looked up by name on every call.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace VelmeVan.App.Services;

/// <summary>
/// Natives Feintuning für Fenster auf macOS: Unschärfe auch im inaktiven Fenster,
/// durchsichtiger Fensterhintergrund, runde Ecken des "NSVisualEffectView" und
/// Anzeige über Vollbildprogrammen.
/// </summary>
public static class MacWindowEffects
{
    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "object_getClassName")]
    private static extern nint object_getClassName(nint obj);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerAt(nint receiver, nint selector, nuint index);

    /// <summary>
    /// Turns the runtime class name into a string and returns empty for a null object or an
    /// unreadable name, so callers can compare and search without null checks.
    /// </summary>
    private static string ClassName(nint obj)
    {
        var name = object_getClassName(obj);
        string value;
        if (name != nint.Zero)
        {
            value = Marshal.PtrToStringAnsi(name);
            if (value == null)
            {
                return string.Empty;
            }
        }
        else
        {
            value = string.Empty;
        }
        return value;
    }

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendInteger(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidWithInteger(nint receiver, nint selector, nint value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidWithDouble(nint receiver, nint selector, double value);

    // BOOL als "byte".
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidWithBool(nint receiver, nint selector, byte value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidWithPointer(nint receiver, nint selector, nint value);

    /// <summary>
    /// Hält die Unschärfe dieses Fensters auch dann aktiv, wenn es nicht im Vordergrund
    /// ist. Liefert die Zahl der umgestellten Effektansichten.
    /// </summary>
    public static int KeepBlurActiveWhenInactive(Window window)
    {
        // A window without a native handle yet is skipped and reported as 0 views, not as an
        // error. Off macOS the handle is no Cocoa object and there is no libobjc, so every method
        // here does nothing there.
        var handle = window.TryGetPlatformHandle();
        if (!OperatingSystem.IsMacOS() || handle == null || handle.Handle == nint.Zero)
        {
            return 0;
        }

        var view = handle.Handle;
        // Matching "Window" anywhere in the class name also lets window subclasses pass; any other
        // handle is taken as a view and walked as it is.
        if (ClassName(view).Contains("Window", StringComparison.Ordinal))
        {
            view = SendPointer(view, sel_registerName("contentView"));
            if (view == nint.Zero)
            {
                return 0;
            }
        }

        return Activate(view);
    }

    /// <summary>
    /// Depth-first walk: the view itself counts if it was changed, then each subview's count is
    /// added. Example: a content view holding one effect view that holds another, both with
    /// blendingMode 0, gives 0 + 1 + 1 = 2.
    /// </summary>
    private static int Activate(nint view)
    {
        if (view == nint.Zero)
        {
            return 0;
        }

        var activated = 0;
        // Only effect views with blendingMode 0 are set to the active state; views with another
        // blending mode are left unchanged, but their subviews are still visited.
        if (ClassName(view) == "NSVisualEffectView" &&
            SendInteger(view, sel_registerName("blendingMode")) == 0)
        {
            // 1 = NSVisualEffectStateActive
            SendVoidWithInteger(view, sel_registerName("setState:"), 1);
            activated++;
        }

        var subviews = SendPointer(view, sel_registerName("subviews"));
        if (subviews != nint.Zero)
        {
            var count = SendInteger(subviews, sel_registerName("count"));
            // The count comes back in an nint; indices run from 0 to count minus 1 and are passed
            // as nuint to objectAtIndex:.
            for (nint index = 0; index < count; index++)
            {
                activated += Activate(SendPointerAt(subviews, sel_registerName("objectAtIndex:"), (nuint)index));
            }
        }

        return activated;
    }

    /// <summary>
    /// Macht den Fensterhintergrund durchsichtig.
    /// </summary>
    public static bool ClearWindowBackground(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (!OperatingSystem.IsMacOS() || handle == null || handle.Handle == nint.Zero)
        {
            return false;
        }

        var nsWindow = handle.Handle;
        // Unlike the blur methods, this method does not descend to a view, so a handle that is not
        // a window returns false.
        if (!ClassName(nsWindow).Contains("Window", StringComparison.Ordinal))
        {
            return false;
        }

        var colorClass = objc_getClass("NSColor");
        if (colorClass == nint.Zero)
        {
            return false;
        }

        var clearColor = SendPointer(colorClass, sel_registerName("clearColor"));
        if (clearColor == nint.Zero)
        {
            return false;
        }

        // The window is marked non-opaque (BOOL 0) and given clearColor; true is returned without
        // reading either setting back.
        SendVoidWithBool(nsWindow, sel_registerName("setOpaque:"), 0);
        SendVoidWithPointer(nsWindow, sel_registerName("setBackgroundColor:"), clearColor);
        return true;
    }

    /// <summary>
    /// Lässt das Fenster auf allen Schreibtischen und über Vollbildprogrammen erscheinen.
    /// </summary>
    public static bool ShowOverFullScreenApps(Window window)
    {
        var handle = window.TryGetPlatformHandle();
        if (!OperatingSystem.IsMacOS() || handle == null || handle.Handle == nint.Zero)
        {
            return false;
        }

        var nsWindow = handle.Handle;
        if (!ClassName(nsWindow).Contains("Window", StringComparison.Ordinal))
        {
            return false;
        }

        // CanJoinAllSpaces (1) | FullScreenAuxiliary (256)
        SendVoidWithInteger(nsWindow, sel_registerName("setCollectionBehavior:"), 257);
        // setCollectionBehavior: overwrites the previous behavior mask rather than adding to it,
        // and true only means the message was sent.
        return true;
    }

    /// <summary>
    /// Rundet die Ecken der Effektansichten dieses Fensters. Liefert die Zahl der
    /// gerundeten Ansichten.
    /// </summary>
    public static int RoundBlurCorners(Window window, double radius)
    {
        var handle = window.TryGetPlatformHandle();
        if (!OperatingSystem.IsMacOS() || handle == null || handle.Handle == nint.Zero)
        {
            return 0;
        }

        var view = handle.Handle;
        if (ClassName(view).Contains("Window", StringComparison.Ordinal))
        {
            view = SendPointer(view, sel_registerName("contentView"));
            if (view == nint.Zero)
            {
                return 0;
            }
        }

        return Round(view, radius);
    }

    /// <summary>
    /// Same depth-first walk as Activate, but every NSVisualEffectView counts regardless of
    /// blending mode as long as it has a layer; a view whose layer is nil is skipped, and its
    /// subviews are still visited.
    /// </summary>
    private static int Round(nint view, double radius)
    {
        if (view == nint.Zero)
        {
            return 0;
        }

        var rounded = 0;
        if (ClassName(view) == "NSVisualEffectView")
        {
            var layer = SendPointer(view, sel_registerName("layer"));
            if (layer != nint.Zero)
            {
                SendVoidWithDouble(layer, sel_registerName("setCornerRadius:"), radius);
                // masksToBounds YES (1) clips the view's content to the rounded corners set just
                // before.
                SendVoidWithBool(layer, sel_registerName("setMasksToBounds:"), 1);
                rounded++;
            }
        }

        var subviews = SendPointer(view, sel_registerName("subviews"));
        if (subviews != nint.Zero)
        {
            var count = SendInteger(subviews, sel_registerName("count"));
            for (nint index = 0; index < count; index++)
            {
                rounded += Round(SendPointerAt(subviews, sel_registerName("objectAtIndex:"), (nuint)index), radius);
            }
        }

        return rounded;
    }
}
