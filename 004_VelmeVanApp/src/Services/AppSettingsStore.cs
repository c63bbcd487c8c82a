using System.Text.Json;

namespace VelmeVan.App.Services;

/// <summary>
/// Die Einstellungen der App. Sie liegen getrennt von den Datenbanken im Programm
/// ordner unter ~/Library/Application Support/VelmeVan/settings.json, denn sie gehören
/// zum Anwender, nicht zu einer einzelnen Datei.
/// </summary>
public static partial class AppSettingsStore
{
    // Nach dem Umzug von PasswordManager zu VelmeVan wird die alte Datei gelesen, falls
    // die neue noch fehlt. Geschrieben wird nur der neue Ort.
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "VelmeVan", "settings.json");

    private static readonly string LegacySettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PasswordManager", "settings.json");

    // Einmal geladen, danach aus dem Speicher.
    private static readonly Lazy<AppSettings> Cached =
        new(LoadFromDisk, LazyThreadSafetyMode.ExecutionAndPublication);

    // Serialisiert gleichzeitige Aufrufe von Save().
    private static readonly object SaveLock = new();

    /// <summary>
    /// Der serialisierte Stand beim letzten Laden oder Speichern. Vergleichsbasis fuer
    /// Save(): Nur was die Sitzung seither geaendert hat, wird in die Datei uebernommen.
    /// </summary>
    private static string _baseline = string.Empty;

    // Eine nicht lesbare Einstellungsdatei (z. B. ohne Zugriffsrechte) darf die App nicht
    // am Start hindern. Danach schreibt die Sitzung nichts zurück, damit eine vorhandene
    // Datei nicht überschrieben wird.
    private static bool _writeBlocked;

    public static AppSettings Current => Cached.Value;

    private static AppSettings LoadFromDisk()
    {
        var settings = ReadFromDisk();
        // The baseline must be taken from what was actually loaded; Save() treats every difference
        // from it as a change made in this session.
        _baseline = Serialize(settings);
        return settings;
    }

    private static AppSettings ReadFromDisk()
    {
        try
        {
            // The new location wins whenever it exists, so the legacy file is only ever read,
            // never updated.
            var path = File.Exists(SettingsPath) ? SettingsPath
                : File.Exists(LegacySettingsPath) ? LegacySettingsPath
                : null;
            if (path is null) return new AppSettings();

            // A JSON literal null deserializes to null and falls back to defaults instead of
            // failing.
            return JsonSerializer.Deserialize(ReadWithRetry(path), AppSettingsJsonContext.Default.AppSettings)
                   ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // nicht lesbare Datei (gesperrt, Zugriffsrechte): nie durch Vorgaben überschreiben.
            _writeBlocked = true;
            CrashLog.Write("Einstellungen nicht lesbar - diese Sitzung speichert keine", ex);
            return new AppSettings();
        }
        catch (Exception ex)
        {
            // beschädigte Einstellungen dürfen die App nicht am Start hindern
            CrashLog.Write("Einstellungen beschädigt - Vorgaben verwendet", ex);
            // Corrupt content does not set _writeBlocked, so the next Save() replaces the damaged
            // file.
            return new AppSettings();
        }
    }

    /// <summary>
    /// Schreibt nur, was sich seit dem letzten Laden oder Speichern geaendert hat,
    /// zusammengefuehrt mit dem aktuellen Stand der Datei.
    /// </summary>
    public static void Save()
    {
        lock (SaveLock)
        {
            // Checked inside the lock so a blocked session never writes, even when several saves
            // race.
            if (_writeBlocked) return;

            try
            {
                var directory = Path.GetDirectoryName(SettingsPath);
                if (directory is not null) Directory.CreateDirectory(directory);
                // Current forces the lazy load first, so _baseline is already set before it is
                // compared.
                var current = Serialize(Current);

                // Den aktuellen Stand der Datei lesen, damit Aenderungen von aussen erhalten bleiben.
                var onDisk = ReadRaw();
                // An existing but unreadable file means the merge would lose outside edits, so
                // this save is skipped and the baseline stays old.
                if (onDisk is null && File.Exists(SettingsPath))
                {
                    // existiert, ist aber unlesbar - nicht blind überschreiben
                    return;
                }
                // Merge gets the disk text, the last known state and the session state, so only
                // session changes overwrite the file.
                AtomicFile.Write(SettingsPath,
                    SettingsMerge.Merge(onDisk, _baseline, current));
                // Moved only after a successful write; a failed write leaves the changes pending
                // for the next Save().
                _baseline = current;
            }
            catch { }  // nicht speicherbar startet die App trotzdem
        }
    }

    /// <summary>
    /// Die Datei so, wie sie gerade auf der Platte liegt, null, wenn es sie nicht gibt
    /// oder sie nicht lesbar ist.
    /// </summary>
    private static string? ReadRaw()
    {
        try { return File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Die Datei lesen; hält ein anderer Prozess sie gerade gesperrt, kurz erneut versuchen.
    /// Bleibt sie gesperrt oder fehlen die Rechte, geht die Ausnahme an den Aufrufer.
    /// </summary>
    private static string ReadWithRetry(string path)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { return File.ReadAllText(path); }
            catch (IOException) when (attempt < 3 && File.Exists(path)) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Einstellungen als JSON Text, Grundlage des Vergleichs in <see cref="Save"/>.
    /// </summary>
    private static string Serialize(AppSettings settings) =>
        JsonSerializer.Serialize(settings, AppSettingsJsonContext.Default.AppSettings);
}
