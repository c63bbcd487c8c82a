/*
 * Lists fifteen shortcut actions; None is value 0 and the default.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelmeVan.App.Controls;
using CommunityToolkit.Mvvm.Input;
using VelmeVan.Sync.Protocol;
using FluentIcons.Common;

namespace VelmeVan.App.Services;

public enum VaultShortcut
{
    None,
    /// <summary>
    /// Implicit values follow declaration order, so inserting a member renumbers those after it.
    /// </summary>
    NewEntry, NewGroup, DuplicateEntry, Save,
    CopyUserName, CopyPassword, CopyTotp, OpenUrl,
    AutoType, AutoTypePasswordOnly,
    FocusSearch, AdvancedSearch, EditEntry, RevealInVault
}
