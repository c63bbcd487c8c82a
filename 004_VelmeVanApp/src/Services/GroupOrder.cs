using System.Collections.Generic;
using System.Linq;
using KeePassLib;
using KeePassLib.Utility;

namespace VelmeVan.App.Services
{
    /// <summary>
    /// Group order in the tree: names in natural order, with numbers counted as
    /// numbers, and the recycle bin last. <see cref="ForDisplay" /> sorts a copy;
    /// <see cref="Sort" /> puts the tree itself in order.
    /// </summary>
    public static class GroupOrder
    {
        /// <summary>
        /// The given groups in display order, with the recycle bin pinned at the
        /// end. The document is left untouched.
        /// </summary>
        public static List<PwGroup> ForDisplay(IEnumerable<PwGroup> groups, PwUuid recycleBinUuid)
        {
            var ordered = groups.ToList();
            // List.Sort is not stable, so groups with equal names may swap places.
            ordered.Sort((a, b) => Compare(a, b, recycleBinUuid));
            return ordered;
        }

        /// <summary>
        /// Sorts the children of the whole tree below <paramref name="group" />, with
        /// the recycle bin at the end. It reports whether anything still had to be
        /// put in order; in that case the caller marks the database as altered.
        /// </summary>
        public static bool Sort(PwGroup group, PwUuid recycleBinUuid)
        {
            var before = group.Groups.CloneShallowToList();
            group.Groups.Sort((a, b) => Compare(a, b, recycleBinUuid));
            // The shallow copies are compared by reference, so only a real reordering counts as a
            // change.
            var changed = !before.SequenceEqual(group.Groups.CloneShallowToList());
            foreach (var child in group.Groups)
            {
                // |= is used rather than ||, so every subtree is still sorted after a change has
                // already been found.
                changed |= Sort(child, recycleBinUuid);
            }
            return changed;
        }

        private static int Compare(PwGroup a, PwGroup b, PwUuid recycleBinUuid)
        {
            var aIsBin = RecycleBin.Is(a, recycleBinUuid);
            var bIsBin = RecycleBin.Is(b, recycleBinUuid);
            if (aIsBin != bIsBin)
            {
                // The bin compares greater than any other group, so it sorts last. Between two
                // bins, or two non-bins, the names decide.
                return aIsBin ? 1 : -1;
            }
            return StrUtil.CompareNaturally(a.Name, b.Name);
        }
    }
}
