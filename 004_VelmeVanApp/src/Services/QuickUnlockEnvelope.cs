using System;
using System.Security.Cryptography;
using System.Text;

namespace VelmeVan.App.Services;

/// <summary>
/// Umschlag aus AES-256-GCM für das Hauptpasswort des Schnellentsperrens.
///
/// Aufbau: Nonce (12 Byte), Tag (16 Byte), danach der verschlüsselte Text — als
/// Base64. Der Datenbankpfad (kleingeschrieben) ist als Zusatzdaten gebunden: ein
/// Umschlag einer anderen Datenbank lässt sich nicht öffnen.
/// Jede Inkonsistenz (falscher Schlüssel, fremder Pfad, zerstörter Text) ergibt <c>null</c>.
/// </summary>
public static class QuickUnlockEnvelope
{
    /// <summary>Frischer 256-Bit-Schlüssel.</summary>
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Hauptpasswort unter <paramref name="key"/> versiegeln und als Base64
    /// (Nonce, Tag, verschlüsselter Text) zurückgeben.
    /// </summary>
    public static string Seal(string password, byte[] key, string databasePath)
    {
        ArgumentNullException.ThrowIfNull(password);
        RequireKey(key);

        byte[] plain = Encoding.UTF8.GetBytes(password);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        // GCM adds no padding, so the ciphertext is exactly as long as the UTF-8 plaintext.
        byte[] cipher = new byte[plain.Length];

        using (var aes = new AesGcm(key, tagSizeInBytes: 16))
            aes.Encrypt(nonce, plain, cipher, tag, Aad(databasePath));
        // The plaintext bytes are wiped once encryption is done; the password string itself stays
        // in managed memory.
        CryptographicOperations.ZeroMemory(plain);

        // Layout: bytes 0–11 nonce, 12–27 tag, 28 onward ciphertext; a 5-byte password gives 33
        // bytes.
        byte[] blob = new byte[12 + 16 + cipher.Length];
        nonce.CopyTo(blob, 0);
        tag.CopyTo(blob, 12);
        cipher.CopyTo(blob, 12 + 16);
        return Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Hauptpasswort öffnen. Gibt <c>null</c> zurück, wenn:
    /// <list type="bullet">
    /// <item><paramref name="sealedBase64"/> leer ist;</item>
    /// <item>der Schlüssel fehlt oder nicht 32 Byte lang ist;</item>
    /// <item>die Prüfung scheitert (anderer Schlüssel, anderer <paramref name="databasePath"/>, zerstörter Text);</item>
    /// <item>der Inhalt kein Base64 oder zu kurz ist.</item>
    /// </list>
    /// </summary>
    public static string? Open(string? sealedBase64, byte[] key, string? databasePath)
    {
        if (string.IsNullOrEmpty(sealedBase64)) return null;
        if (key == null || key.Length != 32) return null;

        byte[] blob;
        try { blob = Convert.FromBase64String(sealedBase64); }
        catch (FormatException) { return null; }
        // 28 bytes is nonce plus tag alone, which is still valid for an empty password.
        if (blob.Length < 28) return null;

        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(12, 16);
        var cipher = blob.AsSpan(12 + 16);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, tagSizeInBytes: 16);
            aes.Decrypt(nonce, cipher, tag, plain, Aad(databasePath));
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null; // falscher Schlüssel / zerstörter Text / fremder Pfad
        }
        finally
        {
            // Runs after GetString has copied the text, so the returned string is unaffected.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Zusatzdaten: der Datenbankpfad in Kleinschreibung, ohne Pfad "".</summary>
    private static byte[] Aad(string? databasePath) => Encoding.UTF8.GetBytes((databasePath ?? string.Empty).ToLowerInvariant());

    private static void RequireKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != 32) throw new ArgumentException($"Der Umschlüssel muss {32} Byte lang sein.", nameof(key));
    }
}
