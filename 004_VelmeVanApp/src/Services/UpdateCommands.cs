/*
 * Drives an application update from the check through to shutdown: CheckAsync fetches a verified
 * manifest through UpdateFeed, saves the check time only when that succeeds, and leaves the
 * version comparison to UpdateCheck.Decide. The resulting UpdateDecision goes to PromptAsync,
 * whose primary button leads to InstallAsync and whose secondary button stores the offered version
 * as skipped in AppSettingsStore. InstallAsync and RollBackAsync follow the same order: find the
 * installation, check permissions, resolve unsaved changes, confirm, then hand off to
 * UpdateInstaller or WindowsMsiUpdate and shut the desktop lifetime down. Downloads go through
 * PrepareAsync, which stages the file in a directory that its failure paths and the callers' catch
 * blocks delete again.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Threading;
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;
using FluentIcons.Common;

namespace VelmeVan.App.Services;

/// <summary>
/// Der ganze Ablauf eines Updates — prüfen, fragen, laden, prüfen, ersetzen, beenden — als statische
/// Dienste, damit auch das Hauptmenü und der Assistent darauf zeigen können.
/// </summary>
public static class UpdateCommands
{
    /// <summary>
    /// All manifest lookups use the runtime identifier of the running platform.
    /// </summary>
    internal static readonly string RuntimeIdentifier =
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-"
        + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// Die Prüfung beim Start, wenn sie eingeschaltet ist und der Zeitabstand verstrichen ist
    /// (`UpdateCheck.ShouldCheckOnStartup`). Die <i>manuelle</i> Prüfung umgeht das vollständig.
    ///
    /// Anders als die manuelle Prüfung zeigt diese bei einem Fehlschlag nichts, und der Zeitpunkt der
    /// letzten Prüfung wird dann nicht verschoben — der nächste Start prüft erneut.
    /// </summary>
    public static async Task<UpdateDecision> CheckOnStartupAsync()
    {
        // Settings are read without network access; when the check is disabled or the interval has
        // not passed, no request is made. For example, with a last check at 10:00 UTC and 20:00
        // UTC now on the same day, 10 hours is below the 24-hour default and nothing is fetched.
        AppSettings settings = AppSettingsStore.Current;
        if (!UpdateCheck.ShouldCheckOnStartup(
                settings.IsUpdateCheckEnabled, settings.LastUpdateCheckUtc, DateTime.UtcNow, UpdateCheck.DefaultInterval))
        {
            // Returning UpToDate instead of Skipped means PromptIfAvailableAsync shows nothing for
            // this result.
            return UpdateDecision.UpToDate(CurrentVersion());
        }

        // Startup checks honour the skipped version, so a version the user skipped comes back as
        // Skipped and opens no dialog.
        return await CheckAsync(honourSkip: true, CancellationToken.None);
    }

    /// <summary>
    /// Die manuelle Prüfung: beachtet keine übersprungene Version und meldet auch Fehlschläge.
    /// Die Entscheidung selbst steht in `UpdateCheck`.
    /// </summary>
    public static async Task CheckManuallyAsync(Window owner, MainWindowViewModel shell)
    {
        // With honourSkip false, a version skipped earlier is still reported as Available and
        // offered again.
        UpdateDecision decision = await CheckAsync(honourSkip: false, CancellationToken.None);
        switch (decision.Outcome)
        {
            case UpdateOutcome.Available:
                await PromptAsync(owner, shell, decision);
                break;
            case UpdateOutcome.Failed:
                await ShowAsync(owner, "Suche fehlgeschlagen", decision.Message,
                    Symbol.ErrorCircle);
                break;
            // Covers UpToDate and Skipped. Decide only returns Skipped when honourSkip is true, so
            // here this message means the running version is the newest.
            default:
                await ShowAsync(owner, "Keine Updates",
                    $"VelmeVan {CurrentVersion()} ist die neueste Version.", Symbol.CheckmarkCircle);
                break;
        }
    }

    /// <summary>
    /// Nach der Prüfung beim Start: ist ein Update verfügbar, erscheint derselbe Dialog wie bei der
    /// manuellen Prüfung.
    /// </summary>
    public static async Task PromptIfAvailableAsync(Window owner, MainWindowViewModel shell, UpdateDecision decision)
    {
        // Only Available opens the dialog; Failed and Skipped results from the startup check stay
        // silent.
        if (decision.Outcome == UpdateOutcome.Available)
        {
            await PromptAsync(owner, shell, decision);
        }
    }

    private static async Task<UpdateDecision> CheckAsync(bool honourSkip, CancellationToken cancel)
    {
        AppSettings settings = AppSettingsStore.Current;
        (UpdateManifest? manifest, string message) = await UpdateFeed.FetchVerifiedManifestAsync(
            UpdateFeed.Create(settings), cancel);

        // A null manifest means fetching or verification failed. The message comes from
        // UpdateFeed, and LastUpdateCheckUtc stays unchanged, so the next start checks again.
        if (manifest is null)
        {
            return UpdateDecision.Failed(message);
        }

        // The time is saved before deciding, so a successful fetch counts as a check even when
        // Decide then fails for lack of a package for this platform.
        settings.LastUpdateCheckUtc = DateTime.UtcNow;
        AppSettingsStore.Save();

        // RuntimeIdentifier joins the OS prefix with the lowercased process architecture, e.g.
        // "linux" and X64 give "linux-x64", "osx" and Arm64 give "osx-arm64"; manifest.Find looks
        // the package up under that key.
        return UpdateCheck.Decide(CurrentVersion(), manifest, settings.SkippedUpdateVersion, honourSkip, RuntimeIdentifier);
    }

    /// <summary>
    /// An AppVersion.Current that does not parse falls back to the default UpdateVersion instead of
    /// throwing.
    /// </summary>
    private static UpdateVersion CurrentVersion() =>
        UpdateVersion.TryParse(AppVersion.Current, out var version) ? version : default;

    private static async Task PromptAsync(Window owner, MainWindowViewModel shell, UpdateDecision decision)
    {
        // Eine Installation aus dem Installationsprogramm zeigt die Größe des MSI-Pakets, sonst die des
        // Pakets aus der Entscheidung.
        UpdatePackage package = (IsFromMsi(UpdateBundleLocator.FindInstallation(AppContext.BaseDirectory))
                ? decision.Manifest?.FindDownload(RuntimeIdentifier, "msi")
                : null)
            ?? decision.Package!;
        // The Package! above relies on callers passing only Available decisions, for which Decide
        // sets a package. For example, 15,938,355 bytes / 1024 / 1024 is about 15.2, shown with
        // "0.#" as "15.2", while 15,728,640 bytes shows as "15".
        double megabytes = package.SizeBytes / 1024.0 / 1024.0;

        string notes = decision.Manifest?.NotesFor(Strings.Current) ?? string.Empty;
        // Release notes, when present, are separated from the preceding text by a blank line;
        // empty or whitespace notes insert nothing into the format string.
        string notesBlock = string.IsNullOrWhiteSpace(notes) ? string.Empty : "\n\n" + notes;

        var dialog = new AppDialog
        {
            Title = Strings.Get("TitelUpdateVerfugbar"),
            Symbol = Symbol.ArrowDownload,
            Content = DialogText.Body(Strings.Format("TextUpdateVerfugbar",
                decision.Version, AppVersion.Current, notesBlock,
                megabytes.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture))),
            PrimaryButtonText = Strings.Get("JetztAktualisieren"),
            SecondaryButtonText = Strings.Get("Uberspringen"),
            CloseButtonText = Strings.Get("Spater"),
        };

        // Closing with "Later" or any other result falls through without action, so the same
        // version is offered again on the next check.
        switch (await dialog.ShowAsync(owner))
        {
            case AppDialogResult.Primary:
                await InstallAsync(owner, shell, decision);
                break;
            case AppDialogResult.Secondary:
                // Stored as text; on later startup checks Decide parses it back with
                // UpdateVersion.TryParse and compares it with the manifest version.
                AppSettingsStore.Current.SkippedUpdateVersion = decision.Version.ToString();
                AppSettingsStore.Save();
                break;
        }
    }

    /// <summary>
    /// Setzt die Installation auf die zuvor gesicherte Version zurück und beendet danach das Programm.
    /// </summary>
    public static async Task RollBackAsync(Window owner, MainWindowViewModel shell)
    {
        // Each step up to the confirmation either shows a dialog and returns or passes on, so
        // nothing changes until the user confirms.
        string? bundle = UpdateBundleLocator.FindInstallation(AppContext.BaseDirectory);
        if (bundle is null)
        {
            await ShowAsync(owner, Strings.Get("TitelNichtMoglich"), Strings.Get("TextKeinBundleRollback"), Symbol.ErrorCircle);
            return;
        }

        var fromMsi = IsFromMsi(bundle);

        // Without a restore point there is nothing to go back to, and the user is only informed.
        RestorePoint? restore = FindRestorePoint(bundle);

        if (restore is null)
        {
            await ShowAsync(owner, Strings.Get("TitelKeineVorherigeVersion"), Strings.Get("TextKeineVorherigeVersion"), Symbol.Info);
            return;
        }

        // When elevation is needed, CanReplace is not consulted; otherwise the user must be able
        // to replace the bundle directly.
        bool elevate = fromMsi || NeedsElevation(bundle);
        if (!elevate && !UpdateInstaller.CanReplace(bundle))
        {
            await ShowAsync(owner, Strings.Get("TitelNichtMoglich"), Strings.Format("TextDarfNichtVerandern", Path.GetDirectoryName(bundle)), Symbol.ErrorCircle);
            return;
        }

        // Unsaved changes are resolved before the confirmation dialog, so cancelling that prompt
        // leaves the program running as it was.
        if (!await ClearUnsavedChangesAsync(owner, shell))
        {
            return;
        }

        // An empty version in the restore point gives the generic phrase instead of a bare
        // "Version ".
        string from = string.IsNullOrEmpty(restore.Value.Version) ? "die vorherige Version" : $"Version {restore.Value.Version}";
        var confirm = new AppDialog
        {
            Title = Strings.Get("TitelVorherigeVersionWiederherstellen"),
            Symbol = Symbol.ArrowReset,
            Content = DialogText.Body(Strings.Format("TextVorherigeVersionWiederherstellen", AppVersion.Current, from)
                                      + (elevate ? Strings.Get("TextWindowsFragtNachAdmin") : string.Empty)),
            PrimaryButtonText = Strings.Get("Wiederherstellen"),
            CloseButtonText = Strings.Get("Abbrechen"),
        };

        if (await confirm.ShowAsync(owner) != AppDialogResult.Primary)
        {
            return;
        }

        try
        {
            StatusMessage.Instance.ShowSuccess(Strings.Get("StatusVorherigeVersionWird"));
            // Exceptions from starting the rollback go to the catch below; the settings are not
            // touched and the program stays open.
            await (fromMsi
                ? WindowsMsiUpdate.StartRollbackAsync(bundle)
                : UpdateInstaller.StartRollbackAsync(bundle, restore.Value.Version, elevate));

            // Die Version, von der aus zurückgesetzt wird, gilt als übersprungen, damit sie nicht
            // gleich wieder angeboten wird.
            if (UpdateVersion.TryParse(AppVersion.Current, out var current))
            {
                // Saved only after the rollback has started; a current version that does not parse
                // leaves the skip setting unchanged.
                AppSettingsStore.Current.SkippedUpdateVersion = current.ToString();
                AppSettingsStore.Save();
            }

            // Shutdown only happens under a classic desktop lifetime; otherwise the program keeps
            // running after the hand-off.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }
        catch (Exception ex)
        {
            await ShowAsync(owner, "Wiederherstellen fehlgeschlagen", ex.Message, Symbol.ErrorCircle);
        }
    }

    private static async Task InstallAsync(Window owner, MainWindowViewModel shell, UpdateDecision decision)
    {
        // Unlike RollBackAsync, unsaved changes are cleared before the installation is even looked
        // up.
        if (!await ClearUnsavedChangesAsync(owner, shell))
        {
            return;
        }

        string? bundle = UpdateBundleLocator.FindInstallation(AppContext.BaseDirectory);
        if (bundle is null)
        {
            await ShowAsync(owner, Strings.Get("TitelUpdateNichtMoglich"), Strings.Get("TextKeinBundleUpdate"), Symbol.ErrorCircle);
            return;
        }

        if (IsFromMsi(bundle))
        {
            await InstallWithMsiAsync(owner, decision, bundle);
            return;
        }

        bool elevate = NeedsElevation(bundle);
        if (!elevate && !UpdateInstaller.CanReplace(bundle))
        {
            await ShowAsync(owner, Strings.Get("TitelUpdateNichtMoglich"), Strings.Format("TextDarfNichtVerandernUndVerschieben", Path.GetDirectoryName(bundle)), Symbol.ErrorCircle);
            return;
        }

        if (!await ConfirmAsync(owner, decision, elevate))
        {
            return;
        }

        // Computed from the bundle and the current UTC time before the try, so the catch can
        // delete the same directory.
        string staging = UpdateInstaller.StagingDirectoryFor(bundle, DateTime.UtcNow);
        try
        {
            // extract true: the tar.gz is verified and unpacked, and staged is the unpacked result
            // passed to StartSwapAsync.
            string? staged = await PrepareAsync(owner, decision.Package!, staging, "update.tar.gz", extract: true);
            if (staged is null)
            {
                // Staging was already deleted by PrepareAsync on every null return.
                return; // Abgebrochen oder abgelehnt — PrepareAsync hat es gemeldet, das Bundle ist unberührt.
            }

            StatusMessage.Instance.ShowSuccess(Strings.Get("StatusUpdateWirdInstalliert"));
            // decision.Package is not null here for the same reason as in PromptAsync.
            await UpdateInstaller.StartSwapAsync(staging, staged, bundle, decision.Package, decision.Version.ToString(), elevate);

            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }
        catch (Exception ex)
        {
            // Staging is removed before the error is shown, so a failed start leaves no download
            // behind.
            TryDelete(staging);
            await ShowAsync(owner, "Update fehlgeschlagen", ex.Message, Symbol.ErrorCircle);
        }
    }

    /// <summary>Update über das MSI-Paket, für Installationen aus dem Installationsprogramm.</summary>
    private static async Task InstallWithMsiAsync(Window owner, UpdateDecision decision, string installation)
    {
        // The MSI package is looked up separately from decision.Package, by runtime identifier and
        // the "msi" kind.
        UpdatePackage? package = decision.Manifest?.FindDownload(RuntimeIdentifier, "msi");
        // Initialised because the out argument is only assigned when package is not null; the ||
        // short-circuits before IsValid otherwise.
        string reason = string.Empty;
        if (package is null || !package.IsValid(out reason))
        {
            await ShowAsync(owner, Strings.Get("TitelUpdateNichtMoglich"),
                package is null ? Strings.Format("FehlerUpdateKeineMsi", RuntimeIdentifier) : reason,
                Symbol.ErrorCircle);
            return;
        }

        // elevate is fixed to true, so the confirmation always carries the administrator notice.
        if (!await ConfirmAsync(owner, decision, elevate: true))
        {
            return;
        }

        // The download directory depends only on the time, not on the installation path.
        string staging = UpdateInstaller.WindowsDownloadDirectoryFor(DateTime.UtcNow);
        try
        {
            // extract false: the verified .msi path itself is returned and handed to
            // StartInstallAsync.
            string? installer = await PrepareAsync(owner, package, staging, "update.msi", extract: false);
            if (installer is null)
            {
                return;
            }

            StatusMessage.Instance.ShowSuccess(Strings.Get("StatusUpdateWirdInstalliert"));
            await WindowsMsiUpdate.StartInstallAsync(staging, installer, package, installation);

            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }
        catch (Exception ex)
        {
            TryDelete(staging);
            await ShowAsync(owner, "Update fehlgeschlagen", ex.Message, Symbol.ErrorCircle);
        }
    }

    /// <summary>
    /// Laden, die Prüfsumme prüfen, dann entweder auspacken oder die geprüfte Datei unverändert zurückgeben.
    /// </summary>
    private static async Task<string?> PrepareAsync(Window owner, UpdatePackage package, string staging, string fileName,
        bool extract)
    {
        // Created here; each early exit below deletes it again before returning null.
        Directory.CreateDirectory(staging);
        string archive = Path.Combine(staging, fileName);

        using var cancellation = new CancellationTokenSource();
        var progressText = new TextBlock { Text = DownloadProgress.Describe(0, package.SizeBytes, TimeSpan.Zero) };
        // The bar's range is in bytes, so progress values can be assigned without scaling.
        var bar = new ProgressBar { Minimum = 0, Maximum = package.SizeBytes, MinWidth = 0 };
        var clock = Stopwatch.StartNew();
        var dialog = new AppDialog
        {
            Title = Strings.Get("TitelUpdateWirdGeladen"),
            Symbol = Symbol.ArrowDownload,
            Content = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left, Children = { bar, progressText } },
            CloseButtonText = Strings.Get("Abbrechen"),
        };
        // Cancel ends the download with an OperationCanceledException, which the first catch below
        // handles silently.
        dialog.CloseButtonClick += (_, _) => cancellation.Cancel();

        // Progress<long> captures the synchronization context of the UI thread it is created on,
        // so the callback may update the controls.
        var progress = new Progress<long>(read =>
        {
            bar.Value = read;
            progressText.Text = DownloadProgress.Describe(read, package.SizeBytes, clock.Elapsed);
        });

        // The download starts before the dialog opens and runs while ShowAsync is awaited.
        Task download = UpdateFeed.Create(AppSettingsStore.Current).DownloadPackageAsync(package, archive, progress, cancellation.Token);
        // Whether the download completes, fails or is cancelled, the continuation hides the dialog
        // on the UI thread, which lets ShowAsync return.
        _ = download.ContinueWith(_ => Dispatcher.UIThread.Post(dialog.Hide), TaskScheduler.Default);

        // Returns either when the user cancels or when the continuation hides the dialog.
        await dialog.ShowAsync(owner);

        try
        {
            await download; // Ein Fehler des Downloads wird hier erneut geworfen.
        }
        catch (OperationCanceledException)
        {
            TryDelete(staging);
            return null;
        }
        catch (Exception ex)
        {
            TryDelete(staging);
            await ShowAsync(owner, Strings.Get("TitelUpdateFehlgeschlagen"), Strings.Format("TextDownloadFehlgeschlagen", ex.Message),
                Symbol.ErrorCircle);
            return null;
        }

        // Runs only after a completed download; the comparison ignores case, so upper- and
        // lowercase hex in the manifest both match.
        string actual = await UpdateInstaller.ComputeSha256Async(archive, CancellationToken.None);
        if (!string.Equals(actual, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(staging);
            await ShowAsync(owner, Strings.Get("TitelUpdateAbgelehnt"),
                Strings.Get("TextPrufsummeStimmtNicht"),
                Symbol.ErrorCircle);
            return null;
        }

        // For the MSI path the verified file is the result; nothing is unpacked.
        if (!extract)
        {
            return archive;
        }

        // On failure Extract returns null and puts the reason into error.
        string? staged = UpdateInstaller.Extract(archive, staging, out string error);
        if (staged is null)
        {
            TryDelete(staging);
            await ShowAsync(owner, "Update fehlgeschlagen", error, Symbol.ErrorCircle);
        }

        // A null from extraction reaches the caller like a cancellation, and InstallAsync then
        // stops without swapping.
        return staged;
    }

    /// <summary>
    /// Klärt ungespeicherte Änderungen vor dem Update; weiter geht es nur, wenn der Nutzer fortfahren lässt.
    /// </summary>
    private static async Task<bool> ClearUnsavedChangesAsync(Window owner, MainWindowViewModel shell)
    {
        // Only Proceed continues; any other outcome of the prompt stops the update or the
        // rollback.
        return await UnsavedChangesPrompt.ResolveAsync(owner, shell, "TextFurDasUpdateBeendet") == UnsavedChangesPrompt.Outcome.Proceed;
    }

    /// <summary>
    /// Der Wiederherstellungspunkt zur Installation: bei einer Installation aus dem Installationsprogramm
    /// der des MSI-Updates, sonst die Sicherung neben der Installation.
    /// </summary>
    public static RestorePoint? FindRestorePoint(string installation) =>
        IsFromMsi(installation) ? WindowsMsiUpdate.FindRestorePoint() : UpdateRollback.Find(installation);

    private static bool IsFromMsi(string? installation) => false;

    private static bool NeedsElevation(string installation) => false;

    private static async Task<bool> ConfirmAsync(Window owner, UpdateDecision decision, bool elevate)
    {
        var dialog = new AppDialog
        {
            Title = Strings.Get("TitelUpdateInstallieren"),
            Symbol = Symbol.ArrowDownload,
            Content = DialogText.Body(Strings.Format("TextUpdateInstallieren", decision.Version)
                                      + (elevate ? Strings.Get("TextWindowsFragtNachAdmin") : string.Empty)),
            PrimaryButtonText = Strings.Get("JetztInstallieren"),
            CloseButtonText = Strings.Get("Abbrechen"),
        };

        // Any result other than the primary button, including closing the dialog, counts as a
        // refusal.
        return await dialog.ShowAsync(owner) == AppDialogResult.Primary;
    }

    private static Task ShowAsync(Window owner, string title, string message, Symbol symbol = Symbol.ErrorCircle)
    {
        // Callers await the returned task, so the following step only runs after OK.
        var dialog = new AppDialog { Title = title, Symbol = symbol, Content = DialogText.Body(message), CloseButtonText = Strings.Get("OK") };
        return dialog.ShowAsync(owner);
    }

    private static void TryDelete(string directory)
    {
        try
        {
            // Only IO and access errors are swallowed, so a failed cleanup does not replace the
            // error that is being reported.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Beim Start: räumt die Reste eines unterbrochenen Updates neben der Installation auf.
    /// </summary>
    public static void CleanUpAfterInterruptedInstall()
    {
        // FindInstallation returns null outside an .app bundle or under App Translocation, and
        // then there is nothing to clean up.
        string? bundle = UpdateBundleLocator.FindInstallation(AppContext.BaseDirectory);
        if (bundle is not null)
        {
            UpdateInstaller.CleanUpStaging(bundle);
        }
    }
}
