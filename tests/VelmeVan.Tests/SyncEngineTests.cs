using System.Text;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using VelmeVan.Sync;

namespace VelmeVan.Tests;

public class SyncEngineTests
{
    private static CompositeKey Key(string password)
    {
        var key = new CompositeKey();
        key.AddUserKey(new KcpPassword(Encoding.UTF8.GetBytes(password)));
        return key;
    }

    private static PwEntry AddEntry(PwGroup group, string title, string password)
    {
        var entry = new PwEntry(true, true);
        entry.Strings.Set(PwDefs.TitleField, new ProtectedString(false, title));
        entry.Strings.Set(PwDefs.PasswordField, new ProtectedString(true, password));
        group.AddEntry(entry, true);
        return entry;
    }

    private static void Change(PwEntry entry, string password, PwDatabase db)
    {
        Thread.Sleep(20); // distinct modification times
        // The backup goes into History before the password changes, so the history keeps the old
        // value.
        entry.CreateBackup(db);
        entry.Strings.Set(PwDefs.PasswordField, new ProtectedString(true, password));
        // Touch(true) sets the modification time that the merge compares to pick the newer entry.
        entry.Touch(true);
    }

    /// <summary>
    /// Single throws on no match or on several, so titles must be unique within a test.
    /// </summary>
    private static PwEntry Find(PwDatabase db, string title) =>
        db.RootGroup.GetEntries(true).Single(e => e.Strings.ReadSafe(PwDefs.TitleField) == title);

    /// <summary>Remote held in memory; uploads need the current version, like an ETag with If-Match.</summary>
    private sealed class MemoryProvider : ISyncProvider
    {
        public byte[]? Content;
        public int Version;
        public bool RefuseUploads;
        public int Uploads;

        public Task<RemoteMetadata?> GetMetadataAsync(CancellationToken cancellationToken) =>
            Task.FromResult(Content == null ? null : new RemoteMetadata("v" + Version, Content.Length, null));

        public Task<RemoteDatabase?> DownloadAsync(CancellationToken cancellationToken) =>
            Task.FromResult(Content == null ? null : new RemoteDatabase(Content, "v" + Version));

        public Task<string> UploadAsync(ReadOnlyMemory<byte> content, string? ifMatchVersion, CancellationToken cancellationToken)
        {
            Uploads++;
            // Every call is counted before the check, so refused attempts show in Uploads. An
            // upload is accepted only when ifMatchVersion equals the current version; with no
            // content only null matches, which makes a first upload a create.
            if (RefuseUploads || ifMatchVersion != (Content == null ? null : "v" + Version))
                throw new SyncConflictException("remote changed");
            Content = content.ToArray();
            // Pre-increment: from version 0 the first upload returns "v1" and the next returns
            // "v2".
            return Task.FromResult("v" + ++Version);
        }
    }

    private static Task<SyncResult> Sync(MemoryProvider remote, PwDatabase local, string? last, bool changed) =>
        new SyncEngine(remote).SyncAsync(local, Key("remote-pw"), last, changed, _ => Task.CompletedTask,
            TestContext.Current.CancellationToken);

    [Fact]
    public void SavedBytesLoadBackWithTheKeyAndRefuseAnother()
    {
        var db = new PwDatabase { MasterKey = Key("secret") };
        var group = new PwGroup(true, true, "Banking", PwIcon.Homebanking);
        db.RootGroup.AddGroup(group, true);
        var entry = AddEntry(group, "Bank", "old");
        Change(entry, "new", db);
        db.CustomData.Set("VelmeVan.Fields", "PIN\tP");

        byte[] bytes = KdbxBytes.Save(db);
        var loaded = KdbxBytes.Load(bytes, Key("secret"));

        var back = Find(loaded, "Bank");
        Assert.Equal("Banking", back.ParentGroup!.Name);
        Assert.Equal("new", back.Strings.ReadSafe(PwDefs.PasswordField));
        Assert.True(back.Strings.Get(PwDefs.PasswordField)!.IsProtected);
        Assert.Equal("old", back.History.GetAt(0).Strings.ReadSafe(PwDefs.PasswordField));
        Assert.Equal("PIN\tP", loaded.CustomData.Get("VelmeVan.Fields"));
        Assert.Throws<InvalidCompositeKeyException>(() => KdbxBytes.Load(bytes, Key("wrong")));
    }

