using VelmeVan.Sync.Nextcloud;

namespace VelmeVan.App.ViewModels;

/// <summary>
/// Pairs the Nextcloud account and the file chosen in it with the local path the database is kept at.
/// </summary>
public record NextcloudSetup(NextcloudCredentials Credentials, string RemotePath, string LocalPath);
