using System.Globalization;

namespace VelmeVan.App.Services;

/// <summary>
/// Describes a download's progress in words: the amount already there, the speed, and — where the
/// size is known and a pace is measurable — the time remaining.
/// </summary>
public static class DownloadProgress
{
    /// <summary>
    /// No pace estimate before 1 s: under that, the first measurement is too short to give a
    /// meaningful speed.
    /// </summary>
    private static readonly TimeSpan MinimumElapsed = TimeSpan.FromSeconds(1);

    public static string Describe(long bytesRead, long totalBytes, TimeSpan elapsed)
    {
        // A total of 0 or less means the size is unknown, so only the amount so far is shown.
        var amount = totalBytes > 0
            ? Megabytes(bytesRead) + " von " + Megabytes(totalBytes) + " MB"
            : Megabytes(bytesRead) + " MB";

        // No speed before one second or before any byte, which also avoids dividing by a zero
        // elapsed time.
        if (elapsed < MinimumElapsed || bytesRead <= 0)
            return amount;

        // For example 10 MiB after 4 s gives 2.5 MiB/s, and with 30 MiB total the 20 MiB left take
        // 8 s.
        var bytesPerSecond = bytesRead / elapsed.TotalSeconds;
        var speed = Megabytes((long)bytesPerSecond) + " MB/s";
        var remaining = totalBytes - bytesRead;
        if (totalBytes <= 0 || remaining <= 0 || bytesPerSecond <= 0)
            return amount + " · " + speed; // No time estimate where nothing remains, or the size is unknown

        // Remaining time is the bytes left over the average speed since the start.
        return $"{amount} · {speed} · {DescribeRemaining(TimeSpan.FromSeconds(remaining / bytesPerSecond))}";
    }

    /// <summary>
    /// The remainder at the grain a status line can show — seconds up to a minute, then whole minutes.
    /// </summary>
    public static string DescribeRemaining(TimeSpan remaining)
    {
        if (remaining.TotalSeconds < 1)
            return "gleich fertig";
        if (remaining.TotalSeconds < 60)
            return $"noch ca. {Math.Ceiling(remaining.TotalSeconds)} s";
        var minutes = Math.Ceiling(remaining.TotalMinutes);
        // Rounded up, so 61 s already shows 2 minutes; only exactly 60 s still reads one minute.
        if (minutes >= 2)
            return $"noch ca. {minutes} Minuten";
        return "noch ca. 1 Minute";
    }

    /// <summary>
    /// Mebibytes with at most one decimal, in the user's own number format.
    /// </summary>
    private static string Megabytes(long bytes) =>
        (bytes / 1024.0 / 1024).ToString("0.#", CultureInfo.CurrentCulture);
}
