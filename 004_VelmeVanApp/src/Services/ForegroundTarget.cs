namespace VelmeVan.App.Services;

/// <summary>
/// Which process's surface a typed login will land in, by process identifier.
///
/// Not the application's bundle: one bundle can run as several processes at
/// once, so a remembered bundle identifier could match the wrong one. The pid
/// is what identifies the process that had focus.
/// </summary>
public static class ForegroundTarget
{
    /// <summary>The process currently in front; 0 off macOS, where nothing is looked up.</summary>
    public static long Current() => OperatingSystem.IsMacOS() ? MacFrontmostApplication.FrontmostProcessId() : 0;

    /// <summary>The process owning a window remembered when focus was taken.</summary>
    public static long Of(nint remembered) => OperatingSystem.IsMacOS() ? MacFrontmostApplication.ProcessIdOf(remembered) : 0;
}
