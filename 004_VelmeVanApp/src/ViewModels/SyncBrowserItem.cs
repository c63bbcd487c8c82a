using System;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;

/// <summary>One row of the destination browser — a folder, the ".." row, or a
/// selectable database file.</summary>
public sealed class SyncBrowserItem
{
    public required string Name { get; init; }
    public string? ItemId { get; init; }
    public bool IsFolder { get; init; }

    /// <summary>The row climbing one folder up, rather than a real child.</summary>
    public bool IsParentLink { get; init; }

    public long Size { get; init; }

    /// <summary>The Fluent glyph — ".." climb-up row, folder, or file.</summary>
    public Symbol Icon => IsParentLink ? Symbol.ArrowUp : IsFolder ? Symbol.Folder : Symbol.Document;

    /// <summary>Human byte size for a file row; empty for folders and ".." row.
    /// One KB floor so a tiny (but real) file never reads "0 KB".</summary>
    public string Detail => IsFolder || IsParentLink
        ? string.Empty
        : Size < 1024 * 1024
            ? $"{Math.Max(1, Size / 1024)} KB"
            : $"{Size / (1024.0 * 1024.0):0.#} MB";
}
