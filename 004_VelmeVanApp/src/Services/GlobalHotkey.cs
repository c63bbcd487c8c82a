/*
 * Numbers three hotkeys from 1, so 0 names none, and lists two scopes.
 */
namespace VelmeVan.App.Services;

public enum GlobalHotkey : uint
{
    QuickSearch = 1,
    PasswordGenerator = 2,
    AutoType = 3
}

public enum HotkeyScope
{
    SystemWide,
    InWindow
}
