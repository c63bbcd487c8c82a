using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Input;

namespace VelmeVan.App.Services;

/// <summary>Windows global hotkeys, owned by one dispatcher-free message thread.</summary>
/// <remarks>
/// One deliberately dispatcher-free thread owns the Win32 message queue, and every
/// operation on it is marshalled there (<c>RegisterHotKey</c> is thread-affine).
/// </remarks>
public static class WindowsGlobalHotkey
{
    private static readonly object Gate = new();
    private static readonly ConcurrentQueue<Request> Pending = new();
    private static readonly Dictionary<int, Action> Actions = new();
    private static Thread? _thread;
    private static uint _threadId;
    private static int _count;
    private static string? _startFailure;

    /// <returns>Whether the thread can still accept commands; false if it never started.</returns>
    private static bool EnsureThread()
    {
        lock (Gate)
        {
            // A thread that failed to start is never retried; every later call reports the same
            // failure.
            if (_thread is not null)
                return _startFailure is null;

            using var ready = new ManualResetEventSlim();
            _thread = new Thread(() => Loop(ready)) { IsBackground = true, Name = "VelmeVan Hotkeys" };
            _thread.Start();
            if (!ready.Wait(TimeSpan.FromSeconds(5)) && _startFailure is null)
                _startFailure = "Zeitüberschreitung";
            return _startFailure is null;
        }
    }

    /// <summary>Runs <paramref name="work"/> on the hotkey thread and returns its result.</summary>
    private static HotkeyRegistration Invoke(Func<HotkeyRegistration> work)
    {
        if (!EnsureThread())
            return HotkeyRegistration.Failed("HotkeyHandlerFehlgeschlagen:" + _startFailure);

        var request = new Request { Work = work };
        Pending.Enqueue(request);
        if (!PostThreadMessageW(_threadId, Wm.App, UIntPtr.Zero, IntPtr.Zero))
            return HotkeyRegistration.Failed(
                $"HotkeyHandlerFehlgeschlagen:{Marshal.GetLastWin32Error()}");
        // On timeout the work stays queued and may still run later, so a registration can take
        // effect after the caller was told it failed.
        if (!request.Done.Wait(TimeSpan.FromSeconds(5)))
            return HotkeyRegistration.Failed("HotkeyKeinEventTarget");
        return request.Result;
    }

