using System.Diagnostics;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using VelmeVan.Secrets;
using VelmeVan.Stubs.SyncServers;
using VelmeVan.Sync;
using static VelmeVan.Tests.TestSupport;
using VelmeVan.Sync.Nextcloud;

namespace VelmeVan.Tests;

/// <summary>Nextcloud sync as the app joins it (NextcloudServer, NextcloudLoginFlow, NextcloudAccounts,
/// WebDavClient, NextcloudProvider, SyncEngine), against the local Nextcloud stand-in; the browser step
/// runs as the dialog does it, through stubs/bin/xdg-open.</summary>
public sealed class NextcloudTests
{
    private static readonly HttpClient Http = new();
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    /// <summary>The dialog's sign-in: start the flow, open the login page, poll, keep the app password.</summary>
    private static async Task<NextcloudCredentials> SignInAsync(NextcloudStandIn server, NextcloudAccounts accounts)
    {

        // Caps the whole sign-in at 30 seconds, so a poll that never sees a grant fails the test
        // instead of hanging.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var flow = new NextcloudLoginFlow(Http);
        // The address includes an app path; Normalise must cut it back to the server base, as the
        // test below checks.
        var started = await flow.StartAsync(NextcloudServer.Normalise(server.BaseUrl + "/index.php/apps/files"), timeout.Token);
        // The stub opener completes the login; the process handle is disposed at once, and
        // WaitAsync's polling detects the grant.
        using (Process.Start(new ProcessStartInfo(started.LoginUrl.AbsoluteUri) { UseShellExecute = true })) { }
        var credentials = await flow.WaitAsync(started, timeout.Token);
        accounts.Save(credentials);
        return credentials;
    }

    [Fact]
    public async Task LoginFlowKeepsAnAccountThatListsTheFolders()
    {
        // A user name with a space exercises escaping in the login flow and in DAV paths.
        using var server = new NextcloudStandIn("jo ann");
        server.AddFolder("Passwörter");
        server.AddFolder("Passwörter/Alt");
        var accounts = new NextcloudAccounts(new InMemorySecretStore());

        var signedIn = await SignInAsync(server, accounts);
        Assert.Equal(new Uri(server.BaseUrl), signedIn.Server);
        var stored = accounts.Load(new Uri(server.BaseUrl), "jo ann");
        Assert.Equal(signedIn, stored);

        var dav = new WebDavClient(Http, stored!);
        Assert.Equal("jo ann", await dav.GetUserIdAsync(Ct));
        // Listing is one level deep: the root shows only "Passwörter", not its subfolder.
        var root = Assert.Single(await dav.ListAsync("", Ct));
        Assert.True(root.IsFolder);
        Assert.Equal("Passwörter", root.Name);
        var inner = Assert.Single(await dav.ListAsync(root.RelativePath, Ct));
        // RelativePath is the full path from the root, not just the name.
        Assert.Equal("Passwörter/Alt", inner.RelativePath);
    }

    [Fact]
    public async Task SyncCreatesTheFileAndCarriesChangesBothWays()
    {
        using var server = new NextcloudStandIn();
        server.AddFolder("Passwörter");
        var credentials = await SignInAsync(server, new NextcloudAccounts(new InMemorySecretStore()));
        var key = Key();
        var local = new PwDatabase { MasterKey = key };
        AddEntry(local, "Bank");
        // Here the path has a leading slash and the second device's path has none; both must
        // address the same file.
        var provider = new NextcloudProvider(new WebDavClient(Http, credentials), "/Passwörter/Tresor Familie.kdbx");
        var engine = new SyncEngine(provider);
        Task Save(CancellationToken _) => Task.CompletedTask;

        var created = await engine.SyncAsync(local, key, null, true, Save, Ct);
        Assert.Equal(SyncStatus.Created, created.Status);
        var listed = Assert.Single(await new WebDavClient(Http, credentials).ListAsync("Passwörter", Ct));
        // The version the sync reports is the server's ETag.
        Assert.Equal(created.RemoteVersion, listed.ETag);

        // A second device (its own client) opens the file with the version its download named and adds an entry.
        var otherProvider = new NextcloudProvider(new WebDavClient(Http, credentials), "Passwörter/Tresor Familie.kdbx");
        var download = await otherProvider.DownloadAsync(Ct);
        Assert.Equal(created.RemoteVersion, download!.Version);
        var other = KdbxBytes.Load(download.Content, key);
        AddEntry(other, "Mail");
        var otherUp = await new SyncEngine(otherProvider).SyncAsync(other, key, download.Version, true, Save, Ct);
        Assert.Equal(SyncStatus.Uploaded, otherUp.Status);

        AddEntry(local, "Shop");
        // The version passed in is stale after the other device's upload, so the engine has to
        // merge rather than overwrite.
        var merged = await engine.SyncAsync(local, key, created.RemoteVersion, true, Save, Ct);
        Assert.Equal(SyncStatus.Merged, merged.Status);
        Assert.Equal(["Bank", "Mail", "Shop"], Titles(local));
        Assert.Equal(merged.RemoteVersion, (await provider.GetMetadataAsync(Ct))!.Version);
        Assert.Equal(["Bank", "Mail", "Shop"], Titles(KdbxBytes.Load((await otherProvider.DownloadAsync(Ct))!.Content, key)));
    }

    [Fact]
    public async Task StaleOrBlindUploadEndsInConflict()
    {
        using var server = new NextcloudStandIn();
        var credentials = await SignInAsync(server, new NextcloudAccounts(new InMemorySecretStore()));
        var provider = new NextcloudProvider(new WebDavClient(Http, credentials), "tresor.kdbx");

        // A null version means create-only, so a second blind upload onto the existing file
        // conflicts.
        var first = await provider.UploadAsync(new byte[] { 1 }, null, Ct);
        await Assert.ThrowsAsync<SyncConflictException>(() => provider.UploadAsync(new byte[] { 2 }, null, Ct));
        var second = await provider.UploadAsync(new byte[] { 3 }, first, Ct);
        // After the second upload, the first version is stale.
        await Assert.ThrowsAsync<SyncConflictException>(() => provider.UploadAsync(new byte[] { 4 }, first, Ct));

        var remote = await provider.DownloadAsync(Ct);
        // Neither refused upload changed the stored content.
        Assert.Equal([3], remote!.Content);
        Assert.Equal(second, remote.Version);
        // A PUT into a folder that does not exist is a plain error, not a conflict.
        var missing = new NextcloudProvider(new WebDavClient(Http, credentials), "Fehlt/tresor.kdbx");
        await Assert.ThrowsAsync<SyncException>(() => missing.UploadAsync(new byte[] { 5 }, null, Ct));
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndADeadServerIsOffline()
    {
        using var server = new NextcloudStandIn();
        var credentials = await SignInAsync(server, new NextcloudAccounts(new InMemorySecretStore()));
        // A wrong app password must surface as an auth failure, distinct from offline.
        var wrong = new NextcloudProvider(new WebDavClient(Http, credentials with { AppPassword = "falsch" }), "tresor.kdbx");
        await Assert.ThrowsAsync<NextcloudAuthException>(() => wrong.GetMetadataAsync(Ct));

        server.Dispose();
        var gone = new NextcloudProvider(new WebDavClient(Http, credentials), "tresor.kdbx");
        await Assert.ThrowsAsync<SyncOfflineException>(() => gone.GetMetadataAsync(Ct));
        await Assert.ThrowsAsync<SyncOfflineException>(() => new NextcloudLoginFlow(Http).StartAsync(credentials.Server, Ct));
    }
}
