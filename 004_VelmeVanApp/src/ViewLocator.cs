using Avalonia.Controls;
using Avalonia.Controls.Templates;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        // Any unmapped view model falls back to a text block naming its type, so a missing mapping
        // shows up on screen.
        return param switch
        {
            StartViewModel => new Views.StartView(),
            VaultViewModel => new Views.VaultView(),
            LockedViewModel => new Views.LockedView(),
            _ => new TextBlock { Text = "Not Found: " + param?.GetType().Name }
        };
    }

    /// <summary>
    /// Only view models are matched, so other data keeps its default templates.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;
}
