using System;

namespace VelmeVan.App.Services;

/// <summary>
/// The title of the frontmost window of the frontmost application, via
/// the macOS Accessibility API. Needs Accessibility permission to VelmeVan.
/// </summary>
public static class MacFrontmostWindow
{
    private const uint kCFStringEncodingUTF8 = 0x08000100;

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern int SendInt(nint receiver, nint selector);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXIsProcessTrusted")]
    private static extern byte AXIsProcessTrusted();

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXUIElementCreateApplication")]
    private static extern nint AXUIElementCreateApplication(int pid);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices", EntryPoint = "AXUIElementCopyAttributeValue")]
    private static extern int AXUIElementCopyAttributeValue(nint element, nint attribute, out nint value);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(nint alloc, string cStr, uint encoding);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringGetCString")]
    private static extern byte CFStringGetCString(nint theString, byte[] buffer, nint bufferSize, uint encoding);

    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <summary>
    /// The window title, or null when there is nothing honest to offer.
    /// Never throws and never prompts — prompting from here would be the
    /// first thing the user sees, unasked — and a missing title is not an
    /// error, only a field the button files nowhere.
    /// </summary>
    public static string? Title()
    {
        // Checked without prompting; without permission the title is null, not an error.
        if (AXIsProcessTrusted() == 0)
            return null;

        var workspace = objc_getClass("NSWorkspace");
        if (workspace == nint.Zero)
            return null;
        var shared = SendPointer(workspace, sel_registerName("sharedWorkspace"));
        if (shared == nint.Zero)
            return null;
        var front = SendPointer(shared, sel_registerName("frontmostApplication"));
        if (front == nint.Zero)
            return null;

        // A non-positive pid cannot be turned into an Accessibility element.
        var pid = SendInt(front, sel_registerName("processIdentifier"));
        if (pid <= 0)
            return null;

        var app = AXUIElementCreateApplication(pid);
        if (app == nint.Zero)
            return null;
        try
        {
            // A whitespace-only title counts as no title and falls through to the application
            // name.
            var title = CopyString(app, "AXFocusedWindow", "AXTitle");
            if (!string.IsNullOrWhiteSpace(title))
                return title;

            // No window title: fall back to the application's name.
            var localized = SendPointer(front, sel_registerName("localizedName"));
            return localized == nint.Zero ? null : Read(localized);
        }
        finally
        {
            CFRelease(app);
        }
    }

    /// <summary>
    /// Whether this process holds Accessibility permission, read without prompting.
    /// </summary>
    public static bool IsPermitted() => AXIsProcessTrusted() != 0;

    /// <summary>
    /// Reads a string attribute of a child element, e.g. the title of the focused window; every
    /// created or copied object is released on every path, and any failure gives null.
    /// </summary>
    private static string? CopyString(nint element, string childAttribute, string stringAttribute)
    {
        var first = CFStringCreateWithCString(nint.Zero, childAttribute, kCFStringEncodingUTF8);
        if (first == nint.Zero)
            return null;
        nint child;
        try
        {
            if (AXUIElementCopyAttributeValue(element, first, out child) != 0)
                return null;
        }
        finally
        {
            CFRelease(first);
        }
        // A success code can still come with no value, so null is checked separately.
        if (child == nint.Zero)
            return null;
        try
        {
            var second = CFStringCreateWithCString(nint.Zero, stringAttribute, kCFStringEncodingUTF8);
            if (second == nint.Zero)
                return null;
            nint value;
            try
            {
                if (AXUIElementCopyAttributeValue(child, second, out value) != 0)
                    return null;
            }
            finally
            {
                CFRelease(second);
            }
            if (value == nint.Zero)
                return null;
            try
            {
                return Read(value);
            }
            finally
            {
                CFRelease(value);
            }
        }
        finally
        {
            CFRelease(child);
        }
    }

    /// <summary>
    /// Converts a CFString into a .NET string through a 4096-byte UTF-8 buffer;
    /// a string that does not fit gives null.
    /// </summary>
    private static string? Read(nint cfString)
    {
        var buffer = new byte[4096];
        if (CFStringGetCString(cfString, buffer, buffer.Length, kCFStringEncodingUTF8) == 0)
            return null;
        // CFStringGetCString writes a terminating zero; the text ends at the first zero byte, or
        // fills the whole buffer if none is found.
        var length = Array.IndexOf(buffer, (byte)0);
        return System.Text.Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length);
    }
}
