using VelmeVan.App.Localisation;
using FluentIcons.Common;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VelmeVan.App.Services;

/// <summary>
/// The app's single entry point for file selection: native macOS panels via
/// Avalonia's IStorageProvider, releasing the panel's cached accessory views
/// afterwards so the AppKit window behind it is discarded. See
/// MacFilePanels for why that is non-optional.
/// </summary>
public static class FilePickers
{
    public static async Task<IReadOnlyList<Avalonia.Platform.Storage.IStorageFile>> OpenAsync(
        Avalonia.Controls.TopLevel owner, Avalonia.Platform.Storage.FilePickerOpenOptions options)
    {
        try
        {
            // The finally block releases the panel's views on cancel and on exceptions too.
            return await owner.StorageProvider.OpenFilePickerAsync(options).ConfigureAwait(true);
        }
        finally
        {
            MacFilePanels.ReleaseAccessoryViews();
        }
    }

    public static async Task<Avalonia.Platform.Storage.IStorageFile?> SaveAsync(
        Avalonia.Controls.TopLevel owner, Avalonia.Platform.Storage.FilePickerSaveOptions options)
    {
        try
        {
            return await owner.StorageProvider.SaveFilePickerAsync(options).ConfigureAwait(true);
        }
        finally
        {
            MacFilePanels.ReleaseAccessoryViews();
        }
    }

    /// <summary>
    /// Shows the save panel and returns the local path it resolved, or null when
    /// the user cancelled or the selected item has no filesystem path.
    ///
    /// AppKit appends the selected type's extension whenever the typed name
    /// lacks it, which can double an extension the name already had. The
    /// doubled extension is corrected rather than exported. The comparison runs
    /// on the picker's answer, never on what was typed.
    /// </summary>
    public static async Task<string?> SavePathAsync(
        Avalonia.Controls.Window owner, Avalonia.Platform.Storage.FilePickerSaveOptions options)
    {
        var file = await SaveAsync(owner, options).ConfigureAwait(true);
        // Null when the user cancelled or the item has no local filesystem path.
        var picked = file?.TryGetLocalPath();
        if (string.IsNullOrEmpty(picked))
        {
            return null;
        }
        // For example, "vault.csv.csv" with DefaultExtension "csv" becomes "vault.csv".
        var fixedPath = WithoutDoubledExtension(picked!, options.DefaultExtension);
        if (fixedPath == picked)
        {
            return picked;
        }
        // The panel asked about the file with the doubled extension. The file
        // taken is a different one now, so it asks again - with the name that
        // will actually be written.
        if (options.ShowOverwritePrompt != false && File.Exists(fixedPath) && !File.Exists(picked!))
        {
            var confirm = new AppDialog
            {
                Title = Strings.Get("DateiErsetzenTitel"),
                Symbol = Symbol.Warning,
                Content = DialogText.Body(Strings.Format("DateiErsetzenFrage", fixedPath)),
                PrimaryButtonText = Strings.Get("Ueberschreiben"),
                CloseButtonText = Strings.Get("Abbrechen"),
            };
            if (await confirm.ShowAsync(owner).ConfigureAwait(true) != AppDialogResult.Primary)
            {
                // Declined: nothing is written.
                return null;
            }
        }
        return fixedPath;
    }

    /// <summary>
    /// Strips a doubled trailing "." + defaultExtension. Pure string mechanics,
    /// ordinal comparison, so it behaves identically on every platform the app
    /// builds for.
    /// </summary>
    public static string WithoutDoubledExtension(string path, string defaultExtension)
    {
        if (string.IsNullOrWhiteSpace(defaultExtension))
        {
            return path;
        }
        // "csv", ".csv" and " csv " all normalise to ".csv".
        var ext = "." + defaultExtension.Trim().TrimStart('.');
        // The loop strips repeats, so "a.csv.csv.csv" becomes "a.csv". A single ".csv" is kept.
        while (path.EndsWith(ext + ext, StringComparison.OrdinalIgnoreCase))
        {
            // Removes the last copy only. With case ignored, "a.CSV.csv" becomes "a.CSV".
            path = path[..^ext.Length];
        }
        return path;
    }
}
