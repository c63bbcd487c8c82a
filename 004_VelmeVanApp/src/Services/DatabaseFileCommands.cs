using Avalonia.Controls;
using Avalonia.Platform.Storage;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using VelmeVan.App.Localisation;
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Serialization;

namespace VelmeVan.App.Services;

/// <summary>Everything the file menu and its tab/toolbar buttons may do with a database.</summary>
public static class DatabaseFileCommands
{
    private static readonly FilePickerFileType KdbxFileType = new(Strings.Get("DateitypKeePassDatenbank")) { Patterns = ["*.kdbx"] };

    /// <summary>
    /// Creates a new database — asking for its location and master password. The caller decides what
    /// becomes of the returned session.
    /// </summary>
    public static async Task<DatabaseSession?> CreateNewAsync(Window owner)
    {
        var path = await FilePickers.SavePathAsync(owner, new FilePickerSaveOptions
        {
            Title = Strings.Get("PickerNeueDatenbankSpeichernUnter"), DefaultExtension = "kdbx", SuggestedFileName = Strings.Get("PickerVorschlagDateiname"),
            FileTypeChoices = new List<FilePickerFileType> { KdbxFileType },
        });
        if (string.IsNullOrEmpty(path))
            return null;

        var prompt = MasterKeyWindow.Create(Strings.Get("PromptMasterPasswortFestlegen"), requireConfirmation: true);
        var masterPassword = await prompt.ShowDialog<string?>(owner);
        if (masterPassword is null)
            return null;

        var session = new DatabaseSession();
        try
        {
            // Remember and RememberKeyFile run only when New succeeded, so a failed create leaves
            // the settings untouched.
            session.New(path, masterPassword, prompt.KeyFilePath);
            Remember(path);
            RememberKeyFile(path, prompt.KeyFilePath);
        }
        catch (Exception ex)
        {
            await ShowError(owner, Strings.Get("FehlerAnlegenFehlgeschlagen"), ex.Message);
            return null;
        }
        // Offered outside the try: a failure here is not reported as a failed create, and the
        // session is still returned.
        await BiometricUnlockCommands.OfferIfNewAsync(owner, path, masterPassword);
        return session;
    }

    /// <summary>Opens an existing database and shows it in a new tab — or focuses the tab that already holds it.</summary>
    public static async Task OpenDatabaseIntoTabAsync(Window owner, MainWindowViewModel shell)
    {
        var session = await OpenExistingAsync(owner, shell.TryFocusTabFor);
        if (session != null) shell.AddTab(session);
    }

