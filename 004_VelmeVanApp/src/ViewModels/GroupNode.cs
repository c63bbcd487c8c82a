using Avalonia.Media;
using VelmeVan.App.Controls;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace VelmeVan.App.ViewModels;
