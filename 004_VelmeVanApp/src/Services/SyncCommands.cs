/*
 * Links an open KeePass database to a file on OneDrive or a Nextcloud server, syncs the two, and
 * removes the link again, all as static UI commands that take the owning window for their dialogs.
 * Links live in AppSettingsStore.Current.SyncLinks, keyed by the local database path, and the
 * settings are saved right after each change. SyncAsync looks up the link and picks a provider
 * from its Provider field. It hands the open database to SyncEngine, then records the remote
 * version and applies and reports the outcome. Setup signs in to OneDrive where needed and lets a
 * target window pick the remote file. It then either links the open database directly or downloads
 * and opens another one through OpenAndPairCoreAsync. SyncAsync turns every failure it catches
 * into a pending state on the view model, plus either a dialog or a status-bar message depending
 * on the silent flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VelmeVan.App.Localisation;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using VelmeVan.Secrets;
using VelmeVan.Sync;
using VelmeVan.Sync.Nextcloud;
using VelmeVan.Sync.OneDrive;
using FluentIcons.Common;
using KeePassLib;
using KeePassLib.Keys;

namespace VelmeVan.App.Services;

/// <summary>
/// Sync-Befehle: Cloud-Verknüpfung einrichten, abgleichen und wieder aufheben.
/// </summary>
public static class SyncCommands
{
    /// <summary>
    /// Keys of the form DriveId/ParentItemId/FileName that have already had the
    /// missing-overwrite-protection warning. The set lives only in memory, so the warning appears
    /// again once per target after the app restarts. Keys are compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> WarnedTargets = new(StringComparer.Ordinal);

    /// <summary>Die Verknüpfung der offenen Datenbank.</summary>
    public static DatabaseSyncLink LinkFor(VaultViewModel vault)
        => SyncLinkMemory.For(AppSettingsStore.Current.SyncLinks, vault.DatabasePath);

    /// <summary>
    /// Gleicht die offene Datenbank mit ihrer Cloud-Datei ab; ohne Verknüpfung
    /// wird diese zuerst eingerichtet. Gibt zurück, ob der Abgleich gelungen ist.
    /// </summary>
    public static async Task<bool> SyncAsync(Window owner, VaultViewModel? vault, bool silent = false)
    {
        // Overlapping calls on the same vault return false at once instead of starting a second
        // sync against the same session.
        if (vault is null || vault.IsSyncing) return false;

        var link = LinkFor(vault);
        if (link is null)
        {
            // Silent callers never open the setup dialog; an unlinked database simply has nothing
            // to sync.
            if (silent) return false;

            if (!await ConfigureAsync(owner, vault).ConfigureAwait(true)) return false;
            // The link is looked up again because ConfigureAsync stores the new link in the
            // settings rather than returning it.
            link = LinkFor(vault);
            if (link is null) return false;
        }

        // Set before any network work, so the vault shows as linked even if this sync then fails.
        vault.IsSyncLinked = true;

        // Welcher Anbieter zur Verknüpfung gehört.
        WebDavClient? nextcloud;
        // The Provider value "nextcloud", compared case-insensitively, selects WebDAV. Any other
        // value, including an empty one, takes the OneDrive path.
        if (IsNextcloud(link))
        {
            nextcloud = NextcloudClientFor(link);
            // Null covers an unparsable server URL, no stored credentials, and a secret-store
            // failure; each is reported as not signed in.
            if (nextcloud is null)
            {
                MarkPending(vault, Strings.Get("GrundNichtAngemeldet"));
                if (!silent)
                    await ShowAsync(owner, Strings.Get("TitelAnmeldungErforderlich"),
                                    Strings.Get("TextNextcloudNeuVerbinden"),
                                    Symbol.ShieldError).ConfigureAwait(true);
                return false;
            }
        }
        else
        {
            nextcloud = null;

            // Im stillen Fall niemanden zum Anmelden ans Fenster ziehen - nur melden.
            if (silent && !SyncServices.Account.IsSignedIn)
            {
                MarkPending(vault, Strings.Get("GrundNichtAngemeldet"));
                return false;
            }

            // In interactive mode EnsureSignedInAsync may open the sign-in dialog; declining it
            // ends the sync with false.
            if (!silent && !await EnsureSignedInAsync(owner).ConfigureAwait(true))
                return false;
        }

        // A target is built only for OneDrive, so the later target! uses are valid exactly when
        // nextcloud is null.
        OneDriveTarget? target = nextcloud is null
            ? new OneDriveTarget(link.DriveId, link.ParentItemId, link.FileName)
              {
                  DisplayPath = link.DisplayPath,
                  DriveName   = link.DriveName,
              }
            : null;

        // One token source is shared by the progress dialog's cancel button and every awaited step
        // below. It is disposed when the method returns.
        using var cancellation = new CancellationTokenSource();
        AppDialog? progress = silent
            ? null
            : ShowProgress(owner, Describe(link), cancellation);

        // These two flags steer the finally block: a reload happens only when the engine already
        // saved locally and the sync did not reach the end.
        bool completed = false;
        bool savedLocally = false;
        vault.IsSyncing = true;
        try
        {
            // Passed to the engine as a callback that writes the in-memory state to the local file
            // and clears the dirty flag. It also sets savedLocally, so a later failure reloads
            // from disk.
            Task Preserve(CancellationToken _)
            {
                vault.Session.Save();
                vault.AfterSessionSaved();
                savedLocally         = true;
                vault.IsDirty = false;
                return Task.CompletedTask;
            }

            ISyncProvider provider;
            if (nextcloud is not null) provider = new NextcloudProvider(nextcloud, link.RemotePath);
            else
            {
                var graph = SyncServices.Graph;

                // Runs before the provider is constructed, because OneDriveProvider receives the
                // verified flag as it stands at construction time.
                await VerifyConditionalUploadOnceAsync(graph, target!, link, cancellation.Token)
                    .ConfigureAwait(true);

                var oneDriveProvider = new OneDriveProvider(graph, target!, link.ConditionalUploadVerified);
                // The overwrite warning is only shown in interactive mode; silent syncs never
                // raise a dialog here.
                if (!silent)
                    await WarnIfUnprotectedAsync(owner, oneDriveProvider, link).ConfigureAwait(true);
                provider = oneDriveProvider;
            }

            var engine = new SyncEngine(provider);

            // The path is captured once. The engine gets a delegate that reads the saved file's
            // bytes, or null when the database has never been saved.
            var savedPath = vault.DatabasePath;
            // An empty LastSyncedVersion becomes null, so the engine has no base version. The
            // local-changes flag comes from the dirty flag and the file's current UTC write time,
            // checked against the link that holds LastSyncedLocalWriteUtc from Record.
            var result = await engine.SyncAsync(
                vault.Session.Database,
                vault.Session.Database.MasterKey,
                string.IsNullOrEmpty(link.LastSyncedVersion) ? null : link.LastSyncedVersion,
                SyncLinkMemory.HasLocalChanges(link, vault.IsDirty, LocalWriteTime(vault.DatabasePath)),
                Preserve,
                cancellation.Token,
                string.IsNullOrEmpty(savedPath) ? null : () => File.ReadAllBytes(savedPath));

            // The progress dialog is closed before reporting, so any result dialog does not open
            // behind it. Clearing the variable stops the catch blocks from hiding it a second
            // time.
            progress?.Hide();
            progress = null;
            // Record runs before Apply, so the stored local write time is read before Apply can
            // reload the vault.
            Record(link, result, vault.DatabasePath);

            Apply(vault, result);
            // LastSyncUtc stays default only while no sync has been recorded, for example when the
            // first sync ended in a conflict. The "t" format is the current culture's short time.
            if (link.LastSyncUtc != default)
            {
                vault.LastSyncText = Strings.Format("ZuletztAbgeglichen", link.LastSyncUtc.ToLocalTime().ToString("t"));
            }

            await ReportAsync(owner, result, link, silent).ConfigureAwait(true);
            completed = true;
            return true;
        }
        catch (OperationCanceledException)
        {
            // Reached when the progress dialog's cancel button fired the token. Progress is
            // already null if the cancellation came after the engine finished.
            progress?.Hide();
            MarkPending(vault, Strings.Get("GrundAbgebrochen"));
            StatusMessage.Instance.ShowError(Strings.Get("SyncAbgebrochen"));
            return false;
        }
        catch (SyncOfflineException)
        {
            progress?.Hide();
            MarkPending(vault, Strings.Get("GrundOffline"));
            StatusMessage.Instance.ShowError(Strings.Get("SyncOffline"));
            return false;
        }
        catch (NextcloudAuthException ex)
        {
            // The Nextcloud server rejected the stored login. Interactive mode shows the server's
            // message; silent mode only sets the status bar.
            progress?.Hide();
            MarkPending(vault, Strings.Get("GrundAnmeldungNotig"));
            if (!silent)
                await ShowAsync(owner, Strings.Get("TitelAnmeldungErforderlich"), ex.Message,
                                Symbol.ShieldError).ConfigureAwait(true);
            else
                StatusMessage.Instance.ShowError(Strings.Get("SyncAnmeldungNotig"));
            return false;
        }
        catch (SignInRequiredException ex)
        {
            progress?.Hide();
            MarkPending(vault, Strings.Get("GrundAnmeldungNotig"));
            if (!silent)
                await ShowAsync(owner, Strings.Get("TitelAnmeldungErforderlich"), ex.Message,
                                Symbol.ShieldError).ConfigureAwait(true);
            else
                StatusMessage.Instance.ShowError(Strings.Get("SyncAnmeldungNotig"));
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure becomes a generic sync error with the exception's message, in a
            // dialog or in the status bar.
            progress?.Hide();
            MarkPending(vault, Strings.Get("GrundFehler"));
            if (!silent)
                await ShowAsync(owner, Strings.Get("TitelSyncFehlgeschlagen"), ex.Message,
                                Symbol.ShieldError).ConfigureAwait(true);
            else
                StatusMessage.Instance.ShowError(Strings.Format("SyncFehlgeschlagenStatus", ex.Message));
            return false;
        }
        finally
        {
            // Runs on every exit path, including the early returns inside try, so the vault never
            // stays marked as syncing.
            vault.IsSyncing = false;
            // Nicht abgeschlossen, aber die laufende Fassung schon gespeichert:
            // dann zurückholen, was auf der Platte steht.
            if (!completed && savedLocally && vault.Session.IsOpen)
                vault.ReloadAfterSync(true);
        }
    }

    /// <summary>Hält fest, dass noch nicht hochgeladen wurde - ohne Hinweisfenster.</summary>
    private static void MarkPending(VaultViewModel vault, string reason)
    {
        // Only flags the vault and sets the reason text. IsSyncLinked and the stored link are left
        // as they are.
        vault.HasUnsyncedChanges = true;
        vault.SyncStateText      = reason;
    }

    /// <summary>
    /// Prüft einmal, ob der Anbieter bedingtes Hochladen wirklich beachtet,
    /// und merkt sich das Ergebnis.
    /// </summary>
    private static async Task VerifyConditionalUploadOnceAsync(GraphClient graph, OneDriveTarget target,
                                                               DatabaseSyncLink link, CancellationToken cancellationToken)
    {
        // Once set, the flag is persisted in the settings and the check is never repeated for this
        // link.
        if (link.ConditionalUploadVerified) return;

        // Noch gar nichts da (Neuanlage): prüfen geht erst ab dem zweiten Mal.
        if (await graph.GetItemAsync(target, cancellationToken).ConfigureAwait(false) is null) return;

        // Only SyncException is swallowed here; any other exception reaches SyncAsync's general
        // catch. A false result also leaves the flag unset, so the check runs again on the next
        // sync.
        try
        {
            if (await graph.VerifyConditionalUploadAsync(target, cancellationToken).ConfigureAwait(false))
            {
                link.ConditionalUploadVerified = true;
                AppSettingsStore.Save();
            }
        }
        catch (SyncException)
        {
            // Prüfung fehlgeschlagen: beim nächsten Mal noch einmal versuchen.
        }
    }

    /// <summary>
    /// Ohne bedingtes Hochladen kann bei zwei Geräten, die kurz hintereinander
    /// speichern, eine Fassung unbemerkt verloren gehen. Das wird je Ziel nur
    /// einmal gemeldet, nicht bei jeder Sync.
    /// </summary>
    private static async Task WarnIfUnprotectedAsync(Window owner, OneDriveProvider provider, DatabaseSyncLink link)
    {
        // Providers that honour conditional uploads need no warning.
        if (provider.SupportsConditionalUpload)
            return;

        // Beim allerersten Upload gibt es noch nichts zu überschreiben.
        if (string.IsNullOrEmpty(link.LastSyncedVersion))
            return;

        // For DriveId "d1", ParentItemId "p2" and FileName "Vault.kdbx" the key is
        // "d1/p2/Vault.kdbx".
        var key = link.DriveId + "/" + link.ParentItemId + "/" + link.FileName;
        // HashSet.Add returns false for a key already present, so each target is warned about at
        // most once per process.
        if (!WarnedTargets.Add(key)) return;

        await ShowAsync(owner, Strings.Get("TitelKeinUberschreibschutz"), Strings.Get("TextKeinUberschreibschutz"),
                        Symbol.ShieldError).ConfigureAwait(true);
    }

    /// <summary>Hat die offene Datenbank Änderungen, die noch nicht in der Cloud liegen?</summary>
    public static bool HasPendingChanges(VaultViewModel vault, DatabaseSyncLink link)
        => SyncLinkMemory.HasLocalChanges(link, vault.IsDirty, LocalWriteTime(vault.DatabasePath));

    /// <summary>
    /// Returns null when there is no path, when the file is missing, or when reading its time
    /// throws an IO or access error; callers treat null as unknown.
    /// </summary>
    private static DateTime? LocalWriteTime(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Merkt sich den Stand nach einem Abgleich - außer bei einem Konflikt.
    /// </summary>
    private static void Record(DatabaseSyncLink link, SyncResult result, string? databasePath)
    {
        // A conflict records nothing, so the next sync still starts from the previous base version
        // and time.
        if (result.Status == SyncStatus.Conflict) return;

        // An empty remote version keeps the previously stored one.
        if (!string.IsNullOrEmpty(result.RemoteVersion))
            link.LastSyncedVersion = result.RemoteVersion;

        link.LastSyncUtc             = DateTime.UtcNow;
        // An unknown write time is stored as default(DateTime).
        link.LastSyncedLocalWriteUtc = LocalWriteTime(databasePath) ?? default;
        AppSettingsStore.Save();
    }

    private static void Apply(VaultViewModel vault, SyncResult result)
    {
        // On a conflict the vault is reloaded only if the engine changed the local file. It then
        // stays pending and MarkSynced is skipped.
        if (result.Status == SyncStatus.Conflict)
        {
            if (result.LocalChanged) vault.ReloadAfterSync(true);
            MarkPending(vault, Strings.Get("GrundKonflikt"));
            return;
        }

        // The engine changed the local data (for example after a merge), so the view model reloads
        // from disk before being marked synced.
        if (result.LocalChanged) vault.ReloadAfterSync(true);

        vault.MarkSynced();
        vault.SyncStateText = string.Empty;
    }

    private static async Task ReportAsync(Window owner, SyncResult result, DatabaseSyncLink link, bool silent)
    {
        // Any status not listed here produces no message.
        switch (result.Status)
        {
            case SyncStatus.AlreadyUpToDate:
                StatusMessage.Instance.ShowSuccess(Strings.Get("SyncBereitsAktuell"));
                break;
            case SyncStatus.Created:
                StatusMessage.Instance.ShowSuccess(Strings.Format("SyncAngelegtIn", link.DisplayPath));
                break;
            case SyncStatus.Uploaded:
                StatusMessage.Instance.ShowSuccess(Strings.Get("SyncHochgeladen"));
                break;
            case SyncStatus.Merged:
                StatusMessage.Instance.ShowSuccess(Strings.Get("SyncZusammengefuhrtUndHochgeladen"));
                break;
            case SyncStatus.Conflict:
                if (silent)
                    StatusMessage.Instance.ShowError(Strings.Get("SyncKonfliktKurz"));
                else
                    await ShowAsync(owner, Strings.Get("TitelSyncVerschoben"), Strings.Get("TextSyncVerschoben"),
                                    Symbol.Shield).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// Stellt sicher, dass OneDrive eine gültige Anmeldung hat.
    /// </summary>
    public static async Task<bool> EnsureSignedInAsync(Window owner)
    {
        var account = SyncServices.Account;
        string? refusal = null;

        // An existing sign-in is tested by fetching an access token. Only a
        // SignInRequiredException falls through to a new sign-in, and its message is kept for the
        // dialog text.
        if (account.IsSignedIn)
        {
            try
            {
                await account.GetAccessTokenAsync().ConfigureAwait(true);
                return true;
            }
            catch (SyncOfflineException)
            {
                // Kein Netz: das Token gilt noch, der Abgleich meldet die Störung.
                return true;
            }
            catch (SignInRequiredException ex)
            {
                // Abgelaufen oder widerrufen: neu anmelden.
                refusal = ex.Message;
            }
        }

        // Without a configured application identity no sign-in is possible, so the user only gets
        // an explanation.
        if (!account.Identity.IsConfigured)
        {
            await ShowAsync(owner, Strings.Get("TitelNichtEingerichtet"),
                            Strings.Get("TextKeineAnwendungsID"), Symbol.ShieldError)
                .ConfigureAwait(true);
            return false;
        }

        // The body is built from three parts: the refusal code when the old access was rejected,
        // the browser instructions, and a note on whether the sign-in is kept in the secret store
        // across restarts.
        var dialog = new AppDialog
        {
            Title = Strings.Get(refusal is null ? "TitelBeiMicrosoftAnmelden" : "TitelErneutAnmelden"),
            Symbol = Symbol.Key,
            Content = DialogText.Body(
                (refusal is null ? string.Empty
                 : Strings.Format("TextZugangNichtMehrGultig", RefusalCode(refusal)))
                + Strings.Get("TextBrowserAnmeldung")
                + (account.SignInSurvivesRestart
                    ? Strings.Format("TextZugangImSpeicher", account.SecretStoreName)
                    : Strings.Get("TextZugangNichtDauerhaft"))),
            PrimaryButtonText = Strings.Get("Anmelden"),
            CloseButtonText = Strings.Get("Abbrechen"),
        };

        if (await dialog.ShowAsync(owner) != AppDialogResult.Primary)
            return false;

        try
        {
            // Gives the browser sign-in five minutes. When the token fires, the
            // OperationCanceledException below shows the no-response message.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            await account.SignInAsync(cts.Token).ConfigureAwait(true);
            StatusMessage.Instance.ShowSuccess(Strings.Get("SyncAngemeldet"));
            return true;
        }
        catch (OperationCanceledException)
        {
            await ShowAsync(owner, Strings.Get("TitelAnmeldungAbgebrochen"),
                            Strings.Get("TextKeineAntwortBrowser"), Symbol.ShieldError)
                .ConfigureAwait(true);
            return false;
        }
        catch (Exception ex)
        {
            await ShowAsync(owner, Strings.Get("TitelAnmeldungFehlgeschlagen"), ex.Message, Symbol.ShieldError)
                .ConfigureAwait(true);
            return false;
        }
    }

    /// <summary>
    /// Den Ablehnungscode (AADSTS…) aus der Meldung ziehen; ohne Treffer bleibt
    /// es bei der ganzen Meldung.
    /// </summary>
    private static string RefusalCode(string message)
    {
        // For "Error AADSTS70043: expired" the match is "AADSTS70043"; a message without such a
        // code is returned whole.
        var m = Regex.Match(message, @"AADSTS\d+");
        return m.Success ? m.Value : message;
    }

    /// <summary>
    /// Richtet die Verknüpfung ein, ohne noch groß zu fragen - der Aufrufer weiß
    /// ohnehin, was er anbinden will. <c>false</c> heißt: nicht eingerichtet.
    /// </summary>
    public static async Task<bool> ConfigureAsync(Window owner, VaultViewModel? vault)
    {
        // A saved file path is required because links are stored under the database path.
        if (vault is null) return false;

        if (string.IsNullOrEmpty(vault.DatabasePath))
        {
            await ShowAsync(owner, Strings.Get("TitelNichtMoglich"),
                            Strings.Get("TextDatenbankNochNichtGespeichert"), Symbol.ShieldError)
                .ConfigureAwait(true);
            return false;
        }

        // Only OneDrive is set up here, so a sign-in comes first.
        if (!await EnsureSignedInAsync(owner).ConfigureAwait(true)) return false;

        // The window returns null when the user cancels.
        var window = new SyncTargetWindow(vault.DatabaseName, vault.DatabasePath);
        var setup  = await window.ShowDialog<SyncSetup?>(owner);
        if (setup is null) return false;

        LinkOpenDatabase(vault, setup.Target);

        return true;
    }

    /// <summary>Die offene Datenbank mit einer Cloud-Datei verknüpfen.</summary>
    private static void LinkOpenDatabase(VaultViewModel vault, OneDriveTarget target)
    {
        // DisplayPath falls back to the file name and DriveName to an empty string, so the stored
        // link has no null display fields.
        SyncLinkMemory.Remember(AppSettingsStore.Current.SyncLinks, new DatabaseSyncLink
        {
            DatabasePath = vault.DatabasePath,
            Provider     = "onedrive",
            DriveId      = target.DriveId,
            ParentItemId = target.ParentItemId,
            FileName     = target.FileName,
            DisplayPath  = target.DisplayPath ?? target.FileName,
            DriveName    = target.DriveName  ?? string.Empty,
        });
        AppSettingsStore.Save();

        vault.IsSyncLinked = true;
        StatusMessage.Instance.ShowSuccess(Strings.Format("SyncVerknupftMit", target.Describe()));
    }

    /// <summary>
    /// Verbindung zu einem eigenen Sync-Server. Den gibt es noch nicht,
    /// daher nur ein Hinweis.
    /// </summary>
    public static Task ConnectToServerAsync(Window owner)
        => ShowAsync(owner, Strings.Get("TitelServerNochNicht"), Strings.Get("TextServerNochNicht"),
                     Symbol.Server);

    /// <summary>Zuerst anmelden, dann den OneDrive-Datei-Auswahldialog öffnen.</summary>
    public static async Task SetUpAsync(Window owner, MainWindowViewModel shell)
    {
        // Sign-in comes first, even when no database is open.
        if (!await EnsureSignedInAsync(owner).ConfigureAwait(true))
            return;

        // Vault may be null. The picker then gets empty name and path strings, and the result is
        // always opened through OpenAndPairAsync.
        var vault = shell.Vault;

        var window = new SyncTargetWindow(vault?.DatabaseName ?? string.Empty,
                                          vault?.DatabasePath ?? string.Empty);
        var setup = await window.ShowDialog<SyncSetup?>(owner);
        if (setup is null) return;

        // Die gerade geöffnete Datenbank wird verknüpft.
        if (vault is not null && !string.IsNullOrEmpty(vault.DatabasePath)
            && string.Equals(setup.LocalPath, vault.DatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            LinkOpenDatabase(vault, setup.Target);
            return;
        }

        // Sonst zuerst die andere Datenbank platzieren und öffnen, dann verknüpfen.
        await OpenAndPairAsync(owner, shell, setup).ConfigureAwait(true);
    }

    /// <summary>Öffnet eine OneDrive-Datei und verknüpft sie mit der lokalen Kopie.</summary>
    private static Task OpenAndPairAsync(Window owner, MainWindowViewModel shell, SyncSetup setup)
    {
        // The link is built without DatabasePath or version; OpenAndPairCoreAsync fills those in
        // once the local file is known.
        OneDriveTarget target = setup.Target;

        return OpenAndPairCoreAsync(
            owner, shell,
            new OneDriveProvider(SyncServices.Graph, target),
            target.FileName,
            target.Describe(),
            setup.LocalPath,
            new DatabaseSyncLink
            {
                Provider     = "onedrive",
                DriveId      = target.DriveId,
                ParentItemId = target.ParentItemId,
                FileName     = target.FileName,
                DisplayPath  = target.DisplayPath ?? target.FileName,
                DriveName    = target.DriveName   ?? string.Empty,
            });
    }

    /// <summary>
    /// Gemeinsamer Kern: den Anbieter holen, die entfernte Datei prüfen,
    /// öffnen, verknüpfen - und den ersten Abgleich anstoßen.
    /// </summary>
    private static async Task OpenAndPairCoreAsync(Window owner, MainWindowViewModel shell,
                                                   ISyncProvider provider,
                                                   string remoteFileName, string remoteDescription,
                                                   string localPath, DatabaseSyncLink link)
    {
        // If the local path is already open in a tab, that tab is brought forward and nothing is
        // linked or stored.
        if (shell.TryFocusTabFor(localPath)) // bereits offen: nur nach vorn holen
        {
            StatusMessage.Instance.ShowSuccess(Strings.Get("SyncBereitsGeoffnet"));
            return;
        }

        try
        {
            // Null metadata means no remote file exists at the target. The flow stops before
            // asking for a password.
            if (await provider.GetMetadataAsync(CancellationToken.None).ConfigureAwait(true) is null)
            {
                await ShowAsync(owner, Strings.Get("TitelNichtGefunden"),
                                Strings.Format("TextDortLiegtKeineDatei", remoteFileName),
                                Symbol.ShieldError).ConfigureAwait(true);
                return;
            }

            var localExists = File.Exists(localPath);
            var prompt = MasterKeyWindow.Create(localExists
                ? Strings.Get("PromptHauptkennwortDatenbank")
                : Strings.Format("PromptHauptkennwortFur", remoteFileName));
            // A key file remembered for this local path is preselected in the prompt.
            prompt.PresetKeyFile(KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, localPath));

            // Die Schlüsseldatei, die man angegeben hat, mitnehmen - ohne sie
            // öffnet die Datenbank nicht. Abbrechen heißt: hier endet es.
            var password = await prompt.ShowDialog<string?>(owner);
            // A null password means the prompt was cancelled.
            if (password is null) return;
            var keyFile = prompt.KeyFilePath;

            var session = new DatabaseSession();
            string? version = null;
            // An existing local file is opened as it is. The remote copy is not downloaded here,
            // and the first sync below reconciles the two.
            if (localExists)
            {
                session.Open(localPath, password, keyFile);
            }
            else
            {
                // With no local file, the remote content is downloaded to become the local copy.
                var remote = await provider.DownloadAsync(CancellationToken.None).ConfigureAwait(true);
                if (remote is null)
                {
                    await ShowAsync(owner, Strings.Get("TitelNichtGefunden"),
                                    Strings.Get("TextDateiVerschwunden"), Symbol.ShieldError)
                        .ConfigureAwait(true);
                    return;
                }
                // The downloaded version becomes the base for later syncs. Before anything is
                // written to disk, the content is test-opened with the entered key.
                version = remote.Version;

                // Erst mit dem Hauptkennwort prüfen, ehe etwas auf der Platte landet.
                try { KdbxBytes.Load(remote.Content, MakeKey(password, keyFile)).Close(); }
                catch (Exception)
                {
                    await ShowAsync(owner, Strings.Get("FehlerOffnenFehlgeschlagen"),
                                    Strings.Get("TextHauptkennwortPasstNicht"), Symbol.ShieldError)
                        .ConfigureAwait(true);
                    return;
                }

                // Missing parent folders are created. A bare file name has no directory, and then
                // nothing is created.
                var directory = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                await File.WriteAllBytesAsync(localPath, remote.Content).ConfigureAwait(true);
                session.Open(localPath, password, keyFile);
            }

            // Schlüsseldatei und Verknüpfung merken, bevor der erste Abgleich läuft.
            KeyFileMemory.Remember(AppSettingsStore.Current.KeyFiles, localPath, keyFile);

            link.DatabasePath                = localPath;
            // An existing local file gets an empty base version and time, so the first sync has no
            // base. A downloaded one records the download's version and the new file's write time,
            // so the file just written does not count as a local change.
            link.LastSyncedVersion           = localExists ? string.Empty : version ?? string.Empty;
            link.LastSyncedLocalWriteUtc     = localExists ? default : LocalWriteTime(localPath) ?? default;

            // The link, last database path and recent list are saved together before the tab is
            // added and any sync starts.
            SyncLinkMemory.Remember(AppSettingsStore.Current.SyncLinks, link);
            AppSettingsStore.Current.LastDatabasePath = localPath;
            RecentDatabases.Remember(AppSettingsStore.Current.RecentDatabases, localPath);
            AppSettingsStore.Save();

            shell.AddTab(session);
            // IsSyncLinked is set on whatever vault the shell reports after AddTab, when there is
            // one.
            if (shell.Vault is not null) shell.Vault.IsSyncLinked = true;
            StatusMessage.Instance.ShowSuccess(localExists
                ? Strings.Get("StatusVerknupftWirdAbgeglichen")
                : Strings.Format("StatusGeholtAus", remoteDescription));

            // Steht die Datei bereits am Ort, gleich abgleichen.
            if (localExists)
                await SyncAsync(owner, shell.Vault).ConfigureAwait(true);

            // Zum Schluss die biometrische Entsperrung anbieten.
            await BiometricUnlockCommands.OfferIfNewAsync(owner, localPath, password)
                .ConfigureAwait(true);
        }
        catch (SyncOfflineException ex)
        {
            // When offline, a Nextcloud provider shows its own exception message; OneDrive shows a
            // fixed text.
            await ShowAsync(owner, Strings.Get("TitelKeineVerbindung"),
                            provider is NextcloudProvider ? ex.Message : Strings.Get("OneDriveNichtErreichbar"),
                            Symbol.ShieldError).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Any other failure during setup, including a wrong password for an existing local
            // file, ends here with the exception's message.
            await ShowAsync(owner, Strings.Get("TitelEinrichtenFehlgeschlagen"), ex.Message,
                            Symbol.ShieldError).ConfigureAwait(true);
        }
    }

    /// <summary>Hauptkennwort (und ein etwaiger Schlüsseldateipfad) als zusammengesetzter KeePass-Schlüssel.</summary>
    private static CompositeKey MakeKey(string password, string? keyFile = null)
    {
        // The password is added as UTF-8 bytes first. A key file is added only for a non-empty
        // path.
        var key = new CompositeKey();
        key.AddUserKey(new KcpPassword(System.Text.Encoding.UTF8.GetBytes(password)));
        if (!string.IsNullOrEmpty(keyFile)) key.AddUserKey(new KcpKeyFile(keyFile));
        return key;
    }

    // ------------------------------------------------------------------ //
    //  Nextcloud.
    // ------------------------------------------------------------------ //

    private static bool IsNextcloud(DatabaseSyncLink link)
        => string.Equals(link.Provider, "nextcloud", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// OneDrive links are described through OneDriveTarget.Describe. Nextcloud links use the
    /// server's host name followed by the remote path.
    /// </summary>
    private static string Describe(DatabaseSyncLink link)
    {
        if (!IsNextcloud(link))
            return new OneDriveTarget(link.DriveId, link.ParentItemId, link.FileName)
            {
                DisplayPath = link.DisplayPath,
                DriveName   = link.DriveName,
            }.Describe();

        return "Nextcloud (" + HostOf(link.NextcloudServer) + ") - " + link.RemotePath;
    }

    /// <summary>
    /// A server string that does not parse as an absolute URI, including null, is returned
    /// unchanged.
    /// </summary>
    private static string? HostOf(string? server)
        => Uri.TryCreate(server, UriKind.Absolute, out var uri) ? uri.Host : server;

    /// <summary>Der Client zur Verknüpfung - oder <c>null</c>, wenn kein Zugangswort hinterlegt ist.</summary>
    private static WebDavClient? NextcloudClientFor(DatabaseSyncLink link)
    {
        // An invalid server URL means no client.
        if (!Uri.TryCreate(link.NextcloudServer, UriKind.Absolute, out var server)) return null;

        NextcloudCredentials? credentials;
        // A SecretStoreException is treated like missing credentials; SyncAsync then asks the user
        // to reconnect.
        try { credentials = SyncServices.Nextcloud.Load(server, link.NextcloudLoginName); }
        catch (SecretStoreException) { return null; }

        return credentials is null ? null : new WebDavClient(SyncServices.Http, credentials);
    }

    /// <summary>Zugangswort anlegen, dann den Datei-Auswahldialog öffnen.</summary>
    public static async Task SetUpNextcloudAsync(Window owner, MainWindowViewModel shell)
    {
        var vault = shell.Vault;

        var window = new NextcloudTargetWindow(vault?.DatabaseName ?? string.Empty,
                                               vault?.DatabasePath ?? string.Empty);
        // A null result from the dialog means cancel, and the method returns.
        if (await window.ShowDialog<NextcloudSetup?>(owner) is not { } setup) return;

        // The server URL is stored without a trailing slash, and FileName is the last segment of
        // the remote path. ConditionalUploadVerified is set true, though only the OneDrive branch
        // of SyncAsync reads it.
        var link = new DatabaseSyncLink
        {
            Provider             = "nextcloud",
            NextcloudServer      = setup.Credentials.Server.AbsoluteUri.TrimEnd('/'),
            NextcloudLoginName   = setup.Credentials.LoginName,
            RemotePath          = setup.RemotePath,
            FileName             = Path.GetFileName(setup.RemotePath),
            DisplayPath          = setup.RemotePath,
            DriveName            = "Nextcloud",
            ConditionalUploadVerified = true,
        };

        // When the chosen local path is the open database, the link is stored and a sync starts at
        // once.
        if (vault is not null && !string.IsNullOrEmpty(vault.DatabasePath)
            && string.Equals(setup.LocalPath, vault.DatabasePath, StringComparison.OrdinalIgnoreCase))
        {
            link.DatabasePath = vault.DatabasePath;
            SyncLinkMemory.Remember(AppSettingsStore.Current.SyncLinks, link);
            AppSettingsStore.Save();
            vault.IsSyncLinked = true;

            StatusMessage.Instance.ShowSuccess(Strings.Format("SyncVerknupftMit", Describe(link)));
            await SyncAsync(owner, vault).ConfigureAwait(true);
            return;
        }

        // Otherwise the provider uses the credentials just entered, not the stored ones that
        // NextcloudClientFor would load.
        var provider = new NextcloudProvider(new WebDavClient(SyncServices.Http, setup.Credentials),
                                             setup.RemotePath);
        await OpenAndPairCoreAsync(owner, shell, provider, link.FileName, Describe(link),
                                   setup.LocalPath, link).ConfigureAwait(true);
    }

    /// <summary>Verknüpfung aufheben. Gibt zurück, ob etwas gelöst wurde - das Menü muss sich sonst nach einem Nein nicht umbeschriften.</summary>
    public static async Task<bool> UnlinkAsync(Window owner, VaultViewModel? vault)
    {
        // Returns false when there is no vault or no link, so the menu needs no update.
        if (vault is null || LinkFor(vault) is null) return false;

        var dialog = new AppDialog
        {
            Title             = Strings.Get("TitelVerknupfungAufheben"),
            Symbol            = Symbol.Link,
            Content           = DialogText.Body(Strings.Get("TextVerknupfungAufhebenLang")),
            PrimaryButtonText = Strings.Get("Aufheben"),
            CloseButtonText   = Strings.Get("Abbrechen"),
        };
        if (await dialog.ShowAsync(owner) != AppDialogResult.Primary) return false;

        // Only the stored link is removed; this code deletes neither the local file nor the remote
        // one.
        SyncLinkMemory.Forget(AppSettingsStore.Current.SyncLinks, vault.DatabasePath);
        AppSettingsStore.Save();
        vault.IsSyncLinked   = false;
        // The pending flag is cleared because an unlinked database has nothing left to upload.
        vault.HasUnsyncedChanges = false;
        StatusMessage.Instance.ShowSuccess(Strings.Get("SyncVerknupfungAufgehoben"));
        return true;
    }

    // ------------------------------------------------------------------ //
    //  Dialoge.
    // ------------------------------------------------------------------ //

    private static AppDialog ShowProgress(Window owner, string description, CancellationTokenSource cts)
    {
        // The dialog has only a cancel button, and its text and indeterminate bar never change
        // while the sync runs.
        var dialog = new AppDialog
        {
            Title   = Strings.Get("Synchronisieren"),
            Symbol  = Symbol.ArrowSync,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = description, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    new ProgressBar { IsIndeterminate = true, MinWidth = 0 },
                },
            },
            CloseButtonText = Strings.Get("Abbrechen"),
        };
        // Cancel fires the shared token. SyncAsync sees it as an OperationCanceledException from
        // the step it is awaiting.
        dialog.CloseButtonClick += (_, _) => cts.Cancel();
        dialog.ShowAsync(owner); // nicht abwarten - der Aufrufer blendet ihn aus
        return dialog;
    }

    /// <summary>
    /// A simple message dialog with a single OK button; the symbol defaults to ShieldError.
    /// </summary>
    private static Task ShowAsync(Window owner, string title, string message, Symbol symbol = Symbol.ShieldError)
        => new AppDialog { Title = title, Symbol = symbol, Content = DialogText.Body(message), CloseButtonText = "OK" }
            .ShowAsync(owner);
}
