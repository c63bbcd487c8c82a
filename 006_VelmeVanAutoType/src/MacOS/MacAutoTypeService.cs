using System.Runtime.InteropServices;

namespace VelmeVan.AutoType.MacOS;

// Types through Quartz keyboard events, which macOS only delivers to other applications once the
// Accessibility permission is granted. Characters the current layout produces with one key (plus
// Shift or Option) are sent as that key, so the target sees real key codes; anything else is sent
// as a Unicode string on a neutral key.
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
internal sealed class MacAutoTypeService : IAutoTypeService
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    // kCGHIDEventTap: events enter where the hardware's would.
    private const uint HidEventTap = 0;
    private const ulong ShiftMask = 0x00020000;
    private const ulong OptionMask = 0x00080000;

    // Pause after each key, so slow targets (browsers, remote sessions) keep up.
    private static readonly TimeSpan KeyPause = TimeSpan.FromMilliseconds(15);

    // macOS virtual key codes; Insert has no key of its own and maps to Help, which sits there.
    private static readonly Dictionary<AutoTypeKey, ushort> KeyCodes = new()
    {
        [AutoTypeKey.Tab] = 0x30, [AutoTypeKey.Enter] = 0x24, [AutoTypeKey.Escape] = 0x35,
        [AutoTypeKey.Backspace] = 0x33, [AutoTypeKey.Delete] = 0x75, [AutoTypeKey.Space] = 0x31,
        [AutoTypeKey.Up] = 0x7E, [AutoTypeKey.Down] = 0x7D, [AutoTypeKey.Left] = 0x7B,
        [AutoTypeKey.Right] = 0x7C, [AutoTypeKey.Home] = 0x73, [AutoTypeKey.End] = 0x77,
        [AutoTypeKey.Insert] = 0x72,
    };

    [DllImport(CoreGraphics)]
    private static extern IntPtr CGEventCreateKeyboardEvent(IntPtr source, ushort virtualKey,
        [MarshalAs(UnmanagedType.U1)] bool keyDown);

    [DllImport(CoreGraphics)]
    private static extern void CGEventSetFlags(IntPtr evt, ulong flags);

    [DllImport(CoreGraphics)]
    private static extern void CGEventKeyboardSetUnicodeString(IntPtr evt, nuint length,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2)] char[] unicodeString);

    [DllImport(CoreGraphics)]
    private static extern void CGEventPost(uint tap, IntPtr evt);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr cf);

    [DllImport(CoreFoundation)]
    private static extern IntPtr CFDictionaryCreate(IntPtr allocator, IntPtr[] keys, IntPtr[] values, nint count,
        IntPtr keyCallBacks, IntPtr valueCallBacks);

    [DllImport(ApplicationServices)]
    private static extern byte AXIsProcessTrusted();

    [DllImport(ApplicationServices)]
    private static extern byte AXIsProcessTrustedWithOptions(IntPtr options);

    [DllImport(ObjC)]
    private static extern IntPtr objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern IntPtr sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendWithPointer(IntPtr receiver, IntPtr selector, IntPtr argument);

    // Read without prompting; macOS only knows trusted or not.
    public AutoTypePermission CheckPermission() =>
        AXIsProcessTrusted() != 0 ? AutoTypePermission.Granted : AutoTypePermission.Denied;

    // Asks macOS to show its own Accessibility prompt, which also lists VelmeVan in System
    // Settings so the permission can be switched on there.
    public void RequestPermission()
    {
        // The option key and kCFBooleanTrue are extern constants; their exports are the addresses
        // of the values, so each is read once more. The callback structs are passed by address.
        var ax = NativeLibrary.Load(ApplicationServices);
        var cf = NativeLibrary.Load(CoreFoundation);
        var prompt = Marshal.ReadIntPtr(NativeLibrary.GetExport(ax, "kAXTrustedCheckOptionPrompt"));
        var yes = Marshal.ReadIntPtr(NativeLibrary.GetExport(cf, "kCFBooleanTrue"));
        var options = CFDictionaryCreate(IntPtr.Zero, [prompt], [yes], 1,
            NativeLibrary.GetExport(cf, "kCFTypeDictionaryKeyCallBacks"),
            NativeLibrary.GetExport(cf, "kCFTypeDictionaryValueCallBacks"));
        if (options == IntPtr.Zero)
        {
            return;
        }

        try
        {
            _ = AXIsProcessTrustedWithOptions(options);
        }
        finally
        {
            CFRelease(options);
        }
    }

    public async Task SendTextAsync(string text, CancellationToken ct = default)
    {
        for (var i = 0; i < text.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var ch = text[i];
            // Line breaks and tabs inside a field are typed as their keys; other control
            // characters have no sensible keystroke and are left out.
            if (ch == '\n' || ch == '\t')
            {
                await SendKeyAsync(ch == '\n' ? AutoTypeKey.Enter : AutoTypeKey.Tab, ct);
                continue;
            }
            if (char.IsControl(ch))
            {
                continue;
            }

            // A surrogate pair is one character and goes out as one Unicode string.
            if (char.IsHighSurrogate(ch) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                Post(0, 0, [ch, text[++i]]);
            }
            else if (MacKeyboardLayout.Find(ch) is { } stroke)
            {
                Post(stroke.KeyCode, (stroke.Shift ? ShiftMask : 0) | (stroke.Option ? OptionMask : 0), null);
            }
            else
            {
                Post(0, 0, [ch]);
            }
            await Task.Delay(KeyPause, ct);
        }
    }

    public async Task SendKeyAsync(AutoTypeKey key, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Post(KeyCodes[key], 0, null);
        await Task.Delay(KeyPause, ct);
    }

    // Hiding VelmeVan hands the keyboard to the application that was in front before it.
    public void YieldFocusToPreviousApplication()
    {
        var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        if (app != IntPtr.Zero)
        {
            SendWithPointer(app, sel_registerName("hide:"), IntPtr.Zero);
        }
    }

    // One key press and release. The flags are always set, so modifiers the user still holds
    // (from the hotkey) do not turn the typed characters into shortcuts.
    private static void Post(ushort keyCode, ulong flags, char[]? unicode)
    {
        foreach (var down in (ReadOnlySpan<bool>)[true, false])
        {
            var evt = CGEventCreateKeyboardEvent(IntPtr.Zero, keyCode, down);
            if (evt == IntPtr.Zero)
            {
                throw new InvalidOperationException("CGEventCreateKeyboardEvent failed.");
            }

            try
            {
                CGEventSetFlags(evt, flags);
                if (unicode is not null)
                {
                    CGEventKeyboardSetUnicodeString(evt, (nuint)unicode.Length, unicode);
                }
                CGEventPost(HidEventTap, evt);
            }
            finally
            {
                CFRelease(evt);
            }
        }
    }
}
