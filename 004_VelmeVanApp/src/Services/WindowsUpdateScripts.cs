using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace VelmeVan.App.Services;

/// <summary>
/// Writes and starts the PowerShell steps of an update on Windows.
/// </summary>
/// <remarks>
/// A running VelmeVan keeps its files busy, so it cannot replace them itself. The
/// work therefore belongs to a process that outlives it: a small PowerShell step
/// VelmeVan writes out and starts. That step waits for this process to exit. It
/// waits on the PID, not a name, so no other VelmeVan can release it early or hold
/// it forever.
///
/// The body is pure string building. Every value that goes into a script is checked
/// first and then quoted.
/// </remarks>
public static class WindowsUpdateScripts
{
    /// <summary>Where a step logs when the caller names no log file.</summary>
    public static string DefaultLogFile => Path.Combine(UpdateInstaller.WindowsDownloadRoot, "update.log");

    /// <summary>The log of an MSI step, below the restore root.</summary>
    public static string MsiLogFileFor(string restoreRoot)
    {
        // This must stay the same folder AppendMsiCommon puts the msiexec logs in.
        return Path.Combine(restoreRoot, "logs", "update.log");
    }

    /// <summary>The file a step writes once it runs; see <see cref="StartAsync"/>.</summary>
    public static string ReadyFileFor(string workDirectory)
    {
        // This name must match the one Header writes into the script.
        return Path.Combine(workDirectory, "helper.started");
    }

