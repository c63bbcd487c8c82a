namespace VelmeVan.App.Services;

/// <summary>
/// One linked database: either OneDrive ("onedrive") or Nextcloud
/// ("nextcloud"). The selector is Provider in application.json; the Drive
/// fields describe a OneDrive item, while NextcloudServer/NextcloudLoginName
/// store the Nextcloud account identity.
/// </summary>
public sealed class DatabaseSyncLink
{
    public string DatabasePath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "onedrive", so a stored link without a Provider is treated as a OneDrive link.
    /// </summary>
    public string Provider { get; set; } = "onedrive";
    public string NextcloudServer { get; set; } = string.Empty;
    public string NextcloudLoginName { get; set; } = string.Empty;
    public string RemotePath { get; set; } = string.Empty;
    /// <summary>
    /// The Drive fields stay empty for a Nextcloud link; the Nextcloud fields stay empty for a
    /// OneDrive link.
    /// </summary>
    public string DriveId { get; set; } = string.Empty;
    public string ParentItemId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string DisplayPath { get; set; } = string.Empty;
    public string DriveName { get; set; } = string.Empty;
    public DateTime LastSyncUtc { get; set; }
    public string LastSyncedVersion { get; set; } = string.Empty;
    /// <summary>
    /// Kept alongside LastSyncedVersion so both the local and the remote side of the last sync are
    /// known.
    /// </summary>
    public DateTime LastSyncedLocalWriteUtc { get; set; }
    public bool ConditionalUploadVerified { get; set; }
}