    private static void Loop(ManualResetEventSlim ready)
    {
        try
        {
            _threadId = GetCurrentThreadId();
            // PostThreadMessageW fails for a thread without a message queue, so the queue must
            // exist before ready is signalled and callers start posting.
            PeekMessageW(out _, IntPtr.Zero, 0, 0, 0); // Force this thread's queue into existence.
        }
        catch (Exception ex)
        {
            _startFailure = ex.GetType().Name;
            CrashLog.Write("Tastenkürzel-Thread", ex);
            return;
        }
        finally
        {
            // Signalled on success and failure alike, so EnsureThread never waits the full five
            // seconds just because startup threw.
            ready.Set();
        }

        // GetMessageW returns 0 on WM_QUIT and -1 on error, so the loop ends on either; afterwards
        // queued requests are never answered and callers time out.
        while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            if (msg.Message == Wm.Hotkey)
            {
                // Hotkey callbacks run on the UI thread; the dictionary is only touched on this
                // thread, so it needs no lock.
                if (Actions.TryGetValue((int)msg.WParam.ToUInt32(), out var action))
                    Avalonia.Threading.Dispatcher.UIThread.Post(action);
            }
            else if (msg.Message == Wm.App)
            {
                // One WM_APP may stand for several enqueued requests, so drain the whole queue; a
                // request enqueued before its message arrives is still handled.
                while (Pending.TryDequeue(out var request))
                {
                    // A thrown exception becomes a failed result so the waiting caller is always
                    // released and the loop keeps running.
                    try { request.Result = request.Work(); }
                    catch (Exception ex) { request.Result = HotkeyRegistration.Failed(ex.Message); }
                    request.Done.Set();
                }
            }
        }
    }

    public static HotkeyRegistration Register(
        GlobalHotkey which, PhysicalKey key, KeyModifiers modifiers, Action onPressed)
    {
        if (!WindowsHotkeyGesture.TryTranslate(key, modifiers, out var target, out var mods))
            return HotkeyRegistration.Failed("HotkeyTasteNichtGeeignet");

        // The slot enum value doubles as the Win32 hotkey id, so each slot holds at most one
        // registration.
        var id = (int)which;
        return Invoke(() =>
        {
            // Re-registration of the same slot replaces the old one.
            if (Actions.Remove(id))
                UnregisterHotKey(IntPtr.Zero, id);
            // Keeps the count accurate if the new registration below fails after the old one was
            // removed.
            Volatile.Write(ref _count, Actions.Count);

            // The physical key determines the scan code. Ask Windows which virtual key the
            // *active* layout produces from that scan code, so what the user sees on the keycap
            // is what fires.
            var virtualKey = target.NeedsLayout
                ? MapVirtualKeyW((uint)target.ScanCode, 1) // MAPVK_VSC_TO_VK
                : target.VirtualKey;
            // A scan code the active layout does not map yields 0, which RegisterHotKey cannot
            // use.
            if (virtualKey == 0)
                return HotkeyRegistration.Failed("HotkeyTasteNichtGeeignet");

            // MOD_NOREPEAT: holding the key is one event, not an action per autorepeat frame.
            if (!RegisterHotKey(IntPtr.Zero, id, mods | Mod.NoRepeat, virtualKey))
            {
                var error = Marshal.GetLastWin32Error();
                // ERROR_HOTKEY_ALREADY_REGISTERED — somebody else owns the combination.
                return HotkeyRegistration.Failed($"HotkeyBelegt:{error}");
            }
            // Stored only after Windows accepts the combination, so Actions never holds an id that
            // is not registered.
            Actions[id] = onPressed;
            Volatile.Write(ref _count, Actions.Count);
            return HotkeyRegistration.Success;
        });
    }

    public static void Unregister(GlobalHotkey which)
    {
        // Reading _thread without the lock is enough here: a null thread means no registration
        // ever happened.
        if (_thread is null) return; // Never created a window, so nothing can be registered.
        var id = (int)which;
        Invoke(() =>
        {
            if (Actions.Remove(id))
                UnregisterHotKey(IntPtr.Zero, id);
            Volatile.Write(ref _count, Actions.Count);
            return HotkeyRegistration.Success;
        });
    }

    public static void UnregisterAll()
    {
        if (_thread is null) return;
        Invoke(() =>
        {
            // Keys are enumerated before Clear, so the dictionary is not modified during the loop.
            foreach (var id in Actions.Keys)
                UnregisterHotKey(IntPtr.Zero, id);
            Actions.Clear();
            Volatile.Write(ref _count, 0);
            return HotkeyRegistration.Success;
        });
    }

    #region Win32

    private static class Wm
    {
        /// <summary>WM_APP — posted to hand the thread a command to execute.</summary>
        public const uint App = 0x8000;
        public const uint Hotkey = 0x0312;
    }

    private static class Mod
    {
        /// <summary>MOD_NOREPEAT.</summary>
        public const uint NoRepeat = 0x4000;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Field order and types match the Win32 MSG layout, including the trailing private field, and
    /// must not be rearranged.
    /// </summary>
    private struct Msg
    {
        public IntPtr Hwnd;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    [DllImport("user32.dll")] private static extern int GetMessageW(out Msg msg, IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessageW(out Msg msg, IntPtr hWnd, uint min, uint max, uint remove);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostThreadMessageW(uint threadId, uint msg, nuint wParam, IntPtr lParam);

    [DllImport("user32.dll")] private static extern uint MapVirtualKeyW(uint code, uint mapType);

    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

    /// <summary>A job for the hotkey thread, with the answer handed back.</summary>
    private sealed class Request
    {
        public required Func<HotkeyRegistration> Work { get; init; }
        public HotkeyRegistration Result;
        public readonly ManualResetEventSlim Done = new();
    }

    #endregion
}
