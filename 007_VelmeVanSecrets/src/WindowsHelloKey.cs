/*
 * Manages an RSA key in the Passport key storage provider, one per account and entry id, and uses
 * it to wrap an entry key. Create makes the persisted key, which must exist before Seal. Seal
 * exports only the public part, encrypts locally with .NET RSA and prefixes the result with ngc1:,
 * so no prompt appears. Unseal strips the prefix, opens the same key by name and lets
 * NCryptDecrypt ask the user. Each operation opens the provider and key afresh and frees the
 * handles in finally; depending on the method, native failures become HelloKeyResult values
 * through Classify or are thrown as SecretStoreException.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace VelmeVan.Secrets;

/// <summary>
/// Der Windows-Hello-Schlüssel unter dem Element-Schlüssel: ein RSA-Schlüssel im
/// Passport-Key-Storage-Provider. Der Element-Schlüssel wird mit dessen öffentlichem Teil
/// per RSA-PKCS#1 versiegelt; das Entsiegeln verlangt den Windows-Hello-Prompt.
/// </summary>
public static class WindowsHelloKey
{
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenStorageProvider(out nint provider, string name, int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptOpenKey(
        nint provider,
        out nint key,
        string name,
        int keySpec,
        int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptCreatePersistedKey(
        nint provider,
        out nint key,
        string algorithm,
        string name,
        int keySpec,
        int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFinalizeKey(nint key, int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptDeleteKey(nint key, int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptFreeObject(nint handle);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptSetProperty(
        nint handle, string property, ref nint value, int size, int flags);

    [DllImport("ncrypt.dll", EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
    private static extern int NCryptSetPropertyInt(
        nint handle, string property, ref int value, int size, int flags);

    [DllImport("ncrypt.dll", EntryPoint = "NCryptSetProperty", CharSet = CharSet.Unicode)]
    private static extern int NCryptSetPropertyBytes(
        nint handle, string property, byte[] value, int size, int flags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    private static extern int NCryptExportKey(
        nint key, nint exportKey, string blobType, nint parameters,
        byte[]? output, int outputSize, out int written, int flags);

    [DllImport("ncrypt.dll")]
    private static extern int NCryptDecrypt(
        nint key, byte[] input, int inputSize, nint paddingInfo,
        byte[]? output, int outputSize, out int written, int flags);

    /// <summary>Länge des RSA-Schlüssels in Bit.</summary>
    private const int KeyLengthBits = 2048;

    /// <summary>Präfix jedes versiegelten Blobs:
    /// <c>ngc1:base64(RSA(Element-Schlüssel))</c>.</summary>
    private const string Prefix = "ngc1:";

    /// <summary>
    /// These are the HRESULTs that Classify maps to outcomes, and both key-missing codes fold into
    /// KeyGone.
    /// </summary>
    private const int NTE_BAD_KEYSET = unchecked((int)0x80090016);                // Schlüssel weg
    private const int NTE_NO_KEY = unchecked((int)0x8009000D);                    // ncrypt: kein Schlüssel
    private const int NTE_USER_CANCELLED = unchecked((int)0x80090036);            // Prompt abgebrochen

    /// <summary>Der Name des Windows-Hello-Schlüssels pro Konto und Eintrag.</summary>
    public static string KeyName(string sid, string id) => $"{sid}//VelmeVan/Unlock/{id}";

    /// <summary>Ob ein gespeicherter Wert mit Windows Hello versiegelt ist.</summary>
    public static bool IsSealedValue(string? stored) =>
        stored is not null && stored.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Ordnet einen HRESULT einer Ergebnisklasse zu.
    /// </summary>
    public static HelloKeyOutcome Classify(int hr) => hr switch
    {
        0 => HelloKeyOutcome.Success,
        NTE_BAD_KEYSET or NTE_NO_KEY => HelloKeyOutcome.KeyGone,
        NTE_USER_CANCELLED => HelloKeyOutcome.Cancelled,
        _ => HelloKeyOutcome.Failed,
    };

    /// <summary>Zerlegt den BCRYPT_RSAPUBLIC-Blob: 24-Byte-Kopf, danach Exponent und
    /// Modulus (Big Endian).</summary>
    public static RSAParameters ParsePublicBlob(byte[] blob)
    {
        // The header is read with BitConverter: a magic value at offset 0, the exponent length at
        // offset 8 and the modulus length at offset 12. The 24-byte minimum guards those reads.
        if (blob.Length < 24 || BitConverter.ToInt32(blob, 0) != 0x31415352)   // "RSA1"
            throw new SecretStoreException("Windows Hello lieferte keinen öffentlichen RSA-Schlüssel.", 0);
        var exp = BitConverter.ToInt32(blob, 8);
        var mod = BitConverter.ToInt32(blob, 12);
        // The lengths come from the blob itself, so they are checked against its size before
        // slicing; for example, an exponent of 3 bytes and a modulus of 256 bytes need at least 24
        // + 3 + 256 = 283 bytes.
        if (exp <= 0 || mod <= 0 || 24 + exp + mod > blob.Length)
            throw new SecretStoreException("Der öffentliche Schlüssel von Windows Hello ist unvollständig.", 0);
        // The range slices copy, so the returned parameters do not share memory with the blob.
        return new RSAParameters
        {
            Exponent = blob[24..(24 + exp)],
            Modulus = blob[(24 + exp)..(24 + exp + mod)],
        };
    }

    /// <summary>Erzeugt den RSA-Schlüssel im Passport-Key-Storage-Provider. Er darf nur
    /// entschlüsseln und verlangt bei jeder Verwendung den Windows-Hello-Prompt.</summary>
    public static HelloKeyResult Create(string id, nint owner, string message)
    {
        // The provider is opened before the try, so a failure there throws with nothing to free.
        // The key starts at zero, so finally frees it only if a handle was created.
        var provider = OpenProvider();
        var key = nint.Zero;
        try
        {
            // The overwrite flag replaces any existing key with the same name. Re-creating a key
            // for an id therefore makes every value sealed with the old public key undecryptable.
            var hr = NCryptCreatePersistedKey(provider, out key, "RSA", Name(id), 0, NCRYPT_OVERWRITE_KEY_FLAG);
            if (hr != 0) return new HelloKeyResult(Classify(hr), hr);

            // All properties are set before NCryptFinalizeKey, which is when the key is actually
            // persisted. A failing SetInt or SetPrompt throws SecretStoreException instead of
            // returning a result.
            SetInt(key, NCRYPT_LENGTH_PROPERTY, KeyLengthBits);
            SetInt(key, NCRYPT_KEY_USAGE_PROPERTY, NCRYPT_ALLOW_DECRYPT_FLAG);
            SetInt(key, NCRYPT_PASSPORT_CACHE_POLICY_PROPERTY, NCRYPT_NGC_CACHE_TYPE_PROPERTY_AUTH_MANDATORY_FLAG);
            SetPrompt(key, owner, message);
            // The HRESULT of the finalize call is classified, so a cancel code here comes back as
            // Cancelled rather than as an exception.
            hr = NCryptFinalizeKey(key, 0);
            return new HelloKeyResult(Classify(hr), hr);
        }
        finally
        {
            if (key != nint.Zero) NCryptFreeObject(key);
            NCryptFreeObject(provider);
        }
    }

    /// <summary>Versiegelt das Geheimnis mit dem öffentlichen Schlüssel - ohne Prompt.</summary>
    public static string Seal(string id, byte[] secret)
    {
        var provider = OpenProvider();
        var key = nint.Zero;
        try
        {
            // Unlike Create and Unseal, Seal throws on every failure, including a missing key,
            // instead of returning a classified result.
            var hr = NCryptOpenKey(provider, out key, Name(id), 0, 0);
            if (hr != 0) throw new SecretStoreException($"Der Windows-Hello-Schlüssel ließ sich nicht öffnen (0x{hr:X8}).", hr);

            // This is a two-call pattern: the first call, with a null buffer, only reports the
            // needed size, and the second fills the buffer and updates size with the length
            // actually written.
            hr = NCryptExportKey(key, nint.Zero, BCRYPT_RSAPUBLIC_BLOB, nint.Zero, null, 0, out var size, 0);
            if (hr != 0) throw new SecretStoreException($"Der öffentliche Schlüssel ließ sich nicht lesen (0x{hr:X8}).", hr);
            var blob = new byte[size];
            hr = NCryptExportKey(key, nint.Zero, BCRYPT_RSAPUBLIC_BLOB, nint.Zero, blob, blob.Length, out size, 0);
            if (hr != 0) throw new SecretStoreException($"Der öffentliche Schlüssel ließ sich nicht lesen (0x{hr:X8}).", hr);

            using var rsa = RSA.Create();
            // The blob is trimmed to the written length before parsing.
            rsa.ImportParameters(ParsePublicBlob(blob[..size]));
            // PKCS#1 v1.5 with a 2048-bit modulus accepts at most 256 - 11 = 245 bytes of secret,
            // and a longer secret makes Encrypt throw. The ciphertext is always 256 bytes, so the
            // base64 part is 344 characters.
            return Prefix + Convert.ToBase64String(rsa.Encrypt(secret, RSAEncryptionPadding.Pkcs1));
        }
        finally
        {
            if (key != nint.Zero) NCryptFreeObject(key);
            NCryptFreeObject(provider);
        }
    }

    /// <summary>Genau ein Hello-Prompt. RSA-PKCS#1-Unwrap des Element-Schlüssels.</summary>
    public static HelloKeyResult Unseal(string id, string stored, nint owner, string message)
    {
        byte[] sealed_;
        // The prefix is not checked again here. A value shorter than the prefix gives
        // ArgumentOutOfRangeException and bad base64 gives FormatException; both return KeyGone
        // with code 0 before the provider is opened or any prompt appears.
        try { sealed_ = Convert.FromBase64String(stored[Prefix.Length..]); }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException)
        {
            return new HelloKeyResult(HelloKeyOutcome.KeyGone, 0);
        }

        var provider = OpenProvider();
        var key = nint.Zero;
        try
        {
            // A missing or inaccessible key is returned as a classified result, so a deleted or
            // overwritten Hello key shows up as KeyGone rather than as an exception.
            var hr = NCryptOpenKey(provider, out key, Name(id), 0, 0);
            if (hr != 0) return new HelloKeyResult(Classify(hr), hr);
            // The prompt window and text must be on the key handle before NCryptDecrypt, because
            // decryption is the step that requires Windows Hello.
            SetPrompt(key, owner, message);

            // The first call only asks for the output size. Any failure here, such as a cancel,
            // returns before the second call.
            hr = NCryptDecrypt(key, sealed_, sealed_.Length, nint.Zero, null, 0, out var size, NCRYPT_PAD_PKCS1_FLAG);
            if (hr != 0) return new HelloKeyResult(Classify(hr), hr);
            var secret = new byte[size];
            hr = NCryptDecrypt(key, sealed_, sealed_.Length, nint.Zero, secret, secret.Length, out size, NCRYPT_PAD_PKCS1_FLAG);
            // The result is trimmed to the written size, because the unpadded plaintext can be
            // shorter than the buffer allocated from the size query.
            return hr == 0
                ? new HelloKeyResult(HelloKeyOutcome.Success, 0, secret[..size])
                : new HelloKeyResult(Classify(hr), hr);
        }
        finally
        {
            if (key != nint.Zero) NCryptFreeObject(key);
            NCryptFreeObject(provider);
        }
    }

    public static void Delete(string id)
    {
        var provider = OpenProvider();
        try
        {
            var hr = NCryptOpenKey(provider, out var key, Name(id), 0, 0);
            // Any failure to open the key is treated as already deleted, so Delete returns
            // silently and can be called repeatedly.
            if (hr != 0) return;                            // schon weg = erreicht
            hr = NCryptDeleteKey(key, 0);
            // A failed deletion leaves the handle open, so it is freed before the exception is
            // thrown.
            if (hr != 0) NCryptFreeObject(key);             // Delete löst
            if (hr != 0) throw new SecretStoreException($"Der Windows-Hello-Schlüssel ließ sich nicht löschen (0x{hr:X8}).", hr);
        }
        finally { NCryptFreeObject(provider); }
    }

    // --- intern ---

    private static string Name(string id)
    {
        // The key name embeds the current user's SID, so the same id under another Windows account
        // names a different key; for example, id "abc" becomes "<sid>//VelmeVan/Unlock/abc".
        ArgumentException.ThrowIfNullOrEmpty(id);
        var sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new SecretStoreException("Das Windows-Konto hat keine SID.", 0);
        return KeyName(sid, id);
    }

    private static nint OpenProvider()
    {
        // Every public operation goes through this provider. If it cannot be opened, the HRESULT
        // is carried in the thrown SecretStoreException.
        var hr = NCryptOpenStorageProvider(out var provider, "Microsoft Passport Key Storage Provider", 0);
        return hr == 0 ? provider
            : throw new SecretStoreException($"Windows Hello ist auf diesem PC nicht verfügbar (0x{hr:X8}).", hr);
    }

    private const int NCRYPT_ALLOW_DECRYPT_FLAG = 1;
    private const int NCRYPT_PAD_PKCS1_FLAG = 2;
    private const int NCRYPT_OVERWRITE_KEY_FLAG = 0x00000080;
    private const int NCRYPT_NGC_CACHE_TYPE_PROPERTY_AUTH_MANDATORY_FLAG = 1;
    private const string NCRYPT_LENGTH_PROPERTY = "Length";
    private const string NCRYPT_KEY_USAGE_PROPERTY = "Key Usage";
    private const string NCRYPT_PASSPORT_CACHE_POLICY_PROPERTY = "NgcCacheType";
    private const string NCRYPT_WINDOW_HANDLE_PROPERTY = "HWND Handle";
    private const string NCRYPT_USE_CONTEXT_PROPERTY = "Use Context";
    private const string BCRYPT_RSAPUBLIC_BLOB = "RSAPUBLICBLOB";

    /// <summary>Setzt Besitzerfenster und Anzeigetext des Hello-Prompts für diesen Schlüssel.</summary>
    private static void SetPrompt(nint key, nint owner, string message)
    {
        unsafe
        {
            // The window handle is passed by reference with the pointer size, so the provider
            // receives the handle value itself.
            Check(NCryptSetProperty(key, NCRYPT_WINDOW_HANDLE_PROPERTY,
                ref owner, sizeof(nint), 0), "Windows Hello nahm das Fenster nicht an");
            // The context is a UTF-16 string whose byte count includes the terminator, so a
            // 10-character message gives 22 bytes.
            var bytes = Encoding.Unicode.GetBytes(message + "\0");              // + abschließendes NUL
            Check(NCryptSetPropertyBytes(key, NCRYPT_USE_CONTEXT_PROPERTY,
                bytes, bytes.Length, 0), "Windows Hello nahm den Text nicht an");
        }
    }

    private static void SetInt(nint key, string property, int value)
    {
        unsafe
        {
            // The value is passed by reference with a size of sizeof(int) = 4 bytes.
            Check(NCryptSetPropertyInt(key, property, ref value, sizeof(int), 0),
                $"Windows Hello nahm „{property}“ nicht an");
        }
    }

    private static void Check(int hr, string what)
    {
        // Any non-zero HRESULT is treated as a failure, and its hex value is appended to the
        // message.
        if (hr != 0) throw new SecretStoreException($"{what} (0x{hr:X8}).", hr);
    }
}
