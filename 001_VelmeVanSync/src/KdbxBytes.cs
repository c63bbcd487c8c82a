using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;

namespace VelmeVan.Sync;

/// <summary>
/// KDBX byte conversion helpers that keep providers independent from file storage.
/// </summary>
public static class KdbxBytes
{
    /// <summary>
    /// Reads a KDBX from bytes.
    /// </summary>
    public static PwDatabase Load(byte[] content, CompositeKey key)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(key);

        // A fresh root group and the key must be set before loading so the file can be decrypted
        // into this instance.
        var database = new PwDatabase
        {
            RootGroup = new PwGroup(true, true),
            MasterKey = key
        };

        // Read-only stream over the caller's array; the input bytes are not modified by loading.
        using var stream = new MemoryStream(content, writable: false);
        var file = new KdbxFile(database);
        // Throws on a wrong key or malformed content; the caller decides how to report it.
        file.Load(stream, KdbxFormat.Default, null);
        return database;
    }

    /// <summary>
    /// Serializes a KeePassLib database to bytes.
    /// </summary>
    public static byte[] Save(PwDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);

        // ToArray copies the buffer, so the returned bytes stay valid after the stream is
        // disposed.
        using var stream = new MemoryStream();
        var file = new KdbxFile(database);
        file.Save(stream, null, KdbxFormat.Default, null);
        return stream.ToArray();
    }
}
