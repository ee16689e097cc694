/*
 * Begin records whether a marker file under local app data survived from the last launch, then
 * writes a fresh one; Done deletes it, so a marker found at the next Begin means that launch never
 * reached Done. File errors are logged and ignored.
 */
namespace DynamicIsland.Services;

/// <summary>Notices when the last launch died before it finished starting.</summary>
public static class StartupGuard
{
    static string FilePath => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "DynamicIsland", "startup.pending");

    public static bool PreviousFailed { get; private set; }

    static bool _on;     // only a run that actually began may clear the marker

    public static void Begin()
    {
        _on = true;
        try
        {
            // This check has to come before the write below, or the fresh marker would make every
            // launch look failed.
            PreviousFailed = System.IO.File.Exists(FilePath);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            System.IO.File.WriteAllText(FilePath, System.DateTime.UtcNow.ToString("o"));
        }
        catch (System.Exception ex) { Log.Write("startup guard: " + ex.Message); }
    }

    public static void Done()
    {
        if (!_on) return;
        try { System.IO.File.Delete(FilePath); } catch (System.Exception ex) { Log.Write("startup guard: " + ex.Message); }
    }
}
