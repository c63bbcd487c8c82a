using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using VelmeVan.Secrets;
using VelmeVan.Stubs.SyncServers;
using VelmeVan.Sync;
using static VelmeVan.Tests.TestSupport;
using VelmeVan.Sync.OneDrive;

namespace VelmeVan.Tests;

/// <summary>OneDrive sync as the app joins it (MicrosoftAccount, GraphClient, OneDriveProvider, SyncEngine),
/// against the local Microsoft stand-in; the browser step runs through stubs/bin/xdg-open.</summary>
public sealed class OneDriveTests
{
    /// <summary>
    /// One client serves every account and Graph client in this class; no test disposes it.
    /// </summary>
    private static readonly HttpClient Http = new();
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private static MicrosoftAccount Account(OneDriveServer server, MicrosoftIdentity identity) =>
        new(identity, SecretStore.Current, Http, server.LoginUrl);

    private static async Task<MicrosoftAccount> SignInAsync(OneDriveServer server, MicrosoftIdentity? identity = null)
    {

        // A fresh identity per call keeps this sign-in apart from what other tests stored in the
        // shared secret store; SignInSurvivesRestartThroughRefreshToken passes its own so it can
        // find its token again.
        var account = Account(server, identity ?? new MicrosoftIdentity(Guid.NewGuid().ToString(), "common"));
        // Sign-in is bounded to 30 seconds and still ends when the test run is cancelled, so a
        // stuck browser step fails the test instead of hanging it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        await account.SignInAsync(timeout.Token);
        return account;
    }

    private static async Task<GraphClient> SignedInGraphAsync(OneDriveServer server) =>
        new(Http, await SignInAsync(server), server.GraphUrl);

    [Fact]
    public async Task SignInSurvivesRestartThroughRefreshToken()
    {
        using var server = new OneDriveServer();
        var identity = new MicrosoftIdentity(Guid.NewGuid().ToString(), "common");
        var graph = new GraphClient(Http, await SignInAsync(server, identity), server.GraphUrl);
        Assert.Equal("nutzer@example.test", (await graph.GetMeAsync(Ct))?.UserPrincipalName);

        // A new account over the same store (the next start) gets its access by the stored refresh token.
        var restarted = Account(server, identity);
        // Signed in without calling SignInAsync: the state comes only from the secret store, under
        // the same identity.
        Assert.True(restarted.IsSignedIn);
        Assert.NotNull((await new GraphClient(Http, restarted, server.GraphUrl).GetMyDriveAsync(Ct))?.Id);
    }

    [Fact]
    public async Task BrowseDriveRootFollowsNextLinks()
    {
        using var server = new OneDriveServer { PageSize = 2 };
        var graph = await SignedInGraphAsync(server);
        var docs = server.AddFolder(server.MyDriveId, null, "Dokumente");
        server.AddFolder(server.MyDriveId, null, "Archiv");
        // Tresore sits inside Dokumente, so the root listing must not contain it, and the inner
        // listing must name Dokumente as its parent.
        server.AddFolder(server.MyDriveId, docs, "Tresore");

        var drive = await graph.GetMyDriveAsync(Ct);
        var root = await graph.ListChildrenAsync(drive!.Id!, null, Ct);
        Assert.Equal(["Archiv", "Dokumente"], root.Select(i => i.Name));
        Assert.All(root, i => Assert.True(i.IsFolder));
        var inner = await graph.ListChildrenAsync(drive.Id!, docs, Ct);
        Assert.Equal(docs, Assert.Single(inner).ParentReference?.Id);
    }

