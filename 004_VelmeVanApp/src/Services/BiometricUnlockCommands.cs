using Avalonia.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.Secrets;
using FluentIcons.Common;
using KeePassLib.Keys;

namespace VelmeVan.App.Services;

/// <summary>
/// FaceID und Fingerabdruck: Gespräch, Schlüsselbund und Fassung zusammen, damit ein Konto, das
/// ohne Kennwort federt, nicht auch für immer ohne Kennwort arbeiten darf.
/// </summary>
///
/// <remarks>
/// Die technischen Wände (Geheimnishülle, Register, Einschreibung) stehen in
/// <see cref="VelmeVan.Secrets"/> und sind ohne UI prüfbar. Dies hier ist der Schritt darüber: er
/// fragt den Menschen, zeigt eine Bestätigung, und ruft dann erst die Biometrie.
/// </remarks>
public static class BiometricUnlockCommands {
    public enum UnlockOutcome {
        /// <summary>Geöffnet. Die Übergängegebliebene ist die Sache der aufrufenden.</summary>
        Opened,

        /// <summary>Der Durchgang ist nicht hergegangen oder ausgeschlagen: Kennwort.</summary>
        AskForPassword,
    }

    /// <summary>Das eine Schlüsselbund, das die Schlüssel aller Konten hält.</summary>
    static readonly Lazy<ISecretStore> SecretsLazy = new(() => new MacKeychain("VelmeVan Touch ID"));
    /// <summary>
    /// Lazy so the keychain is only created on first read, write or delete of a key, not when the
    /// class loads.
    /// </summary>
    static ISecretStore Secrets => SecretsLazy.Value;

    /// <summary>Lässt den Durchgang rein?</summary>
    public static bool IsAvailable => BiometricGate.Current.IsAvailable;

    /// <summary>Der Name des Durchgangs im aktuellen Gebietsschema.</summary>
    public static string GateName => BiometricGate.Current.DisplayName;

    /// <summary>Kann für diese Datei der Durchgang statt des Kennworts antreten?</summary>
    public static bool IsEnrolledFor(string path) =>
        BiometricUnlockMemory.CanUnlock(BiometricUnlockMemory.For(AppSettingsStore.Current.BiometricUnlocks, path));

