using System;

namespace VelmeVan.App.Services;

/// <summary>
/// The application that owned the keyboard before we asked for it.
/// Bracket around anything that needs the menu bar and takes it from
/// the focused window. Restore when that finishes, so the password
/// lands where you were typing — not at the page you logged into.
/// </summary>
public static class MacFrontmostApplication
{
    /// <summary>
    /// Activation option passed to activateWithOptions: in Restore.
    /// </summary>
    private const nuint NSApplicationActivateIgnoringOtherApps = 2;

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPointer(nint receiver, nint selector);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBoolWithOptions(nint receiver, nint selector, nuint options);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendRespondsTo(nint receiver, nint selector, nint other);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern byte SendBool(nint receiver, nint selector);

    [System.Runtime.InteropServices.DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern int SendInt(nint receiver, nint selector);

    /// <summary>Process id of a running application, or zero.</summary>
    public static int ProcessIdOf(nint app)
    {
        if (app == nint.Zero)
            return 0;
        var pid = SendInt(app, sel_registerName("processIdentifier"));
        // Any non-positive identifier is reported as zero, which callers treat as no process.
        return pid > 0 ? pid : 0;
    }

    /// <summary>
    /// Which process owns the keyboard now — but only if it is somebody
    /// else. When VelmeVan itself holds it, the answer is zero, because
    /// this runs after the fact and would otherwise name us.
    /// </summary>
    public static int FrontmostProcessId()
    {
        var workspace = objc_getClass("NSWorkspace");
        if (workspace == nint.Zero)
            return 0;
        var shared = SendPointer(workspace, sel_registerName("sharedWorkspace"));
        if (shared == nint.Zero)
            return 0;
        var pid = ProcessIdOf(SendPointer(shared, sel_registerName("frontmostApplication")));
        // Zero is returned when this process is frontmost.
        return pid == Environment.ProcessId ? 0 : pid;
    }

    /// <summary>
    /// The application that owns the keyboard right now, or zero when
    /// there is none to return to.
    ///
    /// Retained: the answer has to outlive the call, because the menu
    /// work between here and <see cref="Restore"/> is the thing that
    /// takes the keyboard, and a weak handle to it is not safe to read
    /// back half a second later. Release with <see cref="Forget"/>.
    /// </summary>
    public static nint Remember()
    {
        var workspace = objc_getClass("NSWorkspace");
        if (workspace == nint.Zero)
            return nint.Zero;
        var shared = SendPointer(workspace, sel_registerName("sharedWorkspace"));
        if (shared == nint.Zero)
            return nint.Zero;
        var front = SendPointer(shared, sel_registerName("frontmostApplication"));
        if (front == nint.Zero)
            return nint.Zero;

        // The retain must be balanced by exactly one Forget; calling Forget twice on the same
        // handle over-releases it.
        return SendPointer(front, sel_registerName("retain"));
    }

    /// <summary>
    /// Give the keyboard back. Without activating VelmeVan first — that
    /// would put us *behind* the application we are returning to, or
    /// raise our own window, which is what the caller was guarding against.
    /// </summary>
    public static bool Restore(nint app)
    {
        if (app == nint.Zero)
            return false;
        var isTerminated = sel_registerName("isTerminated");
        // A terminated application cannot take the keyboard back, so false is returned without
        // trying to activate it.
        if (isTerminated != nint.Zero && SendBool(app, isTerminated) != 0)
            return false;

        var activateWithOptions = sel_registerName("activateWithOptions:");
        // activateWithOptions: is preferred only when the application answers it; otherwise plain
        // activate is used.
        if (activateWithOptions != nint.Zero && SendRespondsTo(app, sel_registerName("respondsToSelector:"), activateWithOptions) != 0)
            return SendBoolWithOptions(app, activateWithOptions, NSApplicationActivateIgnoringOtherApps) != 0;

        var activate = sel_registerName("activate");
        return activate != nint.Zero && SendBool(app, activate) != 0;
    }

    /// <summary>Release what <see cref="Remember"/> retained.</summary>
    public static void Forget(nint app)
    {
        if (app == nint.Zero)
            return;
        var release = sel_registerName("release");
        if (release != nint.Zero)
            SendPointer(app, release);
    }
}
