/*
 * Lists three choices, Nothing, SaveAndSync and WaitLonger; Nothing is value 0 and so the enum's
 * default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using VelmeVan.App.Services;
using VelmeVan.App.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FluentIcons.Common;

namespace VelmeVan.App.Services;

public enum ChangeSyncAction { Nothing, SaveAndSync, WaitLonger }
