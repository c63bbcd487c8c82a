using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using VelmeVan.App.Controls;
using VelmeVan.App.Services;
using VelmeVan.Core;
using VelmeVan.Core.IO;
using VelmeVan.Core.Kdbx;
using VelmeVan.Core.Team;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;
