using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>Was die Suche ergeben hat — ein Fehlschlag ist ein Ergebnis, keine Ausnahme.</summary>
public enum UpdateOutcome
{
    UpToDate,
    Available,
    Skipped,
    Failed
}

public sealed record UpdateDecision(
    UpdateOutcome Outcome,
    UpdateVersion Version,
    UpdateManifest? Manifest,
    UpdatePackage? Package,
    string Message)
{
    public static UpdateDecision UpToDate(UpdateVersion current) =>
        new(UpdateOutcome.UpToDate, current, null, null, string.Empty);

    /// <summary>
    /// A failed decision carries the default version, so its Version must not be shown or stored.
    /// </summary>
    public static UpdateDecision Failed(string message) =>
        new(UpdateOutcome.Failed, default, null, null, message);

    /// <summary>
    /// A decision counts as actionable only when an update is available and the manifest supplies a
    /// package for this platform.
    /// </summary>
    public bool IsActionable => Outcome == UpdateOutcome.Available && Package is not null;
}

/// <summary>
/// Die reine Entscheidung hinter einer Aktualisierungs-Prüfung — ohne Zugriff auf Einstellungen,
/// Netzwerk oder Benutzeroberfläche, und deshalb im Ganzen testbar.
/// </summary>
public static class UpdateCheck
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(24);

    /// <summary>Ob der Start eine Prüfung auslöst. Die manuelle Prüfung umgeht dies vollständig.</summary>
    public static bool ShouldCheckOnStartup(bool enabled, DateTime lastCheckUtc, DateTime nowUtc, TimeSpan interval)
    {
        if (!enabled)
        {
            return false;
        }

        // A default timestamp means no check has been recorded yet, so the first start always
        // checks.
        if (lastCheckUtc == default)
        {
            return true;
        }

        // Eine Zeitangabe aus der Zukunft (Systemuhr zurückgestellt) verschöbe die Prüfung
        // unbegrenzt — dann gilt der Zeitabstand als verbraucht.
        if (lastCheckUtc > nowUtc)
        {
            return true;
        }

        // With the 24-hour default, a last check 23 hours ago gives false and one 25 hours ago
        // gives true.
        return nowUtc - lastCheckUtc >= interval;
    }

    public static UpdateDecision Decide(UpdateVersion current, UpdateManifest manifest, string skippedVersion,
        bool honourSkip, string rid)
    {
        UpdateVersion offered = manifest.ParsedVersion;
        // An offered version equal to or lower than the current one is reported as up to date, so
        // a server holding an older manifest never triggers a downgrade.
        if (offered <= current)
        {
            return UpdateDecision.UpToDate(current);
        }

        // A skip applies only to exactly the skipped version; a newer release is offered again. An
        // unparsable skip value never matches.
        bool skipped = honourSkip
                       && UpdateVersion.TryParse(skippedVersion, out var wanted)
                       && wanted == offered;
        if (skipped)
        {
            return new UpdateDecision(UpdateOutcome.Skipped, offered, manifest, null, string.Empty);
        }

        UpdatePackage? package = manifest.Find(rid);
        // A newer version without a package for this runtime identifier counts as a failure rather
        // than as up to date.
        return package is null
            ? UpdateDecision.Failed(Strings.Format("FehlerUpdateKeinPaket", rid))
            : new UpdateDecision(UpdateOutcome.Available, offered, manifest, package, string.Empty);
    }
}
