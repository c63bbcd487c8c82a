using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>
/// Absturz- und Ausnahmeprotokoll unter %LOCALAPPDATA%\VelmeVan\crash.log.
/// Unbehandelte Ausnahmen werden mit Anlass und Zeitpunkt hierher geschrieben.
/// </summary>
public static class CrashLog
{
    public static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "VelmeVan", "crash.log");

    private static bool _installed;

    /// <summary>
    /// Hängt die Protokollierung unbehandelter Ausnahmen des Prozesses und unbeobachteter Aufgaben an.
    /// Für die Oberfläche gehört der Schreiber nach dem Start an den Dispatcher.
    /// </summary>
    public static void Install()
    {
        // Guards against attaching the handlers twice, which would write every exception twice.
        if (_installed) return;
        _installed = true;

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("Unbehandelt (Prozess endet)", e.ExceptionObject as Exception);

        // Eine unbeobachtete Aufgabe meldet sich erst beim Garbage Collector:
        // fast immer ein vergessenes await.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("Unbeobachtete Aufgabe", e.Exception);
            // Marks the exception as observed, so the runtime's own escalation policy for it is
            // not applied.
            e.SetObserved();
        };
    }

    /// <summary>
    /// Fängt unbehandelte Ausnahmen auf dem Oberflächen-Thread (Dispatcher.UIThread) ab:
    /// schreibt in das Protokoll und zeigt am Rand eine Meldung.
    /// Der Prozess bleibt am Leben.
    /// </summary>
    public static void InstallDispatcherHook()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Write("Oberfläche", e.Exception);
            // Handled keeps the dispatcher from rethrowing, so the app stays open after an error
            // on the UI thread.
            e.Handled = true;
            StatusMessage.Instance.ShowError(Strings.Format("FehlerProtokolliert", Path));
        };
    }

    /// <summary>Schreibt einen Eintrag; ab einem Mebibyte wird das Protokoll nach crash.log.1 verschoben.</summary>
    public static void Write(string anlass, Exception? ex) => WriteTo(Path, anlass, ex);

    public static void WriteTo(string pfad, string anlass, Exception? ex)
    {
        try
        {
            // The folder may not exist on first use; CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pfad)!);
            var info = new FileInfo(pfad);
            // Rotation keeps at most about two mebibytes: the current file plus one previous file,
            // which is overwritten on each rotation.
            if (info.Exists && info.Length > 1_048_576)
                File.Move(pfad, pfad + ".1", overwrite: true);
            File.AppendAllText(pfad, Eintrag(anlass, ex));
        }
        catch
        {
            // Das Protokoll darf nie selbst zum Absturzgrund werden.
        }
    }

    public static string Eintrag(string anlass, Exception? ex)
    {
        // Local time, not UTC, so entries match the user's clock.
        string kopf =
            $"--- {DateTime.Now:yyyy-MM-dd HH:mm:ss} | {anlass} | VelmeVan {AppVersion.Current} ---\n";
        // The trailing blank line separates entries in the appended file.
        return kopf + (ex?.ToString() ?? "(keine Ausnahme)") + "\n" + "\n";
    }
}