    /// <summary>
    /// The MSI route: Windows Installer replaces what is installed.
    /// </summary>
    /// <remarks>
    /// The helper waits for this process, checks a copy of the download, installs it,
    /// and starts VelmeVan again afterwards. The package Windows Installer cached for
    /// the current version is kept as the single restore point. If the installation
    /// fails and nothing is installed any more, that package goes back in.
    ///
    /// Folder and shortcut choices are read from what the MSI itself wrote last time.
    /// The product is found through its UpgradeCode.
    /// </remarks>
    public static string BuildMsiInstallScript(
        int pid,
        string msi,
        string msiSha256,
        string downloadDirectory,
        string targetDirectory,
        string workDirectory,
        string restoreRoot,
        string upgradeCodeSquished,
        bool startUnelevated,
        string? logFile = null)
    {
        RequireAbsolute(msi, nameof(msi));
        RequireAbsolute(downloadDirectory, nameof(downloadDirectory));
        RequireAbsolute(targetDirectory, nameof(targetDirectory));
        RequireInside(workDirectory, restoreRoot);
        RequireSha256(msiSha256);
        RequireSquished(upgradeCodeSquished);

        // Header throws if an elevated step was given no log file, so the argument checks above
        // all run first.
        StringBuilder sb = Header("install an update with Windows Installer", pid,
            targetDirectory, workDirectory, startUnelevated, logFile);

        sb.AppendLine($"$msi = {Quote(msi)}");
        sb.AppendLine($"$sha256 = {Quote(msiSha256)}");
        sb.AppendLine($"$download = {Quote(downloadDirectory)}");
        AppendMsiCommon(sb, restoreRoot, upgradeCodeSquished);
        AppendCommon(sb);

        sb.AppendLine("$installed = Get-Installed");
        sb.AppendLine("if(-not $installed) { Stop-Helper 'keine MSI-Installation von VelmeVan gefunden' }");
        sb.AppendLine("$choices = Get-Choices");
        sb.AppendLine("Write-Log ('installiert ist ' + $installed.DisplayVersion + ', ' + $choices)");
        sb.AppendLine();

        sb.AppendLine("# What is installed now, as Windows cached it - the way back.");
        // The kept package waits in the work folder and only becomes the restore point once the
        // installation has succeeded.
        sb.AppendLine("$keep = Join-Path $work 'previous.msi'");
        sb.AppendLine("$kept = $false");
        sb.AppendLine("if($installed.LocalPackage -and (Test-Path -LiteralPath $installed.LocalPackage)) {");
        sb.AppendLine("  try { Copy-Item -LiteralPath $installed.LocalPackage -Destination $keep -ErrorAction Stop; $kept = $true }");
        sb.AppendLine("  catch { Write-Log 'installierte MSI nicht kopierbar' }");
        sb.AppendLine("}");
        sb.AppendLine();

        sb.AppendLine("# The download sits where the user can write. Copy it here first and");
        sb.AppendLine("# check the copy: checking the original and then installing it would");
        sb.AppendLine("# leave a window in which something else swaps it.");
        sb.AppendLine("$copy = Join-Path $work 'update.msi'");
        // If the copy fails the step stops, and nothing has been changed yet.
        sb.AppendLine("try { Copy-Item -LiteralPath $msi -Destination $copy -ErrorAction Stop } catch { Stop-Helper 'MSI nicht kopierbar' }");
        sb.AppendLine("if((Get-FileHash -LiteralPath $copy -Algorithm SHA256).Hash -ne $sha256) { Stop-Helper 'Pruefsumme stimmt nicht' }");
        sb.AppendLine("Write-Log 'MSI kopiert und geprueft'");
        sb.AppendLine();

        sb.AppendLine("$code = Invoke-Msi ('/i \"' + $copy + '\"') 'msi-install.log'");
        // 3010 is msiexec's success code when a restart is still needed. Since /norestart is
        // passed, it counts as installed.
        sb.AppendLine("if($code -eq 0 -or $code -eq 3010) {");
        sb.AppendLine("  Write-Log 'installiert'");
        sb.AppendLine("  # One restore point, the version just replaced; the older one goes.");
        sb.AppendLine("  if($kept) {");
        // The old restore point is removed first because Move-Item fails when the destination
        // already exists.
        sb.AppendLine("    Remove-Item -LiteralPath $previousMsi, $previousInfo -Force -ErrorAction SilentlyContinue");
        // The hash is taken from the copy in the work folder before the move. previous.txt records
        // it, and the rollback checks against it.
        sb.AppendLine("    $hash = (Get-FileHash -LiteralPath $keep -Algorithm SHA256).Hash");
        sb.AppendLine("    try {");
        sb.AppendLine("      Move-Item -LiteralPath $keep -Destination $previousMsi -ErrorAction Stop");
        sb.AppendLine("      Set-Content -LiteralPath $previousInfo -Value @(('version=' + $installed.DisplayVersion), ('sha256=' + $hash)) -ErrorAction Stop");
        sb.AppendLine("      Write-Log ('vorige Fassung aufbewahrt: ' + $installed.DisplayVersion)");
        // Should the move or the info file fail, both are removed, so an MSI never remains without
        // its checksum.
        sb.AppendLine("    } catch { Remove-Item -LiteralPath $previousMsi, $previousInfo -Force -ErrorAction SilentlyContinue; Write-Log 'vorige Fassung nicht aufbewahrt' }");
        sb.AppendLine("  }");
        sb.AppendLine("  # What a folder swap of an older VelmeVan left beside the installation");
        sb.AppendLine("  # is no way back for a package Windows Installer manages.");
        sb.AppendLine("  foreach($s in @('previous', 'old', 'new', 'failed')) {");
        sb.AppendLine("    $sibling = $target + '.velmevan-' + $s");
        // A sibling folder is removed only if it contains the package marker, so a folder of the
        // same name that VelmeVan did not make stays.
        sb.AppendLine($"    if(Test-Path -LiteralPath (Join-Path $sibling {Quote("velmevan-package.txt")})) {{ Remove-Tree $sibling }}");
        sb.AppendLine("  }");

        AppendRemoveDownload(sb, startUnelevated);
        sb.AppendLine("  Start-VelmeVan");
        sb.AppendLine("  Remove-Tree $work");
        sb.AppendLine("  exit 0");
        sb.AppendLine("}");
        sb.AppendLine();

        sb.AppendLine("Write-Log ('msiexec meldet ' + $code)");
        sb.AppendLine("# No way may end without a program.");
        // After a failure, ask the installer again: a failed upgrade may have removed the old
        // product without installing the new one.
        sb.AppendLine("if(-not (Get-Installed)) {");
        sb.AppendLine("  if(-not $kept) { Stop-Helper 'Installation fehlgeschlagen, nichts zum Zuruecklegen' }");
        // The kept package is reinstalled with the folder and shortcut choices read before the
        // attempt, since the failed run may have wiped them.
        sb.AppendLine("  $again = Invoke-Msi ('/i \"' + $keep + '\" ' + $choices) 'msi-restore.log'");
        sb.AppendLine("  Stop-Helper ('Installation fehlgeschlagen, vorige Fassung wieder installiert: ' + $again)");
        sb.AppendLine("}");
        sb.AppendLine("Stop-Helper 'Installation fehlgeschlagen, alte Fassung ist geblieben'");

        return sb.ToString();
    }

