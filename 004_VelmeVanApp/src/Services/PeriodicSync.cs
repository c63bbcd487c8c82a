namespace VelmeVan.App.Services;

/// <summary>
/// Tickrechnung des regelmäßigen Abgleichs, ohne Uhr und ohne Programm: der
/// Aufrufer liefert Zeitpunkt, Grenze und Lage.
/// </summary>
public static class PeriodicSync
{
    /// <summary>
    /// Zeitgeber-Tick.
    /// </summary>
    public static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Begrenzt den Abstand auf 1 bis 1440 Minuten.
    /// </summary>
    public static int ClampMinutes(int minutes) => Math.Clamp(minutes, 1, 1440);

    /// <summary>
    /// Fällig, wenn seit dem letzten Versuch die Grenze verstrichen ist, wenn
    /// es noch keinen Versuch gab oder wenn die Uhr vor den letzten Versuch
    /// zurückgegangen ist.
    /// </summary>
    public static bool IsDue(bool enabled, int intervalMinutes, DateTime lastAttemptUtc, DateTime nowUtc)
    {
        if (!enabled)
        {
            return false;
        }

        // An unset timestamp (DateTime default) counts as never attempted.
        if (lastAttemptUtc == default)
        {
            return true;
        }

        // If the clock has gone back, the elapsed time would be negative and would never reach the
        // interval, so syncing is due at once.
        if (nowUtc < lastAttemptUtc)
        {
            return true;
        }

        // With an interval of 0, ClampMinutes raises it to 1 minute. With a 30-second heartbeat, a
        // due time is noticed up to 30 seconds late.
        return nowUtc - lastAttemptUtc >= TimeSpan.FromMinutes(ClampMinutes(intervalMinutes));
    }

    /// <summary>
    /// Versucht wird nur, wenn verknüpft, aufgeschlossen, kein Dialog offen
    /// und kein Lauf im Gang ist.
    /// </summary>
    public static bool CanSync(bool isLinked, bool isLocked, bool aDialogIsOpen, bool alreadyRunning) =>
        isLinked && !isLocked && !aDialogIsOpen && !alreadyRunning;
}
