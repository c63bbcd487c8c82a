/*
 * Names three character classes; Letter is value 0 and so the default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Media;
using VelmeVan.Sync.Protocol;

namespace VelmeVan.App.Controls;

public enum PasswordCharKind
{
    Letter,
    Digit,
    Symbol
}
