namespace VelmeVan.App.Views;

using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using KeePassLib.Keys;
using VelmeVan.App.Localisation;
using VelmeVan.App.Services;

/// <summary>Code-behind of the master-password dialog. <see cref="Create"/> returns the prompt-aware
/// instance; the caller shows it modally. On OK it closes with the entered master password
/// (<c>string</c>); on Cancel with <c>null</c>. Empty master password *and* empty key-file path are
/// rejected — the database has to keep at least one factor. When the dialog is in "create" mode
/// (<c>requireConfirmation = true</c>) a second password box is shown and the two values must match.</summary>
public partial class MasterKeyWindow : Window
{
    private bool _requireConfirmation;

    public MasterKeyWindow()
    {
        InitializeComponent();
        NativeMenuBuilder.AttachTo(this);
        // Focus is set on Opened, after the window exists, so typing goes straight into the
        // password box.
        Opened += (_, _) => PasswordBox.Focus();
    }

    /// <summary>Creates a dialog for the given prompt (heading) text. When
    /// <paramref name="requireConfirmation"/> is true a confirmation-password box appears and OK only
    /// closes the dialog with a value once both boxes match — use it for "create new master password"
    /// flows where a typo would lock the user out. For "unlock / re-enter" flows pass false to keep the
    /// classic single-box behaviour. The dialog also gains a "create key file…" button — on a
    /// new master password a user typically wants to pair it with a freshly generated .keyx file; the
    /// button point-and-clicks one via <see cref="KeePassLib.Keys.KcpKeyFile.Create(string, byte[])"/>. The
    /// user may also pick an **existing** .keyx via the open-file icon.</summary>
    public static MasterKeyWindow Create(string prompt, bool requireConfirmation = false)
    {
        // Replaces the default subtitle set in the XAML with the caller's prompt.
        var w = new MasterKeyWindow { Banner = { Subtitle = prompt } };
        w.ConfirmBox.IsVisible = requireConfirmation;
        // Kept in a field because OnOk decides on the confirmation check from it, not from the
        // box's visibility.
        w._requireConfirmation = requireConfirmation;
        // create-new-key-file is only meaningful in the "new master password" flow — for unlock /
        // re-enter we keep the dialog lean (the cue would just be noise alongside an existing DB).
        w.CreateKeyFileButton.IsVisible = requireConfirmation;
        return w;
    }

    /// <summary>Path to the chosen <c>.keyx</c> file, or <c>null</c> if no key file was selected.
    /// After the dialog closes with a non-null result, this is the file the caller should pair with
    /// the entered password.</summary>
    public string? KeyFilePath { get; private set; }

    /// <summary>Pre-seeds the dialog with an already-known .keyx path — the "remembered" key file saved
    /// per database opens with it filled in so the user only types the password. <c>null</c>/empty is a
    /// no-op (graceful fallback for first-ever unlock or stale memory).</summary>
    public void PresetKeyFile(string? path)
    {
        // A null or empty path leaves any current selection unchanged rather than clearing it.
        if (string.IsNullOrEmpty(path)) return;
        KeyFilePath = path;
        this.KeyFileBox.Text = path;
    }

    // browse for an existing .keyx (or any file the user wants to pair the master password with).
    private async void OnPickKeyFile(object? sender, RoutedEventArgs e)
    {
        var files = await FilePickers.OpenAsync(this, new FilePickerOpenOptions
        {
            Title         = Strings.Get("SchluesseldateiWaehlen"),
            AllowMultiple = false,
        });
        if (files.Count == 0) return;
        // TryGetLocalPath returns null for a storage item with no local file path; KeyFilePath
        // then becomes null and the box empties, so the dialog falls back to the "no key file"
        // state instead of keeping the previous pick.
        KeyFilePath         = files[0].TryGetLocalPath();
        this.KeyFileBox.Text = KeyFilePath;
    }

    // generate a new random key file via KeePassLib's KcpKeyFile.Create, save it to the user-chosen
    // path, and pre-fill KeyFilePath so the dialog result carries it back. Solves the "I want a key
    // file for this database" point-and-click request without forcing the user to drop to a shell.
    private async void OnCreateKeyFile(object? sender, RoutedEventArgs e)
    {
        var file = await FilePickers.SavePathAsync(this, new FilePickerSaveOptions
        {
            Title             = Strings.Get("SchluesseldateiErstellen"),
            SuggestedFileName = "VelmeVan.keyx",
            DefaultExtension  = "keyx",
        });
        if (file is null) return;
        // Only an existing file needs the overwrite prompt; a new path goes straight to creation.
        if (File.Exists(file))
        {
            var dialog = new AppDialog
            {
                Title                = Strings.Get("SchluesseldateiUeberschreibenTitel"),
                Symbol               = FluentIcons.Common.Symbol.Warning,
                Content              = DialogText.Body(Strings.Format("SchluesseldateiUeberschreibenFrage", file)),
                PrimaryButtonText    = Strings.Get("Ueberschreiben"),
                CloseButtonText      = Strings.Get("Abbrechen"),
            };
            // Any result other than the primary button, including closing the dialog, aborts
            // without touching the file.
            if (await dialog.ShowAsync(this) != AppDialogResult.Primary) return;
        }
        try
        {
            // Writes a fresh random key file at the chosen path, replacing any file already there.
            // Any database paired with the old file's key could no longer be opened with it, hence
            // the confirmation above.
            KcpKeyFile.Create(file, null);
        }
        catch (Exception ex)
        {
            // surface the failure in the same red error line the OK validation uses; closing the
            // dialog here would lose the user's password input — keep them in context.
            ShowError(Strings.Format("SchluesseldateiFehler", ex.Message));
            return;
        }
        KeyFilePath          = file;
        this.KeyFileBox.Text = file;
        // Clears an error left over from an earlier failed attempt or OK validation, since a key
        // file now satisfies the one-factor rule.
        this.ErrorText.IsVisible = false;
    }

    // "Entfernen" icon next to the key-file path box. Clears the picked file and the path display
    // so the dialog reverts to the "no key file" state (master password is the only factor).
    private void OnClearKeyFile(object? sender, RoutedEventArgs e)
    {
        KeyFilePath = null;
        // Emptying the box also hides the clear button, whose visibility is bound to
        // KeyFileBox.Text.
        this.KeyFileBox.Text = string.Empty;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(null);

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Text can be null when the box was never edited, so it is normalised before the checks.
        var pass = this.PasswordBox.Text ?? string.Empty;
        // accept either a typed master password OR a picked key file (or both). Without either the
        // database would have a blank master key — never what the user wanted to save.
        if (string.IsNullOrEmpty(pass) && string.IsNullOrEmpty(KeyFilePath))
        {
            ShowError(Strings.Get("BitteKennwortOderSchluesseldatei"));
            return;
        }
        if (_requireConfirmation)
        {
            // compare against an empty string when the password was ideally empty (key-file-only path
            // when the user opts for confirmation): we validate with the same logic so the rule is uniform.
            if (pass != (this.ConfirmBox.Text ?? string.Empty))
            {
                ShowError(Strings.Get("TextPassworterStimmenNichtKurz"));
                return;
            }
        }
        // The result can be an empty string when only a key file was chosen, so a null result
        // alone marks Cancel. The caller reads KeyFilePath separately for the second factor.
        Close(pass);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.IsVisible = true;
    }
}
