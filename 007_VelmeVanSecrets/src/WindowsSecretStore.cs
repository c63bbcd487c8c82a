/*
 * Stores string secrets in a single JSON object file, with each value encrypted by DPAPI for the
 * current Windows user and bound to its key through extra entropy. Every public call takes the
 * same lock and re-reads the whole file, and Set and Delete then rewrite the whole file through a
 * temp file that is moved over the target. Get base64-decodes and decrypts a value, while Set
 * encrypts and base64-encodes it. Read, parse, write and DPAPI errors surface as
 * SecretStoreException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace VelmeVan.Secrets;

/// <summary>
/// Secret-Store in einer JSON-Datei; jeder Wert ist per DPAPI im Kontext des
/// Windows-Benutzers versiegelt.
/// </summary>
public sealed class WindowsSecretStore : ISecretStore
{
    private readonly string _path;
    /// <summary>
    /// This lock serializes read-modify-write cycles within this instance only; other instances or
    /// processes using the same file are not coordinated.
    /// </summary>
    private readonly object _gate = new();

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DataBlob dataIn, string description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DataBlob dataIn, nint description, ref DataBlob entropy,
        nint reserved, nint prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    /// <summary>
    /// Mirrors the native DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    public WindowsSecretStore(string path) => _path = path;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelmeVan", "secrets.dat");

    public bool IsPersistent => true;

    public string DisplayName => "Windows-Benutzerkonto (DPAPI)";

    // --- ISecretStore ---

    public string? Get(string key)
    {
        Require(key);
        lock (_gate)
        {
            // A missing key returns null, while a stored value that is not valid base64 is an
            // error that names the entry.
            if (!ReadAll().TryGetValue(key, out var sealed_)) return null;
            byte[] cipher;
            try { cipher = Convert.FromBase64String(sealed_); }
            catch (FormatException) { throw new SecretStoreException($"Der Eintrag „{key}“ in {_path} ist beschädigt.", 0); }
            // A failed decryption throws from Transform, and the plaintext is decoded as UTF-8,
            // matching the encoding used in Set.
            return Encoding.UTF8.GetString(Unprotect(cipher, Entropy(key)));
        }
    }

    public void Set(string key, string value)
    {
        Require(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            var all = ReadAll();
            // The whole map is rewritten even when only one entry changes.
            all[key] = Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(value), Entropy(key)));
            WriteAll(all);
        }
    }

    public void Delete(string key)
    {
        Require(key);
        lock (_gate)
        {
            var all = ReadAll();
            // Removing an absent key leaves the file untouched, so Delete on a missing store never
            // creates the file.
            if (all.Remove(key)) WriteAll(all);
        }
    }

    // --- intern ---

    private static void Require(string key) => ArgumentException.ThrowIfNullOrEmpty(key);

    /// <summary>Die Entropie bindet den Blob an seinen Schlüssel: derselbe Wert unter der falschen
    /// ID is nicht mehr lesbar, ein Austausch in der Datei fällt auf.</summary>
    private static byte[] Entropy(string key) => Encoding.UTF8.GetBytes("VelmeVan:" + key);

    /// <summary>Liest die Datei; fehlt sie, ist der Store leer. Eine vorhandene aber kaputte Datei
    /// is ein Fehler, kein leerer Store - sonst gingen die Geheimnisse beim nächsten Schreiben still
    /// verloren.</summary>
    private Dictionary<string, string> ReadAll()
    {
        // Ordinal comparison keeps keys case-sensitive and matches the order used when writing.
        var all = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(_path)) return all;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(_path));
            // Only string-valued properties are kept, and for duplicate names the last one wins.
            // Because WriteAll writes only this map, other properties are not written back. A root
            // that is not an object makes EnumerateObject throw InvalidOperationException, which
            // is reported as unreadable.
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String)
                    all[prop.Name] = prop.Value.GetString()!;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new SecretStoreException($"{_path} ist nicht lesbar: {ex.Message}", 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SecretStoreException($"{_path} ist nicht lesbar: {ex.Message}", 0);
        }
        return all;
    }

    private void WriteAll(Dictionary<string, string> all)
    {
        // Atomar über Tmp + Move, damit ein Absturz mitten im Schreiben nicht den
        // ganzen Store zerstört.
        try
        {
            // This creates the application data folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temp file sits in the same directory as the target, so the move stays on one
            // volume.
            var tmp = _path + ".tmp";
            using (var stream = File.Create(tmp))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                // Keys are written in ordinal order, so the same content always produces the same
                // file.
                foreach (var (key, value) in all.OrderBy(e => e.Key, StringComparer.Ordinal))
                    writer.WriteString(key, value);
                writer.WriteEndObject();
            }
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SecretStoreException($"{_path} ist nicht beschreibbar: {ex.Message}", 0);
        }
    }

    // --- DPAPI ---

    /// <param name="entropy">Der Wert kommt aus <see cref="Entropy"/>; der Eintrag ist an
    /// einen Schlüssel gebunden.</param>
    private static byte[] Protect(byte[] plain, byte[] entropy) => Transform(plain, entropy, protect: true);

    private static byte[] Unprotect(byte[] cipher, byte[] entropy) => Transform(cipher, entropy, protect: false);

    private static byte[] Transform(byte[] input, byte[] entropy, bool protect)
    {
        // Both arrays stay pinned for the whole native call, so the GC cannot move them while
        // DPAPI reads through the raw pointers. The outer finally unpins them even when DPAPI
        // fails.
        var pinIn = GCHandle.Alloc(input, GCHandleType.Pinned);
        var pinEntropy = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            var dataIn = new DataBlob { Size = input.Length, Data = pinIn.AddrOfPinnedObject() };
            var dataEntropy = new DataBlob { Size = entropy.Length, Data = pinEntropy.AddrOfPinnedObject() };

            // CRYPTPROTECT_UI_FORBIDDEN: DPAPI zeigt nie einen Prompt.
            const int UiForbidden = 0x1;
            // The description is stored inside the protected blob, and on unprotect the
            // description out-pointer is passed as 0, so no description is returned.
            const string desc = "VelmeVan";
            var ok = protect
                ? CryptProtectData(ref dataIn, desc, ref dataEntropy, 0, 0, UiForbidden, out var dataOut)
                : CryptUnprotectData(ref dataIn, 0, ref dataEntropy, 0, 0, UiForbidden, out dataOut);
            if (!ok)
            {
                // The error is read right after the failing call, which SetLastError makes
                // available for this P/Invoke, and the Win32 code goes into both the message and
                // the exception.
                var err = Marshal.GetLastPInvokeError();
                throw new SecretStoreException(
                    protect
                        ? $"DPAPI hat das Versiegeln abgelehnt ({err})."
                        : $"DPAPI konnte den Eintrag nicht öffnen ({err}) - anderer Benutzer oder anderer Rechner?", err);
            }
            // DPAPI allocates the output buffer, so it is copied into a managed array and released
            // with LocalFree even if the copy throws.
            try
            {
                var output = new byte[dataOut.Size];
                Marshal.Copy(dataOut.Data, output, 0, dataOut.Size);
                return output;
            }
            finally { LocalFree(dataOut.Data); }
        }
        finally { pinIn.Free(); pinEntropy.Free(); }
    }
}
