using System;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using FluentIcons.Common;
using KeePassLib;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// One row of the quick search "Gruppe" tab — either a group that already exists
/// (while browsing, or one picked from the search field), or a new group about to be
/// created (<see cref="New"/>), which is the only kind that sets <see cref="NewName"/>.
/// </summary>
public sealed class QuickSearchGroupViewModel
{
    private QuickSearchGroupViewModel(PwGroup? group, string name, string secondary, bool hasChildren, string? newName)
    {
        Group = group;
        Name = name;
        Secondary = secondary;
        HasChildren = hasChildren;
        NewName = newName;
    }

    /// <summary>
    /// <see langword="null"/> for a new-group row, which has no existing group behind
    /// it — Enter/click creates one from <see cref="NewName"/> instead.
    /// </summary>
    public PwGroup? Group { get; }
    public string Name { get; }

    /// <summary>
    /// The row's second line — the enclosing groups' path while filtering, or how many
    /// groups it contains while browsing. Empty for a group without children, while
    /// browsing. For a new-group row, "in <i>parent</i>".
    /// </summary>
    public string Secondary { get; }

    public bool HasChildren { get; }

    /// <summary>
    /// <see langword="null"/> for an existing group; the name the user typed for a new
    /// one, or empty when none was typed yet.
    /// </summary>
    public string? NewName { get; }

    /// <summary>
    /// A new-group row always has a non-null NewName, because New turns a missing name into an
    /// empty string.
    /// </summary>
    public bool IsNew => NewName != null;

    /// <summary>
    /// A new-group row that didn't get a name from what the user typed yet.
    /// </summary>
    public bool AsksForName => NewName?.Length == 0;

    /// <summary>
    /// New rows win over the group's own icon; a row with neither a new name nor a group falls back
    /// to a folder.
    /// </summary>
    public Symbol Icon => IsNew ? Symbol.AddSquare : Group != null ? PwIconMapper.ToSymbol(Group.IconId) : Symbol.Folder;

    public bool HasSecondary => Secondary.Length > 0;

    /// <summary>
    /// A group with no children gets an empty second line, so HasSecondary hides it.
    /// </summary>
    public static QuickSearchGroupViewModel Browsing(PwGroup group, int childCount) => new(
        group,
        group.Name,
        childCount > 0 ? Strings.Format("SchnellsucheGruppeUntergruppen", childCount) : string.Empty,
        hasChildren: childCount > 0,
        newName: null);

    /// <summary>
    /// A group the group search filter matched directly —
    /// <see cref="GroupChoice.Path"/>'s last component is the group's own name, so
    /// the path minus that is the second line.
    /// </summary>
    public static QuickSearchGroupViewModel Filtered(GroupChoice choice, int childCount) => new(
        choice.Group,
        choice.Group.Name,
        ParentOf(choice.Path),
        childCount > 0,
        null);

    /// <summary>
    /// A row for a group about to be created under <paramref name="parentName"/>.
    /// <paramref name="name"/> is the typed name, or <see langword="null"/> while there
    /// is nothing to name the new group yet — the row then shows a placeholder, which
    /// <see cref="AsksForName"/> tells apart from a real name.
    /// </summary>
    public static QuickSearchGroupViewModel New(string? name, string parentName) => new(
        group: null,
        name == null ? Strings.Get("SchnellsucheGruppeAnlegenOhneNamen") : Strings.Format("SchnellsucheGruppeAnlegen", name),
        Strings.Format("SchnellsucheGruppeAnlegenIn", parentName),
        hasChildren: false,
        newName: name ?? string.Empty);

    /// <summary>
    /// Splits at the last " / ", so for "Root / Mail / Work" the second line is "Root / Mail". A
    /// top-level path has no separator and yields empty; a separator at index 0 is also treated as
    /// no parent.
    /// </summary>
    private static string ParentOf(string path)
    {
        int separator = path.LastIndexOf(" / ", StringComparison.Ordinal);
        return separator > 0 ? path[..separator] : string.Empty;
    }
}
