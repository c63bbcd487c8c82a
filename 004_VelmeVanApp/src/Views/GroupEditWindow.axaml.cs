/*
 * Dialog for editing a group through a GroupEditViewModel, which is also bound as DataContext. For
 * a new group the constructor sets the title and banner text. OK stores the result of the view
 * model's Apply in Changed, marks the dialog accepted and closes it with true, while Cancel closes
 * it with false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VelmeVan.App.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using KeePassLib;

namespace VelmeVan.App.Views;

/// <summary>Dialog for creating/editing a group.</summary>
public partial class GroupEditWindow : Window
{
    /// <summary>
    /// Kept as a field so OnOk applies the same view model instance that the constructor received.
    /// </summary>
    private readonly GroupEditViewModel _group;

    public bool Changed { get; private set; }

    public GroupEditWindow(GroupEditViewModel group, bool isNew = false, string? parentName = null)
    {
        InitializeComponent();

        _group = group;
        DataContext = group;

        if (isNew)
        {
            Title = Strings.Get("NeueGruppe");
            Banner.Heading = Strings.Get("NeueGruppe");
            // A null or empty parentName falls back to the generic subtitle.
            Banner.Subtitle = parentName is { Length: > 0 }
                ? Strings.Format("SchnellsucheGruppeAnlegenIn", parentName)
                : "Legen Sie eine neue Gruppe an.";
        }
        NativeMenuBuilder.AttachTo(this);
    }

    /// <summary>True when the group was accepted (regardless of whether properties changed). Distinguishes OK from Cancel.</summary>
    public bool Accepted { get; private set; }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Changed takes Apply's result, while Accepted is set either way.
        Changed = _group.Apply();
        Accepted = true;
        Close(true);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

    private async void OnPickIcon(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not GroupEditViewModel vm) return;
        var icon = await IconPickerWindow.ShowAsync(this);
        // If the picker returns no value, IconId is left unchanged.
        if (icon.HasValue) vm.IconId = icon.Value;
    }
}
