using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using VelmeVan.App.Localisation;
using Avalonia.Controls;

namespace VelmeVan.App.Services;

/// <summary>
/// Kopiert Werte in die Zwischenablage und löscht sie nach einem konfigurierbaren Timeout automatisch wieder.
/// </summary>
public static class ClipboardTimeoutHelper
{
    /// <summary>
    /// Cancelling this source ends the wait of an earlier copy, so only the most recent copy is
    /// ever cleared by its own timer.
    /// </summary>
    private static CancellationTokenSource? _clearCts;

    // Zuletzt kopierter Wert (mit Quelle), solange der Löschtimer läuft: so geht ein zugesagtes
    // Freigeben beim Sperren und beim Beenden nicht verloren.
    private static (IClipboard Clipboard, string Value)? _pending;

    // Plattformformate, mit denen ein kopiertes Element als verborgenes Geheimnis markiert werden kann.
    private static readonly DataFormat<byte[]> WinExcludeFromMonitor =
        DataFormat.CreateBytesPlatformFormat("ExcludeClipboardContentFromMonitorProcessing");
    /// <summary>
    /// Declared alongside the concealed marker but not attached to the copied item in this class.
    /// </summary>
    private static readonly DataFormat<byte[]> WinCanIncludeInHistory =
        DataFormat.CreateBytesPlatformFormat("CanIncludeInClipboardHistory");
    private static readonly DataFormat<byte[]> WinCanUploadToCloud =
        DataFormat.CreateBytesPlatformFormat("CanUploadToCloudClipboard");
    private static readonly DataFormat<byte[]> MacConcealed =
        DataFormat.CreateBytesPlatformFormat("org.nspasteboard.ConcealedType");

    /// <param name="label">Kurzname des Felds für die Rückmeldung, z. B. "Benutzername".</param>
    private static string Field(string? label) => label ?? Strings.Get("FeldWert");

    /// <summary>Kopiert den Wert in die Zwischenablage und löscht ihn nach Ablauf des konfigurierten Timeouts (Menü „Tools" → Einstellungen), sofern eine automatische Leerung aktiviert ist.</summary>
    public static async Task CopyWithTimeout(TopLevel topLevel, string value, string? label = null)
    {
        if (string.IsNullOrEmpty(value))
        {
            StatusMessage.Instance.ShowError(Strings.Format("StatusNichtsZuKopieren", Field(label)));
            return;
        }

        IClipboard? clipboard = topLevel.Clipboard;
        if (clipboard is null)
        {
            StatusMessage.Instance.ShowError(Strings.Get("StatusZwischenablageNichtVerfugbar"));
            return;
        }

        try
        {
            await SetConcealedTextAsync(clipboard, value);
        }
        catch (Exception ex)
        {
            StatusMessage.Instance.ShowError(Strings.Format("StatusKonnteNichtKopiertWerden", Field(label), ex.Message));
            return;
        }

        // Any earlier countdown is cancelled before the settings are read, so turning auto-clear
        // off also stops a running timer.
        _clearCts?.Cancel();

        AppSettings settings = AppSettingsStore.Current;
        if (!settings.IsClipboardClearEnabled)
        {
            _clearCts = null;
            StatusMessage.Instance.ShowSuccess(Strings.Format("StatusKopiert", Field(label)));
            return;
        }

        CancellationTokenSource cts = new CancellationTokenSource();
        _clearCts = cts;
        // Recorded before the delay starts so that locking or exiting during the countdown can
        // still clear the value.
        _pending = (clipboard, value);

        // A setting of zero or less still waits one second, so the value is never cleared at the
        // very moment it is copied.
        int sekunden = Math.Max(1, settings.ClipboardClearSeconds);

        StatusMessage.Instance.ShowCountdown(Strings.Format("StatusKopiert", Field(label)), sekunden);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(sekunden), cts.Token);
        }
        catch (TaskCanceledException)
        {
            // Ersetzt durch ein neueres Kopieren, der Zwischenablage-Besitz liegt dort
            return;
        }

        // A later copy can replace this source after the delay has already finished; the reference
        // check keeps a stale copy from clearing or hiding a newer one.
        if (_clearCts != cts)
            return; // inzwischen ersetzt

        StatusMessage.Instance.Clear();
        _pending = null;

        // Nur löschen, wenn unser Inhalt noch unverändert ist.
        string? current = await clipboard.TryGetTextAsync();
        // The user may have copied something else in the meantime; the clipboard is only cleared
        // while it still holds exactly the value copied here.
        if (current == value)
            await clipboard.ClearAsync();
    }

    /// <summary>
    /// Leert die Zwischenablage sofort, falls noch unser noch wartender Wert darin steht:
    /// vor dem Sperren und vor dem Beenden.
    /// </summary>
    public static async Task ClearPendingNowAsync()
    {
        if (_pending is not { } pending)
            return;

        // Cleared first, so a second call during the await below finds nothing pending and returns
        // at once.
        _pending = null;
        _clearCts?.Cancel();
        _clearCts = null;
        StatusMessage.Instance.Clear();

        try
        {
            string? current = await pending.Clipboard.TryGetTextAsync();
            if (current == pending.Value)
                await pending.Clipboard.ClearAsync();
        }
        catch (Exception ex)
        {
            // Die Zwischenablage des Systems kann die Leerung abweisen: lieber ins Protokoll schreiben.
            CrashLog.Write("Zwischenablage beim Sperren/Beenden nicht geleert", ex);
        }
    }

    /// <summary>Schreibt den Wert als Text und markiert ihn unter macOS als vertraulich.</summary>
    private static async Task SetConcealedTextAsync(IClipboard clipboard, string value)
    {
        var item = DataTransferItem.CreateText(value);
        // The empty byte array marks the item as concealed; only the presence of the format
        // matters, not its content.
        item.Set(MacConcealed, Array.Empty<byte>());

        var data = new DataTransfer();
        data.Add(item);

        try
        {
            await clipboard.SetDataAsync(data);
        }
        catch (Exception ex)
        {
            // Wird die Markierung abgelehnt, lieber den Text allein festhalten als gar nichts zu kopieren.
            CrashLog.Write("Zwischenablage-Marker abgelehnt, nur Text kopiert", ex);
            await clipboard.SetTextAsync(value);
        }
    }
}
