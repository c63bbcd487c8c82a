/*
 * Provides a modal editor window for one entry. The constructor binds an EntryEditorViewModel as
 * DataContext and sets the title and banner texts according to the dialog mode. Each button
 * handler forwards to that view model. OK checks the password confirmation and the ApplyCommand,
 * then applies the command, sets Accepted and closes with true. Cancel closes with false without
 * calling the view model. The attachment handlers move bytes between local files and the view
 * model through file pickers, and they report read or write failures in a dialog. Row buttons
 * locate their item through the sender's DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using VelmeVan.App.ViewModels;

namespace VelmeVan.App.Views
{
    /// <summary>
    /// Editorfenster für einen einzelnen Eintrag. Bearbeitet eine Kopie; übernommen wird erst beim OK.
    /// </summary>
    public partial class EditEntryWindow : Window
    {
        /// <summary>
        /// Set once in the constructor, together with DataContext. OnPickIcon reads DataContext
        /// instead, so both refer to the same object unless DataContext is replaced later.
        /// </summary>
        private readonly EntryEditorViewModel _editor;

        /// <summary>
        /// Mode defaults to Edit. New and Duplicate set the window title and the banner texts,
        /// while Edit only builds the window title.
        /// </summary>
        public EditEntryWindow(EntryEditorViewModel editor, EntryDialogMode mode = EntryDialogMode.Edit)
        {
            // Must run first, because Banner is a named control created here. Setting its
            // properties earlier would dereference null.
            InitializeComponent();
            _editor = editor;
            DataContext = editor;

            if (mode == EntryDialogMode.New)
            {
                Title = "Neuer Eintrag";
                Banner.Heading = "Neuer Eintrag";
                Banner.Subtitle = "Legen Sie einen neuen Eintrag an.";
            }
            else if (mode == EntryDialogMode.Duplicate)
            {
                Title = "Eintrag duplizieren";
                Banner.Heading = "Eintrag duplizieren";
                // Duplikat = bestehender Eintrag (außer UUID) → derselbe Hinweistext wie beim Bearbeiten.
                Banner.Subtitle = Localisation.Strings.Get(nameof(Localisation.StringKeys.SieBearbeitenEinenVorhandenenEintrag));
            }
            else
            {
                // A title of "Mail" gives "Eintrag bearbeiten – Mail", while an empty or
                // whitespace-only title gives the plain heading.
                Title = string.IsNullOrWhiteSpace(editor.Title) ? "Eintrag bearbeiten" : "Eintrag bearbeiten – " + editor.Title;
            }
            Services.NativeMenuBuilder.AttachTo(this);
        }

        private async void OnOk(object? sender, RoutedEventArgs e)
        {
            // On a mismatch, a warning is shown and the handler returns before ApplyCommand, so
            // nothing is applied and the window stays open.
            if (!_editor.PasswordsMatch)
            {
                await new Services.AppDialog
                {
                    Title = Localisation.Strings.Get(nameof(Localisation.StringKeys.TitelPassworterStimmenNicht)),
                    Symbol = FluentIcons.Common.Symbol.Warning,
                    Content = Services.DialogText.Body(Localisation.Strings.Get(nameof(Localisation.StringKeys.TextPassworterStimmenNicht))),
                    CloseButtonText = "OK",
                }.ShowAsync(this);
                return;
            }
            // When ApplyCommand reports it cannot execute, the dialog stays open and Accepted stays
            // false, so a result of true always means the changes were applied.
            if (!_editor.ApplyCommand.CanExecute(null))
            {
                return;
            }
            _editor.ApplyCommand.Execute(null);
            // Set before Close so that a caller reading Accepted after the dialog ends sees true.
            // Close(true) also supplies the ShowDialog result.
            Accepted = true;
            Close(true);
        }

        private void OnRemoveCustomField(object? sender, RoutedEventArgs e)
        {
            // A row button inherits its item from the list template. A sender of another type, or
            // a missing DataContext, is ignored.
            if ((sender as Control)?.DataContext is CustomFieldViewModel field)
            {
                _editor.RemoveCustomFieldCommand.Execute(field);
            }
        }

        private void OnRemoveAutoTypeAssociation(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is AutoTypeAssociationViewModel assoc)
            {
                _editor.RemoveAutoTypeAssociationCommand.Execute(assoc);
            }
        }

        /// <summary>Öffnet einen Dateidialog und hängt die gewählten Dateien als Anhang an.</summary>
        private async void OnAddAttachment(object? sender, RoutedEventArgs e)
        {
            // AllowMultiple lets one pick add several attachments. An empty selection simply skips
            // the loop.
            var files = await Services.FilePickers.OpenAsync(
                this,
                new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = Localisation.Strings.Get(nameof(Localisation.StringKeys.AnhangHinzufugen)),
                    AllowMultiple = true,
                });
            foreach (var file in files)
            {
                var path = file.TryGetLocalPath();
                // A file without a local filesystem path is skipped silently.
                if (path is null) continue;
                try
                {
                    // Only the file name is stored as the attachment name, so /home/x/doc.pdf
                    // becomes "doc.pdf". The whole file is read into memory.
                    _editor.AddAttachment(System.IO.Path.GetFileName(path), await System.IO.File.ReadAllBytesAsync(path));
                }
                catch (System.Exception ex)
                {
                    // A failure on one file shows an error, and the loop then continues with the
                    // remaining files.
                    await Fehler(Localisation.Strings.Get(nameof(Localisation.StringKeys.FehlerAnhangLesen)), ex.Message);
                }
            }
        }

        /// <summary>Speichert den Inhalt des gewählten Anhangs in eine vom Nutzer gewählte Datei.</summary>
        private async void OnSaveAttachment(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not AttachmentViewModel attachment) return;
            // If no data comes back, the handler ends before the save dialog opens.
            var data = _editor.ReadAttachment(attachment);
            if (data is null) return;
            var file = await Services.FilePickers.SaveAsync(
                this,
                new Avalonia.Platform.Storage.FilePickerSaveOptions
                {
                    Title = Localisation.Strings.Get(nameof(Localisation.StringKeys.AnhangSpeichern)),
                    SuggestedFileName = attachment.Name,
                });
            // A cancelled picker yields a null file and thus a null path, which ends the handler
            // without writing.
            var path = file?.TryGetLocalPath();
            if (path is null) return;
            try
            {
                await System.IO.File.WriteAllBytesAsync(path, data);
            }
            catch (System.Exception ex)
            {
                await Fehler(Localisation.Strings.Get(nameof(Localisation.StringKeys.FehlerAnhangSpeichern)), ex.Message);
            }
        }

        private async void OnRemoveAttachment(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is not AttachmentViewModel attachment) return;
            var result = await new Services.AppDialog
            {
                Title = Localisation.Strings.Get(nameof(Localisation.StringKeys.AnhangEntfernen)),
                Symbol = FluentIcons.Common.Symbol.Delete,
                Content = Services.DialogText.Body(Localisation.Strings.Format(
                    nameof(Localisation.StringKeys.FrageAnhangEntfernen), attachment.Name)),
                PrimaryButtonText = Localisation.Strings.Get(nameof(Localisation.StringKeys.Entfernen)),
                CloseButtonText = Localisation.Strings.Get(nameof(Localisation.StringKeys.Abbrechen)),
            }.ShowAsync(this);
            // Only the primary button removes the attachment. Closing the dialog or choosing
            // Cancel leaves it in place.
            if (result != Services.AppDialogResult.Primary) return;
            _editor.RemoveAttachment(attachment);
        }

        /// <summary>
        /// The returned task completes when the dialog is closed, so awaiting callers pause until
        /// the user dismisses it.
        /// </summary>
        private System.Threading.Tasks.Task Fehler(string titel, string text) =>
            new Services.AppDialog { Title = titel, Content = Services.DialogText.Body(text), CloseButtonText = "OK" }.ShowAsync(this);

        private void OnRestoreHistory(object? sender, RoutedEventArgs e)
        {
            if ((sender as Control)?.DataContext is HistoryEntryViewModel historyEntry)
            {
                _editor.RestoreFromHistory(historyEntry);
            }
        }

        /// <summary>
        /// Accepted stays false on this path, so callers can tell Cancel apart from OK.
        /// </summary>
        private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);

        /// <summary>
        /// Only OnOk sets this, and only after ApplyCommand has executed.
        /// </summary>
        public bool Accepted { get; private set; }

        private async void OnGeneratePassword(object? sender, RoutedEventArgs e)
        {
            var generator = new PasswordGeneratorWindow(false);
            // A null result means the generator closed without a password, and the current
            // password is left unchanged.
            var generated = await generator.ShowDialog<string?>(this);
            if (generated is not null)
            {
                _editor.ApplyGeneratedPassword(generated);
            }
        }

        /// <summary>Öffnet die URL im Standardbrowser.</summary>
        private void OnOpenUrl(object? sender, RoutedEventArgs e) => Services.UrlCommands.Open(_editor.Url);

        /// <summary>
        /// Kopiert den TOTP-Schlüssel in die Zwischenablage, selbst löschend
        /// (<see cref="Services.ClipboardTimeoutHelper"/>). Ohne Bestätigung – reines „Kopieren",
        /// Eintrag wird noch nicht geändert.
        /// </summary>
        private void OnCopyTotpSecret(object sender, RoutedEventArgs e)
        {
            Services.ClipboardTimeoutHelper.CopyWithTimeout(this, _editor.TotpSecret, Localisation.Strings.Get(nameof(Localisation.StringKeys.TotpSchlussel)));
        }

        private async void OnPickIcon(object sender, RoutedEventArgs e)
        {
            // Without an EntryEditorViewModel as DataContext, the icon picker is not opened at
            // all.
            if (DataContext is not EntryEditorViewModel vm)
            {
                return;
            }
            var picked = await IconPickerWindow.ShowAsync(this);
            if (picked is not null)
            {
                // A null pick leaves the icon as it was. Otherwise the chosen value is written
                // straight to the view model.
                vm.IconId = picked.Value;
            }
        }
    }
}
