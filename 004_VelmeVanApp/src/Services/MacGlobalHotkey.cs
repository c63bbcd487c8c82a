using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Threading;

namespace VelmeVan.App.Services;

/// <summary>
/// Das systemweite Tastenkürzel auf macOS — direkt gegen Carbon, ohne
/// Fremdabhängigkeit und ohne Berechtigung.
///
/// Über "RegisterEventHotKey" braucht VelmeVan keine Bedienungshilfen-
/// Berechtigung, um beim Kürzel nach vorne zu kommen.
/// </summary>
public static class MacGlobalHotkey
{
    // '----' (kEventParamDirectObject)
    private const uint DirectObjectParam = 0x2D2D2D2D;

    // 'hkid' (typeEventHotKeyID)
    private const uint HotKeyIdType = 0x686B6964;

    // Kennung der eigenen Kürzel ('CPSS').
    private const uint HotKeySignature = 0x43505353;

    // 'keyb' (kEventClassKeyboard) und kEventHotKeyPressed.
    private const uint KeyboardEventClass = 0x6B657962;
    private const uint HotKeyPressedKind = 5;

    /// <summary>
    /// Carbon status codes: zero is success; the not-handled code lets Carbon pass the event on to
    /// other handlers.
    /// </summary>
    private const int NoErr = 0;
    private const int EventNotHandledErr = -9874;

    /// <summary>
    /// Mirrors Carbon's EventTypeSpec field by field; the order and the two 32-bit fields must stay
    /// as they are for marshalling.
    /// </summary>
    private struct EventTypeSpec
    {
        public uint EventClass;
        public uint EventKind;
    }

    /// <summary>
    /// Must match Carbon's EventHotKeyID layout, because GetEventParameter writes
    /// sizeof(EventHotKeyID) bytes straight into it.
    /// </summary>
    private struct EventHotKeyID
    {
        public uint Signature;
        public uint Id;
    }

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern nint GetApplicationEventTarget();

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int InstallEventHandler(
        nint target,
        nint handler,
        nint numTypes,
        [In] EventTypeSpec[] list,
        nint userData,
        out nint outRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int RegisterEventHotKey(
        uint keyCode,
        uint modifiers,
        EventHotKeyID id,
        nint target,
        uint options,
        out nint outRef);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int UnregisterEventHotKey(nint hotKey);

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int GetEventParameter(
        nint evt,
        uint name,
        uint type,
        nint outActualType,
        nint bufferSize,
        nint outActualSize,
        out EventHotKeyID data);

    /// <summary>
    /// Was einer Belegung zugeordnet ist: der Carbon-Kürzelzeiger und, was beim
    /// Drücken zu tun ist.
    /// </summary>
    private sealed record Slot(nint HotKey, Action OnPressed);

    /// <summary>
    /// Die aktiven Belegungen, nach ihrer Kennung.
    /// </summary>
    private static readonly Dictionary<uint, Slot> Slots = new();

    /// <summary>
    /// Der bei Carbon angemeldete Ereignisrückruf.
    /// </summary>
    private static nint _handler;

    /// <summary>
    /// Called by native Carbon code, so no exception may escape; every path has to return a status
    /// code.
    /// </summary>
    [UnmanagedCallersOnly]
    private static int OnHotKey(nint callRef, nint evt, nint userData)
    {
        try
        {
            return HandleHotKey(evt);
        }
        catch (Exception ex)
        {
            // If logging fails too, the callback still has to return normally.
            try { CrashLog.Write("Kürzel-Rückruf fehlgeschlagen", ex); }
            catch { /* Protokollieren darf den Rückruf nicht abbrechen */ }
            return EventNotHandledErr;
        }
    }

    private static unsafe int HandleHotKey(nint evt)
    {
        // Welche Belegung gedrückt ist — Carbon schickt die Kennung mit.
        if (GetEventParameter(evt, DirectObjectParam, HotKeyIdType,
                nint.Zero, sizeof(EventHotKeyID), nint.Zero, out var id) != NoErr)
        {
            // Without a readable ID the press cannot be assigned to a slot, so it is left for
            // other handlers.
            return EventNotHandledErr;
        }

        // Gemeint sind nur die eigenen Kürzel; fremde bleiben unbehandelt.
        if (id.Signature != HotKeySignature || !Slots.TryGetValue(id.Id, out var slot))
        {
            return EventNotHandledErr;
        }

        // Aus Carbons Ereignisschleife auf den Oberflächen-Thread weiterreichen.
        Dispatcher.UIThread.Post(slot.OnPressed);
        // Posting returns at once, so Carbon's event loop is never blocked by the action.
        return NoErr;
    }

    /// <summary>
    /// Belegt das Kürzel systemweit. Eine neue Belegung derselben Kennung ersetzt die alte.
    /// </summary>
    public static unsafe HotkeyRegistration Register(GlobalHotkey which, PhysicalKey key,
        KeyModifiers modifiers, Action onPressed)
    {
        if (!HotkeyGesture.TryTranslate(key, modifiers, out var keyCode, out var carbonModifiers))
        {
            return HotkeyRegistration.Failed("HotkeyTasteNichtGeeignet");
        }

        Unregister(which);

        var target = GetApplicationEventTarget();
        if (target == nint.Zero)
        {
            return HotkeyRegistration.Failed("HotkeyKeinEventTarget");
        }

        // Der Rückruf wird einmal eingehängt und gilt für alle Kürzel; er ordnet sie über die
        // Kennung zu.
        if (_handler == nint.Zero)
        {
            EventTypeSpec[] pressed = [new EventTypeSpec { EventClass = KeyboardEventClass, EventKind = HotKeyPressedKind }];
            var status = InstallEventHandler(target,
                (nint)(delegate* unmanaged<nint, nint, nint, int>)&OnHotKey, pressed.Length, pressed,
                nint.Zero, out var handler);
            if (status != NoErr)
            {
                return HotkeyRegistration.Failed($"HotkeyHandlerFehlgeschlagen:{status}");
            }
            _handler = handler;
        }

        var id = new EventHotKeyID { Signature = HotKeySignature, Id = (uint)which };
        var error = RegisterEventHotKey(keyCode, carbonModifiers, id, target, 0, out var hotKey);
        if (error != NoErr)
        {
            // eventHotKeyExistsErr (-9878): somebody else holds the combination.
            return HotkeyRegistration.Failed($"HotkeyBelegt:{error}");
        }

        // Only a registration Carbon accepted gets a slot, so Slots never names a dead hotkey.
        Slots[(uint)which] = new Slot(hotKey, onPressed);
        return HotkeyRegistration.Success;
    }

    public static void Unregister(GlobalHotkey which)
    {
        // An unknown or already removed shortcut is a no-op, so calling this twice is harmless.
        if (!Slots.Remove((uint)which, out var slot))
        {
            return;
        }
        UnregisterEventHotKey(slot.HotKey);
    }

    /// <summary>
    /// Gibt alle Kürzel wieder frei — beim Beenden.
    /// </summary>
    public static void UnregisterAll()
    {
        // Slots is cleared only after every Carbon registration has been released, so no live
        // hotkey loses its tracking entry.
        foreach (var slot in Slots.Values)
        {
            UnregisterEventHotKey(slot.HotKey);
        }
        Slots.Clear();
    }
}