    /// <summary>
    /// The rollback for an MSI installation: the kept previous version is checked and
    /// installed again by Windows Installer. The current package is copied first, so
    /// nothing is removed without a way back to it.
    /// </summary>
    /// <param name="restoreRoot">Where the kept previous MSI lives.</param>
    public static string BuildMsiRollbackScript(
        int pid,
        string targetDirectory,
        string workDirectory,
        string restoreRoot,
        string upgradeCodeSquished,
        bool startUnelevated,
        string? logFile = null)
    {
        RequireAbsolute(targetDirectory, nameof(targetDirectory));
        RequireInside(workDirectory, restoreRoot);
        RequireSquished(upgradeCodeSquished);

        StringBuilder sb = Header("restore the previous version with Windows Installer", pid,
            targetDirectory, workDirectory, startUnelevated, logFile);
        AppendMsiCommon(sb, restoreRoot, upgradeCodeSquished);
        AppendCommon(sb);

        // Both the kept MSI and its info file must be owned by Administrators or SYSTEM, or there
        // is no rollback.
        sb.AppendLine("if(-not (Test-Ours $previousMsi) -or -not (Test-Ours $previousInfo)) { Stop-Helper 'keine vorherige Version' }");
        sb.AppendLine("$expected = ''");
        // If several sha256 lines are present, the last one wins. A missing line leaves the value
        // empty, and that is refused below.
        sb.AppendLine("foreach($line in (Get-Content -LiteralPath $previousInfo)) { if($line -like 'sha256=*') { $expected = $line -replace '^sha256=', '' } }");
        sb.AppendLine("$copy = Join-Path $work 'restore.msi'");
        sb.AppendLine("try { Copy-Item -LiteralPath $previousMsi -Destination $copy -ErrorAction Stop } catch { Stop-Helper 'vorige MSI nicht kopierbar' }");
        sb.AppendLine("if($expected -eq '' -or (Get-FileHash -LiteralPath $copy -Algorithm SHA256).Hash -ne $expected) { Stop-Helper 'Pruefsumme der vorigen MSI stimmt nicht' }");
        sb.AppendLine();
        sb.AppendLine("$installed = Get-Installed");
        sb.AppendLine("if(-not $installed) { Stop-Helper 'keine MSI-Installation von VelmeVan gefunden' }");
        sb.AppendLine("$product = Get-ProductCode $installed");
        sb.AppendLine("if(-not $product) { Stop-Helper 'ProductCode nicht lesbar' }");
        sb.AppendLine("$choices = Get-Choices");
        sb.AppendLine("Write-Log ('installiert ist ' + $installed.DisplayVersion + ' ' + $product + ', ' + $choices)");
        sb.AppendLine();
        sb.AppendLine("# Nothing is removed without a way back to it.");
        sb.AppendLine("$undo = Join-Path $work 'undo.msi'");
        // The current package is copied before the uninstall; if the copy fails, nothing is
        // removed.
        sb.AppendLine("try { Copy-Item -LiteralPath $installed.LocalPackage -Destination $undo -ErrorAction Stop } catch { Stop-Helper 'installierte MSI nicht kopierbar' }");
        sb.AppendLine();
        sb.AppendLine("$code = Invoke-Msi ('/x ' + $product + ' CP_ROLLBACK=1') 'msi-remove.log'");
        // If the removal fails, the step stops before installing, which leaves the current version
        // in place.
        sb.AppendLine("if($code -ne 0 -and $code -ne 3010) { Stop-Helper ('Entfernen fehlgeschlagen: ' + $code) }");
        sb.AppendLine("Write-Log 'entfernt'");
        sb.AppendLine();
        sb.AppendLine("$code = Invoke-Msi ('/i \"' + $copy + '\" ' + $choices) 'msi-restore.log'");
        sb.AppendLine("if($code -eq 0 -or $code -eq 3010) {");
        sb.AppendLine("  Write-Log 'wiederhergestellt'");
        // The restore point is used up once it has been installed.
        sb.AppendLine("  Remove-Item -LiteralPath $previousMsi, $previousInfo -Force -ErrorAction SilentlyContinue");
        sb.AppendLine("  Start-VelmeVan");
        sb.AppendLine("  Remove-Tree $work");
        sb.AppendLine("  exit 0");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("Write-Log ('msiexec meldet ' + $code)");
        // If the restore fails, the copy saved before the removal goes back in, so the user is not
        // left without a program.
        sb.AppendLine("$again = Invoke-Msi ('/i \"' + $undo + '\" ' + $choices) 'msi-undo.log'");
        sb.AppendLine("Stop-Helper ('Wiederherstellen fehlgeschlagen, neue Fassung wieder installiert: ' + $again)");

        return sb.ToString();
    }

