using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DynamicIsland.Services;

/// <summary>
/// Leaving without an uninstaller means leaning on an assistant to scrub
/// whatever the app wrote on the user's behalf — autostart, hooks, settings,
/// token, cache. This is the app doing that itself, from the panel.
/// </summary>
public static class Uninstaller
{
    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DynamicIsland");

    public static string LocalDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DynamicIsland");

    /// <summary>The package's own uninstaller (unins*.exe) beside the
    /// executable, or null when there is none. An exe named "Uninstall…" is
    /// this program itself, so it is never its own uninstaller.</summary>
    public static string InstalledUninstaller =>
        Directory.EnumerateFiles(AppContext.BaseDirectory, "unins*.exe")
            .FirstOrDefault(f => !string.Equals(f, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A source build has a project file at or above the executable; the
    /// installer does not ship src, so a shipped app never matches this.
    /// </summary>
    public static bool IsDevBuild
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks the base directory and up to five parents, stopping early at the drive root.
            for (int i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
                if (dir.EnumerateFiles("*.csproj").Any()) return true;
            return false;
        }
    }

    /// <summary>
    /// Unwind the registrations ONLY — clean-desktop mode, Claude and Codex
    /// hooks, autostart. The EXE and the data folders are left alone: the app
    /// may still be running, so deleting the folder underneath it would strand
    /// a live process. The full delete is ScheduleDelete.
    /// </summary>
    public static void RemoveRegistrations()
    {
        // Clean-desktop restore gets the saved taskbar and icon state so it puts back what the
        // user had. Any failure is swallowed without logging.
        try { if (Settings.Current.CleanDesktop) CleanDesktop.Apply(false, Settings.Current.TaskbarWasAutoHide, Settings.Current.IconsWereVisible); }
        catch { }
        // Each step has its own try, so one failed unregistration never stops the rest.
        try { if (ClaudeHooks.IsInstalled) ClaudeHooks.Uninstall(); }
        catch (Exception ex) { Log.Write("uninstall hooks: " + ex.Message); }
        try { if (CodexHooks.IsInstalled) CodexHooks.Uninstall(); }
        catch (Exception ex) { Log.Write("uninstall codex hooks: " + ex.Message); }
        try { if (Autostart.IsEnabled) Autostart.Set(false); }
        catch (Exception ex) { Log.Write("uninstall autostart: " + ex.Message); }
    }

    /// <summary>
    /// The app can't usefully delete its own EXE while it's running — the lock
    /// makes it delete silently nothing. So it leaves it there, with a script
    /// that waits a few seconds and then removes whatever remains.
    /// A detached cmd.exe so it survives this process exiting.
    /// </summary>
    public static void ScheduleDelete(bool data, bool appFolder)
    {
        var targets = new List<string>();
        if (data)
        {
            targets.Add(AppDataFolder);                      // %APPDATA%\DynamicIsland
            targets.Add(LocalDataFolder);                    // %LOCALAPPDATA%\DynamicIsland
            // The token's whole parent folder is deleted, not just the token file.
            targets.Add(Path.GetDirectoryName(ClaudeBridge.TokenPath)!);
        }
        // A source build never deletes its own folder, so a checkout is not wiped by testing
        // uninstall. The trailing backslash is trimmed because "dir\" would escape the closing
        // quote.
        if (appFolder && !IsDevBuild) targets.Add(AppContext.BaseDirectory.TrimEnd('\\'));
        if (targets.Count == 0) return;

        // One argument through a constant-quoted string — but a quote/ampersand
        // marker in the path itself would break it, so refuse pathological ones;
        // the known targets are fixed folders under %APPDATA%/%LOCALAPPDATA%.
        if (targets.Any(t => t.Contains('%') || t.Contains('"') || t.Contains('^') || t.Trim().Length < 4))
        { Log.Write("uninstall: unusual path, folders left in place"); return; }
        // The 3-second wait lets this process exit and release its locks first. Each rmdir runs
        // with & so one failure does not skip the rest.
        string chain = "timeout /t 3 /nobreak >nul & "
              + string.Join(" & ", targets.Select(t => "rmdir /s /q \"" + t + "\""));
        // The working directory is Temp so cmd does not hold the app folder open while deleting
        // it.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c " + chain)
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }
}
