using System;

namespace VelmeVan.App.Services;

/// <summary>
/// Where an action's assignment lives in the settings: whether it is bound at all,
/// the gesture as the user wrote it, and the key as the keyboard sends it.
///
/// The gesture is kept as written and shown back as written; the physical key is
/// what the keyboard layout sends. Tracking both lets a layout change move the
/// key while the written gesture stays put.
/// </summary>
public sealed record HotkeyStorage(
    Func<AppSettings, bool> IsEnabled,
    Action<AppSettings, bool> SetEnabled,
    Func<AppSettings, string> Gesture,
    Action<AppSettings, string> SetGesture,
    Func<AppSettings, string> PhysicalKey,
    Action<AppSettings, string> SetPhysicalKey);