    /// <summary>
    /// Part of <see cref="BuildMsiInstallScript"/> and <see cref="BuildMsiRollbackScript"/>, factored out on that account.
    /// </summary>
    private static void AppendMsiCommon(StringBuilder sb, string restoreRoot, string upgradeCodeSquished)
    {
        sb.AppendLine($"$root = {Quote(restoreRoot)}");
        sb.AppendLine($"$previousMsi = Join-Path $root {Quote("previous.msi")}");
        sb.AppendLine($"$previousInfo = Join-Path $root {Quote("previous.txt")}");
        sb.AppendLine($"$upgrade = {Quote(upgradeCodeSquished)}");
        sb.AppendLine("# msiexec's logs go here, not beside update.log: the installer service");
        sb.AppendLine("# could not open a log in the user's profile when an administrator's");
        sb.AppendLine("# account had answered the UAC prompt (1622, measured). Users may read.");
        sb.AppendLine($"$msiLogs = Join-Path $root {Quote("logs")}");
        sb.AppendLine("New-Item -ItemType Directory -Path $msiLogs -Force -ErrorAction SilentlyContinue | Out-Null");
        sb.AppendLine();
        sb.AppendLine("# Only what an administrator (or SYSTEM) made counts: the owner is");
        sb.AppendLine("# something a user cannot set to either.");
        sb.AppendLine("function Test-Ours([string]$path) {");
        sb.AppendLine("  if(-not (Test-Path -LiteralPath $path)) { return $false }");
        // The SDDL string begins with the owner; BA is Builtin Administrators and SY is SYSTEM.
        sb.AppendLine("  return ((Get-Acl -LiteralPath $path).Sddl -match '^O:(BA|SY)')");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# The VelmeVan product Windows Installer knows, found through the");
        sb.AppendLine("# UpgradeCode every VelmeVan MSI shares (scripts/make-msi.sh).");
        sb.AppendLine("function Get-Installed {");
        sb.AppendLine("  $codes = Get-Item -LiteralPath ('HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UpgradeCodes\\' + $upgrade) -ErrorAction SilentlyContinue");
        sb.AppendLine("  if(-not $codes) { return $null }");
        sb.AppendLine("  foreach($p in $codes.Property) {");
        // Only per-machine installations are looked at, which the installer stores under the
        // SYSTEM SID S-1-5-18. The first product listed for the UpgradeCode with readable
        // properties is used.
        sb.AppendLine("    $props = Get-ItemProperty -LiteralPath ('HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\' + $p + '\\InstallProperties') -ErrorAction SilentlyContinue");
        sb.AppendLine("    if($props) { return $props }");
        sb.AppendLine("  }");
        sb.AppendLine("  return $null");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("function Get-ProductCode($props) {");
        // The product code is taken as the first braced GUID in the uninstall command, which has
        // 36 characters inside the braces.
        sb.AppendLine("  if([string]$props.UninstallString -match '\\{[0-9A-Fa-f-]{36}\\}') { return $Matches[0] }");
        sb.AppendLine("  return $null");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Folder and shortcuts as the MSI remembered them, for a package that");
        sb.AppendLine("# installs after the old one has gone (and its memory with it). The");
        sb.AppendLine("# folder without its trailing backslash: before a closing quote that");
        sb.AppendLine("# would escape it.");
        sb.AppendLine("function Get-Choices {");
        sb.AppendLine($"  $c = Get-ItemProperty -LiteralPath {Quote("HKLM:\\SOFTWARE\\LanveLia\\VelmeVan")} -ErrorAction SilentlyContinue");
        // If there is no recorded folder, no properties are passed and the package falls back to
        // its own defaults.
        sb.AppendLine("  if(-not $c -or -not $c.InstallDir) { return '' }");
        // For example, C:\Programs\VelmeVan\ becomes C:\Programs\VelmeVan, and repeated trailing
        // backslashes go as well.
        sb.AppendLine("  $dir = [string]$c.InstallDir -replace '\\\\+$', ''");
        // Any value other than exactly x1, including a missing one, turns the shortcut off.
        sb.AppendLine("  $menu = if([string]$c.ChoiceStartMenu -eq 'x1') { '1' } else { '0' }");
        sb.AppendLine("  $desk = if([string]$c.ChoiceDesktop -eq 'x1') { '1' } else { '0' }");
        sb.AppendLine("  return ('INSTALLDIR=\"' + $dir + '\" STARTMENUSHORTCUT=' + $menu + ' DESKTOPSHORTCUT=' + $desk)");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Silent, no restart, a verbose log per step beside update.log.");
        sb.AppendLine("function Invoke-Msi([string]$arguments, [string]$logName) {");
        sb.AppendLine("  $msiLog = Join-Path $msiLogs $logName");
        sb.AppendLine("  Write-Log ('msiexec ' + $arguments)");
        // msiexec is started by its full path under SystemRoot rather than looked up through PATH,
        // and -Wait makes its exit code available.
        sb.AppendLine("  $p = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\\msiexec.exe') -ArgumentList ($arguments + ' /qn /norestart /l*v \"' + $msiLog + '\"') -Wait -PassThru");
        sb.AppendLine("  return $p.ExitCode");
        sb.AppendLine("}");
        sb.AppendLine();
    }

