using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace VelmeVan.App.Services;

/// <summary>Updates the Windows build in place through its Windows Installer package:
/// a major upgrade swaps the files for good and backs the previous package up — the
/// rollback copy the app offers in the update window.</summary>
public static class WindowsMsiUpdate
{
    /// <summary>
    /// Used only in the packed form Squish produces.
    /// </summary>
    private const string UpgradeCode = "FE2852A5-6C7C-4FF9-ACFC-007CBABD48FE";

    /// <summary>The previous version's package, and where the scripts leave their bookkeeping —
    /// a fixed place, unlike the per-run download folders, so a later update still finds it.</summary>
    public static string RestoreRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "VelmeVan");

    /// <summary>One directory per run, in the restore area; the random part of the name keeps two runs
    /// apart.</summary>
    public static string WorkDirectoryFor(Guid run) => Path.Combine(RestoreRoot, "run-" + run.ToString("N"));

    /// <summary>An upgrade GUID in the packed form Windows Installer keys its product database by: the first
    /// three groups reversed, then each remaining byte with its two hex digits swapped.</summary>
    public static string Squish(string guid)
    {
        // Braces, dashes and letter case are normalized first, so "{a…}" and "A…" give the same
        // result.
        string hex = guid.Trim('{', '}').Replace("-", string.Empty).ToUpperInvariant();
        if (hex.Length != 32 || !IsHex(hex))
        {
            // Anything other than 32 hex digits throws rather than returning a value.
            throw new ArgumentException("Keine GUID: \"" + guid + "\"", nameof(guid));
        }

        StringBuilder result = new StringBuilder(32);
        // Example: "123456789ABCDEF01A2B3C4D5E6F7A8B" gives "87654321" + "CBA9" + "0FED" +
        // "A1B2C3D4E5F6A7B8".
        result.Append(Reverse(hex.Substring(0, 8)))
            .Append(Reverse(hex.Substring(8, 4)))
            .Append(Reverse(hex.Substring(12, 4)));
        for (int index = 16; index < 32; index += 2)
        {
            result.Append(hex[index + 1]).Append(hex[index]);
        }

        return result.ToString();
    }

    /// <summary>The version and digest a restore-point writer records — <c>version=</c> and
    /// <c>sha256=</c>, one <c>name=value</c> per line. A missing line leaves its value empty;
    /// a repeated one keeps the last.</summary>
    public static (string version, string sha256) ParseInfo(string text)
    {
        string version = string.Empty;
        string sha256 = string.Empty;

        // Splitting on '\n' and trimming each line reads both LF and CRLF files.
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // Prefixes are exact and case-sensitive: "Version=" or "version =" is ignored.
            if (line.StartsWith("version=", StringComparison.Ordinal))
            {
                version = line["version=".Length..];
            }
            else if (line.StartsWith("sha256=", StringComparison.Ordinal))
            {
                sha256 = line["sha256=".Length..];
            }
        }

        return (version, sha256);
    }

    /// <summary>The previous package an installation run left in the restore area, with its version.
    /// <c>null</c> when it or its info file is missing or unreadable, or when the recorded digest is not
    /// 64 characters long.</summary>
    public static RestorePoint? FindRestorePoint()
    {
        string msi = Path.Combine(RestoreRoot, "previous.msi");
        string info = Path.Combine(RestoreRoot, "previous.txt");

        try
        {
            if (!File.Exists(msi) || !File.Exists(info))
            {
                return null;
            }

            (string version, string hash) = ParseInfo(File.ReadAllText(info));
            // A missing sha256 line leaves the value empty, so it fails the length check like any
            // other length.
            return hash.Length != 64 ? null : new RestorePoint(msi, version);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become "no restore point"; any other exception reaches
            // the caller.
            return null;
        }
    }

    /// <summary>Starts the detached installation program for the downloaded package; the caller
    /// closes the window and shuts down as for macOS.</summary>
    public static Task StartInstallAsync(string downloadDirectory, string msiFile, UpdatePackage package,
        string installation)
    {
        // A fresh GUID per run gives each run its own work directory, which also holds its
        // ready file.
        string workDirectory = WorkDirectoryFor(Guid.NewGuid());
        return WindowsUpdateScripts.StartAsync(
            Path.Combine(downloadDirectory, "msi-update.ps1"),
            WindowsUpdateScripts.BuildMsiInstallScript(Environment.ProcessId, msiFile, package.Sha256,
                downloadDirectory, installation, workDirectory, RestoreRoot,
                Squish(UpgradeCode), startUnelevated: true,
                logFile: WindowsUpdateScripts.MsiLogFileFor(RestoreRoot)),
            workDirectory: workDirectory,
            elevate: true,
            protectedRoot: RestoreRoot);
    }

    /// <summary>Starts the program that installs the previous package and, once that ran, this one again.</summary>
    public static Task StartRollbackAsync(string installation)
    {
        // The script is written to a fresh download folder, like an update's.
        string location = UpdateInstaller.WindowsDownloadDirectoryFor(DateTime.UtcNow);
        // The script is written into this folder; CreateDirectory does nothing if it already
        // exists.
        Directory.CreateDirectory(location);

        string workDirectory = WorkDirectoryFor(Guid.NewGuid());
        return WindowsUpdateScripts.StartAsync(
            Path.Combine(location, "msi-rollback.ps1"),
            WindowsUpdateScripts.BuildMsiRollbackScript(Environment.ProcessId, installation,
                workDirectory, RestoreRoot, Squish(UpgradeCode), startUnelevated: true,
                logFile: WindowsUpdateScripts.MsiLogFileFor(RestoreRoot)),
            workDirectory: workDirectory,
            elevate: true,
            protectedRoot: RestoreRoot);
    }

    private static string Reverse(string s)
    {
        char[] chars = s.ToCharArray();
        Array.Reverse(chars);
        return new string(chars);
    }

    private static bool IsHex(string text)
    {
        foreach (char c in text)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>What the marker beside a Windows installation announces about it: the product, RID and version
/// its install folder belongs to, as <c>key=value</c> lines. Lines that are not <c>key=value</c>, or unknown
/// keys, are ignored, so the format can grow without old builds misreading a marker beside a new installation.
/// </summary>
public static class WindowsPackage
{
    public readonly record struct Marker(string Product, string Rid, string Version);

    public static Marker Parse(string text)
    {
        string product = string.Empty;
        string rid = string.Empty;
        string version = string.Empty;

        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            int separator = line.IndexOf('=');
            // Lines without '=' or with an empty key, such as "=x", are skipped.
            if (separator <= 0)
            {
                continue;
            }

            string key = line[..separator].Trim();
            // Only the first '=' splits, so a value may itself contain '='.
            string value = line[(separator + 1)..].Trim();
            // Keys are case-sensitive; a repeated key keeps its last value.
            switch (key)
            {
                case "product":
                    product = value;
                    break;
                case "rid":
                    rid = value;
                    break;
                case "version":
                    version = value;
                    break;
            }
        }

        return new Marker(product, rid, version);
    }
}

/// <summary>Hooks for holding off a session shutdown while the app holds private data. Here they do
/// nothing.</summary>
public static class WindowsShutdownBlock
{
    /// <param name="hWnd">The window the shutdown query is addressed to.</param>
    /// <param name="reason">What the shutdown screen would state while the claim holds.</param>
    public static void Set(nint hWnd, string reason)
    {
    }

    public static void Clear(nint hWnd)
    {
    }
}
