using System.Security.Cryptography;

namespace VelmeVan.App.Services;

/// <summary>
/// What a file on disk was when it was last read or written by this app — taken for granted while its
/// timestamp and size stay unchanged, so an automatic check is one directory read rather than the
/// whole file read.
/// </summary>
public sealed record DiskFingerprint(long Size, DateTime LastWriteUtc, string Sha256)
{
    /// <summary>Whether two versions of the file hold the same bytes, timestamps aside.</summary>
    public bool SameContentAs(DiskFingerprint other) =>
        string.Equals(Sha256, other.Sha256, StringComparison.Ordinal);

    /// <summary>For content this process has just read — no second read needed to know it.</summary>
    public static DiskFingerprint Of(string path, byte[] content)
    {
        var file = new FileInfo(path);
        return new DiskFingerprint(content.Length, file.LastWriteTimeUtc, Convert.ToHexStringLower(SHA256.HashData(content)));
    }

    /// <returns>The file as it currently is, or null when there is none.</returns>
    public static DiskFingerprint? TryRead(string path, DiskFingerprint? known = null)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
                return null;
            // A file rewritten to the same size within the timestamp's resolution is taken as
            // unchanged.
            if (known != null && file.Length == known.Size && file.LastWriteTimeUtc == known.LastWriteUtc)
                return known; // Size and timestamp unchanged: assume the bytes unchanged; hash only when they differ
            // Size and time are those read before opening; a write in between gives a fingerprint
            // mixing both, which the next check notices.
            using var stream = File.OpenRead(path);
            var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            // The hash covers the stream, so its length matches the hashed bytes even if the file
            // grew after FileInfo was read.
            return new DiskFingerprint(stream.Length, file.LastWriteTimeUtc, hash); // length of the bytes that were hashed, not of the entry read above
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