    /// <summary>
    /// The command PowerShell is started with. It copies the step into the work folder,
    /// checks the copy against <paramref name="scriptSha256"/> and runs only that copy.
    /// </summary>
    /// <remarks>
    /// With <paramref name="protectedRoot"/> the root is created first. Administrators
    /// and SYSTEM get full access and users get read access. The command gives up
    /// unless an administrator or SYSTEM owns the root.
    /// </remarks>
    public static string BuildBootstrap(string scriptPath, string scriptSha256, string workDirectory, string? protectedRoot = null)
    {
        RequireAbsolute(scriptPath, nameof(scriptPath));
        RequireAbsolute(workDirectory, nameof(workDirectory));
        RequireSha256(scriptSha256);

        string prefix = string.Empty;
        if (protectedRoot is not null)
        {
            RequireInside(workDirectory, protectedRoot);
            // icacls removes inherited entries and grants full control to Administrators and
            // SYSTEM and read/execute to Users. The owner is checked afterwards because a root
            // that already existed keeps the owner it had; exit code 4 means the owner is neither
            // Administrators nor SYSTEM.
            prefix = "$r = " + Quote(protectedRoot)
                + "; New-Item -ItemType Directory -Path $r -Force | Out-Null; & (Join-Path $env:SystemRoot 'System32\\icacls.exe') $r /inheritance:r /grant:r '*S-1-5-32-544:(OI)(CI)F' '*S-1-5-18:(OI)(CI)F' '*S-1-5-32-545:(OI)(CI)RX' | Out-Null; if((Get-Acl -LiteralPath $r).Sddl -notmatch '^O:(BA|SY)') { exit 4 }; ";
        }

        // The script is copied into the work folder and only that copy is hashed and run, so a
        // change to scriptPath after the check has no effect. On a mismatch the work folder is
        // removed and the exit code is 3.
        return prefix + "$w = " + Quote(workDirectory)
            + "; New-Item -ItemType Directory -Path $w -Force | Out-Null; $s = Join-Path $w 'helper.ps1'; Copy-Item -LiteralPath " + Quote(scriptPath)
            + " -Destination $s -Force; if((Get-FileHash -LiteralPath $s -Algorithm SHA256).Hash -ne " + Quote(scriptSha256)
            + ") { Remove-Item -LiteralPath $w -Recurse -Force; exit 3 }; & $s";
    }

    // ------------------------------------------------------------------
    // What the steps share.
    // ------------------------------------------------------------------

