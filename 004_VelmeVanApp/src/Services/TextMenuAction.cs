/*
 * Names four text-menu actions, Cut, Copy, Paste and SelectAll, with Cut as default value 0.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using VelmeVan.App.Controls;
using FluentAvalonia.Styling;
using FluentIcons.Common;

namespace VelmeVan.App.Services;

public enum TextMenuAction { Cut, Copy, Paste, SelectAll }
