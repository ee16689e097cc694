/*
 * Adds and removes hook entries in the user's Claude Code settings.json; each entry runs a
 * PowerShell script that is copied next to the bridge token. An entry counts as ours whenever the
 * script's file name appears anywhere in its block. Install strips earlier copies before adding
 * fresh ones, and Uninstall removes only those blocks. RefreshScript re-copies the script when
 * Claude or Codex hooks are installed, and reinstalls if the settings point at another path or
 * lack the task-list hook.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DynamicIsland.Services;

/// <summary>
/// Установка/удаление Island-hooks в ~/.claude/settings.json. Своё мы помечаем
/// скриптом по имени файла-маркера, поэтому снятие не трогает чужие блоки.
/// </summary>
public static class ClaudeHooks
{
    /// <summary>
    /// Every install writes one block per event here; only PostToolUse gets a matcher.
    /// </summary>
    static readonly string[] Events = ["PermissionRequest", "Notification", "Stop", "PostToolUse"];

    // TaskCreate/TaskUpdate — новые инструменты, TodoWrite — старый чеклист.
    const string PlanTools = "TaskCreate|TaskUpdate|TodoWrite";

    const string Marker = "claude-hook.ps1";
    static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    internal static string ScriptPath => Path.Combine(
        Path.GetDirectoryName(ClaudeBridge.TokenPath)!, Marker);

    /// <summary>
    /// JSON text stores each backslash doubled, so collapsing pairs lets the plain Windows path
    /// match, ignoring case.
    /// </summary>
    internal static bool PointsHere(string json) =>
        json.Replace("\\\\", "\\").Contains(ScriptPath, StringComparison.OrdinalIgnoreCase);

    public static bool IsInstalled
    {
        get
        {
            // Only checks that the marker name appears somewhere in the file, not which path it
            // points to; PointsHere checks that.
            try { return File.Exists(SettingsPath) && File.ReadAllText(SettingsPath).Contains(Marker); }
            catch { return false; }
        }
    }

    public static void RefreshScript()
    {
        bool claude = IsInstalled, codex = CodexHooks.IsInstalled;
        // With nothing installed, the script is not copied at all.
        if (!claude && !codex) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ScriptPath)!);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", Marker), ScriptPath, overwrite: true);
            // One Install both moves the path and adds the PostToolUse block, so the second check
            // runs only when the path is already right.
            if (claude && !PointsHere(File.ReadAllText(SettingsPath))) { Install(); Log.Write("claude hooks: moved to " + ScriptPath); }
            else if (claude && !HasPlanHook()) { Install(); Log.Write("claude hooks: added PostToolUse for the task list"); }
            if (codex && !CodexHooks.PointsHere()) { CodexHooks.Install(); Log.Write("codex hooks: moved to " + ScriptPath); }
        }
        catch (Exception e) { Log.Write("claude hooks: refresh failed: " + e.Message); }
    }

    public static void Install()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ScriptPath)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", Marker), ScriptPath, overwrite: true);

        var root = Load();
        var hooks = root["hooks"] as JsonObject ?? [];
        root["hooks"] = hooks;

        foreach (var ev in Events)
        {
            var list = hooks[ev] as JsonArray ?? [];
            hooks[ev] = list;
            // Running Install twice still leaves a single block per event.
            RemoveOurs(list); // idempotent: no duplicate blocks after a reinstall

            var handler = new JsonObject
            {
                ["type"] = "command",
                ["command"] = $"powershell -NoProfile -ExecutionPolicy Bypass -File \"{ScriptPath}\" {ev}",
                ["timeout"] = ev == "PermissionRequest" ? 120 : 10
            };
            var block = new JsonObject();
            // Only task-list tools trigger PostToolUse, and running it async keeps other tool
            // calls from waiting on the script.
            if (ev == "PostToolUse") { block["matcher"] = PlanTools; handler["async"] = true; }
            block["hooks"] = new JsonArray(handler);
            list.Add(block);
        }
        Save(root);
    }

    static bool HasPlanHook()
    {
        try
        {
            // A missing hooks object or PostToolUse key yields false, which leads RefreshScript to
            // reinstall.
            var ptu = (Load()["hooks"] as JsonObject)?["PostToolUse"];
            return ptu?.ToJsonString().Contains(Marker) ?? false;
        }
        catch (Exception e) { Log.Write("claude hooks: read: " + e.Message); return true; } // no reinstall loop on bad JSON
    }

    public static void Uninstall()
    {
        if (!File.Exists(SettingsPath)) return;
        var root = Load();
        if (root["hooks"] is not JsonObject hooks) return;

        foreach (var ev in Events)
        {
            if (hooks[ev] is not JsonArray list) continue;
            RemoveOurs(list);
            // Emptied arrays, and then an emptied hooks object, are removed so no bare keys
            // remain.
            if (list.Count == 0) hooks.Remove(ev);
        }
        if (hooks.Count == 0) root.Remove("hooks");
        Save(root);
    }

    static void RemoveOurs(JsonArray list)
    {
        // Walking backwards keeps indices valid after each RemoveAt.
        for (int i = list.Count - 1; i >= 0; i--)
            if (list[i]?.ToJsonString().Contains(Marker) ?? false) list.RemoveAt(i);
    }

    static JsonObject Load()
    {
        // A missing or blank file yields an empty object, so Install builds the settings from
        // scratch.
        if (!File.Exists(SettingsPath)) return [];
        var text = File.ReadAllText(SettingsPath);
        if (string.IsNullOrWhiteSpace(text)) return [];
        // Claude Code's settings.json is JSONC in practice: allow comments and trailing commas.
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        // A root that is not an object throws; RefreshScript logs it, while Install and Uninstall
        // pass it to their caller.
        return JsonNode.Parse(text, documentOptions: options) as JsonObject
            ?? throw new InvalidDataException(Loc.T("settings.json не является JSON-объектом"));
    }

    static void Save(JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var backup = SettingsPath + ".before-dynamic-island";
        // The backup is made only once, so it keeps the settings as they were before this code
        // first wrote them.
        if (File.Exists(SettingsPath) && !File.Exists(backup)) File.Copy(SettingsPath, backup);
        // Comments and trailing commas from the original are skipped on load and do not survive
        // this write. Letters outside ASCII, as in a Cyrillic user name, are written as they are,
        // so PointsHere finds the script path in the text.
        File.WriteAllText(SettingsPath, root.ToJsonString(new JsonSerializerOptions
            { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }
}
