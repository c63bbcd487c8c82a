namespace VelmeVan.App.Services;

/// <summary>
/// Pure helpers for the Auto-Type target lock: type only while the window captured
/// when the hotkey fired still has the focus, and an expected target must match the
/// window currently in front.
/// </summary>
public static class AutoTypeTarget
{
    /// <summary>
    /// The window to lock the coming sequence to, or 0 when nothing may be typed —
    /// no foreground window, or a known expected target that is no longer in front.
    /// </summary>
    public static long Lock(long expected, long current)
    {
        // No foreground window means nothing may be typed.
        if (current == 0) return 0;
        // An expected target of 0 means none is known, so whatever window is in front is locked.
        return expected != 0 && current != expected ? 0 : current;
    }

    /// <summary>Whether <paramref name="current"/> is still the locked <paramref name="target"/>.</summary>
    public static bool StillOn(long target, long current) => target != 0 && current == target;
}
