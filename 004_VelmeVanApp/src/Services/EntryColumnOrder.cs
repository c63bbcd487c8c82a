using System;
using System.Collections.Generic;
using System.Linq;

namespace VelmeVan.App.Services;

/// <summary>
/// Lays the grid's columns out again in the order remembered for a database. The
/// columns themselves are rebuilt per database, so the order the view opens with
/// can differ from the last one's - which is what put the group column in the
/// middle after switching. Only the order carries over; widths do not, since the
/// columns that replace them differ per database.
/// </summary>
public static class EntryColumnOrder
{
    /// <param name="persisted">The columns that exist here, in their current positions.</param>
    /// <param name="saved">The columns remembered for this database, in the order they were left in.</param>
    /// <param name="groupKey">The icon column, placed directly before the title.</param>
    /// <param name="titleKey">The title column.</param>
    public static IReadOnlyList<string> Arrange(
        IReadOnlyList<string> persisted,
        IReadOnlyList<EntryColumnLayout> saved,
        string groupKey,
        string titleKey)
    {
        var order = new List<string>();
        // Saved columns that no longer exist here are dropped, and a key saved twice keeps its
        // first place.
        foreach (var s in saved.OrderBy(s => s.DisplayIndex))
        {
            if (persisted.Contains(s.Key) && !order.Contains(s.Key))
            {
                order.Add(s.Key);
            }
        }
        // Anything persisted but unremembered keeps its current order, at the end.
        foreach (var key in persisted)
        {
            if (!order.Contains(key))
            {
                order.Add(key);
            }
        }
        // The group column goes directly before the title, or first when there is no title column.
        // For example, [Title, Url] becomes [group, Title, Url].
        var title = order.IndexOf(titleKey);
        order.Insert(title < 0 ? 0 : title, groupKey);
        return order;
    }
}
