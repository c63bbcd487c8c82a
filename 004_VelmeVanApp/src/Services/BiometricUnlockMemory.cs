namespace VelmeVan.App.Services;

/// <summary>
/// Welches Konto mit Fingerabdruck oder FaceID genügt, die es zu öffnen.
/// </summary>
/// <remarks>
/// Die Entscheidung liegt in <see cref="BiometricUnlockDecision"/>; hier stehen die Bücher, in denen
/// sie ihre Tatsachen findet. Ohne Abhängigkeit, damit sie als Modultest laufen kann, ohne dass das
/// Bundle ins Gespräch hört.
/// </remarks>
public static class BiometricUnlockMemory {
    /// <summary>Das gemerkte Konto einer Datei, oder <see langword="null"/>.</summary>
    public static BiometricUnlockRecord? For(IReadOnlyList<BiometricUnlockRecord> records, string databasePath) {
        // An empty path never matches, even a record whose path is also empty.
        if (string.IsNullOrEmpty(databasePath)) return null;

        // The first match wins; Remember keeps at most one record per path, ignoring case.
        foreach (var record in records)
            if (string.Equals(record.DatabasePath, databasePath, StringComparison.OrdinalIgnoreCase))
                return record;
        return null;
    }

    /// <summary>
    /// Merkt den Schlüssel einer Datei und vergisst den einer etwaigen Vorgängerin. Es bleibt immer nur
    /// einer: der, der zu dieser Datei gehört.
    /// </summary>
    public static void Remember(List<BiometricUnlockRecord> records, BiometricUnlockRecord record) {
        ArgumentNullException.ThrowIfNull(record);
        // A record without a path is dropped silently, because For could never find it again.
        if (string.IsNullOrEmpty(record.DatabasePath)) return;

        // Removing first keeps one record per path; a Decline therefore replaces an existing
        // enrollment, but its keychain key is not deleted here.
        Forget(records, record.DatabasePath);
        records.Add(record);
    }

    public static void Forget(List<BiometricUnlockRecord> records, string databasePath) {
        if (string.IsNullOrEmpty(databasePath)) return;
        // Case is ignored, so e.g. "Vault.kdbx" and "vault.KDBX" are removed together.
        records.RemoveAll(record => string.Equals(record.DatabasePath, databasePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Merkt, dass eine Datei nie gefragt werden soll. Kein Geheimnis, also nichts in den Schlüsselbund.
    /// </summary>
    public static void Decline(List<BiometricUnlockRecord> records, string databasePath) {
        if (string.IsNullOrEmpty(databasePath)) return;
        Remember(records, new BiometricUnlockRecord {
            DatabasePath = databasePath,
            IsDeclined = true,
            CreatedUtc = DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Kann dieses Konto überhaupt mit dem Durchgang genügen: verschlüsselt, mit Schlüsselbund-Verweis,
    /// und nicht abgebrochen. Die Frage, ob der Durchgang gerade läuft, ist eine andere — sie entscheidet
    /// <see cref="BiometricUnlockDecision"/>, nicht das Buch.
    /// </summary>
    public static bool CanUnlock(BiometricUnlockRecord? record) =>
        record is not null && !record.IsDeclined
        && !string.IsNullOrEmpty(record.SecretKey)
        && !string.IsNullOrEmpty(record.Ciphertext);

    /// <summary>
    /// Die gemerkten Konten, die mit dem Durchgang genügen. Nach Einschreibung sortiert, nicht nach
    /// Pfad: wer zuletzt gerührt hat, ist meist der, den er meint.
    /// </summary>
    public static List<BiometricUnlockRecord> Enrolled(IReadOnlyList<BiometricUnlockRecord> records) {
        var result = new List<BiometricUnlockRecord>();
        foreach (var record in records)
            if (CanUnlock(record)) result.Add(record);

        // Newest first: b is compared with a, so the most recent CreatedUtc comes first.
        result.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
        return result;
    }

}
