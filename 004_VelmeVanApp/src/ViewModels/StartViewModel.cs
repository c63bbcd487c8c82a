using System;
using System.Collections.Generic;
using System.IO;
using VelmeVan.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelmeVan.App.ViewModels;

/// <summary>The Start page: lists the recently opened databases.</summary>
public sealed class StartViewModel : ViewModelBase
{
    /// <summary>Called with the session once a database has been opened.</summary>
    public Action<DatabaseSession> OnDatabaseOpened { get; }

    public StartViewModel(Action<DatabaseSession> onDatabaseOpened)
    {
        OnDatabaseOpened = onDatabaseOpened;
        Recent = BuildRecent();
    }

    public IReadOnlyList<RecentDatabaseViewModel> Recent { get; private set; }

    public bool HasRecent => Recent.Count > 0;

    /// <summary>
    /// Rebuilds the list rather than editing it, then raises both properties; HasRecent is derived
    /// and would otherwise go stale.
    /// </summary>
    public void Refresh()
    {
        Recent = BuildRecent();
        OnPropertyChanged(nameof(Recent));
        OnPropertyChanged(nameof(HasRecent));
    }

    private static IReadOnlyList<RecentDatabaseViewModel> BuildRecent()
    {
        var settings = AppSettingsStore.Current;
        // Paths for which File.Exists fails are passed to ForDisplay as the filter, so vanished
        // files can be left off the Start page.
        var paths = RecentDatabases.ForDisplay(
            settings.RecentDatabases, Array.Empty<string>(), File.Exists);

        var rows = new List<RecentDatabaseViewModel>();
        foreach (var path in paths)
        {
            // A row is marked as synced only when a sync link is remembered for that
            // exact path.
            var isSynced = SyncLinkMemory.For(settings.SyncLinks, path) != null;
            rows.Add(new RecentDatabaseViewModel(path, isSynced));
        }
        return rows;
    }
}
