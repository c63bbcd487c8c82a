/*
 * Registers one native notification block with two Cocoa notification centers and forwards each
 * delivery to a stored action on the Avalonia UI thread. The workspace center supplies the
 * system-sleep notification, and the distributed center supplies the screen-lock notification.
 * Install stores the action and gets the block from NotifyBlock. It then sends
 * addObserverForName:object:queue:usingBlock: with the main operation queue to each center. Notify
 * reads the stored action and posts it. All Objective-C calls go through objc_msgSend, bound once
 * per fixed argument count.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Threading;

namespace VelmeVan.App.Services;

/// <summary>
/// Meldet, wenn der Mac schlafen geht oder der Bildschirm gesperrt wird, damit
/// der Tresor gesperrt werden kann.
/// </summary>
[SupportedOSPlatform("macos")]
public static partial class MacSystemLock
{
    /// <summary>
    /// Notify reads this at delivery time, so a later Install call swaps the action without adding
    /// new observers.
    /// </summary>
    private static Action? _onLock;
    /// <summary>
    /// Set only after the sleep observer was added; a failed Install leaves it false, so the next
    /// call tries the whole registration again.
    /// </summary>
    private static bool _installed;
    private static nint _block;

    // RTLD_DEFAULT für dlsym.
    private static readonly nint RtldDefault = new(-2);

    /// <param name="onLock">Wird auf dem Oberflächen-Thread aufgerufen, wenn gesperrt
    /// werden soll.</param>
    /// <returns>
    /// <c>true</c>, wenn die Beobachter angemeldet sind.
    /// </returns>
    public static bool Install(Action onLock)
    {
        _onLock = onLock;
        // A repeated call returns true at once, and the observers added by the first call now
        // reach the new action.
        if (_installed)
        {
            return true;
        }

        // A zero block means nothing gets registered, and Install reports false.
        var block = NotifyBlock();
        if (block == nint.Zero)
        {
            return false;
        }

        var queue = Send(objc_getClass("NSOperationQueue"),
            sel_registerName("mainQueue"));
        var add = sel_registerName("addObserverForName:object:queue:usingBlock:");

        var workspace = Send(objc_getClass("NSWorkspace"),
            sel_registerName("sharedWorkspace"));
        var center = Send(workspace, sel_registerName("notificationCenter"));
        // Without the workspace center no observer exists yet, so nothing is marked installed.
        if (center == nint.Zero)
        {
            return false;
        }
        // Vor dem Einschlafen.
        Send4(center, add, NsString("NSWorkspaceWillSleepNotification"),
            nint.Zero, queue, block);

        // Die Bildschirmsperre kommt getrennt von willSleep, weil beim
        // Sperren kein System schlafen muss.
        var dnc = Send(objc_getClass("NSDistributedNotificationCenter"),
            sel_registerName("defaultCenter"));
        // The screen-lock observer is optional: if the distributed center is missing, only the
        // sleep observer is active and Install still returns true.
        if (dnc != nint.Zero)
        {
            Send4(dnc, add, NsString("com.apple.screenIsLocked"),
                nint.Zero, queue, block);
        }

        _installed = true;
        return true;
    }

    [UnmanagedCallersOnly]
    private static unsafe void Notify(void* block, void* notification)
    {
        // No exception may leave this unmanaged callback, so every failure is swallowed here,
        // including one raised while logging.
        try
        {
            var onLock = _onLock;
            if (onLock is not null)
            {
                // Post queues the action for the UI thread instead of running it inside the
                // notification callback.
                Dispatcher.UIThread.Post(onLock);
            }
        }
        catch (Exception ex)
        {
            try { CrashLog.Write("Bildschirmsperre-Meldung nicht verarbeitet", ex); }
            catch { /* Protokollieren darf den Rückruf nicht abbrechen */ }
        }
    }

    private static nint NsString(string value)
    {
        // The null-terminated UTF-8 buffer is needed only for the stringWithUTF8String: send;
        // finally zeroes and frees it even if that send throws.
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return Send2(objc_getClass("NSString"),
                sel_registerName("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.ZeroFreeCoTaskMemUTF8(utf8);
        }
    }

    /// <summary>
    /// Aufbau eines Objective-C-Blockobjekts nach der Block-ABI.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct BlockLiteral
    {
        /// <summary>
        /// Field order and sizes follow the block ABI, and Sequential layout keeps them in this
        /// order for native code.
        /// </summary>
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        public nuint Reserved;
        public nuint Size;
    }

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint objc_getClass(string name);

    [DllImport("/usr/lib/libobjc.A.dylib")]
    private static extern nint sel_registerName(string name);

    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern nint dlsym(nint handle, string symbol);

    /// <summary>
    /// objc_msgSend is bound once per argument shape: Send takes no arguments, Send2 takes one and
    /// Send4 takes four.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Send2(nint receiver, nint selector, nint a);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint Send4(nint receiver, nint selector,
        nint a, nint b, nint c, nint block);
}
