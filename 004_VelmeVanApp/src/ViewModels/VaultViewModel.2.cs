using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using VelmeVan.App.Controls;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;
