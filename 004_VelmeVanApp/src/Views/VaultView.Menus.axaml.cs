/*
 * Builds and reacts to the vault view's context menus and menu commands. A right-click is routed
 * either to a column-header menu or to an entry menu. The header menu writes column visibility
 * into the settings object and applies it straight away. The entry menu reuses the view's existing
 * click handlers. File and sync handlers find the hosting window and the right view model, then
 * hand off to command classes. Group-tree keyboard handling covers Left to collapse and
 * type-ahead, which keeps the text typed so far in _typeAhead and its time in _typeAheadAt between
 * keystrokes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.Secrets;
using FluentIcons.Common;

namespace VelmeVan.App.Views;

public partial class VaultView : UserControl
{
	/// <summary>
	/// Stops the pending layout timer so a queued save does not run again, then rewrites the stored
	/// layout in place in on-screen order.
	/// </summary>
	private void SaveColumnLayout()
	{
		_layoutSaveTimer.Stop();
		List<EntryColumnLayout> layout = AppSettingsStore.Current.EntryColumnLayout;
		// The settings list is refilled rather than appended to, so the stored layout never
		// carries more than one record for each column.
		layout.Clear();
		int pos = 0;
		// pos renumbers from zero whatever gaps DisplayIndex has, so DisplayIndex values 2, 4 and
		// 7 are stored as 0, 1 and 2.
		foreach ((string key, DataGridColumn column) in _layoutColumns.OrderBy(c => c.Column.DisplayIndex))
		{
			// An absolute width stores its own value; star and auto widths store the current pixel
			// width next to their IsStar and IsAuto flags.
			DataGridLength width = column.Width;
			layout.Add(new EntryColumnLayout
			{
				Key = key,
				DisplayIndex = pos++,
				IsStar = width.IsStar,
				IsAuto = width.IsAuto,
				Width = width.IsAbsolute ? width.Value : column.ActualWidth
			});
		}
		AppSettingsStore.Save();
	}

	/// <summary>
	/// Copies the six optional flags onto their columns; the title and icon columns are not touched
	/// here.
	/// </summary>
	private void ApplyColumnVisibility(EntryColumnSettings columns)
	{
		_userNameColumn.IsVisible = columns.ShowUserName;
		_passwordColumn.IsVisible = columns.ShowPassword;
		_urlColumn.IsVisible = columns.ShowUrl;
		_notesColumn.IsVisible = columns.ShowNotes;
		_tagsColumn.IsVisible = columns.ShowTags;
		_totpColumn.IsVisible = columns.ShowTotp;
	}



	/// <summary>
	/// Chooses between no menu, the column menu and the entry menu, and handles the event only when
	/// one of the menus opens.
	/// </summary>
	private void OnEntriesAreaContextRequested(object? sender, ContextRequestedEventArgs e)
	{
		if (DataContext is not VaultViewModel vm)
		{
			return;
		}

		// Nur Menü, wo eindeutig die Eintragsliste oder ihre Kopfzeile steht.
		if (e.Source is not Visual from)
		{
			return;
		}
		// Returns unhandled over selectable text, so no vault menu opens there.
		if (from.FindAncestorOfType<SelectableTextBlock>(true) is not null)
		{
			return;
		}
		// The header is tested before the row, because a header has no row ancestor.
		if (from.FindAncestorOfType<DataGridColumnHeader>(true) is DataGridColumnHeader columnHeader)
		{
			// Rechtsklick auf der Kopfzeile -> Spaltenauswahl.
			BuildColumnMenu(vm.Columns).ShowAt(columnHeader, showAtPointer: true);
			e.Handled = true;
			return;
		}

		// A right-click below the last row finds no row, so the menu opens for the entry that is
		// already selected.
		if (from.FindAncestorOfType<DataGridRow>(true)?.DataContext is EntryRowViewModel row)
		{
			// Das Menü wirkt auf die angeklickte Zeile, darum wird sie zuerst ausgewählt.
			vm.SelectedEntry = row;
		}
		BuildEntryMenu(vm).ShowAt(EntriesArea, showAtPointer: true);
		e.Handled = true;
	}

	/// <summary>
	/// Menü der Eintragsliste: die Aktionen für den markierten Eintrag
	/// und ein Ziel zum Verschieben.
	/// </summary>
	private MenuFlyout BuildEntryMenu(VaultViewModel vm)
	{
		var flyout = new MenuFlyout();
		// Only the OTP copy and URL open items depend on entry state; the others are enabled even
		// with no selection.
		bool hasSelectedEntry = vm.SelectedEntry is not null;

		// The gesture strings are shown as hint text beside the items, and the items call the
		// view's click handlers with a fresh RoutedEventArgs.
		Handle("BenutzernameKopieren", Symbol.Person, () => OnCopyUserName(this, new RoutedEventArgs()), true, "Ctrl+U");
		Handle("PasswortKopieren", Symbol.Key, () => OnCopyPassword(this, new RoutedEventArgs()), true, "Ctrl+C");
		Handle("OTPKopieren", Symbol.Clock, () => OnCopyTotp(this, new RoutedEventArgs()),
			vm.SelectedEntry?.HasTotp == true, "Ctrl+T");
		Handle("URLKopieren", Symbol.Link, () => CopySelected(r => r.Url, "URL"), true);
		Handle("NotizenKopieren", Symbol.Note, () => CopySelected(r => r.Notes, "Notizen"), true);
		flyout.Items.Add(new Separator());
		// Enabled from the editor's URL, while URL copying reads the selected row's Url.
		Handle("URLOffnen", Symbol.Globe, OpenUrl, !string.IsNullOrWhiteSpace(vm.Editor?.Url));
		Handle("AutoTypeAusfuhren", Symbol.Keyboard, () => OnAutoType(this, new RoutedEventArgs()), true);
		Handle("AutoTypeNurKennwort", Symbol.Key, () => OnAutoTypePasswordOnly(this, new RoutedEventArgs()), true);
		flyout.Items.Add(new Separator());
		if (vm.CanRestoreSelectedEntry)
		{
			var restore = Item(Strings.Get("EintragWiederherstellen"), Symbol.ArrowUndo);
			restore.Click += (_, _) => vm.RestoreSelectedEntry();
			flyout.Items.Add(restore);
			flyout.Items.Add(new Separator());
		}
		// Built outside Handle so it is always enabled; the task it starts is not awaited.
		var create = Item(Strings.Get("NeuerEintragDialog"), Symbol.Add);
		create.InputGesture = KeyGesture.Parse("Ctrl+N");
		create.Click += (_, _) => _ = AddEntryAsync();
		flyout.Items.Add(create);
		Handle("EintragBearbeitenDialog", Symbol.Edit, () => _ = EditEntryAsync(), true, "Ctrl+E");
		Handle("EintragDuplizieren", Symbol.Copy, () => _ = DuplicateEntryAsync(), true);

		// Ziele zum Verschieben; nur Gruppen, in die der Eintrag verschoben werden kann.
		if (hasSelectedEntry && vm.SelectedEntry is { } selected)
		{
			MenuItem move = Item(Strings.Get("EintragInGruppeVerschieben"), Symbol.FolderOpen);
			foreach (GroupChoice choice in vm.GroupChoicesFor())
			{
				// Groups that CanMoveEntry rejects are left out instead of being shown disabled.
				if (!vm.CanMoveEntry(selected.Entry, choice.Group))
				{
					continue;
				}
				// Avalonia reads one underscore in a header as an access-key marker, so doubling
				// it shows a path such as "Bank_Konten" as written.
				var target = new MenuItem { Header = choice.Path.Replace("_", "__") };
				target.Click += (_, _) => vm.MoveEntry(selected.Entry, choice.Group);
				move.Items.Add(target);
			}
			// The submenu stays in the menu but is disabled when no group accepts the entry.
			move.IsEnabled = move.Items.Count > 0;
			flyout.Items.Add(move);
		}

		Handle("EintragLoschen", Symbol.Delete, () => _ = DeleteEntryAsync(vm), true);

		flyout.Items.Add(new Separator());
		// Flips the reveal flag on the row that is selected at click time.
		Handle("PasswortImKlartextAnzeigen", Symbol.Eye, () => { if (vm.SelectedEntry is { } r) r.IsPasswordRevealed = !r.IsPasswordRevealed; }, true);

		return flyout;

		// Each call adds to flyout at once, so the order of calls is the order of the menu.
		void Handle(string key, Symbol icon, Action run, bool enabled, string? gesture = null)
		{
			var item = Item(Strings.Get(key), icon);
			item.IsEnabled = enabled;
			if (gesture is not null)
			{
				item.InputGesture = KeyGesture.Parse(gesture);
			}
			item.Click += (_, _) => run();
			flyout.Items.Add(item);
		}

		// Does nothing without a selection; labelKey goes through Strings.Get before it reaches
		// the clipboard call.
		void CopySelected(Func<EntryRowViewModel, string> read, string labelKey)
		{
			if (vm.SelectedEntry is { } r)
				_ = CopyToClipboardWithTimeout(read(r), Strings.Get(labelKey));
		}
	}

	/// <summary>Öffnet die URL des markierten Eintrags.</summary>
	private void OpenUrl()
	{
		// Opens the editor's URL, not the row's, and passes it on even when it is null.
		if (DataContext is VaultViewModel vm)
			UrlCommands.Open(vm.Editor?.Url);
	}

	/// <summary>
	/// Each tuple joins a label to a getter and setter on the same settings object, so a checkbox
	/// reads and writes the setting directly.
	/// </summary>
	private MenuFlyout BuildColumnMenu(EntryColumnSettings columns)
	{
		var flyout = new MenuFlyout();
		// A disabled item acts as a heading, not as a command.
		flyout.Items.Add(new MenuItem { Header = Strings.Get("SichtbareSpalten"), IsEnabled = false });
		flyout.Items.Add(new Separator());

		// Titel und Symbol können nicht ausgeblendet werden.
		(string Label, Func<bool> Get, Action<bool> Set)[] entries =
		[
			(Strings.Get("Benutzername"), () => columns.ShowUserName, value => columns.ShowUserName = value),
			(Strings.Get("Kennwort"), () => columns.ShowPassword, value => columns.ShowPassword = value),
			(Strings.Get("URL"), () => columns.ShowUrl, value => columns.ShowUrl = value),
			(Strings.Get("Notizen"), () => columns.ShowNotes, value => columns.ShowNotes = value),
			(Strings.Get("Stichworter"), () => columns.ShowTags, value => columns.ShowTags = value),
			(Strings.Get("OTP"), () => columns.ShowTotp, value => columns.ShowTotp = value)
		];

		foreach ((string label, var get, var set) in entries)
		{
			var item = new MenuItem
			{
				Header = label,
				ToggleType = MenuItemToggleType.CheckBox,
				IsChecked = get(),
				// Mehrere Spalten umschalten, ohne das Menü neu öffnen zu müssen.
				StaysOpenOnClick = true
			};
			// Writes the check state the click left on the item, then shows or hides the columns
			// at once.
			item.Click += (_, _) =>
			{
				set(item.IsChecked == true);
				ApplyColumnVisibility(columns);
			};
			flyout.Items.Add(item);
		}

		AddCustomColumnItems(flyout);
		flyout.Items.Add(new Separator());
		flyout.Items.Add(new MenuItem { Header = "Titel und Symbol sind immer sichtbar.", IsEnabled = false });
		return flyout;
	}

	/// <summary>
	/// Adds nothing when there is no vault view model or no custom field names.
	/// </summary>
	private void AddCustomColumnItems(MenuFlyout flyout)
	{
		if (DataContext is not VaultViewModel vm)
		{
			return;
		}
		IReadOnlyList<string> names = vm.CustomFieldNames();
		if (names.Count == 0)
		{
			return;
		}
		flyout.Items.Add(new Separator());
		flyout.Items.Add(new MenuItem { Header = Strings.Get("EigeneFelder"), IsEnabled = false });
		// The list is the live settings list, so the click handlers below change it directly.
		List<string> sichtbar = AppSettingsStore.Current.VisibleCustomColumns;
		foreach (string name in names)
		{
			var item = new MenuItem
			{
				Header = name.Replace("_", "__"),
				ToggleType = MenuItemToggleType.CheckBox,
				IsChecked = sichtbar.Contains(name, System.StringComparer.CurrentCultureIgnoreCase),
				StaysOpenOnClick = true
			};
			string feld = name;
			item.Click += (_, _) =>
			{
				// Removes every match ignoring case before re-adding, so "PIN" and "pin" collapse
				// into one entry and unchecking clears all of them.
				sichtbar.RemoveAll(n => string.Equals(n, feld, System.StringComparison.CurrentCultureIgnoreCase));
				if (item.IsChecked)
				{
					sichtbar.Add(feld);
				}
				// Saves first and then rebuilds the columns from the updated list.
				AppSettingsStore.Save();
				RebuildCustomColumns();
			};
			flyout.Items.Add(item);
		}
	}

	/// <summary>
	/// Each handler below returns silently while the view has no window, or while the window or
	/// view lacks the view model it needs. New and Open need the window's MainWindowViewModel,
	/// while the file commands use this view's VaultViewModel.
	/// </summary>
	private async void OnNewDatabase(object? sender, RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this) is not Window window
			|| window.DataContext is not MainWindowViewModel main)
		{
			return;
		}
		await DatabaseFileCommands.NewDatabaseIntoTabAsync(window, main);
	}

	private async void OnOpenDatabase(object? sender, RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this) is not Window window
			|| window.DataContext is not MainWindowViewModel main)
		{
			return;
		}
		await DatabaseFileCommands.OpenDatabaseIntoTabAsync(window, main);
	}

	private async void OnSaveAs(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not VaultViewModel vm
			|| TopLevel.GetTopLevel(this) is not Window window)
		{
			return;
		}
		await DatabaseFileCommands.SaveAsAsync(window, vm);
	}

	private async void OnMerge(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not VaultViewModel vm
			|| TopLevel.GetTopLevel(this) is not Window window)
		{
			return;
		}
		await DatabaseFileCommands.MergeAsync(window, vm);
	}

	private async void OnSync(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not VaultViewModel vm
			|| TopLevel.GetTopLevel(this) is not Window window)
		{
			return;
		}
		await SyncCommands.SyncAsync(window, vm, false);
	}

	private async void OnCloseDatabase(object? sender, RoutedEventArgs e)
	{
		// Closing needs the concrete MainWindow type, not just any Window.
		if (TopLevel.GetTopLevel(this) is MainWindow window)
		{
			await window.CloseActiveDatabaseAsync();
		}
	}

	private async void OnConnectToServer(object? sender, RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this) is not Window window)
		{
			return;
		}
		await SyncCommands.ConnectToServerAsync(window);
	}

	private async void OnSetUpSync(object? sender, RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this) is not Window window
			|| window.DataContext is not MainWindowViewModel main)
		{
			return;
		}
		await SyncCommands.SetUpAsync(window, main);
	}

	private async void OnSetUpNextcloud(object? sender, RoutedEventArgs e)
	{
		if (TopLevel.GetTopLevel(this) is not Window window
			|| window.DataContext is not MainWindowViewModel main)
		{
			return;
		}
		await SyncCommands.SetUpNextcloudAsync(window, main);
	}

	private async void OnUnlinkSync(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not VaultViewModel vm
			|| TopLevel.GetTopLevel(this) is not Window window)
		{
			return;
		}
		await SyncCommands.UnlinkAsync(window, vm);
	}

	private async void OnDatabaseSettings(object? sender, RoutedEventArgs e)
	{
		if (DataContext is not VaultViewModel vm
			|| TopLevel.GetTopLevel(this) is not Window window)
		{
			return;
		}
		await DatabaseFileCommands.ShowDatabaseSettingsAsync(window, vm);
	}

	/// <summary>
	/// Uses "VelmeVan" when the name is null or empty.
	/// </summary>
	private static string DragText(string? name)
		=> string.IsNullOrEmpty(name) ? "VelmeVan" : name;

	/// <summary>
	/// Walks up from the event source, itself included, to the nearest TreeViewItem and returns its
	/// group node, or null.
	/// </summary>
	private static GroupNodeViewModel? NodeAt(object? source)
		=> (source as Visual)?.FindAncestorOfType<TreeViewItem>(true)?.DataContext as GroupNodeViewModel;

	/// <summary>Pfeil links wählt die Gruppe, die beim Einklappen ab der markierten Gruppe erreicht wird.</summary>
	private void OnGroupTreeKeyDown(object? sender, KeyEventArgs e)
	{
		// Only a plain Left is taken over; Left with any modifier goes on to the tree.
		if (e.Key != Key.Left || e.KeyModifiers != KeyModifiers.None)
		{
			return;
		}
		if (DataContext is not VaultViewModel vm)
		{
			return;
		}
		GroupNodeViewModel? parent = GroupNodeViewModel.CollapseFrom(vm.RootNodes, vm.SelectedGroup);
		// Marked handled even when there is no parent, so the tree does not act on this Left
		// itself.
		if (parent is null)
		{
			e.Handled = true;
			return;
		}
		vm.SelectedGroup = parent;
		// The container can be null when the item has not been realised; the selection still
		// changes.
		if (GroupTree.TreeContainerFromItem(parent) is TreeViewItem container)
		{
			container.Focus();
			container.BringIntoView();
		}
		e.Handled = true;
	}

	/// <summary>Tippen über den Gruppenbaum markiert eine passende Gruppe.</summary>
	private void OnGroupTreeTextInput(object? sender, TextInputEventArgs e)
	{
		if (DataContext is not VaultViewModel vm)
		{
			return;
		}
		// Returns unhandled when Accepts rejects the input, which leaves the text to other
		// handlers.
		if (!TreeTypeAhead.Accepts(_typeAhead, e.Text))
		{
			return;
		}
		var now = System.DateTime.UtcNow;
		// Gets the previous keystroke time along with now, so Extend can judge from the gap
		// whether to go on or start over.
		_typeAhead = TreeTypeAhead.Extend(_typeAhead, e.Text, _typeAheadAt, now);
		_typeAheadAt = now;
		// Visible nodes are gathered again on every keystroke, root by root in display order.
		var visible = new List<GroupNodeViewModel>();
		foreach (GroupNodeViewModel root in vm.RootNodes)
		{
			GroupNodeViewModel.CollectVisible(root, visible);
		}
		// The returned index points into visible, so a negative result leaves the selection
		// unchanged.
		int index = TreeTypeAhead.IndexOfMatch(visible.ConvertAll(n => n.Name), _typeAhead);
		if (index >= 0)
		{
			vm.SelectedGroup = visible[index];
			// Markieren allein scrollt den Baum nicht.
			Control? container = GroupTree.TreeContainerFromItem(visible[index]);
			container?.BringIntoView();
			container?.Focus();
		}
		// Marked handled even without a match, so accepted keystrokes stop here.
		e.Handled = true;
	}
}
