using VelmeVan.App.Localisation;
using VelmeVan.Core.Totp;
using CommunityToolkit.Mvvm.ComponentModel;
using KeePassLib;
using KeePassLib.Security;
using KeePassLib.Utility;

namespace VelmeVan.App.ViewModels;

/// <summary>A list row that shows an entry.</summary>
public sealed partial class EntryRowViewModel : ViewModelBase
{
    /// <summary>
    /// Null when the entry has no readable TOTP settings; every TOTP member checks it before use,
    /// so rows without a code cost nothing on refresh.
    /// </summary>
    private readonly TotpSettings? _totp;

    public PwEntry Entry { get; }
    public string Title => Entry.Strings.ReadSafe(PwDefs.TitleField);
    public string UserName => Entry.Strings.ReadSafe(PwDefs.UserNameField);
    public string Url => Entry.Strings.ReadSafe(PwDefs.UrlField);
    public string Notes => Entry.Strings.ReadSafe(PwDefs.NotesField);
    public string Tags => StrUtil.TagsToString(Entry.Tags, cpAlphaSort: true);

    /// <summary>The entry's glyph from its gallery icon.</summary>
    public FluentIcons.Common.Symbol Icon => Services.PwIconMapper.ToSymbol(Entry.IconId);

    /// <summary>
    /// A custom string field by name — masked when protected and the setting forbids
    /// showing passwords in the main window.
    /// </summary>
    public string this[string name]
    {
        get
        {
            ProtectedString? value = Entry.Strings.Get(name);
            if (value is null) return string.Empty;
            // Protected values are masked here regardless of the detail pane's reveal toggle,
            // which only affects MaskedPassword.
            if (value.IsProtected && !Services.AppSettingsStore.Current.ShowPasswordsInMainWindow) return "••••••••";
            return value.ReadString();
        }
    }

    /// <summary>Expired — red marking.</summary>
    public bool IsExpired => Services.EntryExpiry.IsExpired(Entry, System.DateTime.UtcNow);

    /// <summary>Expiring soon — yellow marking.</summary>
    public bool IsExpiringSoon => Services.EntryExpiry.IsExpiringSoon(Entry, System.DateTime.UtcNow);

    /// <summary>Display of expiry.</summary>
    public string ExpiryNote
    {
        get
        {
            System.DateTime? expiry = Services.EntryExpiry.LocalExpiry(Entry);
            if (expiry is null) return string.Empty;
            // IsExpired reads the clock in UTC while the date shown is local, so the wording and
            // the printed date can differ near midnight.
            return IsExpired
                ? Strings.Format("AbgelaufenAm", expiry.Value.ToString("d"))
                : Strings.Format("LaeuftAbAm", expiry.Value.ToString("d"));
        }
    }
    public string Password => Entry.Strings.ReadSafe(PwDefs.PasswordField);

    /// <summary>The entry's group path for the entry lists; empty if ungrouped.</summary>
    public string GroupPath => Entry.ParentGroup?.GetFullPath(" / ", !Services.AppSettingsStore.Current.HideRootGroupInPaths)
                               ?? string.Empty;

    /// <summary>The password shown in the detail pane: masked unless revealed or the setting shows passwords.</summary>
    public string MaskedPassword => IsPasswordRevealed || Services.AppSettingsStore.Current.ShowPasswordsInMainWindow
        ? Password
        : "••••••••";

    /// <summary>Reveal toggle for the detail pane; toggling notifies MaskedPassword.</summary>
    [ObservableProperty]
    private bool _isPasswordRevealed;
    /// <summary>
    /// MaskedPassword and IsPasswordVisible are computed, so bindings only update if they are
    /// raised here by hand.
    /// </summary>
    partial void OnIsPasswordRevealedChanged(bool value)
    {
        OnPropertyChanged(nameof(MaskedPassword));
        OnPropertyChanged(nameof(IsPasswordVisible));
    }

    /// <summary>True when the password is displayed in clear text.</summary>
    public bool IsPasswordVisible => IsPasswordRevealed || Services.AppSettingsStore.Current.ShowPasswordsInMainWindow;

    /// <summary>Recomputes the masked password after a reveal toggle.</summary>
    public void RaisePasswordVisibilityChanged()
    {
        OnPropertyChanged(nameof(MaskedPassword));
        OnPropertyChanged(nameof(IsPasswordVisible));
    }

    /// <summary>Recomputes the group path after a move.</summary>
    public void RaiseGroupPathChanged() => OnPropertyChanged(nameof(GroupPath));

    /// <summary>True when the entry carries TOTP settings.</summary>
    public bool HasTotp => _totp is not null;

    /// <summary>The current one-time code.</summary>
    [ObservableProperty]
    private string _totpCode = string.Empty;

    /// <summary>Seconds left in the current time frame.</summary>
    [ObservableProperty]
    private int _totpSecondsRemaining;

    /// <summary>The time frame in seconds (denominator of the "seconds remaining" display).</summary>
    [ObservableProperty]
    private int _totpPeriod = 30;

    /// <summary>
    /// True while the current time frame is about to expire,
    /// so the UI can highlight the remaining bar and the code.
    /// </summary>
    public bool IsTotpExpiring => TotpDisplay.IsExpiring(HasTotp, TotpSecondsRemaining);

    /// <summary>
    /// IsTotpExpiring is derived from TotpSecondsRemaining, so each countdown tick must re-raise
    /// it.
    /// </summary>
    partial void OnTotpSecondsRemainingChanged(int value) => OnPropertyChanged(nameof(IsTotpExpiring));

    public EntryRowViewModel(PwEntry entry)
    {
        Entry = entry;
        // The row reads TOTP settings once; later edits to the entry's TOTP fields need a new row
        // to take effect.
        _totp = TotpFieldCodec.TryRead(entry);
        if (_totp is not null) RefreshTotpCode();
    }

    /// <summary>Recomputes the current TOTP code and remaining seconds.</summary>
    public void RefreshTotpCode()
    {
        if (_totp is null) return;
        TotpCode = TotpCalculator.GenerateCode(_totp);
        // The cast truncates, so 12.9 seconds left shows as 12; callers refresh on a timer to keep
        // the countdown moving.
        TotpSecondsRemaining = (int)TotpCalculator.TimeRemaining(_totp).TotalSeconds;
        // TotpPeriod starts at 30 and is only replaced here, so rows without TOTP keep 30 as the
        // bar's denominator.
        TotpPeriod = _totp.Period;
    }
}
