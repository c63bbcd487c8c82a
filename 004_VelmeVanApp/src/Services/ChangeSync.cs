namespace VelmeVan.App.Services;

/// <summary>
/// Die Entscheidung, die der Abgleich nach deiner ersten Zeile trifft — aus derselben Reihe wie
/// <see cref="BackupRetention"/> und <see cref="AutoLockTimer"/>, deshalb kein AppKit und kein
/// Zeitgeber im Beweis: ein falsches <c>Sende später</c> übersieht die andere Seite, und ein falsches
/// <c>Sende</c> wirft die eigene Arbeit weg.
/// </summary>
public static class ChangeSync {
    /// <summary>
    /// Wie lange die Oberfläche nach dem letzten Buchstaben stillsteht, bevor der Abgleich losläuft.
    /// </summary>
    /// <remarks>
    /// Ein Wert, kein Fernschalter, und darum hier und kein <c>AppSettings</c>-Eintrag: der Nutzen
    /// liegt im Tempo, das niemand gewählt hat, und eine Einstellung wäre bloß ein weiterer Haken.
    /// Zwei Sekunden sind ein angehaltenes Atemholen — kurz genug, dass das Gegenüber noch „eben erst“
    /// spürt, und lang genug, dass ein Satz nicht bei jedem Zeichen von vorn beginnt.
    /// </remarks>
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Richtet ein Lauf seinen Zeitgeber ein? Nur verbunden <em>und</em> nur wenn der Nutzer das
    /// Sichern einschaltet — was er nicht will, gibt es nicht her.
    /// </summary>
    public static bool ShouldSchedule(bool isLinked, bool syncAfterSave) => isLinked && syncAfterSave;

    /// <summary>
    /// Was darf der Zeitgeber gerade tun? <c>aDialogIsOpen</c> ist die stärkste Antwort: ein offener
    /// Abfragedialog behandelt den Abgleich als Ablehnung und <em>verwirft die Datei</em>, und der eine
    /// Knopf des Sicherungsdialogs schließt zugleich die Datenbank — ein stiller Durchlauf darunter
    /// verliert den Schlüssel auf den nicht gespeicherten Wandel.
    /// </summary>
    public static ChangeSyncAction Decide(bool isDirty, bool aDialogIsOpen, bool isSyncing) {
        // With nothing unsaved there is nothing to sync, even if a dialog is open or a sync is
        // running.
        if (!isDirty) return ChangeSyncAction.Nothing;

        // Ein offener Dialog und ein schon laufender Abgleich schlagen beide. Der eine berührt die
        // Datenbank nicht, weil eine Abfrage, ein Konflikt oder der Kennwortdialog den Nutzer sonst
        // mitten hineinziehen; der andere, weil zwei Durchläufe von demselben Stand aus dieselbe
        // Zusammenführung zweimal ausspielen. Hier dann nichts tun und später wieder fragen.
        if (aDialogIsOpen || isSyncing) return ChangeSyncAction.WaitLonger;

        // Only reached when there are changes, no dialog is open and no sync is running.
        return ChangeSyncAction.SaveAndSync;
    }
}
