using System.Collections.Generic;
using KeePassLib;

namespace VelmeVan.App.Services
{
    /// <summary>
    /// A group in a picker: the group itself and its place in the tree as one
    /// readable line. The dropdowns show only <see cref="Path" />. Equality
    /// follows the group and its path.
    /// </summary>
    public sealed record GroupChoice(PwGroup Group, string Path)
    {
        /// <summary>
        /// Dropdowns that render an item through ToString show the path alone.
        /// </summary>
        public override string ToString() => Path;
    }

    /// <summary>
    /// Where a group sits in its tree, read straight off the hierarchy.
    /// </summary>
    public static class GroupChoices
    {
        /// <summary>
        /// The whole tree below <paramref name="root" />, in the order the tree
        /// stores it.
        /// </summary>
        public static IReadOnlyList<GroupChoice> Build(PwGroup? root, bool hideRoot,
            PwUuid recycleBinUuid)
        {
            var choices = new List<GroupChoice>();
            // A missing tree gives an empty list, so Find then returns null.
            if (root is null)
            {
                return choices;
            }
            Collect(root, root, hideRoot, recycleBinUuid, choices);
            return choices;
        }

        /// <summary>
        /// The choice standing for <paramref name="group" />. It is the first one
        /// when the group no longer appears, and none for a picker that has
        /// nothing to show.
        /// </summary>
        public static GroupChoice? Find(IReadOnlyList<GroupChoice> choices, PwGroup? group)
        {
            if (choices.Count == 0)
            {
                return null;
            }
            if (group is null)
            {
                // Without a group, the first choice is used, which is the root whenever the root
                // is offered at all.
                return choices[0];
            }
            foreach (var choice in choices)
            {
                if (ReferenceEquals(choice.Group, group))
                {
                    return choice;
                }
            }
            // A group that has been moved to the bin or removed falls back to the first choice
            // instead of leaving the picker empty.
            return choices[0];
        }

        /// <summary>
        /// The choice standing for the group with this stored UUID, in the hex
        /// form <see cref="PwUuid.ToHexString" /> produces. It is none when the
        /// group is gone.
        /// </summary>
        public static GroupChoice? FindByUuid(IReadOnlyList<GroupChoice> choices, string? uuidHex)
        {
            if (string.IsNullOrEmpty(uuidHex))
            {
                return null;
            }
            foreach (var choice in choices)
            {
                // Case is ignored so a stored hex string matches whatever case ToHexString
                // produces.
                if (System.StringComparer.OrdinalIgnoreCase.Equals(
                        choice.Group.Uuid.ToHexString(), uuidHex))
                {
                    return choice;
                }
            }
            return null;
        }

        private static void Collect(PwGroup group, PwGroup root, bool hideRoot,
            PwUuid recycleBinUuid, List<GroupChoice> into)
        {
            // A deleted group is neither offered nor descended into: everything
            // below it is deleted along with it.
            if (RecycleBin.Is(group, recycleBinUuid))
            {
                return;
            }
            // The parent is added before its children, so the list runs top-down in tree order.
            into.Add(new GroupChoice(group, PathOf(group, root, hideRoot)));
            foreach (var child in group.Groups)
            {
                Collect(child, root, hideRoot, recycleBinUuid, into);
            }
        }

        private static string PathOf(PwGroup group, PwGroup root, bool hideRoot)
        {
            if (ReferenceEquals(group, root))
            {
                // The root shows only its name, even when hideRoot drops it from the other paths.
                return group.Name;
            }
            // This gives, for example, "Root / Mail / Work", or "Mail / Work" when hideRoot is
            // set.
            return group.GetFullPath(" / ", !hideRoot);
        }
    }
}