    /// <summary>
    /// The start of every step: its variables, the log and the ready file that
    /// <see cref="StartAsync"/> waits for.
    /// </summary>
    private static StringBuilder Header(
        string purpose, int pid, string target, string work, bool startUnelevated,
        string? logFile)
    {
        // An elevated step must be given a log path explicitly; the default under the download
        // root is refused in that case.
        if (startUnelevated && logFile is null)
        {
            throw new ArgumentException(
                "Ein erhöhter Helfer braucht eine Protokolldatei ausserhalb des Profils.",
                nameof(logFile));
        }

        logFile ??= DefaultLogFile;
        RequireAbsolute(logFile, nameof(logFile));
        StringBuilder sb = new();
        sb.AppendLine($"# Written by VelmeVan to {purpose}. See Services/WindowsUpdateScripts.cs.");
        sb.AppendLine($"$procId = {pid}");
        sb.AppendLine($"$target = {Quote(target)}");
        sb.AppendLine($"$work = {Quote(work)}");
        sb.AppendLine($"$ready = Join-Path $work {Quote("helper.started")}");
        // The interpolation produces $true or $false, which are PowerShell's boolean literals.
        sb.AppendLine($"$unelevated = ${(startUnelevated ? "true" : "false")}");
        sb.AppendLine($"$exe = Join-Path $target {Quote("VelmeVan.App.exe")}");
        sb.AppendLine($"$log = {Quote(logFile)}");
        sb.AppendLine();
        sb.AppendLine("# One run per file: what the last update did, for whoever asks why it");
        sb.AppendLine("# did not happen. Never anything but steps and paths.");
        sb.AppendLine("function Write-Log([string]$text) {");
        sb.AppendLine("  Add-Content -LiteralPath $log -Value ((Get-Date -Format 'HH:mm:ss.fff') + ' ' + $text) -ErrorAction SilentlyContinue");
        sb.AppendLine("}");
        sb.AppendLine("New-Item -ItemType Directory -Path (Split-Path -Path $log -Parent) -Force -ErrorAction SilentlyContinue | Out-Null");
        sb.AppendLine($"Set-Content -LiteralPath $log -Value {Quote("# VelmeVan: " + purpose)} -ErrorAction SilentlyContinue");
        sb.AppendLine();
        // Set-Content replaces the log, so each file holds only the latest run.
        sb.AppendLine("# VelmeVan waits for this before it quits - see StartAsync.");
        // The ready file is written before the wait for the PID. StartAsync returns on it and
        // VelmeVan then quits; if it were written after the wait, each side would wait for the
        // other until the timeout.
        sb.AppendLine("Set-Content -LiteralPath $ready -Value 'ok'");
        sb.AppendLine("Write-Log ('gestartet, wartet auf Prozess ' + $procId)");
        sb.AppendLine();
        return sb;
    }

    /// <summary>
    /// Removes the download folder after a successful installation, but only in a step
    /// that was not elevated.
    /// </summary>
    private static void AppendRemoveDownload(StringBuilder sb, bool elevated)
    {
        // The download folder is removed only when false is passed here.
        if (!elevated)
        {
            sb.AppendLine("  Remove-Tree $download");
        }
    }

    /// <summary>
    /// The functions every step uses, then the wait for this process to exit.
    /// </summary>
    private static void AppendCommon(StringBuilder sb)
    {
        sb.AppendLine("function Remove-Tree([string]$path) {");
        // A missing folder is fine, and failures are ignored, so tidying up never aborts a step.
        sb.AppendLine("  if(Test-Path -LiteralPath $path) { Remove-Item -LiteralPath $path -Recurse -Force -ErrorAction SilentlyContinue }");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Windows keeps an exited program's files busy for a moment (the virus");
        sb.AppendLine("# scanner, the loader), and a directory with one busy file in it cannot");
        sb.AppendLine("# be renamed - so up to 15 s of retries.");
        sb.AppendLine("#");
        sb.AppendLine("# **Rename-Item, never Move-Item.** Measured: when the rename fails,");
        sb.AppendLine("# Move-Item quietly falls back to moving file by file - and with one");
        sb.AppendLine("# locked file that left half the program in the backup and the");
        sb.AppendLine("# installation broken. A rename is all or nothing, and only works");
        sb.AppendLine("# within one folder, which is why everything here is a sibling.");
        sb.AppendLine("function Move-Tree([string]$from, [string]$to) {");
        // A destination that already exists or lies in another folder is refused, because a rename
        // only works within one folder and must never overwrite.
        sb.AppendLine("  if(Test-Path -LiteralPath $to) { return $false }");
        sb.AppendLine("  if((Split-Path -Path $from -Parent) -ne (Split-Path -Path $to -Parent)) { return $false }");
        sb.AppendLine("  $name = Split-Path -Path $to -Leaf");
        // 75 tries with 200 ms between them give the 15 s mentioned above.
        sb.AppendLine("  for($n = 0; $n -lt 75; $n++) {");
        sb.AppendLine("    try { Rename-Item -LiteralPath $from -NewName $name -ErrorAction Stop; return $true }");
        sb.AppendLine("    catch { Start-Sleep -Milliseconds 200 }");
        sb.AppendLine("  }");
        sb.AppendLine("  return $false");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Elevated, the start goes through explorer.exe: that hands it to the");
        sb.AppendLine("# user's own, unelevated shell. Started directly, the password manager");
        sb.AppendLine("# would run as administrator from here on.");
        sb.AppendLine("function Start-VelmeVan {");
        // A missing executable is logged rather than treated as an error, so Stop-Helper still
        // tidies up.
        sb.AppendLine("  if(-not (Test-Path -LiteralPath $exe)) { Write-Log 'kein Programm zum Starten'; return }");
        sb.AppendLine("  Write-Log ('starte VelmeVan' + $(if($unelevated) { ' ueber explorer.exe' } else { '' }))");
        sb.AppendLine("  if($unelevated) { Start-Process -FilePath (Join-Path $env:SystemRoot 'explorer.exe') -ArgumentList ('\"' + $exe + '\"') }");
        sb.AppendLine("  else { Start-Process -FilePath $exe -WorkingDirectory $target }");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Every way out that did not finish: start whatever is installed now -");
        sb.AppendLine("# the failure paths all leave the old version in place - and tidy up.");
        sb.AppendLine("function Stop-Helper([string]$why) {");
        sb.AppendLine("  Write-Log ('abgebrochen: ' + $why)");
        sb.AppendLine("  if($staged) { Remove-Tree $staged }");
        sb.AppendLine("  Start-VelmeVan");
        sb.AppendLine("  Remove-Tree $work");
        sb.AppendLine("  exit 1");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# \"Installed apps\" shows the version install-windows.ps1 wrote; keep it");
        sb.AppendLine("# true. Only for an entry that describes this very directory.");
        sb.AppendLine("function Set-InstalledVersion([string]$value) {");
        sb.AppendLine("  if($value -eq '') { return }");
        sb.AppendLine($"  foreach($key in @({string.Join(", ", Array.ConvertAll(UninstallKeys, Quote))})) {{");
        sb.AppendLine("    try {");
        sb.AppendLine("      $entry = Get-ItemProperty -LiteralPath $key -ErrorAction Stop");
        // An entry is changed only if its InstallLocation equals this target exactly.
        sb.AppendLine("      if($entry.InstallLocation -eq $target) { Set-ItemProperty -LiteralPath $key -Name DisplayVersion -Value $value }");
        sb.AppendLine("    } catch { }");
        sb.AppendLine("  }");
        sb.AppendLine("}");
        sb.AppendLine();
        sb.AppendLine("# Wait for the old VelmeVan to exit. The ceiling matters: a reused PID");
        sb.AppendLine("# would otherwise mean waiting forever, and leaving everything untouched");
        sb.AppendLine("# is the right way to give up - VelmeVan may well still be running.");
        sb.AppendLine("$i = 0");
        sb.AppendLine("while(Get-Process -Id $procId -ErrorAction SilentlyContinue) {");
        sb.AppendLine("  $i++");
        // 300 rounds of 100 ms give about 30 s before the step gives up, changing nothing.
        sb.AppendLine("  if($i -gt 300) { Write-Log 'Prozess endet nicht - nichts veraendert'; Remove-Tree $work; exit 1 }");
        sb.AppendLine("  Start-Sleep -Milliseconds 100");
        sb.AppendLine("}");
        sb.AppendLine("Write-Log 'Prozess beendet'");
        sb.AppendLine();
    }

    /// <summary>
    /// A PowerShell single-quoted literal; a quote inside doubles.
    /// </summary>
    /// <remarks>
    /// The paths are checked before they get here, so this is defence in depth - but it
    /// is here so no value can ever break out of the string, whatever the caller passed.
    /// </remarks>
    public static string Quote(string value)
    {
        StringBuilder sb = new("'");
        foreach (char c in value)
        {
            sb.Append(c);
            // PowerShell accepts the typographic single quotes as well as the ASCII one as string
            // delimiters, so each of them is doubled too; otherwise such a character in a path
            // would end the literal early.
            if (c is '\'' or '‘' or '’' or '‚' or '‛')
            {
                sb.Append(c);
            }
        }

        return sb.Append('\'').ToString();
    }

    private static void RequireAbsolute(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path)
            || !Path.IsPathFullyQualified(path)
            || path.Contains('"'))
        {
            throw new ArgumentException($"Kein vollständiger Pfad: \"{path}\"", name);
        }
    }

    private static void RequireInside(string path, string root)
    {
        RequireAbsolute(path, nameof(path));
        RequireAbsolute(root, nameof(root));
        // The work folder must be a direct child of the root. A deeper or outside path is refused,
        // whatever trailing separators either path has.
        string parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) ?? string.Empty;
        // The comparison ignores case because Windows paths do.
        if (!string.Equals(parent, Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"\"{path}\" liegt nicht direkt in \"{root}\".", nameof(path));
        }
    }

    private static void RequireSquished(string code)
    {
        // A squished code is exactly 32 hex digits; anything else is refused before it can form
        // part of a registry path.
        if (code.Length != 32 || !IsHex(code))
        {
            throw new ArgumentException("Kein gepackter MSI-Code.", nameof(code));
        }
    }

    private static void RequireSha256(string hex)
    {
        // The SHA-256 hash is exactly 64 hex digits, either case. The script compares it with -ne,
        // which ignores case in PowerShell.
        if (hex.Length != 64 || !IsHex(hex))
        {
            throw new ArgumentException("Keine SHA-256-Prüfsumme.", nameof(hex));
        }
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

    /// <summary>
    /// Writes <paramref name="scriptText"/> to <paramref name="scriptPath"/>, starts it
    /// through <see cref="BuildBootstrap"/> and returns once the step has marked itself
    /// as running. VelmeVan quits afterwards.
    /// </summary>
    public static async Task StartAsync(
        string scriptPath, string scriptText, string workDirectory, bool elevate, string? protectedRoot = null)
    {
        string ready = ReadyFileFor(workDirectory);
        // The UTF-8 byte order mark goes in front so Windows PowerShell reads the file as UTF-8
        // rather than the ANSI code page; without it the German log texts and non-ASCII paths
        // would be misread. The hash below covers the mark too, because the bootstrap hashes the
        // whole file.
        byte[] content = Concat(new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetPreamble(), Encoding.UTF8.GetBytes(scriptText));
        File.WriteAllBytes(scriptPath, content);
        string hash = Convert.ToHexString(SHA256.HashData(content));
        // A file from an earlier, aborted start would confirm before this one anyway.
        if (File.Exists(ready))
        {
            File.Delete(ready);
        }

        string command = BuildBootstrap(scriptPath, hash, workDirectory, protectedRoot);
        string powershell = Path.Combine(
            Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        // The whole bootstrap sits inside double quotes here, which is why RequireAbsolute rejects
        // any path containing a double quote. Quote alone only protects the single-quoted
        // literals.
        string args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + command + "\"";

        ProcessStartInfo info = new()
        {
            FileName = powershell,
            Arguments = args,
            WorkingDirectory = Path.GetTempPath()
        };
        if (elevate)
        {
            info.UseShellExecute = true;
            info.Verb = "runas";
            info.WindowStyle = ProcessWindowStyle.Hidden;
        }
        else
        {
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
        }

        Process process;
        try
        {
            process = Process.Start(info)
                ?? throw new InvalidOperationException("PowerShell ließ sich nicht starten.");
        }
        // 1223: the user declined the UAC prompt.
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException(Localisation.Strings.Get("TextUacAbgelehnt"));
        }

        // Poll every 100 ms until the ready file appears. An early exit of PowerShell is reported
        // with its exit code: 3 means the hash check failed and 4 means the root's owner check
        // failed.
        Stopwatch wait = Stopwatch.StartNew();
        while (!File.Exists(ready))
        {
            if (process.HasExited)
            {
                throw new InvalidOperationException(
                    Localisation.Strings.Format("TextHilfsskriptBeendet", process.ExitCode));
            }

            // After ReadyTimeout, which is two minutes, the step is killed so it cannot carry on
            // after VelmeVan has already reported the update as failed.
            if (wait.Elapsed > ReadyTimeout)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    // The step may vanish between the check and the kill.
                }

                throw new InvalidOperationException(
                    Localisation.Strings.Get("TextHilfsskriptMeldetSichNicht"));
            }

            await Task.Delay(100);
        }
    }

    private static byte[] Concat(byte[] first, byte[] second)
    {
        // The mark comes first, then the script, for example 3 + n bytes.
        byte[] result = new byte[first.Length + second.Length];
        first.CopyTo(result, 0);
        second.CopyTo(result, first.Length);
        return result;
    }

    private static readonly string[] UninstallKeys =
    {
        "HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\VelmeVan",
        "HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\VelmeVan"
    };

    /// <summary>How long <see cref="StartAsync"/> waits for the step to report.</summary>
    public static readonly TimeSpan ReadyTimeout = TimeSpan.FromMinutes(2);
}
