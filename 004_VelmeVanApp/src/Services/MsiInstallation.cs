namespace VelmeVan.App.Services;

/// <summary>A Windows Installer registration for some program.</summary>
public sealed record MsiInstallation(string ProductCode, string Version, string InstallLocation);
