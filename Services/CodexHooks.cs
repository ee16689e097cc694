using System.IO;

namespace DynamicIsland.Services;

/// <summary>
/// Тот же скрипт, что и у ClaudeHooks, для Codex CLI: строка notify в ~/.codex/config.toml.
/// Codex запускает её после каждого хода и дописывает JSON события последним аргументом; скрипт
/// с аргументом «Codex» шлёт его в мост с ?src=codex. Своё узнаём по имени скрипта-маркера.
/// </summary>
public static class CodexHooks
{
    const string Marker = "claude-hook.ps1";

    /// <summary>Codex keeps its config under CODEX_HOME when that is set, else ~/.codex.</summary>
    static string ConfigPath => Path.Combine(
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home ? home
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"),
        "config.toml");

    // A TOML literal string ('...') takes the Windows path as it is, backslashes and all.
    static string Line => "notify = [\"powershell\", \"-NoProfile\", \"-ExecutionPolicy\", \"Bypass\", \"-File\", '"
        + ClaudeHooks.ScriptPath + "', \"Codex\"]";

    public static bool IsInstalled
    {
        get
        {
            try { return File.Exists(ConfigPath) && File.ReadAllText(ConfigPath).Contains(Marker); }
            catch { return false; }
        }
    }

    /// <summary>Whether the registered script is the one at ClaudeHooks.ScriptPath, not a stale copy.</summary>
    public static bool PointsHere()
    {
        try { return File.Exists(ConfigPath) && ClaudeHooks.PointsHere(File.ReadAllText(ConfigPath)); }
        catch { return false; }
    }

    public static void Install()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClaudeHooks.ScriptPath)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", Marker), ClaudeHooks.ScriptPath, overwrite: true);
        var lines = Load();
        if (Notify(lines) is { } found)
        {
            // Codex takes one notify command; somebody else's is not ours to replace.
            if (!Ours(lines, found))
                throw new InvalidOperationException(Loc.T("В config.toml Codex уже задана своя команда notify"));
            lines.RemoveRange(found.Start, found.Count);
        }
        // Top-level keys must come before the first [table], so ours goes first.
        lines.Insert(0, Line);
        Save(lines);
    }

    public static void Uninstall()
    {
        if (!File.Exists(ConfigPath)) return;
        var lines = Load();
        if (Notify(lines) is not { } found || !Ours(lines, found)) return;
        lines.RemoveRange(found.Start, found.Count);
        Save(lines);
    }

    /// <summary>The top-level notify key's lines (an array may span several), or null.</summary>
    static (int Start, int Count)? Notify(List<string> lines)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].TrimStart();
            if (t.StartsWith('[')) return null;   // the first table ends the top level
            if (!t.StartsWith("notify") || !t[6..].TrimStart().StartsWith('=')) continue;
            int depth = 0, end = i;
            for (; end < lines.Count; end++)
            {
                depth += lines[end].Count(c => c == '[') - lines[end].Count(c => c == ']');
                if (depth <= 0) break;
            }
            return (i, Math.Min(end, lines.Count - 1) - i + 1);
        }
        return null;
    }

    static bool Ours(List<string> lines, (int Start, int Count) at) =>
        string.Join("\n", lines.GetRange(at.Start, at.Count)).Contains(Marker);

    static List<string> Load() =>
        File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath).Replace("\r\n", "\n").Split('\n').ToList() : [];

    static void Save(List<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var backup = ConfigPath + ".before-dynamic-island";
        // Как и у ClaudeHooks: копия делается один раз, до первой правки.
        if (File.Exists(ConfigPath) && !File.Exists(backup)) File.Copy(ConfigPath, backup);
        File.WriteAllText(ConfigPath, string.Join("\n", lines));
    }
}
