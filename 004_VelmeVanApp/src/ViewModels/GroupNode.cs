using Avalonia.Media;
using VelmeVan.App.Controls;
using VelmeVan.App.Services;
using VelmeVan.Core;
using VelmeVan.Core.Kdbx;
using VelmeVan.Core.Team;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace VelmeVan.App.ViewModels;