    [Fact]
    public async Task SyncCreatesUploadsAndTakesInRemoteChanges()
    {
        using var server = new OneDriveServer();
        var graph = await SignedInGraphAsync(server);
        var target = new OneDriveTarget(server.MyDriveId, "root", "Tresor Familie.kdbx");
        var key = Key();
        var local = new PwDatabase { MasterKey = key };
        AddEntry(local, "Bank");
        // Marks the conditional upload as already verified; StaleOrBlindUploadEndsInConflict runs
        // the probe itself.
        var engine = new SyncEngine(new OneDriveProvider(graph, target, conditionalUploadVerified: true));
        // The database lives only in memory here, so saving has nothing to do.
        Task Save(CancellationToken _) => Task.CompletedTask;

        // No known remote version and no file on the drive yet: the engine creates the file.
        var created = await engine.SyncAsync(local, key, null, true, Save, Ct);
        Assert.Equal(SyncStatus.Created, created.Status);
        Assert.Contains(await graph.ListChildrenAsync(server.MyDriveId, null, Ct), i => i.Name == target.FileName);

        AddEntry(local, "Mail");
        // The version from the create is the one the upload is conditional on; a successful upload
        // must return a new one.
        var uploaded = await engine.SyncAsync(local, key, created.RemoteVersion, true, Save, Ct);
        Assert.Equal(SyncStatus.Uploaded, uploaded.Status);
        Assert.NotEqual(created.RemoteVersion, uploaded.RemoteVersion);

        // A second device opens the file, with the version its download named, and adds an entry.
        var download = (await graph.DownloadAsync(target, Ct))!.Value;
        var other = KdbxBytes.Load(download.Content, key);
        Assert.Equal(["Bank", "Mail"], Titles(other));
        AddEntry(other, "Shop");
        var otherUp = await new SyncEngine(new OneDriveProvider(graph, target, true))
            .SyncAsync(other, key, download.ETag, true, Save, Ct);
        Assert.Equal(SyncStatus.Uploaded, otherUp.Status);

        // The first engine still holds a version the other device has replaced, so it must merge
        // instead of overwriting "Shop".
        var pulled = await engine.SyncAsync(local, key, uploaded.RemoteVersion, false, Save, Ct);
        Assert.Equal(SyncStatus.Merged, pulled.Status);
        Assert.Equal(["Bank", "Mail", "Shop"], Titles(local));
        // After the merge, the version the engine keeps is the server's current ETag, so the next
        // sync starts from it.
        Assert.Equal(pulled.RemoteVersion, (await graph.GetItemAsync(target, Ct))?.ETag);

        // A non-ASCII file name must reach the drive unchanged in its path.
        var emoji = new OneDriveTarget(server.MyDriveId, "root", "Tresor 🔑.kdbx");
        await new SyncEngine(new OneDriveProvider(graph, emoji, true)).SyncAsync(local, key, null, true, Save, Ct);
        Assert.Contains(await graph.ListChildrenAsync(server.MyDriveId, null, Ct), i => i.Name == emoji.FileName);
    }

    [Fact]
    public async Task StaleOrBlindUploadEndsInConflict()
    {
        using var server = new OneDriveServer();
        var graph = await SignedInGraphAsync(server);
        var target = new OneDriveTarget(server.MyDriveId, "root", "tresor.kdbx");
        var provider = new OneDriveProvider(graph, target);

        // With no expected version and no file yet, the upload creates the file.
        var first = await provider.UploadAsync(new byte[] { 1 }, null, Ct);
        // With no expected version over an existing file, the upload is blind and is refused.
        await Assert.ThrowsAsync<SyncConflictException>(() => provider.UploadAsync(new byte[] { 2 }, null, Ct));
        var second = await provider.UploadAsync(new byte[] { 3 }, first, Ct);
        // "first" was replaced by "second", so an upload based on it is stale and is refused.
        await Assert.ThrowsAsync<SyncConflictException>(() => provider.UploadAsync(new byte[] { 4 }, first, Ct));

        // The app's one-time probe counts the refused stale upload as protection and changes nothing.
        Assert.True(await graph.VerifyConditionalUploadAsync(target, Ct));
        var remote = await provider.DownloadAsync(Ct);
        Assert.Equal([3], remote!.Content);
        Assert.Equal(second, remote.Version);
    }

    [Fact]
    public async Task RefusedTokenAsksForSignIn()
    {
        using var server = new OneDriveServer();
        using var elsewhere = new OneDriveServer();
        // The token from one server is unknown to the other: Graph answers 401.
        var graph = new GraphClient(Http, await SignInAsync(server), elsewhere.GraphUrl);

        // On the 401, the profile call gives null and the teams call an empty list; only the drive
        // call turns it into a request to sign in.
        Assert.Null(await graph.GetMeAsync(Ct));
        Assert.Empty(await graph.ListJoinedTeamsAsync(Ct));
        await Assert.ThrowsAsync<SignInRequiredException>(() => graph.GetMyDriveAsync(Ct));
    }
}
