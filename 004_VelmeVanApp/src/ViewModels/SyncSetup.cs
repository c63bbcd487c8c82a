/*
 * Bundles a OneDrive target with a local path; records compare by value.
 */
using VelmeVan.Sync.OneDrive;

namespace VelmeVan.App.ViewModels;

public record SyncSetup(OneDriveTarget Target, string LocalPath);
