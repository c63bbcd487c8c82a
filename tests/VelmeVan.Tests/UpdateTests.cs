using System.Security.Cryptography;
using System.Text;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.Stubs.SyncServers;
using VelmeVan.Sync.Protocol;

namespace VelmeVan.Tests;

public class UpdateTests
{
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// An empty sha keeps the valid 64-character default, so a test must pass a non-empty value to
    /// break the checksum.
    /// </summary>
    private static byte[] Manifest(string version = "2.0.0", string product = "VelmeVan", string sha = "") =>
        Encoding.UTF8.GetBytes($$"""
            {"product":"{{product}}","version":"{{version}}","notes":{"de":"Neu","en":"New"},
             "packages":[{"rid":"osx-arm64","url":"https://example.org/VelmeVan.tar.gz","size":10,"sha256":"{{(sha == "" ? Sha : sha)}}"},
                         {"rid":"win-x64","kind":"msi","url":"https://example.org/VelmeVan.msi","size":20,"sha256":"{{Sha}}"}]}
            """);

    [Fact]
    public void Parse_PicksThePackageForTheRid_AndSaysWhatIsWrong()
    {
        var manifest = UpdateManifest.Parse(Manifest(), "osx-arm64", out string problem);
        Assert.NotNull(manifest);
        Assert.Equal("", problem);
        Assert.Equal(new UpdateVersion(2, 0, 0, ""), manifest.ParsedVersion);
        Assert.Equal("https://example.org/VelmeVan.tar.gz", manifest.Find("osx-arm64")!.Url);
        Assert.Equal(20, manifest.FindDownload("win-x64", "msi")!.SizeBytes);
        // The only win-x64 package has kind "msi", so it is found through FindDownload with that
        // kind but not through Find.
        Assert.Null(manifest.Find("win-x64"));
        Assert.Equal("Neu", manifest.NotesFor("de"));

        // Parse fails when the requested rid has no package, and the message names the rid.
        Assert.Null(UpdateManifest.Parse(Manifest(), "linux-x64", out problem));
        Assert.Equal(Strings.Format("FehlerKeinPaketFurRid", "linux-x64"), problem);
        Assert.Null(UpdateManifest.Parse(Manifest(product: "Other"), "osx-arm64", out problem));
        Assert.Equal(Strings.Get("FehlerManifestFremd"), problem);
        Assert.Null(UpdateManifest.Parse(Manifest(sha: "xyz"), "osx-arm64", out problem));
        Assert.Equal(Strings.Get("FehlerPruefsummeUngultig"), problem);
    }

    [Fact]
    public async Task LocalFeed_IsRefusedUnsignedOrForged_WhileTheOwnKeyAcceptsTheSameBytes()
    {
        string folder = Directory.CreateTempSubdirectory("velmevan-feed-").FullName;
        try
        {
            using var feed = new UpdateFeedServer(folder);
            File.WriteAllBytes(Path.Combine(folder, "latest.json"), Manifest());
            // An empty signature file must be refused like any bad signature.
            File.WriteAllBytes(Path.Combine(folder, "latest.json.sig"), []);
            // The feed URL points the update source at the local server started above.
            IUpdateSource source = UpdateFeed.Create(new AppSettings { UpdateFeedUrl = feed.FeedUrl });

            var unsigned = await UpdateFeed.FetchVerifiedManifestAsync(source, TestContext.Current.CancellationToken);
            Assert.Null(unsigned.Manifest);
            Assert.Equal(Strings.Get("FehlerSignatur"), unsigned.Problem);

            // This key is generated here, so the app does not accept it, even though the signature
            // covers exactly the bytes served.
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            File.WriteAllBytes(Path.Combine(folder, "latest.json.sig"),
                key.SignData(Manifest(), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
            var forged = await UpdateFeed.FetchVerifiedManifestAsync(source, TestContext.Current.CancellationToken);
            Assert.Null(forged.Manifest);
            Assert.Equal(Strings.Get("FehlerSignatur"), forged.Problem);

            // The bytes the feed serves pass with the key that signed them, and then parse.
            var (raw, signature) = await source.FetchManifestAsync(TestContext.Current.CancellationToken);
            // The refusal comes from the key alone: the same signature verifies once this key's
            // public PEM is supplied.
            Assert.True(ReleaseSignature.Verify(raw, signature, [key.ExportSubjectPublicKeyInfoPem()]));
            Assert.NotNull(UpdateManifest.Parse(raw, "osx-arm64", out _));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Decide_UpToDate_Available_Skipped()
    {
        var manifest = UpdateManifest.Parse(Manifest("2.0.0"), "osx-arm64", out _)!;
        UpdateVersion.TryParse("1.5.0", out var current);
        UpdateVersion.TryParse("2.0.0", out var same);

        Assert.Equal(UpdateOutcome.UpToDate, UpdateCheck.Decide(same, manifest, "", true, "osx-arm64").Outcome);
        // The skipped version 1.9.0 differs from the offered 2.0.0, so the update is still
        // offered.
        var available = UpdateCheck.Decide(current, manifest, "1.9.0", true, "osx-arm64");
        Assert.Equal(UpdateOutcome.Available, available.Outcome);
        Assert.True(available.IsActionable);
        // A leading "v" on the skipped version still matches 2.0.0.
        Assert.Equal(UpdateOutcome.Skipped, UpdateCheck.Decide(current, manifest, "v2.0.0", true, "osx-arm64").Outcome);
        // The manual check does not honour the skip.
        Assert.Equal(UpdateOutcome.Available, UpdateCheck.Decide(current, manifest, "2.0.0", false, "osx-arm64").Outcome);
        // The manifest was parsed for osx-arm64, yet Decide checks the rid again and fails without
        // a package for it.
        var noPackage = UpdateCheck.Decide(current, manifest, "", true, "linux-x64");
        Assert.Equal(UpdateOutcome.Failed, noPackage.Outcome);
        Assert.Equal(Strings.Format("FehlerUpdateKeinPaket", "linux-x64"), noPackage.Message);
    }

    [Fact]
    public void DownloadResume_206_200_416()
    {
        // A 206 is appended only when its range starts at the 40 bytes already held; the same
        // answer starting at 0 fails.
        Assert.Equal(DownloadResume.Step.Append, DownloadResume.Decide(40, 100, 206, 40));
        Assert.Equal(DownloadResume.Step.Fail, DownloadResume.Decide(40, 100, 206, 0));
        // A 200 sends the whole file, so the partial download is restarted.
        Assert.Equal(DownloadResume.Step.Restart, DownloadResume.Decide(40, 100, 200, null));
        // A 416 means completion only when all 100 bytes are already present; with 40 it is a
        // failure.
        Assert.Equal(DownloadResume.Step.Complete, DownloadResume.Decide(100, 100, 416, null));
        Assert.Equal(DownloadResume.Step.Fail, DownloadResume.Decide(40, 100, 416, null));
    }
}