    /// <summary>
    /// Öffnet mit dem Durchgang, falls das Konto ihn gemerkt hat. Andernfalls läuft gar keine Frage.
    /// </summary>
    /// <param name="unlock">
    /// Führt das Kennwort aus, das der Durchgang geliefert hat. Wirft es, fällt der Schlüssel zur
    /// Änderung, was die Datenbank nach sich zieht.
    /// </param>
    public static async Task<UnlockOutcome> TryUnlockAsync(Avalonia.Controls.Window owner, string path, Action<string> unlock) {
        var gate = BiometricGate.Current;
        var records = AppSettingsStore.Current.BiometricUnlocks;
        var record = BiometricUnlockMemory.For(records, path);

        switch (BiometricUnlockDecision.Decide(record, IsAvailable, Enrollment(gate))) {

            case BiometricUnlockDecision.Unlock.AskPassword:
                return UnlockOutcome.AskForPassword;

            // Checked before any biometric prompt, so a changed enrollment revokes and informs
            // without asking for a fingerprint that could no longer count.
            case BiometricUnlockDecision.Unlock.Invalidate: {
                // Die Einschreibung hat sich geändert: der Schlüssel ist an das alte Vertrauen gebunden
                // und widerriefe mit Recht, was er eben noch öffnete. Im Stillen Kennwort fragen wäre
                // eine Degradation, die niemand bemerkt hätte.
                Revoke(path);
                await Tell(owner,
                    Strings.Get("BiometrieTitelNichtMehrGultig"),
                    Strings.Format("BiometrieEinschreibungGeandert", GateName));
                return UnlockOutcome.AskForPassword;
            }

            default:
                break;
        }

        // The app and window are brought forward first so the system prompt appears over this
        // window.
        await FocusAsync(owner);
        var result = await gate.AuthenticateAsync(Reason("BiometrieGrundEntsperren", path));
        if (!result.IsSuccess)
            return UnlockOutcome.AskForPassword;   // Abbruch heißt nicht sperren: niemand wird ausgeschlossen

        string? password;
        // The record is not null here: Decide returns UseBiometrics only when CanUnlock(record)
        // holds.
        try { password = Unseal(record!, path); }
        catch (SecretStoreException e) {
            // Der Schlüssel ist da, der Schlüsselbund sagt aber Nein: das ist ein anderer Fehler als ein
            // fehlgeschlagener Durchgang, und er verdient, gesagt zu werden.
            await Tell(owner, Strings.Format("BiometrieTitelNichtGeoffnet", GateName),
                Strings.Format("BiometrieSchlusselbundNichtLesbar", e.Message));
            return UnlockOutcome.AskForPassword;
        }

        // A null password means the stored key is missing, not 32 bytes after decoding, or the
        // envelope does not open for this path; the record cannot be used again, so it is revoked.
        if (password is null) {
            await RevokeAndTell(owner, path, Strings.Get("BiometrieSchlusselFehlt"));
            return UnlockOutcome.AskForPassword;
        }

        // Only a wrong composite key revokes; any other exception leaves the record in place
        // because swapping the secret would not help.
        try {
            unlock(password);
            return UnlockOutcome.Opened;
        } catch (InvalidCompositeKeyException e) {
            // Das Kennwort hat sich geändert, und das Geheimnis wurde nie umgezogen: es öffnet nicht mehr.
            Revoke(path);
            await Tell(owner, Strings.Get("BiometrieTitelNichtMehrGultig"),
                $"{Strings.Get("BiometrieKennwortPasstNicht")} {e.Message}");
            return UnlockOutcome.AskForPassword;
        } catch (Exception e) {
            // Die Datei selbst liest sich nicht: das Geheimnis auszutauschen behebt das nicht.
            await Tell(owner, Strings.Format("BiometrieTitelNichtGeoffnet", GateName),
                Strings.Format("BiometrieDateiNichtLesbar", e.Message));
            return UnlockOutcome.AskForPassword;
        }
    }

    /// <summary>
    /// Fragt einmal, ob der Durchgang gemerkt werden soll, falls er hier noch nichts weiß.
    /// </summary>
    public static async Task OfferIfNewAsync(Avalonia.Controls.Window owner, string path, string password) {
        // An empty path has no record to look up or bind a key to.
        if (string.IsNullOrEmpty(path)) return;
        var records = AppSettingsStore.Current.BiometricUnlocks;
        if (!BiometricUnlockDecision.ShouldOffer(BiometricUnlockMemory.For(records, path), IsAvailable)) return;

        var answer = await new AppDialog {
            Title = Strings.Format("BiometrieTitelEinrichten", GateName),
            Symbol = Symbol.Fingerprint,
            Content = DialogText.Body(Strings.Format("BiometrieFrageEinrichten", Path.GetFileName(path))),
            PrimaryButtonText = Strings.Get("BiometrieEinrichten"),
            SecondaryButtonText = Strings.Get("BiometrieNie"),
            CloseButtonText = Strings.Get("BiometrieNichtJetzt"),
        }.ShowAsync(owner);

        // Only "never" writes a declined record; closing the dialog ("not now") stores nothing, so
        // the offer comes back after the next password unlock.
        if (answer == AppDialogResult.Secondary) {
            BiometricUnlockMemory.Decline(records, path);
            AppSettingsStore.Save();
            return;
        }
        if (answer != AppDialogResult.Primary) return;

        // Der Durchgang loopt sonst doch, noch während der Dialog zugeht.
        await FocusAsync(owner);

        // A fresh random name per enrollment, 32 hex digits without dashes, so each vault gets its
        // own keychain entry.
        var secretKey = Guid.NewGuid().ToString("N");
        var key = QuickUnlockEnvelope.NewKey();
        // The record is written only after the keychain accepted the key, so a saved record never
        // points to a key that was refused.
        if (!await StoreInKeychainAsync(owner, path, secretKey, key)) return;

        BiometricUnlockMemory.Remember(records, new BiometricUnlockRecord {
            DatabasePath = path,
            SecretKey = secretKey,
            Ciphertext = QuickUnlockEnvelope.Seal(password, key, path),
            EnrollmentState = Enrollment(BiometricGate.Current) ?? string.Empty,
            CreatedUtc = DateTime.UtcNow,
        });
        AppSettingsStore.Save();

        await Tell(owner,
            Strings.Format("BiometrieTitelEingerichtet", GateName),
            Strings.Format("BiometrieTextEingerichtet", Path.GetFileName(path), GateName));
    }

