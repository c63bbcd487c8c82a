using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using KeePassLib;
using KeePassLib.Security;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;
using VelmeVan.App.ViewModels;
using VelmeVan.App.Views;
using VelmeVan.Core.Totp;

namespace VelmeVan.Tests;

/// <summary>Jobs B (entries and groups) as the program joins them: the vault view's toolbar handlers,
/// context menus and drop targets, EntryDialogCommands with the editor, group, icon, field and dialog
/// windows answered on the headless platform.</summary>
public sealed class EntryJobTests
{
    /// <summary>
    /// Three rounds because a dispatcher job or a render tick can queue more work, such as layout,
    /// template application or a dialog shown through the dispatcher. One pass would leave windows
    /// and visuals half built. The last RunJobs drains whatever the final tick queued.
    /// </summary>
    static void Settle()
    {
        for (var i = 0; i < 3; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A main window with a new database in its tab and the entries given, each added as "Neuer Eintrag" does.</summary>
    static (MainWindow Window, VaultViewModel Vault, VaultView View) Open(params string[] titles)
    {
        var session = new DatabaseSession();
        // A fresh temporary directory per call, so databases from different tests never share a
        // file.
        session.New(Path.Combine(Directory.CreateTempSubdirectory("velmevan-b-").FullName, "B.kdbx"), "pw");
        var shell = new MainWindowViewModel();
        var window = new MainWindow { DataContext = shell, Width = 1200, Height = 800 };
        window.Show();
        shell.AddTab(session);
        var vault = shell.Vault!;
        foreach (var title in titles)
        {
            // Adds the entry the way the toolbar does: a new entry in the selected group, then the
            // editor applied.
            vault.AddEntryIn(null);
            (vault.Editor!.Title, vault.Editor.UserName, vault.Editor.Url) = (title, "anna", "example.org");
            vault.Editor.ApplyCommand.Execute(null);
        }
        Settle();
        return (window, vault, window.GetVisualDescendants().OfType<VaultView>().Single());
    }

    /// <summary>
    /// Settle first, because dialogs shown with ShowDialog appear only after the dispatcher runs.
    /// Last picks the newest when several windows of the type are owned.
    /// </summary>
    static T Owned<T>(Window owner) where T : Window
    {
        Settle();
        return owner.OwnedWindows.OfType<T>().Last();
    }

    /// <summary>The button showing the string <paramref name="key"/> as text or tooltip.</summary>
    static Button ButtonOf(Visual root, string key) => root.GetVisualDescendants().OfType<Button>()
        .First(b => b.IsEffectivelyVisible && (Equals(b.Content, Strings.Get(key)) || Equals(ToolTip.GetTip(b), Strings.Get(key))));

    static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Settle();
    }

    static void Answer(Window owner, string key) => Click(ButtonOf(Owned<AppDialogWindow>(owner), key));

    static void Select(EditEntryWindow dialog, int tab)
    {
        dialog.GetVisualDescendants().OfType<TabControl>().Single().SelectedIndex = tab;
        Settle();
    }

    /// <summary>Right-clicks <paramref name="on"/> and returns the items of the menu the view opened.</summary>
    static List<MenuItem> ContextMenu(Control on)
    {
        // The handler is class-wide, so it sees any popup that opens. The using removes it again
        // so that popups opened later by the test do not overwrite _menu.
        using (Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((p, _) => { if (p.IsOpen) _menu = p; }))
        {
            on.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent, Source = on });
            Settle();
        }
        // The cast assumes the popup's child is the items control of the menu. Only top-level
        // MenuItems are returned; submenus are reached through their Items.
        return ((ItemsControl)_menu!.Child!).Items.OfType<MenuItem>().ToList();
    }

    /// <summary>
    /// Holds the last popup opened while ContextMenu was listening. Choose and Pick rely on it, so
    /// they only work after a ContextMenu call.
    /// </summary>
    static Popup? _menu;

    /// <summary>Clicks a menu item; the menu closes as it does on a real click.</summary>
    static void Choose(MenuItem item)
    {
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Raising Click does not close the popup. It is closed here so the next right-click opens
        // a fresh menu and _menu is set to that one.
        _menu!.IsOpen = false;
        Settle();
    }

    static void Pick(List<MenuItem> menu, string key) => Choose(menu.First(m => Equals(m.Header, Strings.Get(key))));

    static List<string?> Order(DataGrid grid) =>
        grid.Columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayIndex).Select(c => c.Header as string).ToList();

    static DataGrid Grid(VaultView view) => view.FindControl<DataGrid>("EntryGrid")!;
    static TreeView Tree(VaultView view) => view.FindControl<TreeView>("GroupTree")!;

    static DataGridRow Row(VaultView view, EntryRowViewModel row) =>
        Grid(view).GetVisualDescendants().OfType<DataGridRow>().First(r => r.DataContext == row);

    static TreeViewItem Node(VaultView view, PwGroup group) =>
        Tree(view).GetVisualDescendants().OfType<TreeViewItem>().First(t => (t.DataContext as GroupNodeViewModel)?.Group == group);

    /// <summary>Drags <paramref name="item"/> (an entry row or a group node, as the view puts them on the drag) onto a tree node.</summary>
    static void DropOnNode<T>(MainWindow window, VaultView view, PwGroup target, string format, T item) where T : class
    {
        var data = new DataTransfer();
        // The format name must be the one the view puts on its own drags, or the tree ignores the
        // drop. The in-process format carries the object itself, not a copy.
        data.Add(DataTransferItem.Create(DataFormat.CreateInProcessFormat<T>(format), item));
        // DragDrop takes window coordinates. The point lies inside the node's header row and is
        // translated from the node to the window.
        var at = Node(view, target).TranslatePoint(new Point(60, 8), window)!.Value;
        // Enter, Over and then Drop, because a drop target usually decides its effect while the
        // drag is over it. Sending only Drop would not match a real drag.
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(at, RawDragEventType.DragOver, data, DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Move, RawInputModifiers.None);
        Settle();
    }

    // ---- the jobs -------------------------------------------------------------------------------

    [AvaloniaFact]
    public void AddEntry_EditorWithIconTagsNotesAndExpiryPreset_RowSelectedAndTabDirty()
    {
        var (window, vault, view) = Open();
        Click(ButtonOf(view, "NeuenEintragAnlegen"));
        var dialog = Owned<EditEntryWindow>(window);
        var editor = (EntryEditorViewModel)dialog.DataContext!;
        (editor.Title, editor.UserName, editor.Password, editor.PasswordRepeat) = ("Mail", "anna", "s3cret!", "s3cret!");
        (editor.Tags, editor.Notes) = ("work, mail", "first line");
        Click(ButtonOf(dialog, "SymbolAuswahlen"));
        var picker = Owned<IconPickerWindow>(dialog);
        Click(picker.GetVisualDescendants().OfType<Button>().First(b => (b.Tag as PwIconChoice)?.Icon == PwIcon.EMail));
        // The argument is a count of months. The check below allows five minutes for the time the
        // test takes.
        editor.SetExpiryPresetCommand.Execute("3");
        Click(ButtonOf(dialog, "OK"));

        var entry = vault.SelectedEntry!.Entry;
        Assert.Equal(("Mail", "anna", "s3cret!", "first line"), (entry.Strings.ReadSafe(PwDefs.TitleField),
            entry.Strings.ReadSafe(PwDefs.UserNameField), entry.Strings.ReadSafe(PwDefs.PasswordField), entry.Strings.ReadSafe(PwDefs.NotesField)));
        Assert.True(entry.Strings.Get(PwDefs.PasswordField)!.IsProtected);
        // Tags are split at commas and trimmed, and their order is not kept, so they are sorted
        // before comparing.
        Assert.Equal(["mail", "work"], entry.Tags.Order());
        Assert.Equal(PwIcon.EMail, entry.IconId);
        Assert.True(entry.Expires);
        Assert.InRange(entry.ExpiryTime, DateTime.UtcNow.AddMonths(3).AddMinutes(-5), DateTime.UtcNow.AddMonths(3));
        Assert.False(vault.SelectedEntry.IsExpired);
        Assert.Same(vault.SelectedEntry, Grid(view).SelectedItem);
        Assert.True(vault.IsDirty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task EditEntry_HistoryGrows_RestoringAVersionRevertsAndKeepsTheCurrentOne()
    {
        var (window, vault, _) = Open("Mail");
        // Measured before the edit, since the new entry may already carry versions.
        var before = vault.SelectedEntry!.Entry.History.UCount;
        var edit = EntryDialogCommands.EditAsync(window, vault);
        var dialog = Owned<EditEntryWindow>(window);
        ((EntryEditorViewModel)dialog.DataContext!).UserName = "bert";
        ((EntryEditorViewModel)dialog.DataContext!).Tags = "Arbeit";
        Click(ButtonOf(dialog, "OK"));
        Assert.True(await edit);
        var entry = vault.SelectedEntry!.Entry;
        Assert.Equal("bert", entry.Strings.ReadSafe(PwDefs.UserNameField));
        Assert.Equal(before + 1, entry.History.UCount);

        // The History tab lists the newest version first; restoring it brings "anna" back.
        edit = EntryDialogCommands.EditAsync(window, vault);
        dialog = Owned<EditEntryWindow>(window);
        // Index 3 is the History tab.
        Select(dialog, 3);
        Click(dialog.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is HistoryEntryViewModel));
        Assert.Equal("anna", entry.Strings.ReadSafe(PwDefs.UserNameField));
        // The first version had no tags, so restoring it clears "Arbeit" in the open editor too.
        Assert.Empty(((EntryEditorViewModel)dialog.DataContext!).Tags);
        // Restoring saves the current state ("bert") as a version first, so history grows by two
        // over the start. The newest version is the "bert" one.
        Assert.Equal(before + 2, entry.History.UCount);
        Assert.Equal("bert", entry.History.GetAt(entry.History.UCount - 1).Strings.ReadSafe(PwDefs.UserNameField));
        Click(ButtonOf(dialog, "Abbrechen"));
        Assert.False(await edit);
        // The cancelled dialog does not undo the restore, which was applied to the entry directly,
        // so the tab stays dirty.
        Assert.True(vault.IsDirty);

        // A cancelled edit leaves no draft in the vault's editor (the preview).
        edit = EntryDialogCommands.EditAsync(window, vault);
        dialog = Owned<EditEntryWindow>(window);
        ((EntryEditorViewModel)dialog.DataContext!).Title = "XX";
        Click(ButtonOf(dialog, "Abbrechen"));
        Assert.False(await edit);
        Assert.Equal("Mail", vault.Editor!.Title);
        window.Close();
    }

    [AvaloniaFact]
    public void DuplicateFromContextMenu_OpensEditorWhenSet_CancelDiscards_OtherwiseCopyStays()
    {
        // AppSettingsStore.Current is shared across tests, so the finally restores the default of
        // opening the editor.
        var settings = AppSettingsStore.Current;
        var (window, vault, view) = Open("Mail");
        var source = vault.SelectedEntry!.Entry;
        try
        {
            Pick(ContextMenu(Row(view, vault.SelectedEntry)), "EintragDuplizieren");
            var dialog = Owned<EditEntryWindow>(window);
            Assert.Equal("Mail - Kopie", ((EntryEditorViewModel)dialog.DataContext!).Title);
            Click(ButtonOf(dialog, "Abbrechen"));
            // Cancelling the editor discards the copy as well.
            Assert.Single(vault.Entries);

            settings.DuplicateOpensEditor = false;
            Pick(ContextMenu(Row(view, vault.Entries[0])), "EintragDuplizieren");
            // With the setting off, the copy stays without any dialog being opened.
            Assert.Empty(window.OwnedWindows);
            Assert.Equal(["Mail", "Mail - Kopie"], vault.Entries.Select(e => e.Title));
            var copy = vault.SelectedEntry!.Entry;
            Assert.NotEqual(source.Uuid, copy.Uuid);
            Assert.Equal("anna", copy.Strings.ReadSafe(PwDefs.UserNameField));
        }
        finally { settings.DuplicateOpensEditor = true; }
        window.Close();
    }

    [AvaloniaFact]
    public void Delete_ToBinWithoutAsking_FromBinOnlyAfterConfirming_RestoreAndEmptyBin()
    {
        var (window, vault, view) = Open("Mail", "Bank");
        var root = vault.Root.Group;
        var bank = vault.Entries[1];
        vault.SelectedEntry = bank;
        Click(ButtonOf(view, "EintragLoschen"));
        // Moving into the bin does not ask, so no dialog is owned.
        Assert.Empty(window.OwnedWindows);
        var bin = root.Groups.Single(g => g.Uuid.Equals(vault.Session.Database.RecycleBinUuid));
        Assert.Same(bin, bank.Entry.ParentGroup);
        // The previous parent is recorded so that "Restore entry" can put the entry back.
        Assert.Equal(root.Uuid, bank.Entry.PreviousParentGroup);

        // Inside the bin the context menu asks first; cancelling keeps the entry, confirming deletes it for good.
        vault.SelectedGroup = vault.Root.Children.Single(n => n.Group == bin);
        Settle();
        Pick(ContextMenu(Row(view, vault.Entries[0])), "EintragLoschen");
        Answer(window, "Abbrechen");
        Assert.Single(bin.Entries);
        Pick(ContextMenu(Row(view, vault.Entries[0])), "EintragLoschen");
        Answer(window, "EndgultigLoschen");
        Assert.Empty(bin.Entries);
        Assert.Single(vault.Session.Database.DeletedObjects);

        // The other entry goes to the bin and back through "Restore entry", then once more and the bin is emptied.
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries[0];
        var mail = vault.SelectedEntry.Entry;
        Click(ButtonOf(view, "EintragLoschen"));
        vault.SelectedGroup = vault.Root.Children.Single(n => n.Group == bin);
        Settle();
        Pick(ContextMenu(Row(view, vault.Entries[0])), "EintragWiederherstellen");
        Assert.Same(root, mail.ParentGroup);
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries[0];
        Click(ButtonOf(view, "EintragLoschen"));
        Pick(ContextMenu(Node(view, bin)), "PapierkorbLeeren");
        Answer(window, "EndgultigLoschen");
        Assert.Empty(bin.Entries);
        // Emptying the bin detaches its entries.
        Assert.Null(mail.ParentGroup);
        window.Close();
    }

    [AvaloniaFact]
    public void MoveEntry_ByMenuAndByDrop_GroupByDrop()
    {
        var (window, vault, view) = Open("Mail");
        var work = vault.AddGroupIn(vault.Root.Group, "Work");
        var home = vault.AddGroupIn(vault.Root.Group, "Home");
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries[0];
        Settle();
        var mail = vault.SelectedEntry.Entry;

        var move = ContextMenu(Row(view, vault.SelectedEntry))
            .First(m => Equals(m.Header, Strings.Get("EintragInGruppeVerschieben")));
        // Only groups it can go to are offered: not its own, not the bin.
        Assert.Equal(["Home", "Work"], move.Items.OfType<MenuItem>().Select(m => m.Header!.ToString()!.Split(" / ").Last()).Order());
        Choose(move.Items.OfType<MenuItem>().First(m => m.Header!.ToString()!.EndsWith("Work")));
        Assert.Same(work, mail.ParentGroup);
        // The view follows the entry into its new group.
        Assert.Same(work, vault.SelectedGroup.Group);

        DropOnNode(window, view, home, "VelmeVan.Entry", vault.Entries[0]);
        Assert.Same(home, mail.ParentGroup);
        Assert.Same(mail, vault.SelectedEntry!.Entry);

        DropOnNode(window, view, work, "VelmeVan.Group", vault.Root.Children.Single(n => n.Group == home));
        Assert.Same(work, home.ParentGroup);
        Assert.Same(home, vault.SelectedGroup.Group);
        Assert.True(vault.IsDirty);
        window.Close();
    }

    [AvaloniaFact]
    public void Attachments_AddWithFreeName_SaveGivesSameBytes_Remove()
    {
        var (window, vault, _) = Open("Mail");
        var editor = vault.Editor!;
        byte[] data = [1, 2, 3, 0, 255];
        editor.AddAttachment("a.txt", data);
        // A taken name gets " (2)" before the extension.
        editor.AddAttachment("a.txt", [9]);
        Assert.Equal(["a.txt", "a (2).txt"], editor.Attachments.Select(a => a.Name));
        Assert.Equal(data, editor.ReadAttachment(editor.Attachments[0]));
        editor.RemoveAttachment(editor.Attachments[1]);
        editor.ApplyCommand.Execute(null);
        var entry = vault.SelectedEntry!.Entry;
        Assert.Equal(["a.txt"], entry.Binaries.Select(b => b.Key));
        // The attachment removed before apply survives in the version saved by that apply.
        Assert.Contains("a (2).txt", entry.History.GetAt(entry.History.UCount - 1).Binaries.Select(b => b.Key));
        Assert.True(vault.Editor!.HasAttachments);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FieldSchema_AddFillRenameProtectRemove_EditorAndCustomColumnFollow()
    {
        var settings = AppSettingsStore.Current;
        var (window, vault, view) = Open("Mail", "Bank");
        var shown = DatabaseFileCommands.ShowFieldSchemaAsync(window, vault);
        var schemaWindow = Owned<FieldSchemaWindow>(window);
        var schema = (FieldSchemaViewModel)schemaWindow.DataContext!;
        // Surrounding blanks are trimmed, so the field is stored as "PIN". "pin" then counts as
        // taken, which shows that names are compared without case.
        schema.NewFieldName = " PIN ";
        schema.AddCommand.Execute(null);
        schema.NewFieldName = "pin";
        Assert.False(schema.CanAdd);
        Click(ButtonOf(schemaWindow, "Schliessen"));
        await shown;

        vault.SelectedEntry = vault.Entries[0];
        var field = vault.Editor!.CustomFields.Single();
        Assert.True(field.IsFromSchema);
        field.Value = "1234";
        vault.Editor.ApplyCommand.Execute(null);

        // A stored "pin" is its own field beside the schema's "PIN" and outlives a save.
        var bank = vault.Entries.First(e => e.Title == "Bank").Entry;
        // Set on the entry directly. Entry string keys are case-sensitive, so "pin" lives beside
        // the schema's "PIN", and the editor's apply must keep it.
        bank.Strings.Set("pin", new ProtectedString(false, "0000"));
        vault.SelectedEntry = vault.Entries.First(e => e.Title == "Bank");
        vault.Editor!.Notes = "Filiale";
        vault.Editor.ApplyCommand.Execute(null);
        Assert.Equal("0000", bank.Strings.ReadSafe("pin"));

        // The column header's menu lists the field; ticking it adds a column showing the value.
        var header = Grid(view).GetVisualDescendants().OfType<DataGridColumnHeader>().First(h => h.IsVisible);
        try
        {
            var pin = ContextMenu(header).First(m => Equals(m.Header, "PIN"));
            // IsChecked is set by hand because raising Click does not toggle a checkable item.
            pin.IsChecked = true;
            Choose(pin);
            Assert.Equal(["PIN"], settings.VisibleCustomColumns);
            var column = Grid(view).Columns.Single(c => Equals(c.Header, "PIN"));
            Assert.Equal("1234", vault.Entries[0]["PIN"]);

            // Bank already holds a "Code", so the rename leaves Bank's "PIN" alone. Only Mail is
            // renamed, which the message reports as 1.
            bank.Strings.Set("PIN", new ProtectedString(false, "5678"));
            bank.Strings.Set("Code", new ProtectedString(false, "alt"));
            schema = new FieldSchemaViewModel(vault);
            schema.Fields[0].EditedName = "Code";
            schema.RenameCommand.Execute(schema.Fields[0]);
            var mail = vault.Entries.First(e => e.Title == "Mail").Entry;
            Assert.Equal("1234", mail.Strings.ReadSafe("Code"));
            Assert.Equal(("5678", "alt"), (bank.Strings.ReadSafe("PIN"), bank.Strings.ReadSafe("Code")));
            Assert.Null(mail.Strings.Get("PIN"));
            Assert.Equal(Strings.Format("FeldUmbenannt", "PIN", "Code", 1), schema.Message);

            schema.SetProtection(schema.Fields[0], true);
            Assert.True(mail.Strings.Get("Code")!.IsProtected);
            Assert.Equal([new FieldDefinition("Code", true)], vault.FieldSchema());
            schema.Remove(schema.Fields[0]);
            Assert.Null(mail.Strings.Get("Code"));
            Assert.Empty(vault.FieldSchema());
        }
        finally { settings.VisibleCustomColumns.Clear(); }
        window.Close();
    }

    [AvaloniaFact]
    public void Totp_FromUriAndBase32_CodeAndSecondsInEditorListAndPreview_CopySecret_Remove()
    {
        var (window, vault, view) = Open("Mail");
        var edit = EntryDialogCommands.EditAsync(window, vault);
        var dialog = Owned<EditEntryWindow>(window);
        var editor = (EntryEditorViewModel)dialog.DataContext!;
        editor.TotpInputSecret = "not a secret!";
        editor.SetupTotpCommand.Execute(null);
        Assert.Equal(Strings.Get("TextUngultigesTotp"), editor.TotpError);
        editor.TotpInputSecret = "otpauth://totp/Site:anna?secret=JBFHX9CSUMMI2IFV&digits=8&period=60";
        editor.SetupTotpCommand.Execute(null);
        Settle();
        // Digits and period come from the URI (8 and 60), so the expected code is computed with
        // them.
        var settings = TotpFieldCodec.TryParseSetupInput("JBFHX9CSUMMI2IFV")! with { Digits = 8, Period = 60 };
        Assert.Equal(TotpCalculator.GenerateCode(settings), editor.TotpCode);
        Assert.InRange(editor.TotpSecondsRemaining, 0, 60);
        Assert.Equal(60, editor.TotpPeriod);
        // Setup only changes the editor. The entry gets its OTP fields on OK.
        Assert.Null(TotpFieldCodec.TryRead(vault.SelectedEntry!.Entry));

        Click(ButtonOf(dialog, "TotpSchlusselKopieren"));
        // The headless clipboard is read synchronously on the UI thread.
        Assert.Equal("JBFHX9CSUMMI2IFV", dialog.Clipboard!.TryGetTextAsync().GetAwaiter().GetResult());
        Click(ButtonOf(dialog, "OK"));

        var row = vault.SelectedEntry!;
        Assert.True(row.HasTotp);
        Assert.Equal(8, row.TotpCode.Length);
        Assert.Equal(60, row.TotpPeriod);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == vault.Editor!.TotpCode && t.IsEffectivelyVisible);

        // A bare Base32 secret replaces it; removing it empties the entry's OTP fields on OK.
        vault.Editor!.TotpInputSecret = "jbsw y3dp ehpk 3pxq";
        vault.Editor.RemoveTotpCommand.Execute(null);
        vault.Editor.SetupTotpCommand.Execute(null);
        Assert.Equal(6, vault.Editor.TotpCode.Length);
        vault.Editor.RemoveTotpCommand.Execute(null);
        vault.Editor.ApplyCommand.Execute(null);
        Assert.False(vault.SelectedEntry!.HasTotp);
        Assert.Null(TotpFieldCodec.TryRead(vault.SelectedEntry.Entry));
        window.Close();
    }

    [AvaloniaFact]
    public void Expiry_PastDate_ShownExpiredAndStruckInList()
    {
        var (window, vault, view) = Open("Mail");
        vault.Editor!.IsExpires = true;
        vault.Editor.ExpiryDate = DateTimeOffset.Now.AddDays(-2);
        vault.Editor.ApplyCommand.Execute(null);
        Settle();
        var row = vault.SelectedEntry!;
        Assert.True(row.IsExpired);
        // The first five characters of the localised text, with an empty date, must begin the
        // note. The text must therefore have at least five characters.
        Assert.StartsWith(Strings.Format("AbgelaufenAm", "").Trim()[..5], vault.Editor.ExpiryNote);
        Assert.Contains(Row(view, row).GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Mail" && t.Classes.Contains("expired"));

        // Switching expiry off keeps the date but the entry counts as current again.
        vault.Editor.IsExpires = false;
        vault.Editor.ApplyCommand.Execute(null);
        Assert.False(vault.SelectedEntry!.IsExpired);
        // Turning expiry off keeps the past date in ExpiryTime.
        Assert.True(vault.SelectedEntry.Entry.ExpiryTime < DateTime.UtcNow);
        window.Close();
    }

    [AvaloniaFact]
    public void OpenUrl_FromEditorGoesThroughXdgOpen_RefusedSchemeReported()
    {
        // The listener receiving the request shows that the URL was handed to the system opener
        // unchanged, query included.
        using var listener = new HttpListener();
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var request = listener.GetContextAsync();

        var (window, vault, _) = Open("Mail");
        vault.Editor!.Url = $"http://127.0.0.1:{port}/login?x=1";
        var dialog = new EditEntryWindow(vault.Editor);
        dialog.Show();
        Settle();
        Click(ButtonOf(dialog, "URLImBrowserOffnen"));
        Assert.True(request.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("/login?x=1", request.Result.Request.RawUrl);
        // Closing the response ends the request that the opened URL made.
        request.Result.Response.Close();

        vault.Editor.Url = "javascript:alert(1)";
        Click(ButtonOf(dialog, "URLImBrowserOffnen"));
        // StatusMessage.Instance is global, so this checks the last status set.
        Assert.True(StatusMessage.Instance.IsError);
        Assert.Equal(Strings.Format("StatusURLNichtErlaubt", "javascript:alert(1)"), StatusMessage.Instance.Text);
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Groups_AddWithIcon_EditFromMenu_DeleteToBinRestoreThenDeleteForGood()
    {
        var (window, vault, view) = Open();
        Click(ButtonOf(view, "NeueGruppeAnlegen"));
        var dialog = Owned<GroupEditWindow>(window);
        var group = (GroupEditViewModel)dialog.DataContext!;
        (group.Name, group.Notes) = ("Work", "shared logins");
        Click(ButtonOf(dialog, "SymbolAuswahlen"));
        Click(Owned<IconPickerWindow>(dialog).GetVisualDescendants().OfType<Button>().First(b => (b.Tag as PwIconChoice)?.Icon == PwIcon.Star));
        Click(ButtonOf(dialog, "OK"));
        var work = vault.SelectedGroup.Group;
        Assert.Equal(("Work", "shared logins", PwIcon.Star), (work.Name, work.Notes, work.IconId));
        Assert.Same(vault.Root.Group, work.ParentGroup);
        Assert.Equal(PwIconMapper.ToSymbol(PwIcon.Star), vault.SelectedGroup.Icon);

        // Cancelling a new group discards it.
        var created = EntryDialogCommands.CreateGroupAsync(window, vault);
        Click(ButtonOf(Owned<GroupEditWindow>(window), "Abbrechen"));
        Assert.False(await created);
        Assert.Equal(["Work"], vault.Root.Group.Groups.Select(g => g.Name));

        Pick(ContextMenu(Node(view, work)), "GruppeBearbeitenDialog");
        dialog = Owned<GroupEditWindow>(window);
        ((GroupEditViewModel)dialog.DataContext!).Name = "Office";
        Click(ButtonOf(dialog, "OK"));
        Assert.Equal("Office", vault.Root.Children.Single().Name);

        Pick(ContextMenu(Node(view, work)), "GruppeLoschen");
        // The bin was created by this delete, and Work sat in it, so it is the root's only group.
        var bin = vault.Root.Group.Groups.Single();
        Assert.Same(bin, work.ParentGroup);
        Pick(ContextMenu(Node(view, work)), "GruppeWiederherstellen");
        Assert.Same(vault.Root.Group, work.ParentGroup);
        // The first delete moves the group to the bin. The second, from inside the bin, asks and
        // then deletes for good.
        Pick(ContextMenu(Node(view, work)), "GruppeLoschen");
        Pick(ContextMenu(Node(view, work)), "GruppeLoschen");
        Answer(window, "EndgultigLoschen");
        Assert.Empty(bin.Groups);
        // The discarded new group and this one.
        Assert.Equal(2u, vault.Session.Database.DeletedObjects.UCount);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Columns_HiddenAndResizedAndReordered_RememberedByTheNextVaultView()
    {
        var settings = AppSettingsStore.Current;
        var (window, vault, view) = Open("Mail");
        try
        {
            var grid = Grid(view);
            var notes = ContextMenu(grid.GetVisualDescendants().OfType<DataGridColumnHeader>().First(h => h.IsVisible))
                .First(m => Equals(m.Header, Strings.Get("Notizen")));
            notes.IsChecked = false;
            Choose(notes);
            Assert.False(vault.Columns.ShowNotes);
            Assert.DoesNotContain("Notes", settings.VisibleEntryColumns);
            Assert.False(grid.Columns.Single(c => Equals(c.Header, Strings.Get("Notizen"))).IsVisible);
            var title = grid.Columns[1];
            grid.Columns.Single(c => Equals(c.Header, Strings.Get("URL"))).DisplayIndex = 1;
            title.Width = new DataGridLength(123);
            var order = Order(grid);
            Assert.Equal(Strings.Get("URL"), order[1]);
            // The layout is written 600 ms after the last change.
            await Task.Delay(900);
            Assert.Equal(123, settings.EntryColumnLayout.Single(c => c.Key == "title").Width);
            window.Close();

            // A new vault view reads the stored layout, so order and width must match the ones
            // saved above.
            var (again, _, next) = Open("Bank");
            Assert.Equal(order, Order(Grid(next)));
            Assert.Equal(123, Grid(next).Columns[1].Width.Value);
            again.Close();
        }
        finally
        {
            (settings.VisibleEntryColumns, settings.EntryColumnSchema) = ([], 0);
            settings.EntryColumnLayout.Clear();
        }
    }
    // ---- the rules these jobs rest on ------------------------------------------------------------

    [AvaloniaFact]
    public void Moves_RefusedIntoOwnGroupTheBinOrOwnSubtree()
    {
        var (window, vault, _) = Open("Mail");
        var mail = vault.Entries[0].Entry;
        var root = vault.Root.Group;
        var work = vault.AddGroupIn(root, "Work");
        var sub = vault.AddGroupIn(work, "Sub");
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries[0];
        vault.DeleteEntryCommand.Execute(null);
        var bin = root.FindGroup(vault.Session.Database.RecycleBinUuid, true)!;
        var inBin = vault.AddGroupIn(bin, "Old");

        Assert.False(vault.CanMoveEntry(mail, bin));
        Assert.False(vault.CanMoveEntry(mail, inBin));
        Assert.True(vault.CanMoveEntry(mail, work));
        // A refused move returns false and leaves the entry where it was.
        Assert.False(vault.MoveEntry(mail, inBin));
        Assert.Same(bin, mail.ParentGroup);
        Assert.False(vault.CanMoveGroup(work, work));
        Assert.False(vault.CanMoveGroup(work, sub));
        // The root can never move, not even into its own child.
        Assert.False(vault.CanMoveGroup(root, work));
        Assert.False(vault.CanMoveGroup(sub, work));
        Assert.False(vault.TryMoveGroup(work, sub));
        Assert.Same(root, work.ParentGroup);
        window.Close();
    }

    [AvaloniaFact]
    public void Deletion_PermanentWithBinOff_BinByNameAdopted_RestoreToRootWhenParentGone()
    {
        var (window, vault, _) = Open("Mail", "Bank");
        var db = vault.Session.Database;
        db.RecycleBinEnabled = false;
        vault.SelectedEntry = vault.Entries[0];
        // With the bin off, deleting an entry counts as permanent, and no bin group is created.
        Assert.True(vault.SelectedDeletionIsPermanent(false));
        vault.DeleteEntryCommand.Execute(null);
        Assert.Equal(["Bank"], vault.Entries.Select(e => e.Title));
        Assert.Empty(db.RootGroup.Groups);
        Assert.Equal(1u, db.DeletedObjects.UCount);

        // A group named like a bin becomes the bin; an entry whose group is gone comes back to the root.
        db.RecycleBinEnabled = true;
        // Created while the bin is on but no bin exists yet. The next deletion adopts this group
        // by its name instead of creating one.
        var named = vault.AddGroupIn(db.RootGroup, "Papierkorb");
        var work = vault.AddGroupIn(db.RootGroup, "Work");
        vault.SelectedGroup = vault.Root;
        // MoveEntry follows the entry into Work, as in the move test, so the selected entry below
        // is Bank inside Work.
        vault.MoveEntry(vault.Entries[0].Entry, work);
        var bank = vault.SelectedEntry!.Entry;
        vault.DeleteEntryCommand.Execute(null);
        Assert.Same(named, bank.ParentGroup);
        Assert.Equal(named.Uuid, db.RecycleBinUuid);
        vault.SelectedGroup = vault.Root.Children.Single(n => n.Group == work);
        vault.DeleteGroupCommand.Execute(null);
        vault.SelectedGroup = vault.Root.Children.Single(n => n.Group == named);
        vault.SelectedGroup.IsExpanded = true;
        vault.SelectedGroup = vault.SelectedGroup.Children.Single(n => n.Group == work);
        Assert.True(vault.CanRestoreSelectedGroup);
        Assert.True(vault.SelectedDeletionIsPermanent(true));
        // Work is inside the bin now, so this deletion is permanent, and Bank's previous parent no
        // longer exists.
        vault.DeleteGroupCommand.Execute(null);
        vault.SelectedGroup = vault.Root.Children.Single(n => n.Group == named);
        vault.SelectedEntry = vault.Entries.Single();
        vault.RestoreSelectedEntry();
        // With its old group gone, the restored entry goes to the root and its remembered parent
        // is cleared.
        Assert.Same(db.RootGroup, bank.ParentGroup);
        Assert.Equal(PwUuid.Zero, bank.PreviousParentGroup);
        window.Close();
    }

    [AvaloniaFact]
    public void EditorOk_WithMismatchedPasswords_WarnsAndStaysOpen_NothingApplied()
    {
        var (window, vault, _) = Open("Mail");
        var edit = EntryDialogCommands.EditAsync(window, vault);
        var dialog = Owned<EditEntryWindow>(window);
        var editor = (EntryEditorViewModel)dialog.DataContext!;
        editor.Password = "new";
        Click(ButtonOf(dialog, "OK"));
        // The warning is owned by the editor, not by the main window.
        var warning = Owned<AppDialogWindow>(dialog);
        Assert.Equal(Strings.Get("TitelPassworterStimmenNicht"), warning.Title);
        Click(ButtonOf(warning, "OK"));
        Assert.True(dialog.IsVisible);
        Assert.False(edit.IsCompleted);
        Assert.Equal("", vault.SelectedEntry!.Password);
        // Revealing the password drops the repeat field, and OK then applies.
        editor.ToggleRevealPasswordCommand.Execute(null);
        Click(ButtonOf(dialog, "OK"));
        Assert.True(edit.IsCompleted);
        Assert.Equal("new", vault.SelectedEntry!.Password);
        window.Close();
    }

    [AvaloniaFact]
    public void EditorApply_UnchangedAddsNoVersion_EmptyCustomValueDropped_GroupChoiceMovesEntry()
    {
        var (window, vault, _) = Open("Mail");
        var work = vault.AddGroupIn(vault.Root.Group, "Work");
        vault.SelectedGroup = vault.Root;
        vault.SelectedEntry = vault.Entries[0];
        var entry = vault.SelectedEntry.Entry;
        entry.Strings.Set("Extra", new ProtectedString(true, "x"));
        var editor = vault.CreateEditorFor(entry);
        var history = entry.History.UCount;
        // Applying with no change adds no version.
        editor.ApplyCommand.Execute(null);
        Assert.Equal(history, entry.History.UCount);

        Assert.False(editor.CustomFields.Single().IsFromSchema);
        // An emptied custom field that is not from the schema is removed on apply.
        editor.CustomFields.Single().Value = "";
        editor.SelectedGroupChoice = editor.Groups.Single(g => g.Group == work);
        editor.ApplyCommand.Execute(null);
        Assert.Null(entry.Strings.Get("Extra"));
        Assert.Same(work, entry.ParentGroup);
        Assert.Same(work, vault.SelectedGroup.Group);
        Assert.Equal(history + 1, entry.History.UCount);
        window.Close();
    }

    [AvaloniaFact]
    public void FieldSchema_RenameOntoTakenNameRefused_UnlistedFieldAdopted_GroupEditWithoutChangeNotTouched()
    {
        var (window, vault, _) = Open("Mail");
        var entry = vault.Entries[0].Entry;
        entry.Strings.Set("Kundennummer", new ProtectedString(false, "42"));
        vault.ApplyFieldSchema([new FieldDefinition("PIN", false), new FieldDefinition("TAN", true)]);
        var schema = new FieldSchemaViewModel(vault);
        // Unlisted names fields found on entries but missing from the schema.
        Assert.Equal(["Kundennummer"], schema.Unlisted);
        schema.AdoptCommand.Execute("Kundennummer");
        Assert.Equal(3, vault.FieldSchema().Count);
        Assert.Empty(schema.Unlisted);

        // After trimming this is the field's own name, so there is nothing to rename.
        schema.Fields[0].EditedName = "PIN ";
        Assert.False(schema.Fields[0].CanRename);
        // "tan" collides with "TAN" regardless of case. The refusal leaves the message and keeps
        // the old name.
        schema.Fields[0].EditedName = "tan";
        schema.RenameCommand.Execute(schema.Fields[0]);
        Assert.Equal(Strings.Format("FeldNameSchonVergeben", "tan"), schema.Message);
        Assert.Equal("PIN", vault.FieldSchema()[0].Name);

        var edit = new GroupEditViewModel(vault.Root.Group);
        // Apply reports false and changes nothing when no value differs.
        Assert.False(edit.Apply());
        edit.Notes = "n";
        Assert.True(edit.Apply());
        window.Close();
    }

    [Fact]
    public void Url_Normalize_AddsHttpsToBareHosts_RefusesLocalPathsAndOtherSchemes()
    {
        Assert.Equal("https://example.org/a", UrlCommands.Normalize(" example.org/a "));
        // The part before ":8443" is taken as a host with a port, not as a scheme.
        Assert.Equal("https://intranet:8443/x", UrlCommands.Normalize("intranet:8443/x"));
        Assert.Equal("mailto:a@b.de", UrlCommands.Normalize("mailto:a@b.de"));
        Assert.Equal("SSH://host", UrlCommands.Normalize("SSH://host"));
        // The blank after the colon makes this neither a host nor a scheme, so it is refused.
        Assert.Null(UrlCommands.Normalize("user: pass"));
        Assert.Null(UrlCommands.Normalize("file:///etc/passwd"));
        Assert.Null(UrlCommands.Normalize(@"C:\Windows"));
        Assert.Null(UrlCommands.Normalize("/etc/passwd"));
        Assert.Null(UrlCommands.Normalize("~/notes.txt"));
        Assert.Null(UrlCommands.Normalize("   "));
    }

    [Fact]
    public void Columns_SavedSetRule_AndSavedOrderArranged()
    {
        // An empty saved set means defaults, so Notes shows.
        Assert.True(EntryColumnSettings.IsVisible("Notes", [], 1));
        Assert.False(EntryColumnSettings.IsVisible("Notes", ["Url"], 1));
        // Tags came with schema 1: a set saved before shows it although it does not list it.
        Assert.True(EntryColumnSettings.IsVisible("Tags", ["Url"], 0));
        Assert.False(EntryColumnSettings.IsVisible("Tags", ["Url"], 1));

        EntryColumnLayout At(string key, int index) => new() { Key = key, DisplayIndex = index };
        // Here "gone" is skipped and the first saved index of "url" wins over its repeat. "group"
        // ends up directly before "title", and "icon", which has no saved place, comes last.
        Assert.Equal(["url", "group", "title", "icon"],
            EntryColumnOrder.Arrange(["icon", "title", "url"], [At("gone", 0), At("url", 1), At("title", 2), At("url", 3)], "group", "title"));
    }
}
