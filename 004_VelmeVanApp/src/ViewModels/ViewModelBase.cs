using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Shared base for all VelmeVan view models, built on CommunityToolkit.Mvvm's
/// <see cref="ObservableObject"/>.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
