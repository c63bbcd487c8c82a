using CommunityToolkit.Mvvm.ComponentModel;
using VelmeVan.App.Services;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Read/edit row for an entry's custom attribute. <see cref="Name"/> is read-only;
/// <see cref="Value"/>, <see cref="IsProtected"/> and <see cref="IsRevealed"/> are
/// observable, and changes to them refresh the derived preview properties.
///
/// <para>
/// <see cref="IsFromSchema"/> distinguishes schema-declared fields from
/// extra attributes.
/// </para>
/// </summary>
public sealed partial class CustomFieldViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _value;

    [ObservableProperty]
    private bool _isProtected;

    [ObservableProperty]
    private bool _isRevealed;

    public CustomFieldViewModel(string name, string value, bool isProtected, bool isFromSchema = true)
    {
        Name = name;
        _value = value;
        _isProtected = isProtected;
        IsFromSchema = isFromSchema;
    }

    public string Name { get; }
    public bool IsFromSchema { get; }

    /// <summary>
    /// <c>'\0'</c> when the value is visible; <c>'●'</c> when a protected
    /// value is not revealed.
    /// </summary>
    public char MaskChar => IsProtected && !IsRevealed ? '●' : '\0';

    /// <summary>
    /// Push a fresh <c>PreviewValue</c> + <c>IsValueVisible</c> to any subscribers,
    /// e.g. after the "show passwords in main window" preference changed.
    /// </summary>
    public void RaisePreviewChanged()
    {
        OnPropertyChanged(nameof(PreviewValue));
        OnPropertyChanged(nameof(IsValueVisible));
    }

    /// <summary>
    /// True for unprotected values, and for protected ones when the
    /// "show passwords in main window" preference is on.
    /// </summary>
    public bool IsValueVisible =>
        !IsProtected || AppSettingsStore.Current.ShowPasswordsInMainWindow;

    /// <summary>
    /// Masking and revealing affect MaskChar, PreviewValue and IsValueVisible together, so all
    /// three are raised at once.
    /// </summary>
    private void Melden()
    {
        OnPropertyChanged(nameof(MaskChar));
        OnPropertyChanged(nameof(PreviewValue));
        OnPropertyChanged(nameof(IsValueVisible));
    }

    /// <summary>
    /// A new value changes only the preview text; MaskChar and IsValueVisible do not depend on
    /// Value.
    /// </summary>
    partial void OnValueChanged(string value) => OnPropertyChanged(nameof(PreviewValue));

    partial void OnIsProtectedChanged(bool value) => Melden();

    /// <summary>
    /// IsRevealed feeds only MaskChar. The preview properties are raised as well so that every
    /// derived value refreshes together.
    /// </summary>
    partial void OnIsRevealedChanged(bool value) => Melden();

    /// <summary>
    /// The value as shown in the preview: a fixed run of mask dots for a
    /// protected value while passwords are hidden in the main window,
    /// otherwise the value itself.
    /// </summary>
    public string PreviewValue
    {
        get
        {
            // The dot run has a fixed length, so the preview does not show how long the protected
            // value is.
            if (IsProtected && !AppSettingsStore.Current.ShowPasswordsInMainWindow)
                return "••••••••";
            return Value;
        }
    }
}
