using System.Security.Cryptography;
using System.Text;
using VelmeVan.Sync;
using KeePassLib;

namespace VelmeVan.App.Services;

/// <summary>
/// Sichert <i>ungespeicherte</i> Änderungen kurz vor einem Update beiseite, damit der
/// Neustart sie nicht stillschweigend verwirft.
///
/// Die Sicherung liegt <i>außerhalb</i> des Installationsordners, damit der Updater ihn ersetzen darf.
/// </summary>
public static class UnsavedRecovery
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "VelmeVan", "unsaved");

    public static string PathFor(string databasePath, string directory)
    {
        // The path is lowercased before hashing, so two spellings that differ only in case map to
        // the same recovery file.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(databasePath.ToLowerInvariant()));
        // Only the first 16 bytes of the SHA-256 hash are kept, giving a 32-character hex file
        // name, for example 32 hex digits followed by ".kdbx".
        return Path.Combine(directory, Convert.ToHexStringLower(hash.AsSpan(0, 16)) + ".kdbx");
    }

    /// <summary>
    /// Schreibt die Datenbank <i>verschlüsselt</i> weg. Ein Fehlschlag wird über <paramref name="error"/>
    /// gemeldet, nicht geworfen.
    /// </summary>
    public static bool TryWrite(PwDatabase database, string databasePath, string directory, out string? error)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string target = PathFor(databasePath, directory);
            // Writing goes to a ".part" file first and is then moved over the target, so an
            // interrupted write never leaves a half-written recovery file under the final name.
            string temporary = target + ".part";
            File.WriteAllBytes(temporary, KdbxBytes.Save(database));
            File.Move(temporary, target, overwrite: true);
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Liest eine gesicherte Fassung und <i>mischt</i> sie ein, statt sie zu ersetzen — Änderungen,
    /// die nach der Sicherung auf die Festplatte kamen, gingen sonst verloren. Danach wird die
    /// Sicherung gelöscht.
    /// </summary>
    public static DateTime? TryTake(PwDatabase database, string databasePath, string directory)
    {
        string source = PathFor(databasePath, directory);
        if (!File.Exists(source))
        {
            return null;
        }

        DateTime writtenLocal = File.GetLastWriteTime(source);
        // The backup is opened with the live database's master key, so it can only be read if that
        // key has not changed since the backup was written.
        PwDatabase recovered = KdbxBytes.Load(File.ReadAllBytes(source), database.MasterKey);
        database.MergeIn(recovered, PwMergeMethod.Synchronize);
        // The backup is deleted only after a successful merge; if loading or merging throws, the
        // file stays for the next attempt.
        File.Delete(source);
        return writtenLocal;
    }
}