    /// <summary>Opens an existing database — asking for its location and master password.</summary>
    public static async Task<DatabaseSession?> OpenExistingAsync(Window owner, Func<string, bool>? alreadyOpen = null)
    {
        var files = await FilePickers.OpenAsync(owner, new FilePickerOpenOptions
        {
            Title = Strings.Get("PickerDatenbankOffnen"), AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType> { KdbxFileType },
        });
        if (files.Count == 0)
            return null;

        // Only files with a local path can be opened.
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
            return null;

        // A database already shown in a tab is focused there instead of being opened a second
        // time.
        if (alreadyOpen != null && alreadyOpen(path))
            return null;

        var opened = new DatabaseSession();
        // The callback throws on a wrong password or key file; only the Opened outcome counts as
        // success, anything else falls through to the prompt.
        var biometric = await BiometricUnlockCommands.TryUnlockAsync(owner, path,
            pw => opened.Open(path, pw, KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path)));
        if (biometric == BiometricUnlockCommands.UnlockOutcome.Opened)
        {
            Remember(path);
            return opened;
        }
        // Without a touchless unlock, ask for the master password.
        var prompt = MasterKeyWindow.Create(Strings.Get("MasterPasswortEingeben"));
        // The key file last used with this path is filled in so the user only has to type the
        // password.
        prompt.PresetKeyFile(KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path));
        var masterPassword = await prompt.ShowDialog<string?>(owner);
        if (masterPassword is null)
            return null;

        try
        {
            // A fresh session, not the one tried for biometric unlock, so a failed touchless
            // attempt leaves no half-opened state behind.
            var session = new DatabaseSession();
            session.Open(path, masterPassword, prompt.KeyFilePath);
            // The path and key file are recorded only after Open succeeded, so a wrong password
            // never lands in the recent list.
            Remember(path);
            RememberKeyFile(path, prompt.KeyFilePath);
            // Offered only after a successful manual unlock, so the stored password is known to
            // open this database.
            await BiometricUnlockCommands.OfferIfNewAsync(owner, path, masterPassword);
            return session;
        }
        catch (Exception ex)
        {
            await ShowError(owner, Strings.Get("FehlerOffnenFehlgeschlagen"), ex.Message);
            return null;
        }
    }

    /// <returns>True when the last-used database was or is being opened.</returns>
    public static Task<bool> OpenLastUsedAsync(Window owner, MainWindowViewModel shell) =>
        OpenPathAsync(owner, shell, AppSettingsStore.Current.LastDatabasePath);

    /// <summary>
    /// Readies the last-used database as a locked tab, synchronously, without asking for its password yet.
    /// </summary>
    public static bool PrepareLastUsedLocked(MainWindowViewModel shell)
    {
        var path = AppSettingsStore.Current.LastDatabasePath;
        // The file may have been moved or deleted since the last run; then there is no tab to
        // prepare.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return false;
        // Returns true without a second tab when one already holds this path.
        if (shell.TryFocusTabFor(path))
            return true;
        var session = new DatabaseSession();
        // Only the path is kept; no password is read and nothing is decrypted until the tab is
        // unlocked.
        session.PrepareLocked(path);
        shell.AddTab(session);
        return true;
    }

    public static Task<bool> OpenRecentAsync(Window owner, MainWindowViewModel shell, string path) =>
        OpenPathAsync(owner, shell, path);

    /// <returns>True when the database was or is being opened; false on file gone or unlock cancelled.</returns>
    private static async Task<bool> OpenPathAsync(Window owner, MainWindowViewModel shell, string? path)
    {
        // A null or empty path also falls here, so a missing last-used setting just returns false.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // A file that is gone leaves the list of recent databases.
            RecentDatabases.Forget(AppSettingsStore.Current.RecentDatabases, path);
            AppSettingsStore.Save();
            return false;
        }
        if (shell.TryFocusTabFor(path))
            return true;
        var session = new DatabaseSession();
        session.PrepareLocked(path);
        shell.AddTab(session);
        // AddTab is expected to select the new tab; without a selection there is nothing to
        // unlock.
        var tab = shell.SelectedTab;
        if (tab == null)
            return false;

        // An enrolled database is unlocked touchlessly first; only when that fails does the manual prompt appear.
        var biometric = await BiometricUnlockCommands.TryUnlockAsync(owner, path,
            pw => tab.Unlock(pw, KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path)));
        if (biometric == BiometricUnlockCommands.UnlockOutcome.Opened)
        {
            Remember(path);
            return true;
        }

        var prompt = MasterKeyWindow.Create(Strings.Format("PromptMasterPasswortFur", Path.GetFileName(path)));
        prompt.PresetKeyFile(KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path));
        var masterPassword = await prompt.ShowDialog<string?>(owner);
        // A cancelled prompt removes the locked tab this method added, so no empty tab stays
        // behind.
        if (masterPassword == null)
        {
            shell.CloseTab(tab);
            return false;
        }
        try
        {
            // On a wrong password the tab stays open and locked; only cancelling closes it.
            tab.Unlock(masterPassword, prompt.KeyFilePath);
            Remember(path);
            RememberKeyFile(path, prompt.KeyFilePath);
            await BiometricUnlockCommands.OfferIfNewAsync(owner, path, masterPassword);
            return true;
        }
        catch (Exception ex)
        {
            await ShowError(owner, Strings.Get("FehlerOffnenFehlgeschlagen"), ex.Message);
            return false;
        }
    }

    public static async Task ChangeMasterKeyAsync(Window owner, VaultViewModel vault)
    {
        var path = vault.DatabasePath;
        var prompt = MasterKeyWindow.Create(Strings.Get("PromptHauptkennwortAendern"), requireConfirmation: true);
        prompt.PresetKeyFile(KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path));
        var masterPassword = await prompt.ShowDialog<string?>(owner);
        if (masterPassword is null)
            return;

        try
        {
            vault.ChangeMasterKey(masterPassword, prompt.KeyFilePath);
            // Stored only after ChangeMasterKey succeeded, so the remembered key file always
            // matches the new key.
            RememberKeyFile(path, prompt.KeyFilePath); // the new key file opens this database too
        }
        catch (Exception ex)
        {
            await ShowError(owner, Strings.Get("FehlerHauptkennwortAendern"), ex.Message);
            return;
        }
        // The biometric unlock knows the old password only; it is revoked once the new key is saved.
        vault.RevokeBiometricsAfterNextSave();
        await ShowInfo(owner, Strings.Get("TitelHauptkennwortGeaendert"), Strings.Get("TextHauptkennwortGeaendert"));
    }

    /// <summary>Shows the database's field schema in a window.</summary>
    public static async Task ShowFieldSchemaAsync(Window owner, VaultViewModel vault) =>
        await new FieldSchemaWindow(new FieldSchemaViewModel(vault)).ShowDialog(owner);

    /// <summary>Records a database as the one to reopen next time VelmeVan starts.</summary>
    private static void Remember(string path)
    {
        AppSettingsStore.Current.LastDatabasePath = path;
        // The list update and the last-used path are written together in one Save.
        RecentDatabases.Remember(AppSettingsStore.Current.RecentDatabases, path);
        AppSettingsStore.Save();
    }

    private static void RememberKeyFile(string path, string keyFilePath)
    {
        KeyFileMemory.Remember(AppSettingsStore.Current.KeyFiles, path, keyFilePath);
        AppSettingsStore.Save();
    }

    /// <summary>Creates a new database and shows it in a new tab.</summary>
    public static async Task NewDatabaseIntoTabAsync(Window owner, MainWindowViewModel shell)
    {
        var session = await CreateNewAsync(owner);
        if (session != null) shell.AddTab(session);
    }

    /// <summary>Writes the open database to a new file and keeps working on that one.</summary>
    public static async Task SaveAsAsync(Window owner, VaultViewModel vault)
    {
        var path = await FilePickers.SavePathAsync(owner, new FilePickerSaveOptions
        {
            Title = Strings.Get("PickerDatenbankSpeichernUnter"), DefaultExtension = "kdbx", SuggestedFileName = vault.DatabaseName,
            FileTypeChoices = new List<FilePickerFileType> { KdbxFileType },
        });
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            // Remembered only after the write succeeded, so the recent list never points at a file
            // that was not written.
            vault.SaveAs(path);
            Remember(path);
        }
        catch (Exception ex)
        {
            await ShowError(owner, Strings.Get("FehlerSpeichernUnterFehlgeschlagen"), ex.Message);
        }
    }

    /// <summary>
    /// Merges another database's entries, groups and deletions into the open one.
    /// </summary>
    public static async Task MergeAsync(Window owner, VaultViewModel vault)
    {
        var files = await FilePickers.OpenAsync(owner, new FilePickerOpenOptions
        {
            Title = Strings.Get("PickerZusammenfuhrenAuswahlen"), AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType> { KdbxFileType },
        });
        if (files.Count == 0)
            return;
        // Only files with a local path can be merged.
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
            return;

        var prompt = MasterKeyWindow.Create(Strings.Get("PromptMasterPasswortZusammenfuhren"));
        prompt.PresetKeyFile(KeyFileMemory.For(AppSettingsStore.Current.KeyFiles, path));
        var masterPassword = await prompt.ShowDialog<string?>(owner);
        if (masterPassword is null)
            return;

        // The merge happens in memory; the result reaches disk on the next save like any edit.
        try { vault.MergeFrom(path, masterPassword, prompt.KeyFilePath); }
        catch (Exception ex) { await ShowError(owner, Strings.Get("FehlerZusammenfuhrenFehlgeschlagen"), ex.Message); return; }

        await new AppDialog { Title = Strings.Get("TitelZusammenfuhrenAbgeschlossen"), Symbol = FluentIcons.Common.Symbol.Merge, Content = DialogText.Body(Strings.Get("TextZusammengefuhrt")), CloseButtonText = "OK" }.ShowAsync(owner);
    }

    /// <summary>The database settings window, for the database in a tab — and applies an accepted change.</summary>
    public static async Task ShowDatabaseSettingsAsync(Window owner, VaultViewModel vault)
    {
        var window = new DatabaseSettingsWindow(
            vault.CreateDatabaseSettings(), fenster => ChangeMasterKeyAsync(fenster, vault));
        // Only an accepted dialog marks the database dirty; cancelling leaves it unchanged.
        if (await window.ShowDialog<bool>(owner))
            vault.MarkDirty();
    }

    private static Task ShowError(Window owner, string title, string message) =>
        new AppDialog { Title = title, Symbol = FluentIcons.Common.Symbol.ErrorCircle, Content = DialogText.Body(message), CloseButtonText = "OK" }.ShowAsync(owner);

    private static Task ShowInfo(Window owner, string title, string message) =>
        new AppDialog { Title = title, Content = DialogText.Body(message), CloseButtonText = "OK" }.ShowAsync(owner);
}

