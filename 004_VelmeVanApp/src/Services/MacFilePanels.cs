/*
 * Clears the accessory views of open save and open panels by calling the Objective-C runtime
 * directly. ReleaseAccessoryViews looks up NSApplication and NSSavePanel and takes the shared
 * application's window array. It walks that array by index, sets each panel's accessory view to
 * nil and counts how many it changed. A missing class, application or window array, or a runtime
 * library or symbol that cannot be loaded, ends the call with zero.
 */
using System;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

/// <summary>
/// Löst die Accessoryviews offener NSSavePanel-Fenster (auch NSOpenPanel) von ihren Dateidialogen.
/// </summary>
public static class MacFilePanels
{
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    /// <summary>
    /// objc_msgSend is declared under several managed signatures, one per shape of call, because it
    /// must be invoked with the target method's exact argument and return types.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerWithArg(nint receiver, nint selector, nint argument);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerWithIndex(nint receiver, nint selector, nuint index);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint SendCount(nint receiver, nint selector);

    /// <summary>
    /// isKindOfClass: returns a one-byte BOOL; nonzero means the window is an NSSavePanel or a
    /// subclass of it, such as NSOpenPanel.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendIsKindOf(nint receiver, nint selector, nint cls);

    /// <summary>Entfernt die von Dateidialogen gehaltenen Accessoryviews. Gibt ihre Anzahl zurück.</summary>
    public static unsafe int ReleaseAccessoryViews()
    {
        try
        {
            var app = objc_getClass("NSApplication");
            var panel = objc_getClass("NSSavePanel");
            if (app == nint.Zero || panel == nint.Zero)
                return 0;

            var application = SendPointer(app, sel_registerName("sharedApplication"));
            if (application == nint.Zero)
                return 0;
            var windows = SendPointer(application, sel_registerName("windows"));
            if (windows == nint.Zero)
                return 0;

            // Selectors are resolved once before the loop and reused for every window.
            var count = sel_registerName("count");
            var objectAtIndex = sel_registerName("objectAtIndex:");
            var isKindOf = sel_registerName("isKindOfClass:");
            var getAccessoryView = sel_registerName("accessoryView");
            var setAccessoryView = sel_registerName("setAccessoryView:");

            var total = SendCount(windows, count);
            var released = 0;
            for (nuint index = 0; index < total; index++)
            {
                var panelWindow = SendPointerWithIndex(windows, objectAtIndex, index);
                // Windows that are not panels are skipped, and so are panels without an accessory
                // view, which keeps them out of the count.
                if (panelWindow == nint.Zero || SendIsKindOf(panelWindow, isKindOf, panel) == 0)
                    continue;
                if (SendPointer(panelWindow, getAccessoryView) == nint.Zero)
                    continue;
                // Passing nil through setAccessoryView: makes the panel drop its view; the
                // pointer-sized return of this void method is ignored.
                SendPointerWithArg(panelWindow, setAccessoryView, nint.Zero);
                released++;
            }
            return released;
        }
        catch (EntryPointNotFoundException)
        {
            // A runtime symbol that cannot be bound means no panel was touched, so the count is
            // zero.
            return 0;
        }
        catch (DllNotFoundException)
        {
            // Without the Objective-C runtime library, for example on another OS, there are no
            // panels to release.
            return 0;
        }
    }
}