    /// <summary>Vergisst nur dieses Konto. Der Schlüssel im Schlüsselbund fällt mit.</summary>
    public static void Revoke(string path) {
        if (string.IsNullOrEmpty(path)) return;
        var records = AppSettingsStore.Current.BiometricUnlocks;
        var record = BiometricUnlockMemory.For(records, path);
        if (record is null) return;

        // The keychain entry goes first, while the record still holds its SecretKey.
        DeleteKey(record);
        BiometricUnlockMemory.Forget(records, path);
        AppSettingsStore.Save();
    }

    /// <summary>Vergisst alle Konten. Beim Abmelden, das keinen Gerätezugriff hinterlässt.</summary>
    public static void RevokeAll() {
        var records = AppSettingsStore.Current.BiometricUnlocks;
        // Keychain failures are swallowed inside DeleteKey, so one failing entry does not stop the
        // list from being cleared.
        foreach (var record in records)
            DeleteKey(record);
        records.Clear();
        AppSettingsStore.Save();
    }

    /// <summary>
    /// Eine Datei wandert um, etwa auf eine Fernbibliothek. Ohne das wäre der Schlüssel verloren, und
    /// <see cref="OfferIfNewAsync"/> fragte von vorn, als gäbe es die Datei nie gegeben.
    /// </summary>
    ///
    /// <remarks>
    /// Umgezogen wird mit dem Schlüssel aus dem Schlüsselbund: er ist der Grund, aus dem die Hülle am
    /// Pfad hängt, und von ihm aus baut sie sich am neuen Pfad neu. Das Geheimnis selbst bleibt an
    /// seinem Platz, und der Haken in den Einstellungen meint dieses Gerät und nicht den Pfad.
    /// </remarks>
    public static void Move(string fromPath, string toPath) {
        if (string.IsNullOrEmpty(fromPath) || string.IsNullOrEmpty(toPath)) return;
        // Paths that differ only in case count as the same file, matching how
        // BiometricUnlockMemory.For looks them up.
        if (string.Equals(fromPath, toPath, StringComparison.OrdinalIgnoreCase)) return;

        var records = AppSettingsStore.Current.BiometricUnlocks;
        var record = BiometricUnlockMemory.For(records, fromPath);
        if (record is null) return;

        // Eine Absage gilt nur für den alten Pfad: sie fällt weg, statt mitzuziehen.
        if (record.IsDeclined) {
            BiometricUnlockMemory.Forget(records, fromPath);
            AppSettingsStore.Save();
            return;
        }

        byte[]? key;
        // A keychain that refuses to answer leaves the record at the old path untouched; only a
        // key that is proven missing or unreadable leads to revocation.
        try { key = ReadKey(record); } catch (Exception e) when (KeychainUnreachable(e)) { return; }

        var password = key is null ? null : QuickUnlockEnvelope.Open(record.Ciphertext, key, fromPath);
        if (password is null) {
            Revoke(fromPath);   // der Schlüssel ist weg: umziehen hieße ihn falsch binden
            return;
        }

        // The envelope is bound to the path, so it is resealed for toPath with the same key; the
        // keychain entry and its name stay as they are.
        record.Ciphertext = QuickUnlockEnvelope.Seal(password, key!, toPath);
        record.DatabasePath = toPath;
        // Forget before Remember, because Remember matches on the new path and would leave the old
        // entry behind.
        BiometricUnlockMemory.Forget(records, fromPath);
        BiometricUnlockMemory.Remember(records, record);
        AppSettingsStore.Save();
    }

