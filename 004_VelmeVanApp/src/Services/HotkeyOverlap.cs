using Avalonia.Input;

namespace VelmeVan.App.Services;

/// <summary>A system-wide hotkey and an in-window shortcut that share the same combination.</summary>
public readonly record struct HotkeyOverlap(string SystemWideLabel, string InWindowLabel, KeyGesture Gesture);