/// <summary>A KeePass database in memory, together with the file it came from.</summary>
public sealed class DatabaseSession
{
    private PwDatabase? _db;
    private string? _path;

    /// <summary>What the database file on disk was when it was last read or written by this session.</summary>
    private DiskFingerprint? _disk;

    /// <summary>The newest version found on disk that could not be adopted — another master key's, say — not asked again about.</summary>
    private DiskFingerprint? _rejected;

    public bool IsOpen => _db != null;

    public string? Path => _path;

    public PwDatabase Database => _db ?? throw new InvalidOperationException("No database is open.");

    /// <summary>The database behind this tab while it is locked.</summary>
    public string? LockedPath { get; private set; }

    public void New(string path, string masterPassword, string? keyFilePath = null)
    {
        var db = new PwDatabase();
        // The new database is built first and the old one closed only after, so a failure leaves
        // the current database open.
        db.New(IOConnectionInfo.FromPath(path), MakeKey(masterPassword, keyFilePath));

        _db?.Close();
        _db = db;
        _path = path;
        // Taken right after creation, so a later external-change check has a baseline.
        _disk = DiskFingerprint.TryRead(path);
        // A version rejected for the previous file means nothing for this one.
        _rejected = null;
    }

    public void Open(string path, string masterPassword, string? keyFilePath = null)
    {
        var db = new PwDatabase();
        // Open throws on a wrong key; the fields below stay as they were in that case.
        db.Open(IOConnectionInfo.FromPath(path), MakeKey(masterPassword, keyFilePath), null);

        _db?.Close();
        _db = db;
        _path = path;
        _disk = DiskFingerprint.TryRead(path);
        _rejected = null;
    }