    // --- Sicht ---

    static async Task FocusAsync(Window owner) {
        MacApplicationCommands.Activate();
        owner.Activate();
        // 150 ms gives the activation time to settle before the system prompt opens.
        await Task.Delay(150).ConfigureAwait(true);
    }

    static string Reason(string key, string path) => Strings.Format(key, Path.GetFileName(path));

    static string? Unseal(BiometricUnlockRecord record, string path) {
        var key = ReadKey(record);
        return key is null ? null : QuickUnlockEnvelope.Open(record.Ciphertext, key, path);
    }

    /// <summary>Der Schlüssel eines Kontos. Eine ungültige Kodierung zählt als fehlend.</summary>
    static byte[]? ReadKey(BiometricUnlockRecord record) {
        try {
            var encoded = Secrets.Get(record.SecretKey);
            if (string.IsNullOrEmpty(encoded)) return null;

            var bytes = Convert.FromBase64String(encoded);
            // Only a 32-byte key is accepted; any other length counts as missing, so the record is
            // later revoked instead of failing on open.
            return bytes.Length == 32 ? bytes : null;
        } catch (FormatException) {
            return null;
        }
    }

    static void DeleteKey(BiometricUnlockRecord record) {
        if (string.IsNullOrEmpty(record.SecretKey)) return;
        // A failed delete is ignored so that Revoke and RevokeAll still clear the records.
        try { Secrets.Delete(record.SecretKey); } catch (Exception e) when (KeychainUnreachable(e)) { }
    }

    /// <summary>
    /// Der Schlüsselbund sagt Nein, oder es gibt ihn gar nicht: außerhalb von macOS fehlen seine
    /// Bibliotheken (ein Eintrag aus einer vom Mac kopierten Einstellung).
    /// </summary>
    static bool KeychainUnreachable(Exception e) =>
        e is SecretStoreException or DllNotFoundException or EntryPointNotFoundException or TypeInitializationException;

    /// <summary>
    /// Legt den Schlüssel an, nachdem der Durchgang zugestimmt hat.
    /// </summary>
    static async Task<bool> StoreInKeychainAsync(Window owner, string path, string secretKey, byte[] key) {
        var title = Strings.Format("BiometrieTitelEinrichten", GateName);
        var proof = await BiometricGate.Current.AuthenticateAsync(Reason("BiometrieGrundEinrichten", path));
        if (!proof.IsSuccess) {
            // Cancelling is the user's choice and gets no error dialog; any other failure is
            // shown.
            if (proof.Outcome != BiometricOutcome.Cancelled)
                await Tell(owner, title, proof.Message ?? Strings.Get("BiometrieNichtEingerichtet"));
            return false;
        }

        try {
            Secrets.Set(secretKey, Convert.ToBase64String(key));
            return true;
        } catch (SecretStoreException e) {
            await Tell(owner, title, $"{Strings.Get("BiometrieSchlusselbundVerweigert")} {e.Message}");
            return false;
        }
    }

    /// <summary>Widerruft und sagt, warum — sonst geht die Tür einfach nicht mehr auf, und niemand weiß wieso.</summary>
    static async Task RevokeAndTell(Window owner, string path, string message) {
        Revoke(path);
        await Tell(owner, Strings.Get("BiometrieTitelNichtMehrGultig"), message);
    }

    /// <summary>Die Einschreibung des Geräts als Text, oder nichts, wenn es keine gibt.</summary>
    static string? Enrollment(IBiometricGate gate) {
        var state = gate.EnrollmentState;
        // Base64 so the enrollment can be stored and compared as text (Ordinal in Decide).
        return state is null ? null : Convert.ToBase64String(state);
    }

    static async Task Tell(Window owner, string title, string message) =>
        await new AppDialog {
            Title = title,
            Symbol = Symbol.Fingerprint,
            Content = DialogText.Body(message),
            CloseButtonText = Strings.Get("OK"),
        }.ShowAsync(owner);
}
