/*
 * Lists six quick-search actions; PasswordGenerator is value 0 and so the default.
 */
using Avalonia.Threading;
using VelmeVan.Secrets;
using CommunityToolkit.Mvvm.Messaging;

namespace VelmeVan.App.Services;

public enum QuickSearchAction
{
    PasswordGenerator,
    NewEntry,
    SyncNow,
    ShowVault,
    Settings,
    Quit
}
