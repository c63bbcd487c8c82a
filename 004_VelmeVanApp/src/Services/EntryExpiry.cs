using KeePassLib;
using VelmeVan.App.ViewModels;
using System;

namespace VelmeVan.App.Services;

/// <summary>
/// Expired and about-to-expire entries. Both overlays read the same definition,
/// so each entry has a single expiry colour.
/// </summary>
public static class EntryExpiry
{
    /// <summary>How far ahead "nearly expired" reaches.</summary>
    public static readonly TimeSpan Soon = TimeSpan.FromDays(7);

    /// <summary>
    /// Both sides are UTC. An expiry exactly equal to now already counts as expired.
    /// </summary>
    public static bool IsExpired(KeePassLib.PwEntry entry, DateTime utcNow) =>
        entry.Expires && entry.ExpiryTime <= utcNow;

    /// <summary>
    /// Covers the window from just after now up to now plus 7 days, so it never overlaps IsExpired.
    /// An expiry 7 days ahead counts; 7 days and a second does not.
    /// </summary>
    public static bool IsExpiringSoon(KeePassLib.PwEntry entry, DateTime utcNow) =>
        entry.Expires && entry.ExpiryTime > utcNow && entry.ExpiryTime <= utcNow + Soon;

    /// <summary>
    /// Expiry in local time. KeePass keeps it in UTC, and every date the app
    /// displays is local, so the tooltip has to be converted or it disagrees
    /// with the date it stands next to by the user's offset.
    /// </summary>
    public static DateTime? LocalExpiry(KeePassLib.PwEntry entry) =>
        entry.Expires ? entry.ExpiryTime.ToLocalTime() : null;
}
