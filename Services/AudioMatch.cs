using System.Linq;

namespace DynamicIsland.Services;

/// <summary>
/// Which audio session belongs to which media source — SMTC's AppUserModelId vs the audio
/// session's process name. A packaged app's AUMID is PFN!AppId; some AUMIDs are bare hex hashes.
/// </summary>
public static class AudioMatch
{
    /// <summary>0 = no link, 100 = package family match, 90 = exe basename, 60 = a name token
    /// shared with the process name, 40 = hex-hash AUMID on a Firefox fork.
    /// packageFamily exact-matches PFN-shaped AUMIDs (the part before '!').</summary>
    public static int Score(string? aumid, string processName, string? packageFamily)
    {
        // Both names are needed; an empty or blank one can never be linked, so it scores 0 before
        // any other test runs.
        if (string.IsNullOrWhiteSpace(aumid) || string.IsNullOrWhiteSpace(processName)) return 0;
        var ai = aumid.ToLowerInvariant();
        var proc = processName.ToLowerInvariant();
        // The process name may or may not carry ".exe"; stripping it lets "Spotify.exe" and
        // "spotify" compare equal.
        if (proc.EndsWith(".exe")) proc = proc[..^4];
        var bang = ai.IndexOf('!');
        if (packageFamily is { Length: > 0 })
        {
            var pfn = packageFamily.ToLowerInvariant();
            // Requires text before '!', so an AUMID that starts with '!' never counts as a package
            // match.
            if (bang > 0 && ai[..bang] == pfn) return 100;
        }
        var basename = ai.Replace(".exe", "");
        if (basename == proc || basename.EndsWith("\\" + proc) || basename.EndsWith("/" + proc)) return 90;
        // A bare hex hash has no readable name to match, so it only links to a Firefox-family
        // process, and only weakly.
        if (basename.Length >= 12 && basename.All(Uri.IsHexDigit))
            return proc is "firefox" or "librewolf" or "waterfox" or "zen" or "floorp" ? 40 : 0;
        // Tokens under four characters, "microsoft", "app" and hex pieces are dropped because they
        // would match unrelated processes.
        if (basename.Split(['.', '_', '!', ' ', '-', '\\', '/'], StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length >= 4 && t != "microsoft" && t != "app" && !t.All(Uri.IsHexDigit))
                .Any(t => proc.Contains(t) || t.Contains(proc))) return 60;
        return 0;
    }
}
