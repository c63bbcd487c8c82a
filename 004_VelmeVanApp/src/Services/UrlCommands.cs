using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using VelmeVan.App.Localisation;

namespace VelmeVan.App.Services;

/// <summary>Turns user-supplied URLs into launchable ones, and launches them.</summary>
public static class UrlCommands
{
    /// <summary>The schemes offered as links. Anything else before a colon — values like <c>user: pass</c>
    /// that show up in notes and password fields — is not treated as a URL.</summary>
    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "http",
        "https",
        "ftp",
        "ftps",
        "sftp",
        "ssh",
        "mailto",
    };

    /// <summary>
    /// Drive, UNC, absolute Unix and home paths are refused first; otherwise "C:\x" would match the
    /// scheme pattern as scheme "C".
    /// </summary>
    private static readonly Regex LocalPath = new(@"^([A-Za-z]:[\\/]|\\\\|/|~)", RegexOptions.CultureInvariant);
    private static readonly Regex SchemePattern = new(@"^[A-Za-z][A-Za-z0-9+.\-]*:", RegexOptions.CultureInvariant);
    private static readonly Regex PortOnly = new(@"^\d+(/|$)", RegexOptions.CultureInvariant);

    /// <summary>Opens the URL with the system browser, reporting failures rather than swallowing them.</summary>
    public static bool Open(string? url)
    {
        string? target = Normalize(url);
        if (target is null)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                // Only non-blank input that was refused gets a message; blank input just returns
                // false.
                StatusMessage.Instance.ShowError(Strings.Format("StatusURLNichtErlaubt", url.Trim()));
            }
            return false;
        }

        try
        {
            // Shell execution hands the target to the system's default handler for its scheme.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception)
        {
            StatusMessage.Instance.ShowError(Strings.Format("StatusURLNichtGeoffnet", exception.Message));
            return false;
        }
    }

    /// <summary>Adds a scheme where one is missing and rejects anything that could not be a URL.</summary>
    public static string? Normalize(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        string trimmed = url.Trim();

        if (LocalPath.IsMatch(trimmed))
        {
            return null;
        }

        Match scheme = SchemePattern.Match(trimmed);
        if (scheme.Success)
        {
            // “host:port” matches the pattern although the scheme is the host.
            string afterScheme = trimmed[scheme.Length..];
            if (PortOnly.IsMatch(afterScheme))
            {
                return "https://" + trimmed;
            }

            // The match includes the colon; it is dropped before the lookup.
            string candidate = scheme.Value[..^1];
            return AllowedSchemes.Contains(candidate) ? trimmed : null;
        }

        return "https://" + trimmed;
    }
}
