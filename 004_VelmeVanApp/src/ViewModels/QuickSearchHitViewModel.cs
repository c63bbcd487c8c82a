using VelmeVan.App.Services;
using VelmeVan.Core.Totp;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;
using KeePassLib;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// One row of the quick search list — an entry that already exists in the vault, as
/// opposed to <see cref="QuickSearchActionViewModel"/>'s fixed app actions. Carries
/// which database it belongs to, so acting on it reaches the right one.
/// </summary>
public sealed partial class QuickSearchHitViewModel : ViewModelBase
{
	/// <summary>
	/// Null when the entry carries no readable TOTP setup; every TOTP member checks it first.
	/// </summary>
	private readonly TotpSettings? _totp;

	public PwEntry Entry { get; }

	/// <summary>
	/// The owning database's display name.
	/// </summary>
	public string DatabaseName { get; }

	/// <summary>
	/// True when the results span more than one database, in which case
	/// <see cref="Where"/> leads with the database's name.
	/// </summary>
	public bool ShowsDatabase { get; }

	/// <summary>
	/// The owning open database.
	/// </summary>
	public DatabaseTabViewModel Tab { get; }

	public string Title => Entry.Strings.ReadSafe(PwDefs.TitleField);
	public string UserName => Entry.Strings.ReadSafe(PwDefs.UserNameField);
	public string Password => Entry.Strings.ReadSafe(PwDefs.PasswordField);
	public string Url => Entry.Strings.ReadSafe(PwDefs.UrlField);

	public Symbol Icon => PwIconMapper.ToSymbol(Entry.IconId);

	/// <summary>
	/// The entry's enclosing group path, or <see cref="string.Empty"/> when it isn't in
	/// a group, or when it sits directly in the root while the root is hidden from
	/// paths. With the root hidden, the path leaves the root's own name out.
	/// </summary>
	public string GroupPath
	{
		get
		{
			var group = Entry.ParentGroup;
			if (group is null)
			{
				return string.Empty;
			}

			// Read on every access, so a settings change shows on the next read without rebuilding
			// rows.
			bool hideRoot = AppSettingsStore.Current.HideRootGroupInPaths;
			// A group with no parent is the root; with the root hidden, an entry sitting directly
			// in it has no path to show.
			if (hideRoot && group.ParentGroup is null)
			{
				return string.Empty;
			}

			// The second argument includes the root's name in the path only when the root is not
			// hidden.
			return group.GetFullPath(" / ", !hideRoot);
		}
	}

	/// <summary>
	/// The row's second line — just the group path in a search within one database, or
	/// the database's name led by it ("…" · "Path") for a search across them.
	/// </summary>
	public string Where
	{
		get
		{
			string path = GroupPath;
			if (!ShowsDatabase)
			{
				return path;
			}

			// With no group path the database name stands alone rather than trailing a separator.
			return path.Length > 0 ? $"{DatabaseName} · {path}" : DatabaseName;
		}
	}

	public string Subtitle => UserName;

	/// <summary>
	/// Drives the row's TOTP suffix area — both the code and the countdown beside it
	/// (see <see cref="TotpDisplay"/>).
	/// </summary>
	public bool HasTotp => _totp != null;

	[ObservableProperty] private string _totpCode = string.Empty;
	[ObservableProperty] private int _totpSecondsRemaining;
	[ObservableProperty] private int _totpPeriod = 30;

	/// <summary>
	/// Announced from OnTotpSecondsRemainingChanged, since it depends on the countdown.
	/// </summary>
	public bool IsTotpExpiring => TotpDisplay.IsExpiring(HasTotp, TotpSecondsRemaining);

	public QuickSearchHitViewModel(PwEntry entry, string databaseName, DatabaseTabViewModel tab, bool showDatabase = false)
	{
		Entry = entry;
		DatabaseName = databaseName;
		Tab = tab;
		ShowsDatabase = showDatabase;
		// Parsed once here; later edits to the entry's TOTP fields are not seen by this row.
		_totp = TotpFieldCodec.TryRead(entry);

		if (_totp is not null)
		{
			RefreshTotpCode();
		}
	}

	/// <summary>
	/// Meant to be called repeatedly to tick the code and countdown; a no-op for entries without
	/// TOTP.
	/// </summary>
	public void RefreshTotpCode()
	{
		if (_totp is null)
		{
			return;
		}

		TotpCode = TotpCalculator.GenerateCode(_totp);
		// The cast truncates, so 12.8 seconds left shows as 12.
		TotpSecondsRemaining = (int)TotpCalculator.TimeRemaining(_totp).TotalSeconds;
		TotpPeriod = _totp.Period;
	}

	partial void OnTotpSecondsRemainingChanged(int value) => OnPropertyChanged(nameof(IsTotpExpiring));
}
