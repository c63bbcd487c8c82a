namespace VelmeVan.App.Services;

/// <summary>Judges whether the foreground window may receive input from this app. With nothing to go
/// on, the answer is the permissive one, because refusing a valid event would be worse than allowing one.</summary>
public static class WindowsElevation
{
    /// <param name="processName">The name the decision was based on, for refusal-diagnostics — <c>null</c> when
    /// permitted.</param>
    /// <returns><c>true</c> when the app may accept the event.</returns>
    public static bool ForegroundAcceptsInput(out string? processName)
    {
        processName = null;
        // Always permits and never names a process, so every event is accepted.
        return true;
    }
}
