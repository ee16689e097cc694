/*
 * Builds a sorted list of launchable apps from Start Menu and desktop shortcuts and shell
 * AppsFolder entries, then serves name lookups, ranked searches, cached icons and launching from
 * it. EnsureLoadedAsync runs the scan once on a pool thread. Until the scan ends, NameOf and
 * Search see an empty list. AppPackage separately reports whether the process has a package
 * identity.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DynamicIsland.Services;

/// <summary>
/// Индекс запускаемых приложений: ярлыки Пуска и рабочего стола, а также приложения Store.
/// </summary>
public sealed class AppIndex
{
    /// <summary>
    /// Path is a .lnk file or a shell:AppsFolder\ id, used as the icon cache key and for launching.
    /// </summary>
    public sealed record App(string Name, string Path);

    private Task _loading;
    private readonly object _loadingLock = new();
    private List<App> _apps = new();
    private readonly Dictionary<string, ImageSource> _icons = new();

    /// <summary>
    /// Every caller shares the first caller's task, so the scan runs at most once.
    /// </summary>
    public Task EnsureLoadedAsync() { lock (_loadingLock) return _loading ??= Task.Run(Load); }

    private void Load()
    {
        var found = new Dictionary<string, App>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                     Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                     Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                 })
        {
            // A missing folder only skips that folder, and an unreadable subfolder only itself; the
            // others are still scanned.
            try
            {
                // AttributesToSkip = 0 also takes hidden and system shortcuts.
                foreach (var file in Directory.EnumerateFiles(dir, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    if (name.Contains("uninstall", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("удал", StringComparison.OrdinalIgnoreCase)) continue;
                    // Keys ignore case and the first entry wins: common Start Menu beats the
                    // user's, which beats desktop, and shortcuts beat Store apps.
                    found.TryAdd(name, new App(name, file));
                }
            }
            catch { }
        }
        AddStoreApps(found);
        // The list is replaced in one assignment, so readers see either the empty list or the
        // complete sorted one. The lock keeps a Store enumeration still running past the join
        // from adding entries while the dictionary is read.
        lock (found) _apps = found.Values.OrderBy(a => a.Name).ToList();
    }

    private static void AddStoreApps(Dictionary<string, App> found)
    {
        var thread = new Thread(() =>
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null) return;
                dynamic shell = Activator.CreateInstance(shellType);
                dynamic folder = shell.NameSpace("shell:AppsFolder");
                foreach (dynamic item in (IEnumerable)folder.Items())
                {
                    string name = item.Name;
                    string id = item.Path;
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id) ||
                        name.Contains("uninstall", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("удал", StringComparison.OrdinalIgnoreCase)) continue;
                    lock (found)
                        found.TryAdd(name, new App(name, @"shell:AppsFolder\" + id));
                }
            }
            catch { }
        });
        // The shell COM object runs on its own STA thread, a background one so a hang cannot keep
        // the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        // After at most 15 seconds Load goes on with the Store entries added so far.
        thread.Join(TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Returns null when no entry has this path, as before loading ends.
    /// </summary>
    public string NameOf(string path) =>
        _apps.FirstOrDefault(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase))?.Name;

    public List<App> Search(string q, int max = 5)
    {
        q = q.Trim();
        if (q.Length == 0) return new List<App>();
        // Example: "stud" scores 2 for "Visual Studio" via the word "Studio"; ties put shorter
        // names first.
        return _apps.Select(a => (app: a, score: Score(a.Name, q)))
            .Where(x => x.score > 0)
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.app.Name.Length)
            .Take(max)
            .Select(x => x.app)
            .ToList();
    }

    /// <summary>
    /// 3 if the name starts with q, 2 if a word split on space, hyphen or underscore does, 1 for a
    /// match anywhere.
    /// </summary>
    private static int Score(string name, string q)
    {
        if (name.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return 3;
        if (name.Split(' ', '-', '_').Any(w => w.StartsWith(q, StringComparison.OrdinalIgnoreCase))) return 2;
        return name.Contains(q, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    public ImageSource Icon(string path)
    {
        // The result, null too when both lookups fail, is cached per path, so a failed path is not
        // retried.
        if (_icons.TryGetValue(path, out var cached)) return cached;
        ImageSource image = ShellIcons.Get(path, 32);
        if (image != null) return _icons[path] = image;
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon != null)
            {
                image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
            }
        }
        catch { }
        return _icons[path] = image;
    }

    public static bool IsStoreApp(string path) =>
        path.StartsWith("shell:AppsFolder", StringComparison.OrdinalIgnoreCase);

    public static void Launch(string path)
    {
        try
        {
            // Store entries open through explorer.exe with the quoted shell path; other paths are
            // shell-executed, which follows shortcuts. Failures are ignored.
            var psi = IsStoreApp(path)
                ? new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }
                : new ProcessStartInfo(path) { UseShellExecute = true };
            Process.Start(psi);
        }
        catch { }
    }
}

public static class AppPackage
{
    private static bool Detect()
    {
        // Called with zero length and no buffer only for its result code: one code means
        // unpackaged, any other means packaged, and an exception means unpackaged.
        try { int len = 0; return GetCurrentPackageFullName(ref len, null) != 15700; }
        catch { return false; }
    }
    public static bool IsPackaged { get; } = Detect();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int length, System.Text.StringBuilder name);
}
