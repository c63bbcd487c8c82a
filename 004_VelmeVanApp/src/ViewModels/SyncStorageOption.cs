using VelmeVan.App.Services;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;

/// <summary>A pickable place for a synchronised database — one entry on the
/// destination list.</summary>
public sealed class SyncStorageOption
{
    public required string Name { get; init; }

    /// <summary>Set on a group's drive row — the folder tree under it is marked
    /// with <see cref="StartItemId"/> instead.</summary>
    public string? GroupId { get; init; }

    /// <summary>Set once the option has been chosen. Also names a group's folder
    /// tree, which lives on that drive.</summary>
    public string? DriveId { get; set; }

    /// <summary>Marks only the choosable start of a locked folder tree — after
    /// descending, rows carry none, so a plain subfolder can't be picked.</summary>
    public string? StartItemId { get; init; }

    /// <summary>The Fluent glyph for this option — a group heading, the start of
    /// a folder tree, or the personal drive.</summary>
    public Symbol Icon => GroupId is not null
        ? Symbol.PeopleTeam
        : StartItemId is not null
            ? Symbol.FolderOpen
            : Symbol.FolderPerson;
}
