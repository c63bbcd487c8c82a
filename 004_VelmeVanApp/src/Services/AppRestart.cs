using System.ComponentModel;
using System.Diagnostics;

namespace VelmeVan.App.Services;

/// <summary>
/// Starts a fresh copy of the running app bundle once its process has exited.
/// </summary>
/// <remarks>
/// macOS has no "restart an application" primitive, and Avalonia offers none.
/// The obvious <c>open</c>-then-<c>Quit</c> loses: LaunchServices activates the
/// instance already running, because its process has not finished exiting, and
/// the quit that follows takes down the instance that is about to be shown.
///
/// The helper therefore waits on the actual PID before opening, polling
/// <c>kill -0</c> with a ceiling rather than sleeping a guessed number of
/// seconds: a fixed sleep is either wrong on a slow machine or a dead pause
/// on every restart, and an unbounded wait is a hang when the parent did not
/// exit at all.
///
/// It runs in its own process: POSIX keeps a script running after its parent
/// is gone.
/// </remarks>
public static class AppRestart
{
    /// <summary>The bundle to reopen, or null when there is no usable one.</summary>
    public static string? BundlePath => UpdateBundleLocator.FindAppBundle(AppContext.BaseDirectory);

    /// <summary>
    /// Whether <see cref="TryStart"/> has someplace to reopen. False outside a
    /// bundled launch (dotnet run): there is nothing here to offer restarting,
    /// and a button that silently no-ops is worse than one that is absent.
    /// </summary>
    public static bool IsAvailable => BundlePath is not null;

    /// <summary>
    /// Launches the helper. Returns false when no bundle is known or
    /// the helper could not be written or started; the caller keeps the
    /// settings change anyway and says plainly that the app must be reopened.
    /// </summary>
    public static bool TryStart()
    {
        // The bundle is looked up once so the null check and the script refer to the same path.
        var bundle = BundlePath;
        if (bundle is null)
        {
            return false;
        }

        try
        {
            // The name carries this process's PID, so concurrent instances do not share a script;
            // it must match ScriptPathFor for the script to delete itself.
            var script = Path.Combine(
                Path.GetTempPath(), $"velmevan-restart-{Environment.ProcessId}.sh");

            // Any existing file of the same name is overwritten.
            File.WriteAllText(script, BuildScript(Environment.ProcessId, bundle));

            // Readable, writable and executable by this user only.
            File.SetUnixFileMode(script,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            // The script is run through /bin/sh explicitly, so it does not depend on its own
            // execute bit or on shell execution.
            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/sh",
                UseShellExecute = false,
            };

            startInfo.ArgumentList.Add(script);
            // The working directory is set to "/" so the helper does not hold the bundle directory
            // or a temp directory as its current directory.
            startInfo.WorkingDirectory = "/";
            // The child is not awaited; the caller goes on to quit while the script waits for this
            // PID.
            Process.Start(startInfo);

            return true;
        }
        catch (Exception ex) when (ex is IOException
                                    or System.UnauthorizedAccessException
                                    or Win32Exception)
        {
            // No helper, no restart - the caller says so. Anything outside
            // these (a bug below) is allowed to throw.
            return false;
        }
    }

    /// <summary>
    /// The helper's source, exposed so a test can check its load-bearing
    /// properties - the PID bound and the wait polling its own PID directly.
    /// </summary>
    public static string BuildScript(int pid, string bundle)
    {
        var script = new System.Text.StringBuilder();
        script.AppendLine("#!/bin/sh");
        script.AppendLine("# Written by VelmeVan to start itself again. See Services/AppRestart.cs.");
        script.AppendLine("set -u");
        // Every value is single-quoted so spaces or shell characters in the bundle path cannot
        // break or extend the script.
        script.AppendLine($"PID={Quote(pid.ToString())}");
        script.AppendLine($"APP={Quote(bundle)}");
        script.AppendLine($"SELF={Quote(ScriptPathFor(pid))}");
        script.AppendLine();
        script.AppendLine("# Wait for VelmeVan to exit before reopening it: `open` on a bundle");
        script.AppendLine("# whose process is still quitting activates that instance instead of");
        script.AppendLine("# starting a new one. The ceiling matters - a reused PID must not mean");
        script.AppendLine("# waiting forever, and giving up quietly is the right way out, since");
        script.AppendLine("# the settings are saved and the language applies at the next start.");
        script.AppendLine("i=0");
        script.AppendLine("while kill -0 \"$PID\" 2>/dev/null; do");
        script.AppendLine("  i=$((i+1))");
        // 300 polls of 0.1 seconds caps the wait at about 30 seconds, after which the bundle is
        // opened anyway.
        script.AppendLine("  [ \"$i\" -gt 300 ] && break");
        script.AppendLine("  sleep 0.1");
        script.AppendLine("done");
        script.AppendLine();
        // Runs whether the loop ended by the process exiting or by the ceiling.
        script.AppendLine("open \"$APP\"");
        script.AppendLine("rm -f \"$SELF\"");

        return script.ToString();
    }

    public static string ScriptPathFor(int pid) =>
        Path.Combine(Path.GetTempPath(), $"velmevan-restart-{pid}.sh");

    // Wraps a value in single quotes for the shell, closing and reopening the
    // quotes around any single quote inside it.
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";
}
