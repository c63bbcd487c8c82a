/*
 * Builds short German diagnostic strings about focus and window state on macOS by calling the
 * Objective-C runtime, Accessibility, Core Graphics and Core Foundation directly. Describe
 * combines app activation, key-window state, the frontmost app, the Accessibility keyboard owner,
 * the Secure Input holder and the foreign windows stacked above a given window. Screens reports
 * displays and Spaces, and Geometry reports a bounded view and layer tree. Core Foundation arrays,
 * dictionaries and strings are messaged as their toll-free bridged Foundation counterparts, and
 * each object obtained from a Create or Copy call is released in a finally block. Describe,
 * Screens and Geometry catch managed exceptions and return a failure text instead of throwing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace VelmeVan.App.Services;

/// <summary>
/// Diagnose-Momentaufnahme von Aktivierung, Tastaturbesitz, Bildschirmen und Fensterstapel unter macOS.
/// </summary>
public static class MacFocusSnapshot
{
    /// <summary>
    /// Core Foundation encoding identifier for UTF-8, passed whenever a CFString key or attribute
    /// name is created here.
    /// </summary>
    private const uint kCFStringEncodingUTF8 = 0x08000100;
    /// <summary>
    /// Combined by OR to 17 in WindowsInFront, so only on-screen windows are listed and desktop
    /// elements are left out.
    /// </summary>
    private const uint kCGWindowListOptionOnScreenOnly = 1;
    private const uint kCGWindowListExcludeDesktopElements = 16;

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    /// <summary>
    /// objc_msgSend is bound once per return and argument signature, because it must be called with
    /// the exact native types of the target method.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerArg(nint receiver, nint selector, nint argument);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerIndex(nint receiver, nint selector, nuint index);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointerPid(nint receiver, nint selector, int pid);

    /// <summary>
    /// Objective-C BOOL comes back as one byte; zero means NO.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBool(nint receiver, nint selector);

    /// <summary>
    /// Used for NSInteger and long long results alike; nint is 64 bits in a 64-bit macOS process,
    /// so both fit.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendInteger(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint SendUInteger(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern double SendDouble(nint receiver, nint selector);

    /// <summary>
    /// Mirrors NSRect: origin x and y, then width and height, four doubles or 32 bytes.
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
    private static extern Rect SendRectDirect(nint receiver, nint selector);

    /// <summary>
    /// On x86-64 a 32-byte struct is returned through a hidden pointer, which objc_msgSend_stret
    /// handles; arm64 returns it through plain objc_msgSend.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend_stret")]
    private static extern Rect SendRectStret(nint receiver, nint selector);

    /// <summary>
    /// The choice follows the process architecture, so an x64 process, including one under Rosetta,
    /// reads frame through the stret entry point.
    /// </summary>
    private static Rect SendRect(nint receiver, nint selector) =>
        RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? SendRectStret(receiver, selector)
            : SendRectDirect(receiver, selector);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
               EntryPoint = "AXUIElementCreateSystemWide")]
    private static extern nint AXUIElementCreateSystemWide();

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
               EntryPoint = "AXUIElementCopyAttributeValue")]
    private static extern int AXUIElementCopyAttributeValue(nint element, nint attribute, out nint value);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
               EntryPoint = "AXUIElementGetPid")]
    private static extern int AXUIElementGetPid(nint element, out int pid);

    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
               EntryPoint = "CGWindowListCopyWindowInfo")]
    private static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

    /// <summary>
    /// Returns an owned dictionary for the current login session; SecureInputOwner reads the Secure
    /// Input process id from it and releases it.
    /// </summary>
    [DllImport("/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices",
               EntryPoint = "CGSessionCopyCurrentDictionary")]
    private static extern nint CGSessionCopyCurrentDictionary();

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(nint alloc, string s, uint encoding);

    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    /// <summary>Aktivierungszustand, Schlüsselfenster, Vordergrundprogramm, Tastaturbesitzer, Secure Input und die Fenster davor.</summary>
    public static string Describe(nint window)
    {
        // Each part reads live state on its own; a managed exception from any of them, such as a
        // library that cannot be loaded, turns the whole line into a failure text.
        try
        {
            var app = objc_getClass("NSApplication");
            var application = SendPointer(app, sel_registerName("sharedApplication"));
            // A zero handle prints "?" rather than messaging nil, which would read as NO and look
            // like a real answer.
            var activeText = application == nint.Zero ? "?" : YesNo(SendBool(application, sel_registerName("isActive")));
            // A zero window means unknown, so key state and the in-front list both show "?".
            var keyText = window == nint.Zero ? "?" : YesNo(SendBool(window, sel_registerName("isKeyWindow")));
            var workspace = SendPointer(objc_getClass("NSWorkspace"), sel_registerName("sharedWorkspace"));
            var front = workspace == nint.Zero ? nint.Zero : SendPointer(workspace, sel_registerName("frontmostApplication"));
            // A typical result with nobody in Secure Input reads "NSApp.aktiv=ja Flyout.key=nein
            // vorn=… Tastatur=… SecureInput=- davor=[…]".
            return
                $"NSApp.aktiv={activeText} Flyout.key={keyText} vorn={BundleIdOf(front)} " +
                $"Tastatur={KeyboardOwner()} SecureInput={SecureInputOwner()} davor=[{WindowsInFront(window)}]";
        }
        catch (Exception exception)
        {
            // Only the exception type name is kept, so the result stays a single short diagnostic
            // line.
            return $"Messung fehlgeschlagen: {exception.GetType().Name}";
        }
    }

    /// <summary>
    /// Anzahl der Bildschirme und ob jeder Bildschirm eigene Spaces hat.
    /// </summary>
    public static string Screens()
    {
        try
        {
            var cls = objc_getClass("NSScreen");
            var screens = SendPointer(cls, sel_registerName("screens"));
            // A nil screens array is reported as zero screens instead of being messaged.
            var count = screens == nint.Zero ? 0 : SendUInteger(screens, sel_registerName("count"));
            // screensHaveSeparateSpaces is a class method, so it goes to the NSScreen class
            // itself.
            var separate = SendBool(cls, sel_registerName("screensHaveSeparateSpaces")) != 0;
            return $"{count} Bildschirm(e), eigene Spaces={(separate ? "ja" : "nein")}";
        }
        catch (Exception exception)
        {
            return $"Messung fehlgeschlagen: {exception.GetType().Name}";
        }
    }

    /// <summary>
    /// Geometrie und Kinder bis Ebene 2 sowie Drawable-Maß jeder CALayer.
    /// </summary>
    public static string Geometry(nint window)
    {
        // Without a window there is nothing to measure; "?" marks unknown, as elsewhere here.
        if (window == nint.Zero)
            return "?";
        try
        {
            // frame is in points, and backingScaleFactor gives pixels per point, so 800x600 at
            // scale 2 is 1600x1200 pixels.
            var frame = SendRect(window, sel_registerName("frame"));
            var scale = SendDouble(window, sel_registerName("backingScaleFactor"));
            // Invariant culture fixes the decimal point; "0" rounds sizes to whole points and
            // "0.##" prints 2 as "2" and 1.5 as "1.5", giving for example "Fenster 800x600 @2".
            var builder = new StringBuilder(string.Create(CultureInfo.InvariantCulture, $"Fenster {frame.W:0}x{frame.H:0} @{scale:0.##}"));
            var content = SendPointer(window, sel_registerName("contentView"));
            // The content view is the root at depth 0, named Inhalt; descendants get dotted
            // indexes such as Inhalt.1.0.
            AppendView(builder, content, "Inhalt", 0);
            return builder.ToString();
        }
        catch (Exception exception)
        {
            return $"Messung fehlgeschlagen: {exception.GetType().Name}";
        }
    }

    /// <summary>
    /// Appends one view with its bounds size and layer, then recurses into at most four subviews
    /// while depth is below 2. That caps the tree at 1 root, 4 children and 16 grandchildren, 21
    /// views at most, which keeps the line bounded for deep hierarchies.
    /// </summary>
    private static void AppendView(StringBuilder text, nint view, string name, int depth)
    {
        if (view == nint.Zero)
            return;
        // bounds is in the view's own coordinates, so its size does not depend on where the view
        // sits in its parent.
        var frame = SendRect(view, sel_registerName("bounds"));
        text.Append(CultureInfo.InvariantCulture, $"; {name} {ClassOf(view)} {frame.W:0}x{frame.H:0}");
        AppendLayer(text, SendPointer(view, sel_registerName("layer")));
        // Views at depth 2 still report their layer but do not descend further.
        if (depth >= 2)
            return;

        var views = SendPointer(view, sel_registerName("subviews"));
        var count = views == nint.Zero ? nuint.Zero : SendUInteger(views, sel_registerName("count"));
        // Both limits apply, so a view with ten subviews lists only indexes 0 to 3.
        for (nuint index = 0; index < count && index < 4; index++)
        {
            var child = SendPointerIndex(views, sel_registerName("objectAtIndex:"), index);
            AppendView(text, child, $"{name}.{index}", depth + 1);
        }
    }

    /// <summary>
    /// Appends a bracketed layer summary: class, bounds size, contentsScale, contentsGravity and,
    /// for layers that have it, drawableSize.
    /// </summary>
    private static void AppendLayer(StringBuilder text, nint layer)
    {
        if (layer == nint.Zero)
            return;
        var frame = SendRect(layer, sel_registerName("bounds"));
        var scale = SendDouble(layer, sel_registerName("contentsScale"));
        // A nil gravity string prints "?".
        var gravity = Utf8Of(SendPointer(layer, sel_registerName("contentsGravity"))) ?? "?";
        text.Append(CultureInfo.InvariantCulture, $" [Ebene {ClassOf(layer)} {frame.W:0}x{frame.H:0} @{scale:0.##} {gravity}");
        // drawableSize exists only on some layer classes; asking respondsToSelector: first avoids
        // sending an unrecognized selector, which raises an Objective-C exception instead of
        // returning zero.
        if (SendBoolArg(layer, sel_registerName("respondsToSelector:"),
            sel_registerName("drawableSize")) != 0)
        {
            // CGSize is two doubles, 16 bytes, and comes back in registers on both x86-64 and
            // arm64, so plain objc_msgSend serves here, unlike SendRect.
            var drawable = SendSize(layer, sel_registerName("drawableSize"));
            text.Append(CultureInfo.InvariantCulture, $" Zeichenfläche {drawable.W:0}x{drawable.H:0}");
        }
        text.Append(']');
    }

    private struct Size
    {
        public double W;
        public double H;
    }

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern Size SendSize(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBoolArg(nint receiver, nint selector, nint argument);

    /// <summary>
    /// The returned C string belongs to the runtime, so ClassOf copies it and never frees it.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "object_getClassName")]
    private static extern nint object_getClassName(nint obj);

    private static string ClassOf(nint obj) =>
        Marshal.PtrToStringUTF8(object_getClassName(obj)) ?? "?";

    /// <summary>Bundle-Kennung einer NSRunningApplication, sonst der Anzeigename.</summary>
    public static string BundleIdOf(nint runningApplication)
    {
        if (runningApplication == nint.Zero)
            return "?";
        // Processes without a bundle identifier fall back to the display name; with neither, the
        // result is "?".
        return Utf8Of(SendPointer(runningApplication, sel_registerName("bundleIdentifier")))
               ?? Utf8Of(SendPointer(runningApplication, sel_registerName("localizedName")))
               ?? "?";
    }

    /// <summary>Programm, das laut Accessibility den Tastaturfokus hat (AXFocusedApplication).</summary>
    private static string KeyboardOwner()
    {
        // The owned system-wide Accessibility element is released in the outer finally together
        // with the attribute name.
        var systemWide = AXUIElementCreateSystemWide();
        if (systemWide == nint.Zero)
            return "?";
        var attribute = CFStringCreateWithCString(nint.Zero, "AXFocusedApplication", kCFStringEncodingUTF8);
        try
        {
            // A nonzero AXError, such as when Accessibility access is not granted, or a nil value
            // both give "?"; from here on the element is owned and released below.
            if (AXUIElementCopyAttributeValue(systemWide, attribute, out var element) != 0 || element == nint.Zero)
                return "?";
            try
            {
                // The pid is mapped to an NSRunningApplication so the owner is printed the same
                // way as the frontmost app.
                if (AXUIElementGetPid(element, out var processId) != 0)
                    return "?";
                var cls = objc_getClass("NSRunningApplication");
                // For a process that has exited this returns nil, which BundleIdOf prints as "?".
                var app = SendPointerPid(cls, sel_registerName("runningApplicationWithProcessIdentifier:"), processId);
                return BundleIdOf(app);
            }
            finally
            {
                // Released before attribute and systemWide, in reverse order of acquisition.
                CFRelease(element);
            }
        }
        finally
        {
            CFRelease(attribute);
            CFRelease(systemWide);
        }
    }

    /// <summary>Nennt, wer gerade Secure Input hält, oder "-", wenn niemand.</summary>
    private static string SecureInputOwner()
    {
        // Zero means the session could not be read, shown as "?", as distinct from "-" for nobody.
        var session = CGSessionCopyCurrentDictionary();
        if (session == nint.Zero)
            return "?";
        try
        {
            // Number returns -1 when the key is absent, so a missing entry and a pid of zero both
            // read as nobody holding Secure Input.
            var pid = Number(session, "kCGSSessionSecureInputPID");
            if (pid <= 0)
                return "-";
            var cls = objc_getClass("NSRunningApplication");
            return BundleIdOf(SendPointerPid(cls, sel_registerName("runningApplicationWithProcessIdentifier:"), (int)pid));
        }
        finally
        {
            CFRelease(session);
        }
    }

    /// <summary>
    /// Fremde Fenster, die in der Z-Reihenfolge vor dem gesuchten Fenster liegen.
    /// </summary>
    private static unsafe string WindowsInFront(nint window)
    {
        // Without a window handle there is no number to stop at, so the result is "?".
        if (window == nint.Zero)
            return "?";
        // windowNumber is the window server's id, the same value Core Graphics lists as
        // kCGWindowNumber, which lets the loop find this window in the global list.
        var target = SendInteger(window, sel_registerName("windowNumber"));
        // Windows owned by this process are skipped below, so only foreign windows are listed.
        var ownPid = Environment.ProcessId;
        // Owned CFArray of on-screen window dictionaries in front-to-back order; that order is why
        // every entry seen before the target lies in front of it.
        var list = CGWindowListCopyWindowInfo(kCGWindowListOptionOnScreenOnly | kCGWindowListExcludeDesktopElements, 0);
        if (list == nint.Zero)
            return "?";
        try
        {
            var result = new System.Collections.Generic.List<string>();
            // The CFArray is toll-free bridged to NSArray, so count and objectAtIndex: work on it
            // directly.
            var total = SendUInteger(list, sel_registerName("count"));
            var objectAtIndex = sel_registerName("objectAtIndex:");
            for (nuint index = 0; index < total; index++)
            {
                var entry = SendPointerIndex(list, objectAtIndex, index);
                // Reaching the target ends the scan with the windows collected so far, which is an
                // empty string when nothing foreign lies above.
                if (Number(entry, "kCGWindowNumber") == target)
                    return string.Join(", ", result);

                // Eigene Fenster, Dock (20), Menüleiste (24) und Statusleiste (25) zählen nicht.
                var ownerPid = Number(entry, "kCGWindowOwnerPID");
                var ebene = Number(entry, "kCGWindowLayer");
                var unserer = ownerPid == ownPid;
                // A missing owner pid or layer reads as -1 and does not trigger this skip.
                if (unserer || ebene == 20 || ebene is 24 or 25)
                    continue;
                // kCGWindowBounds is itself a dictionary with X, Y, Width and Height entries, read
                // through Dimension.
                var bounds = Value(entry, "kCGWindowBounds");
                var owner = Utf8Of(Value(entry, "kCGWindowOwnerName")) ?? "?";
                var width = Dimension(bounds, "Width");
                var height = Dimension(bounds, "Height");
                // Missing bounds give -1 from Dimension, so such entries are dropped along with
                // Window Server entries and slivers one point wide or narrower, such as a 1x900
                // edge window.
                if (owner == "Window Server" || width <= 1 || height <= 1)
                    continue;

                result.Add($"{owner} Ebene {ebene} {width}x{height}");
                // After eight entries the loop stops without having met the target, so the text
                // ends with "Flyout nicht gefunden".
                if (result.Count >= 8)
                    break;
            }
            // Leaving the loop means the target never appeared; with nothing collected the window
            // is reported as off screen, otherwise the list gets a not-found note.
            return result.Count == 0
                ? "Flyout nicht auf dem Schirm"
                : string.Join(", ", result) + ", Flyout nicht gefunden";
        }
        finally
        {
            CFRelease(list);
        }
    }

    /// <summary>
    /// Looks up a key through NSDictionary objectForKey: on a bridged CFDictionary. The key
    /// CFString is created and released on each call, while the returned object is not owned and is
    /// not released. A zero dictionary gives zero.
    /// </summary>
    private static nint Value(nint dictionary, string key)
    {
        if (dictionary == nint.Zero)
            return nint.Zero;
        var nsKey = CFStringCreateWithCString(nint.Zero, key, kCFStringEncodingUTF8);
        try
        {
            return SendPointerArg(dictionary, sel_registerName("objectForKey:"), nsKey);
        }
        finally
        {
            CFRelease(nsKey);
        }
    }

    /// <summary>
    /// -1 stands for a missing key; a present value is read as a 64-bit integer via longLongValue.
    /// </summary>
    private static long Number(nint dictionary, string key)
    {
        var value = Value(dictionary, key);
        return value == nint.Zero ? -1 : SendInteger(value, sel_registerName("longLongValue"));
    }

    /// <summary>
    /// Reads a floating-point number and rounds it, so 799.6 becomes 800; the result is -1 when the
    /// key or the bounds dictionary is missing.
    /// </summary>
    private static long Dimension(nint bounds, string key)
    {
        var value = Value(bounds, key);
        return value == nint.Zero ? -1 : (long)Math.Round(SendDouble(value, sel_registerName("doubleValue")));
    }

    /// <summary>
    /// UTF8String returns a buffer owned by the string, which PtrToStringUTF8 copies at once; a nil
    /// string gives null so callers can chain fallbacks with ??.
    /// </summary>
    private static string? Utf8Of(nint nsString) =>
        nsString == nint.Zero ? null : Marshal.PtrToStringUTF8(SendPointer(nsString, sel_registerName("UTF8String")));

    private static string YesNo(byte value) => value == 0 ? "nein" : "ja";
}
