using System.IO;

namespace VelmeVan.App.ViewModels;

/// <summary>One biometric-unlock database in the settings list.</summary>
public sealed class BiometricUnlockRowViewModel
{
    /// <summary>
    /// Full path of the database; FileName derives only the last segment for display, so two rows
    /// in different folders can read the same.
    /// </summary>
    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);

    public BiometricUnlockRowViewModel(string path) => Path = path;
}
