using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using FluentIcons.Common;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// One action row of the quick search list — a fixed app action, or the row for
/// saving the search text as a new entry (<see cref="NewEntryTitled"/>).
/// </summary>
public sealed class QuickSearchActionViewModel
{
	public QuickSearchAction Action { get; }
	public string Label { get; }
	public string Hint { get; }

	/// <summary>
	/// The text the <see cref="NewEntryTitled"/> row's Enter/click seeds the new entry's
	/// Title with; <see langword="null"/> for every other action.
	/// </summary>
	public string? TitleSeed { get; }

	/// <summary>
	/// Actions without a listed icon, such as ones added later to the enum, show a plain square.
	/// </summary>
	public Symbol Icon => Action switch
	{
		QuickSearchAction.NewEntry => Symbol.Add,
		QuickSearchAction.SyncNow => Symbol.ArrowSync,
		QuickSearchAction.ShowVault => Symbol.Window,
		QuickSearchAction.Settings => Symbol.Settings,
		QuickSearchAction.Quit => Symbol.Dismiss,
		_ => Symbol.Square,
	};

	/// <summary>
	/// Used for fixed actions; TitleSeed stays null here, so only NewEntryTitled produces a seeded
	/// row.
	/// </summary>
	public QuickSearchActionViewModel(QuickSearchActionMatch match)
	{
		Action = match.Action;
		Label = Strings.Get(match.LabelKey);
		Hint = Strings.Get(match.HintKey);
	}

	private QuickSearchActionViewModel(QuickSearchAction action, string label, string hint, string titleSeed)
	{
		Action = action;
		Label = label;
		Hint = hint;
		TitleSeed = titleSeed;
	}

	/// <summary>
	/// The label embeds the title, while the hint is the database text passed in, not a localised
	/// key.
	/// </summary>
	public static QuickSearchActionViewModel NewEntryTitled(string title, string databaseHint) => new(
		QuickSearchAction.NewEntry,
		Strings.Format("SchnellsucheAlsNeuenEintrag", title),
		databaseHint,
		title);
}
