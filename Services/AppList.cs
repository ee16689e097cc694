/*
 * Matches app-list entries: an entry with a backslash names a folder or file path, and any other
 * entry names an app, compared case-insensitively.
 */
namespace DynamicIsland.Services;

/// <summary>Список приложений: имя = exe без ограничений, путь — только в этой папке.</summary>
public static class AppList
{
    public static bool IsPathEntry(string entry) => entry.Contains('\\');

    /// <summary>
    /// Appending one backslash makes C:\Tools match C:\Tools\a.exe but not C:\ToolsX\a.exe; an
    /// empty path never matches.
    /// </summary>
    public static bool Matches(string entry, string name, string path) =>
        IsPathEntry(entry)
            ? path.Length > 0 && (path.Equals(entry, StringComparison.OrdinalIgnoreCase) ||
                                  path.StartsWith(entry.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase))
            : entry.Equals(name, StringComparison.OrdinalIgnoreCase);

    public static bool Contains(IEnumerable<string> list, string name, string path)
        => list.Any(e => Matches(e, name, path));
}
