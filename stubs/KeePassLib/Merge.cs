// Stand-in for KeePassLib (outside code that no registry serves), written from its callers in this tree.
// PwDatabase.MergeIn (Synchronize): objects are matched by uuid, the newer side wins and the older
// version goes into the history; moves travel by location time; deletions of both sides are united and
// applied; new objects are added. Nothing of the source is shared (it is cloned first).
namespace KeePassLib;

public sealed partial class PwDatabase
{
    public void MergeIn(PwDatabase source, PwMergeMethod mergeMethod)
    {
        ArgumentNullException.ThrowIfNull(source);
        PwGroup src = source.RootGroup.CloneDeep();

        foreach (var d in source.DeletedObjects)
        {
            var mine = DeletedObjects.FirstOrDefault(x => x.Uuid.Equals(d.Uuid));
            if (mine == null) DeletedObjects.Add(new PwDeletedObject(d.Uuid, d.DeletionTime));
            else if (d.DeletionTime > mine.DeletionTime) mine.DeletionTime = d.DeletionTime;
        }

        // The source root stands for the local root, whatever its uuid.
        var groups = RootGroup.AllGroups().ToDictionary(g => g.Uuid);
        var entries = RootGroup.AllEntries().ToDictionary(e => e.Uuid);
        var map = new Dictionary<PwGroup, PwGroup> { [src] = RootGroup };
        if (src.LastModificationTime > RootGroup.LastModificationTime) CopyGroup(src, RootGroup);

        // Parents come before children, so every source parent has its local match.
        foreach (var sg in src.AllGroups().Skip(1))
        {
            PwGroup target = map[sg.ParentGroup!];
            if (!groups.TryGetValue(sg.Uuid, out var lg))
            {
                lg = sg.CloneShallow();
                target.AddGroup(lg, true);
                groups[lg.Uuid] = lg;
            }
            else
            {
                if (sg.LastModificationTime > lg.LastModificationTime) CopyGroup(sg, lg);
                if (sg.LocationChanged > lg.LocationChanged && lg.ParentGroup != null
                    && !ReferenceEquals(lg.ParentGroup, target) && !target.IsInside(lg))
                {
                    lg.ParentGroup.Groups.Remove(lg);
                    target.AddGroup(lg, true);
                    lg.LocationChanged = sg.LocationChanged;
                }
            }
            map[sg] = lg;
        }

        foreach (var sg in src.AllGroups())
            foreach (var se in sg.Entries.Items.ToList())
            {
                PwGroup target = map[sg];
                if (!entries.TryGetValue(se.Uuid, out var le))
                {
                    sg.Entries.Remove(se); // the clone is private to this merge
                    target.AddEntry(se, true);
                    entries[se.Uuid] = se;
                    continue;
                }
                MergeEntry(le, se);
                if (se.LocationChanged > le.LocationChanged && le.ParentGroup != null && !ReferenceEquals(le.ParentGroup, target))
                {
                    le.ParentGroup.Entries.Remove(le);
                    target.AddEntry(le, true);
                    le.LocationChanged = se.LocationChanged;
                }
            }

        ApplyDeletions();
        MergeMeta(source);
    }

    private static void CopyGroup(PwGroup from, PwGroup to)
    {
        var location = to.LocationChanged;
        to.AssignProperties(from);
        to.LocationChanged = location;
    }

    // The newer state stays current; the older one and both histories form the history, by time.
    private void MergeEntry(PwEntry local, PwEntry src)
    {
        var history = local.History.Concat(src.History).ToList();
        if (src.LastModificationTime > local.LastModificationTime)
        {
            history.Add(Snapshot(local));
            local.AssignProperties(src);
            local.PreviousParentGroup = src.PreviousParentGroup;
        }
        else if (src.LastModificationTime < local.LastModificationTime)
            history.Add(Snapshot(src));
        local.History.Items.Clear();
        foreach (var h in history.GroupBy(h => h.LastModificationTime).Select(g => g.First()).OrderBy(h => h.LastModificationTime))
        {
            h.SetUuid(local.Uuid, false);
            local.History.Add(h);
        }
        local.MaintainBackups(this);
    }

    private static PwEntry Snapshot(PwEntry e)
    {
        var s = e.CloneDeep();
        s.History.Items.Clear();
        return s;
    }

    // An object changed after its deletion stays. A deleted group goes only when nothing is left in it.
    private void ApplyDeletions()
    {
        var deleted = DeletedObjects.ToDictionary(d => d.Uuid, d => d.DeletionTime);
        foreach (var e in RootGroup.AllEntries().ToList())
            if (deleted.TryGetValue(e.Uuid, out var t) && e.LastModificationTime <= t)
                e.ParentGroup!.Entries.Remove(e);
        foreach (var g in RootGroup.AllGroups().Skip(1).Reverse().ToList())
            if (deleted.TryGetValue(g.Uuid, out var t) && g.LastModificationTime <= t
                && g.Groups.UCount == 0 && g.Entries.UCount == 0)
                g.ParentGroup!.Groups.Remove(g);
    }

    private void MergeMeta(PwDatabase s)
    {
        foreach (var p in s.CustomData.Items)
            if (CustomData.Get(p.Key) == null || s.SettingsChanged > SettingsChanged) CustomData.Set(p.Key, p.Value);
        if (s.NameChanged > NameChanged) { Name = s.Name; NameChanged = s.NameChanged; }
        if (s.DescriptionChanged > DescriptionChanged) { Description = s.Description; DescriptionChanged = s.DescriptionChanged; }
        if (s.DefaultUserNameChanged > DefaultUserNameChanged) { DefaultUserName = s.DefaultUserName; DefaultUserNameChanged = s.DefaultUserNameChanged; }
        if (s.RecycleBinChanged > RecycleBinChanged)
        {
            RecycleBinEnabled = s.RecycleBinEnabled;
            RecycleBinUuid = s.RecycleBinUuid;
            RecycleBinChanged = s.RecycleBinChanged;
        }
        if (s.SettingsChanged > SettingsChanged)
        {
            Compression = s.Compression;
            MaintenanceHistoryDays = s.MaintenanceHistoryDays;
            MasterKeyChangeRec = s.MasterKeyChangeRec;
            MasterKeyChangeForce = s.MasterKeyChangeForce;
            HistoryMaxItems = s.HistoryMaxItems;
            HistoryMaxSize = s.HistoryMaxSize;
            SettingsChanged = s.SettingsChanged;
        }
    }
}