    /// <summary>
    /// Saves the open database. When the file was changed elsewhere since this session last saw it,
    /// that version is merged in first, so the save does not overwrite what changed beside it.
    /// </summary>
    /// <returns>Whether anything was brought in from the file already there.</returns>
    public bool Save()
    {
        if (_db == null)
            throw new InvalidOperationException("No database is open.");
        // Throws before writing when the file on disk changed but cannot be read or decrypted, so
        // that version is never overwritten blindly.
        var adopted = MergeExternalChanges(throwIfUnreadable: true);
        _db.Save(null);
        if (_path != null)
            _disk = DiskFingerprint.TryRead(_path);
        return adopted;
    }

    /// <summary>
    /// Whether the file on disk holds a version this session has not seen — a sync client brought
    /// somebody's edits in, or another window of this app saved. Cheap to ask: size and timestamp are
    /// compared first, and the file is only read and hashed when those differ.
    /// </summary>
    public bool HasExternalChange()
    {
        var disk = ChangedOnDisk();
        // A version already rejected is not reported again until the file changes once more.
        return disk != null && !(_rejected != null && disk.SameContentAs(_rejected));
    }

    /// <returns>The file's current version, or null when it is the one this session already knows.</returns>
    private DiskFingerprint? ChangedOnDisk()
    {
        // Without a baseline fingerprint there is nothing to compare, so no change is reported.
        if (_db == null || _path == null || _disk == null)
            return null;
        var disk = DiskFingerprint.TryRead(_path, _disk);
        // A file that is gone or unreadable counts as unchanged here.
        if (disk == null)
            return null;
        if (disk.SameContentAs(_disk))
        {
            _disk = disk; // Only the timestamps or size differ (the file was rewritten, same bytes)
            return null;
        }
        return disk;
    }

