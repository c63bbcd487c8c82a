using System;
using System.Runtime.InteropServices;

namespace VelmeVan.App.Services;

/// <summary>
/// macOS-Eingabesperre — schließt aus, daß eine <b>andere Anwendung</b> mitliest, was
/// VelmeVan eintippt. Solange "EnableSecureEventInput" gilt, bekommen fremde
/// Programme die Tastaturereignisse nicht zu sehen.
/// </summary>
public static class MacSecureInput
{
    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int EnableSecureEventInput();

    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    private static extern int DisableSecureEventInput();

    /// <summary>
    /// Schaltet die Eingabesperre ein. Liefert <c>false</c>, wenn das nicht gelang.
    /// </summary>
    public static bool Enable()
    {
        try
        {
            // Anything other than zero counts as failure, so callers can fall back to not
            // shielding input.
            return EnableSecureEventInput() == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            CrashLog.Write("EnableSecureEventInput nicht verfügbar", ex);
            return false;
        }
    }

    public static void Disable()
    {
        try
        {
            // A failed disable is only recorded; the caller cannot do anything useful about it.
            var err = DisableSecureEventInput();
            if (err != 0)
            {
                // Vermerken, kein Abbruch.
                FlyoutFocusLog.Write($"DisableSecureEventInput meldet {err}");
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            CrashLog.Write("DisableSecureEventInput nicht verfügbar", ex);
        }
    }
}
