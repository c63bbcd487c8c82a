namespace VelmeVan.App.Services;

/// <summary>
/// The title of the front-most window of the app being typed into.
/// </summary>
public static class FrontmostWindow
{
    /// <summary>Whether macOS allows this process to read window titles of other programs; never off macOS.</summary>
    public static bool IsPermitted() => OperatingSystem.IsMacOS() && MacFrontmostWindow.IsPermitted();

    /// <summary>
    /// The title of the topmost window of the front-most application - the one a
    /// typed login would land in - or null when it cannot be read.
    /// </summary>
    public static string? Title() => OperatingSystem.IsMacOS() ? MacFrontmostWindow.Title() : null;
}
