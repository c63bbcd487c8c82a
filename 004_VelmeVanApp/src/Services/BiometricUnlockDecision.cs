using VelmeVan.Secrets;

namespace VelmeVan.App.Services;

/// <summary>
/// Was geschieht, wenn jemand eine Datei öffnet, und was nach einem Durchgang geht?
/// </summary>
/// <remarks>
/// Das ist die eine Stelle, die zu wissen braucht, welche Kombination heißt: Durchgang erfragen.
/// Alles andere ist Zusammenbau, und hätte sie es, fiele der Rest an jeder Stelle anders aus.
/// </remarks>
public static class BiometricUnlockDecision {
    public enum Unlock {
        /// <summary>Kennwort fragen.</summary>
        AskPassword,

        /// <summary>Der Durchgang antritt, kein Dialog geht auf.</summary>
        UseBiometrics,

        /// <summary>
        /// Gemerkt, aber das Gerät ist nicht mehr das gemerkte: die Einschreibung des Betriebssystems
        /// hat sich geändert — jemand hat einen Finger hinzugefügt oder einen entfernt. Der Schlüssel
        /// ist an die alte Einschreibung gebunden und widerriefe mit Recht, was er eben noch öffnete.
        /// </summary>
        Invalidate,
    }

    public static Unlock Decide(BiometricUnlockRecord? record, bool gateAvailable, string? currentEnrollment) {
        // Declined records and records without a key reference or ciphertext never lead to a
        // prompt.
        if (!BiometricUnlockMemory.CanUnlock(record)) return Unlock.AskPassword;

        if (!gateAvailable) return Unlock.AskPassword;   // kein Durchgang, keine Beschränkung

        // Lässt sich das Betriebssystem gar nicht einschreiben, gibt es nichts, wogegen sich der Schlüssel
        // binden könnte.
        if (string.IsNullOrEmpty(currentEnrollment)) return Unlock.AskPassword;

        // Gemerkt ohne Einschreibung: es gibt nichts, womit sich die aktuelle vergleichen ließe.
        if (string.IsNullOrEmpty(record!.EnrollmentState)) return Unlock.AskPassword;

        // Any difference, even a single byte in the base64 text, counts as a changed enrollment.
        if (!string.Equals(record.EnrollmentState, currentEnrollment, StringComparison.Ordinal))
            return Unlock.Invalidate;

        return Unlock.UseBiometrics;
    }

    /// <summary>
    /// Wird nach einem erfolgreichen Kennwort-Öffnen eine Frage aufgemacht?
    /// </summary>
    /// <remarks>Nur nach dem Kennwort. Nach einem Durchgang wäre die Frage der Grund und der Beleg zugleich.</remarks>
    public static bool ShouldOffer(BiometricUnlockRecord? record, bool gateAvailable) =>
        gateAvailable && record is null;
}
