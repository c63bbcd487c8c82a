using System;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

/// <summary>
/// Die Befehle des Programmmenüs an NSApplication: nach vorn holen, ausblenden (⌘H), andere
/// ausblenden (⌥⌘H) und alle einblenden. Außerhalb von macOS geschieht nichts.
/// </summary>
public static class MacApplicationCommands
{
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidWithPointer(nint receiver, nint selector, nint argument);

    // BOOL als "byte".
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void SendVoidWithBool(nint receiver, nint selector, byte value);

    /// <summary>Holt VelmeVan vor die anderen Programme, damit das eigene Fenster die Tastatur bekommt.</summary>
    public static void Activate()
    {
        var app = Application();
        if (app != nint.Zero)
            SendVoidWithBool(app, sel_registerName("activateIgnoringOtherApps:"), 1);
    }

    /// <summary>Blendet VelmeVan aus; die Tastatur geht an das Programm dahinter.</summary>
    public static void Hide() => Send("hide:");

    public static void HideOthers() => Send("hideOtherApplications:");

    public static void ShowAll() => Send("unhideAllApplications:");

    /// <summary>
    /// The three menu actions take a sender argument, which is nil here.
    /// </summary>
    private static void Send(string selector)
    {
        var app = Application();
        if (app != nint.Zero)
            SendVoidWithPointer(app, sel_registerName(selector), nint.Zero);
    }

    /// <summary>
    /// NSApp, or zero off macOS, where no Objective-C runtime is loaded.
    /// </summary>
    private static nint Application()
    {
        if (!OperatingSystem.IsMacOS())
            return nint.Zero;
        var cls = objc_getClass("NSApplication");
        return cls == nint.Zero ? nint.Zero : SendPointer(cls, sel_registerName("sharedApplication"));
    }
}
