/*
 * Represents one DatabaseSession as a tab whose Content switches between a VaultViewModel while
 * the session is open and a LockedViewModel while it is locked. Lock saves unsaved edits first,
 * and for an automatic lock falls back to a recovery copy when saving fails. ShowVault, run after
 * unlocking, takes any recovery copy back in and marks the vault dirty. The tab subscribes to
 * exactly one vault at a time and re-raises its IsDirty and DatabaseName changes as tab
 * properties. It re-hooks that subscription whenever Content changes.
 */
using System.ComponentModel;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;

/// <summary>One open .kdbx file — a tab at the top of the window.</summary>
public sealed partial class DatabaseTabViewModel : ViewModelBase
{
    /// <summary>
    /// Passed to every LockedViewModel this tab creates, so closing from the locked view removes
    /// this tab.
    /// </summary>
    private readonly Action<DatabaseTabViewModel> _onCloseRequested;
    /// <summary>
    /// Kept so the handler can be detached from the previous vault when Content is replaced.
    /// </summary>
    private VaultViewModel? _hookedVault;

    public DatabaseSession Session { get; }

    [ObservableProperty] private ViewModelBase _content;

    public DatabaseTabViewModel(DatabaseSession session, Action<DatabaseTabViewModel> onCloseRequested)
    {
        Session = session;
        _onCloseRequested = onCloseRequested;

        // Assigning the backing field skips OnContentChanged, which is why HookVault is called
        // explicitly below.
        _content = session.IsOpen
            ? new VaultViewModel(session, () => Lock())
            : new LockedViewModel(session, ShowVault, () => onCloseRequested(this));

        HookVault();
    }

    public VaultViewModel? Vault => Content as VaultViewModel;
    public bool IsLocked => Content is LockedViewModel;

    /// <summary>The open or last-known path of the database.</summary>
    public string? FilePath => Session.Path ?? Session.LockedPath;

    public string Header
    {
        get
        {
            string name = Path.GetFileNameWithoutExtension(FilePath ?? string.Empty);
            // With no path the name is empty, so the localised string under that key is shown
            // instead.
            return string.IsNullOrEmpty(name) ? Strings.Get("Unbenannt") : name;
        }
    }

    public Symbol HeaderSymbol => IsLocked ? Symbol.LockClosed : Symbol.Database;

    public bool IsDirty => Vault?.IsDirty == true;

    /// <summary>Raised just before a database is locked.</summary>
    public static event Action? Locking;

    /// <summary>
    /// Returns false when the session is not open, and when a failed save blocks a manual lock. It
    /// also returns false when an automatic lock has no file path or cannot write the recovery
    /// copy.
    /// </summary>
    public bool Lock(bool automatic = false)
    {
        if (!Session.IsOpen)
            return false;

        if (Vault is { IsDirty: true } vault && !vault.TrySave(raiseSaved: false))
        {
            // The database could not be saved. Only an automatic lock goes
            // ahead, and only once the unsaved bytes are kept in a recovery copy.
            if (!automatic || Session.Path is not { } originalPath)
                return false;

            if (!UnsavedRecovery.TryWrite(
                    Session.Database,
                    originalPath,
                    RecoveryDirectory,
                    out string recoveryPath))
            {
                // The message uses the recovery path produced by TryWrite.
                StatusMessage.Instance.ShowError(Strings.Format(
                    "StatusSicherungFehlgeschlagen",
                    recoveryPath));
                return false;
            }
        }

        // Read before Content is replaced, because the locked view has no Vault to ask afterwards.
        bool wasDirty = Vault?.IsDirty == true;

        // The static event lets listeners react for any tab, and it fires while the database is
        // still open.
        Locking?.Invoke();
        Session.Lock();
        // Setting the property runs OnContentChanged, which unhooks the old vault and refreshes
        // the derived properties.
        Content = new LockedViewModel(Session, ShowVault, () => _onCloseRequested(this));
        if (wasDirty)
            StatusMessage.Instance.ShowError(Strings.Get("StatusGesperrtMitSicherung"));

        return true;
    }

    /// <summary>
    /// If Session.Unlock throws, ShowVault does not run and the locked view stays in place.
    /// </summary>
    public void Unlock(string masterPassword, string? keyFilePath)
    {
        Session.Unlock(masterPassword, keyFilePath);
        ShowVault();
    }

    public static string RecoveryDirectory => _recoveryDirectory;

    private static string _recoveryDirectory = UnsavedRecovery.DefaultDirectory;

    /// <summary>Shows the vault. Recovered bytes take precedence over the file on disk.</summary>
    private void ShowVault()
    {
        // Runs before the VaultViewModel is built, so the view starts from the database after any
        // recovery copy has been taken into it.
        DateTime? recovered = TakeRecovery();
        var vault = new VaultViewModel(Session, () => Lock());
        Content = vault;

        if (recovered is { } recoveredAt)
        {
            // Marking the vault dirty means the recovered edits are still unsaved and must be
            // written to the real file.
            vault.MarkDirty();
            StatusMessage.Instance.ShowSuccess(Strings.Format("StatusSicherungUebernommen", recoveredAt.ToString("g")));
        }
    }

    /// <summary>
    /// Returns the recovery copy's time, or null when there is no copy, no file path, or the copy
    /// could not be read.
    /// </summary>
    private DateTime? TakeRecovery()
    {
        string? originalPath = Session.Path;
        if (originalPath is null)
            return null;

        try
        {
            return UnsavedRecovery.TryTake(Session.Database, originalPath, RecoveryDirectory);
        }
        catch (Exception exception)
        {
            // A recovery copy exists but could not be read; report it and
            // show the database as it is.
            StatusMessage.Instance.ShowError(Strings.Format(
                "StatusSicherungNichtUebernommen",
                UnsavedRecovery.PathFor(originalPath, RecoveryDirectory),
                exception.Message));
            return null;
        }
    }

    /// <summary>
    /// Vault, IsLocked, HeaderSymbol, Header and IsDirty are all computed from Content, so each
    /// must be re-raised when it changes.
    /// </summary>
    partial void OnContentChanged(ViewModelBase value)
    {
        HookVault();
        OnPropertyChanged(nameof(Vault));
        OnPropertyChanged(nameof(IsLocked));
        OnPropertyChanged(nameof(HeaderSymbol));
        OnPropertyChanged(nameof(Header));
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>
    /// Detaching first ensures at most one vault is subscribed. Otherwise a replaced vault would
    /// keep raising this tab's properties.
    /// </summary>
    private void HookVault()
    {
        if (_hookedVault is not null)
            _hookedVault.PropertyChanged -= OnVaultPropertyChanged;

        _hookedVault = Vault;
        if (_hookedVault is not null)
            _hookedVault.PropertyChanged += OnVaultPropertyChanged;
    }

    private void OnVaultPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(VaultViewModel.IsDirty))
            OnPropertyChanged(nameof(IsDirty));

        // Header is re-raised so bindings read it again, although its text comes from the file
        // path.
        if (e.PropertyName == nameof(VaultViewModel.DatabaseName))
            OnPropertyChanged(nameof(Header));
    }
}