    [Fact]
    public async Task FirstSyncCreatesThenLocalChangeUploads()
    {
        var local = new PwDatabase { MasterKey = Key("remote-pw") };
        AddEntry(local.RootGroup, "Mail", "a");
        var remote = new MemoryProvider();

        var created = await Sync(remote, local, null, true);
        Assert.Equal(SyncStatus.Created, created.Status);
        Assert.Equal("a", Find(KdbxBytes.Load(remote.Content!, Key("remote-pw")), "Mail").Strings.ReadSafe(PwDefs.PasswordField));

        Change(Find(local, "Mail"), "b", local);
        var uploaded = await Sync(remote, local, created.RemoteVersion, true);
        Assert.Equal(SyncStatus.Uploaded, uploaded.Status);
        Assert.Equal("v2", uploaded.RemoteVersion);
    }

    [Fact]
    public async Task ChangesOnBothSidesAreMergedNewerWinsOlderInHistory()
    {
        var local = new PwDatabase { MasterKey = Key("remote-pw") };
        AddEntry(local.RootGroup, "Shared", "base");
        AddEntry(local.RootGroup, "Gone", "x");
        var remote = new MemoryProvider();
        var first = await Sync(remote, local, null, true);

        // The other device: changes "Shared" later than this one, deletes "Gone", adds "New".
        var other = KdbxBytes.Load(remote.Content!, Key("remote-pw"));
        Change(Find(local, "Shared"), "local", local);
        // Changed after the local copy, so the remote entry is the newer one and wins, and the
        // local value goes into history after "base".
        Change(Find(other, "Shared"), "remote", other);
        var gone = Find(other, "Gone");
        gone.ParentGroup!.Entries.Remove(gone);
        // The deletion record lets the merge remove "Gone" from the local side instead of keeping
        // the local copy.
        other.DeletedObjects.Add(new PwDeletedObject(gone.Uuid, DateTime.UtcNow));
        AddEntry(other.RootGroup, "New", "n");
        remote.Content = KdbxBytes.Save(other);
        // Written directly, not through UploadAsync. The bump makes the version differ from
        // first.RemoteVersion, so the engine sees a remote change.
        remote.Version++;

        var result = await Sync(remote, local, first.RemoteVersion, true);

        Assert.Equal(SyncStatus.Merged, result.Status);
        var shared = Find(local, "Shared");
        Assert.Equal("remote", shared.Strings.ReadSafe(PwDefs.PasswordField));
        Assert.Equal(["base", "local"],
            shared.History.Select(h => h.Strings.ReadSafe(PwDefs.PasswordField)).ToArray());
        Assert.DoesNotContain(local.RootGroup.GetEntries(true), e => e.Strings.ReadSafe(PwDefs.TitleField) == "Gone");
        Assert.Equal("n", Find(local, "New").Strings.ReadSafe(PwDefs.PasswordField));
        Assert.Equal("remote", Find(KdbxBytes.Load(remote.Content!, Key("remote-pw")), "Shared").Strings.ReadSafe(PwDefs.PasswordField));
    }

    [Fact]
    public async Task ThreeRefusedUploadsEndInConflict()
    {
        var local = new PwDatabase { MasterKey = Key("remote-pw") };
        AddEntry(local.RootGroup, "Mail", "a");
        var remote = new MemoryProvider { Content = KdbxBytes.Save(local), RefuseUploads = true };

        // "v0" matches the remote version, so only the upload step fails. The engine gives up
        // after three refused tries and reports no version.
        var result = await Sync(remote, local, "v0", true);

        Assert.Equal(SyncStatus.Conflict, result.Status);
        Assert.Null(result.RemoteVersion);
        Assert.Equal(3, result.Attempts);
        Assert.Equal(3, remote.Uploads);
    }
}
