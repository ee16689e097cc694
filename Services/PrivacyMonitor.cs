/*
 * Reads the current user's consent store for the microphone and webcam capabilities and lists the
 * apps that look active on each. Each packaged family is one subkey checked directly. Desktop apps
 * under NonPackaged must also still exist on disk and match a running process. Any exception stops
 * the walk, and the names gathered so far are still filtered and returned.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DynamicIsland.Services;

/// <summary>
/// Which apps are using the microphone and the camera right now, read from
/// Windows' capability consent store.
/// </summary>
public static class PrivacyMonitor
{
    public sealed record Usage(IReadOnlyList<string> Mic, IReadOnlyList<string> Camera);

    public static Usage Read() => new(InUse("microphone"), InUse("webcam"));

    private static List<string> InUse(string capability)
    {
        var result = new List<string>();
        try
        {
            using var store = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\" + capability);
            // With no store key for this capability, the list comes back empty.
            if (store == null) return result;

            foreach (var family in store.GetSubKeyNames())
            {
                if (family == "NonPackaged")
                {
                    using var apps = store.OpenSubKey(family);
                    if (apps == null) continue;
                    foreach (var app in apps.GetSubKeyNames())
                    {
                        using var key = apps.OpenSubKey(app);
                        if (!Active(key)) continue;
                        // Desktop apps are keyed by their full path with '#' for '\'.
                        var path = app.Replace('#', '\\');
                        var name = Path.GetFileNameWithoutExtension(path);
                        // A stale entry whose program was deleted or has exited is skipped even
                        // when its timestamps still say active.
                        if (!File.Exists(path) || !IsRunning(path, name)) continue;
                        result.Add(name);
                    }
                    continue;
                }

                using var packaged = store.OpenSubKey(family);
                if (Active(packaged)) result.Add(PackagedName(family));
            }
        }
        catch { }

        // This drops the app's own name. Distinct uses the default case-sensitive string
        // comparison, so names differing only in case both remain.
        return result
            .Where(a => !a.Equals("DynamicIsland", StringComparison.OrdinalIgnoreCase))
            .Distinct()
            .ToList();
    }

    /// <summary>In use: started within the last day and not stopped yet.</summary>
    private static bool Active(RegistryKey? key)
    {
        if (key == null) return false;
        // Only values stored as a 64-bit integer count; anything else reads as 0 and so as not
        // active.
        var start = key.GetValue("LastUsedTimeStart") is long s ? s : 0L;
        var stop = key.GetValue("LastUsedTimeStop") is long e ? e : 0L;
        // A nonzero stop time means the last session ended.
        if (start <= 0 || stop != 0) return false;
        // FromFileTime throws on out-of-range values, which are treated as not active.
        try { return DateTime.Now - DateTime.FromFileTime(start) < TimeSpan.FromHours(24); }
        catch { return false; }
    }

    private static bool IsRunning(string path, string name)
    {
        var processes = Process.GetProcessesByName(name);
        try
        {
            foreach (var process in processes)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch
                {
                    // A process we may not inspect still counts as running.
                    return true;
                }
            }
        }
        finally
        {
            // This runs on the early returns too, so every fetched Process is disposed.
            foreach (var process in processes) process.Dispose();
        }
        return false;
    }

    /// <summary>"Publisher.AppName_hash" becomes "AppName".</summary>
    private static string PackagedName(string family)
    {
        // For example, "A.B.Camera_xyz" splits to "A.B.Camera", and the text after its last dot
        // gives "Camera". A name with no dot is returned whole.
        var name = family.Split('_')[0];
        var dot = name.LastIndexOf('.');
        return dot < 0 ? name : name.Substring(dot + 1);
    }
}