    /// <summary>
    /// Merges changes made to the file on disk elsewhere into this session's database, in memory.
    /// Cheap when nothing changed: size and timestamp are compared first, and the file is only read
    /// and hashed when those differ.
    /// </summary>
    /// <param name="throwIfUnreadable">
    /// False for the automatic checks, which swallow a read or decryption failure. A save passes true
    /// and learns of such a failure as an exception.
    /// </param>
    /// <returns>Whether anything was brought in from the file.</returns>
    public bool MergeExternalChanges(bool throwIfUnreadable = false)
    {
        if (_db == null || _path == null) return false;
        // A save checks against the last known version even when it was rejected before, so it
        // retries rather than overwrite it; automatic checks skip the rejected version.
        if (throwIfUnreadable ? ChangedOnDisk() == null : !HasExternalChange()) return false;

        byte[] content;
        DiskFingerprint disk;
        PwDatabase theirs;
        try
        {
            content = File.ReadAllBytes(_path);
            // Fingerprint and merge use the same bytes, so a write arriving between read and hash
            // cannot slip past.
            disk = DiskFingerprint.Of(_path, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (throwIfUnreadable) throw;
            return false;
        }
        try
        {
            // Their file is tried with this session's master key; a file re-keyed elsewhere cannot
            // be read with it.
            theirs = VelmeVan.Sync.KdbxBytes.Load(content, _db.MasterKey);
        }
        catch (Exception ex)
        {
            // Most often the file was replaced by a database sealed with a key this session does not
            // know. Remember that version so it is not tried again, and say why.
            _rejected = disk;
            ExternalChangeError = ex is KeePassLib.Keys.InvalidCompositeKeyException
                ? Strings.Get("ExternGeaendertAndererSchluessel")
                : Strings.Format("ExternGeaendertNichtLesbar", ex.Message);
            if (throwIfUnreadable) throw new IOException(ExternalChangeError, ex);
            return false;
        }
        // Synchronize keeps the newer side of each entry and applies deletions from both, instead
        // of one file simply winning.
        _db.MergeIn(theirs, PwMergeMethod.Synchronize);
        // The adopted version becomes the baseline; the merged result itself reaches disk only on
        // the next save.
        _disk = disk;
        _rejected = null;
        ExternalChangeError = null;
        return true;
    }

    /// <summary>
    /// Tells why the newest version found on disk could not be taken over — null once a merge went through.
    /// </summary>
    public string? ExternalChangeError { get; private set; }

    /// <summary>Writes the database to another file and keeps this session pointed at that one.</summary>
    public void SaveAs(string path)
    {
        if (_db == null)
            throw new InvalidOperationException("No database is open.");
        // True makes the new file the database's primary location, so later saves go there; the
        // save picker has already asked about replacing an existing file.
        _db.SaveAs(IOConnectionInfo.FromPath(path), true, null);
        _path = path;
        // The baseline now refers to the new file, so changes to the old file are no longer
        // watched.
        _disk = DiskFingerprint.TryRead(path);
        _rejected = null;
    }

    /// <summary>
    /// Merges another KeePass database into the one already open — in memory only. It is written to
    /// disk on the next save, the same as any other modification.
    /// </summary>
    public void Merge(string path, string masterPassword, string? keyFilePath = null)
    {
        if (_db == null)
            throw new InvalidOperationException("No database is open.");
        var other = new PwDatabase();
        other.Open(IOConnectionInfo.FromPath(path), MakeKey(masterPassword, keyFilePath), null);
        // The other database is closed even when merging throws.
        try { _db.MergeIn(other, PwMergeMethod.Synchronize); }
        finally { other.Close(); }
    }

    /// <summary>Closes the open database and forgets it — used when a tab is closed.</summary>
    public void Close()
    {
        _db?.Close();
        _db = null;
        _path = null;
        _disk = null;
        _rejected = null;
        LockedPath = null;
    }

    /// <summary>Marks the session as holding a database that is not open yet.</summary>
    public void PrepareLocked(string path)
    {
        if (_db != null)
            throw new InvalidOperationException("A database is already open.");
        LockedPath = path;
    }

    /// <summary>Closes the database but remembers where it was — the tab stays open, asking for the password again.</summary>
    public void Lock()
    {
        if (_db == null)
            throw new InvalidOperationException("No database is open.");
        // The path moves to LockedPath so the tab can unlock the same file; _disk and _rejected
        // stay from before the lock.
        LockedPath = _path;
        _db.Close();
        _db = null;
        _path = null;
    }

    /// <summary>Opens a locked database again with its master password.</summary>
    public void Unlock(string masterPassword, string? keyFilePath = null)
    {
        if (LockedPath == null)
            throw new InvalidOperationException("No database is locked.");
        // LockedPath is cleared only after Open succeeded, so a wrong password leaves the tab
        // locked and retryable.
        Open(LockedPath, masterPassword, keyFilePath);
        LockedPath = null;
    }

    /// <summary>Replaces the master key of the open database — takes effect on the next save.</summary>
    public void ChangeMasterKey(string masterPassword, string? keyFilePath = null)
    {
        if (_db == null)
            throw new InvalidOperationException("No database is open.");
        _db.MasterKey = MakeKey(masterPassword, keyFilePath);
        // Records when the key changed; the key itself goes to disk only on the next save.
        _db.MasterKeyChanged = DateTime.UtcNow;
    }

    /// <summary>The password and/or key file together form the database key — either one alone is enough.</summary>
    private static CompositeKey MakeKey(string password, string? keyFilePath)
    {
        var key = new CompositeKey();
        // An empty password adds no password part, so a database can be keyed by the key file
        // alone.
        if (password.Length > 0)
            key.AddUserKey(new KcpPassword(System.Text.Encoding.UTF8.GetBytes(password)));
        if (!string.IsNullOrEmpty(keyFilePath))
            key.AddUserKey(new KcpKeyFile(IOConnectionInfo.FromPath(keyFilePath)));
        return key;
    }
}
