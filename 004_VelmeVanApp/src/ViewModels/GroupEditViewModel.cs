using System.Collections.ObjectModel;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using KeePassLib;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;
using Symbol = FluentIcons.Common.Symbol;

/// <summary>Черновик редактирования группы: имя, заметки и значок. Общий для
/// «Создать группу» и «Свойства группы».</summary>
public sealed partial class GroupEditViewModel : ViewModelBase
{
    private readonly PwGroup _group;

    public GroupEditViewModel(PwGroup group)
    {
        // The draft copies the values, so edits reach the group only through Apply, and discarding
        // the dialog leaves the group unchanged.
        _group = group;
        _name = group.Name;
        _notes = group.Notes;
        _iconId = group.IconId;
    }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _notes;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Icon))] private PwIcon _iconId;

    /// <summary>Текущий значок для предпросмотра — та же карта идентификаторов, что у дерева.</summary>
    public Symbol Icon => PwIconMapper.ToSymbol(IconId);

    /// <returns>Были ли изменения.</returns>
    public bool Apply()
    {
        var changed = false;
        if (_group.Name != Name) { _group.Name = Name; changed = true; }
        if (_group.Notes != Notes) { _group.Notes = Notes; changed = true; }
        if (_group.IconId != IconId) { _group.IconId = IconId; changed = true; }
        // The group is touched only when at least one field really differs, so opening and
        // confirming without edits does not change its modification time.
        if (changed) { _group.Touch(modified: true); }
        return changed;
    }
}

/// <summary>Узел дерева групп: та же структура, что у <see cref="PwGroup"/>,
/// со своим состоянием свёрнутости.</summary>
public sealed partial class GroupNodeViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>Узел, над которым сейчас стоит перетаскиваемая запись.</summary>
    [ObservableProperty]
    private bool _isDropTarget;

    public GroupNodeViewModel(PwGroup group, PwUuid? recycleBinUuid = null)
    {
        Group = group;
        // Children are built recursively in display order at construction time; later changes to
        // the group's subgroups require rebuilding the tree, with expansion carried over by
        // CollectExpanded and RestoreExpanded.
        foreach (var child in GroupOrder.ForDisplay(group.Groups, recycleBinUuid))
            Children.Add(new GroupNodeViewModel(child, recycleBinUuid));
    }

    public PwGroup Group { get; }

    /// <summary>То имя и тот значок, что и у исходной группы, — только для чтения.</summary>
    public string Name => Group.Name;
    public Symbol Icon => PwIconMapper.ToSymbol(Group.IconId);

    public ObservableCollection<GroupNodeViewModel> Children { get; } = [];

    /// <summary>Раскрывает путь до группы.</summary>
    /// <returns>Узел группы или <c>null</c>, если её нет в этой ветви.</returns>
    public static GroupNodeViewModel? ExpandTo(GroupNodeViewModel node, PwGroup target)
    {
        // Groups are matched by reference, not by Uuid, so the target must come from the same
        // database instance as the tree.
        if (ReferenceEquals(node.Group, target))
            return node;
        foreach (var child in node.Children)
        {
            var found = ExpandTo(child, target);
            if (found is not null)
            {
                // Ancestors are expanded only on the path that contains the target; the target
                // node itself keeps its own state.
                node.IsExpanded = true;
                return found;
            }
        }
        return null;
    }

    /// <summary>Видимые узлы в порядке прокрутки дерева (раскрытые показываются дальше, свёрнутые — без потомков).</summary>
    public static void CollectVisible(GroupNodeViewModel node, List<GroupNodeViewModel> into)
    {
        into.Add(node);
        if (!node.IsExpanded)
            return;
        foreach (var child in node.Children)
            CollectVisible(child, into);
    }

    /// <summary>Стрелка влево на выделенной группе: раскрытая сворачивается, иначе сворачивается
    /// и выделяется родитель; корень остаётся на месте.</summary>
    /// <returns>Узел, который надо оставить выделенным, или <c>null</c>, если двигать нечего.</returns>
    public static GroupNodeViewModel? CollapseFrom(IReadOnlyList<GroupNodeViewModel> roots, GroupNodeViewModel? selected)
    {
        if (selected is null)
            return null;
        // A node without children counts as collapsed even if IsExpanded is set, so the keypress
        // moves to the parent instead of doing nothing visible.
        if (selected.IsExpanded && selected.Children.Count > 0)
        {
            selected.IsExpanded = false;
            return selected;
        }
        var parent = FindParent(roots, selected);
        if (parent is null)
            return null; // корень
        // The parent is collapsed as well as selected, hiding the sibling branch.
        parent.IsExpanded = false;
        return parent;
    }

    /// <summary>
    /// Searches every root, since the tree may have several; a root itself has no parent and yields
    /// null.
    /// </summary>
    public static GroupNodeViewModel? FindParent(IReadOnlyList<GroupNodeViewModel> roots, GroupNodeViewModel child)
    {
        foreach (var root in roots)
        {
            var parent = FindParent(root, child);
            if (parent is not null)
                return parent;
        }
        return null;
    }

    private static GroupNodeViewModel? FindParent(GroupNodeViewModel node, GroupNodeViewModel child)
    {
        foreach (var candidate in node.Children)
        {
            if (ReferenceEquals(candidate, child))
                return node;
            var deeper = FindParent(candidate, child);
            if (deeper is not null)
                return deeper;
        }
        return null;
    }

    /// <summary>Собирает раскрытые группы.</summary>
    public static void CollectExpanded(GroupNodeViewModel node, HashSet<PwUuid> into)
    {
        if (node.IsExpanded)
            into.Add(node.Group.Uuid);
        foreach (var child in node.Children)
            CollectExpanded(child, into);
    }

    /// <summary>Раскрывает те же группы, что были раскрыты до пересборки.</summary>
    public static void RestoreExpanded(GroupNodeViewModel node, HashSet<PwUuid> expanded)
    {
        // Every node is set, not only the ones found, so groups missing from the set end up
        // collapsed; new groups start collapsed.
        node.IsExpanded = expanded.Contains(node.Group.Uuid);
        foreach (var child in node.Children)
            RestoreExpanded(child, expanded);
    }
}
