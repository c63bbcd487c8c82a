using CommunityToolkit.Mvvm.ComponentModel;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Editor row for one Auto-Type association on an entry.
/// <see cref="WindowName"/> is the window match pattern
/// and <see cref="Sequence"/> is the keystroke sequence
/// used for a matching window.
/// </summary>
public sealed partial class AutoTypeAssociationViewModel : ObservableObject
{
    /// <summary>
    /// Window pattern and sequence are both editable; the generated properties notify bound editors
    /// when either changes.
    /// </summary>
    [ObservableProperty]
    private string _windowName;

    [ObservableProperty]
    private string _sequence;

    /// <summary>
    /// Fields are assigned directly so that construction raises no change notifications.
    /// </summary>
    public AutoTypeAssociationViewModel(string windowName, string sequence)
    {
        _windowName = windowName;
        _sequence = sequence;
    }
}
