namespace VelmeVan.App.Services;

public static class AtomicFile
{
    // Erst in eine Nebendatei schreiben, dann über die Zieldatei verschieben: bricht das
    // Schreiben ab, bleibt die bisherige Datei unberührt.
    public static void Write(string path, string contents)
    {
        // The staging file sits beside the target so the move stays on the same volume.
        var staging = path + ".schreibt";
        try
        {
            File.WriteAllText(staging, contents);
            // overwrite: true replaces an existing target in a single move.
            File.Move(staging, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(staging)) File.Delete(staging); }
            catch { /* nur aufräumen */ }
            // The original exception is rethrown after cleanup, so callers still see the failure.
            throw;
        }
    }
}
