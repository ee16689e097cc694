using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

/// <summary>The bridge as the hook script reaches it: real requests on loopback.</summary>
public class ClaudeBridgeTests : IClassFixture<ClaudeBridgeTests.Running>
{
    /// <summary>
    /// One bridge is started for the whole class and shared by its tests. Each test therefore
    /// detaches its handler in finally, or a leftover handler would react to later tests' posts.
    /// </summary>
    public sealed class Running
    {
        public readonly ClaudeBridge Bridge = new();
        public Running() => Bridge.Start();
    }

    readonly ClaudeBridge _bridge;
    /// <summary>
    /// If the bridge could not start, every test fails here instead of later as a refused
    /// connection.
    /// </summary>
    public ClaudeBridgeTests(Running r) { _bridge = r.Bridge; Assert.True(_bridge.IsRunning); }

    /// <summary>
    /// A null token leaves the header out entirely, which is how the refusal test posts without
    /// one.
    /// </summary>
    static async Task<HttpResponseMessage> Post(string path, string json, string? token, string? origin = null)
    {
        using var http = new HttpClient();
        var req = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{ClaudeBridge.Port}{path}")
        { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (token != null) req.Headers.Add("X-Island-Token", token);
        if (origin != null) req.Headers.Add("Origin", origin);
        return await http.SendAsync(req);
    }

    /// <summary>
    /// The token is read from the file the bridge writes. It is trimmed so that surrounding
    /// whitespace in the file does not reach the header.
    /// </summary>
    static string Token => File.ReadAllText(ClaudeBridge.TokenPath).Trim();

    /// <summary>
    /// Handlers run on the bridge's side, so the wait is bounded. A missing event then fails after
    /// ten seconds instead of hanging the run.
    /// </summary>
    static async Task<T> Within<T>(TaskCompletionSource<T> tcs) =>
        await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task A_TodoWrite_PostToolUse_raises_the_projects_plan()
    {
        var got = new TaskCompletionSource<ClaudePlan.Snapshot>();
        // TrySetResult is used so that a second raise does not throw inside the bridge.
        Action<ClaudePlan.Snapshot> on = s => got.TrySetResult(s);
        _bridge.PlanChanged += on;
        try
        {
            var body = """
            {"hook_event_name":"PostToolUse","cwd":"/repo/island/","tool_name":"TodoWrite",
             "tool_input":{"todos":[{"content":"Write tests","activeForm":"Writing tests","status":"in_progress"},
                                    {"content":"Ship","activeForm":"Shipping","status":"pending"},
                                    {"content":"Plan","activeForm":"Planning","status":"completed"}]}}
            """;
            var r = await Post("/notify", body, Token);
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
            var plan = await Within(got);
            // The project is the last folder of cwd, and the trailing slash is ignored:
            // "/repo/island/" gives "island".
            Assert.Equal("island", plan.Project);
            Assert.Equal(
                [("Writing tests", ClaudePlan.Status.Running), ("Ship", ClaudePlan.Status.Pending), ("Plan", ClaudePlan.Status.Done)],
                plan.Items.Select(i => (i.Text, i.Status)));
        }
        finally { _bridge.PlanChanged -= on; }
    }

    [Fact]
    public async Task Without_the_token_or_with_a_page_origin_nothing_gets_through()
    {
        bool raised = false;
        Action<ClaudeBridge.Notice> on = _ => raised = true;
        _bridge.Notified += on;
        try
        {
            var body = """{"hook_event_name":"Notification","message":"hi"}""";
            Assert.Equal(HttpStatusCode.Forbidden, (await Post("/notify", body, null)).StatusCode);
            // A valid token is not enough. A request carrying a page's Origin header is refused as
            // well.
            Assert.Equal(HttpStatusCode.Forbidden, (await Post("/notify", body, Token, origin: "https://evil.example")).StatusCode);
            Assert.False(raised);
        }
        finally { _bridge.Notified -= on; }
    }

    [Fact]
    public async Task A_permission_waits_for_the_islands_answer_and_a_deny_carries_a_message()
    {
        // The bridge holds the HTTP answer until Decision is set. This handler answers at once:
        // Bash is allowed, anything else is denied.
        Action<ClaudeBridge.PermissionRequest> on = req =>
            req.Decision.TrySetResult(req.Tool == "Bash" ? "allow" : "deny");
        _bridge.PermissionRequested += on;
        try
        {
            var allow = await Post("/permission", """{"cwd":"/w/app","tool_name":"Bash","tool_input":{"command":"ls"}}""", Token);
            var decision = JsonNode.Parse(await allow.Content.ReadAsStringAsync())!["hookSpecificOutput"]!["decision"]!;
            Assert.Equal("allow", (string?)decision["behavior"]);
            Assert.Null(decision["message"]);

            // This request has no cwd and uses the codex source, and it still gets a decision.
            var deny = await Post("/permission?src=codex", """{"tool_name":"Write","tool_input":{"file_path":"/etc/x"}}""", Token);
            decision = JsonNode.Parse(await deny.Content.ReadAsStringAsync())!["hookSpecificOutput"]!["decision"]!;
            Assert.Equal("deny", (string?)decision["behavior"]);
            Assert.NotNull(decision["message"]);
        }
        finally { _bridge.PermissionRequested -= on; }
    }

    [Fact]
    public async Task A_Codex_stop_becomes_a_notice_from_Codex()
    {
        var got = new TaskCompletionSource<ClaudeBridge.Notice>();
        Action<ClaudeBridge.Notice> on = n => got.TrySetResult(n);
        _bridge.Notified += on;
        try
        {
            await Post("/notify?src=codex", """{"hook_event_name":"Stop","cwd":"/w/api","last_assistant_message":"Done."}""", Token);
            var n = await Within(got);
            // For Codex, a Stop becomes kind "stop" with the last assistant message as its text
            // and the last folder of cwd as its project.
            Assert.Equal(("stop", "Codex закончил", "Done.", "api", "Codex"), (n.Kind, n.Title, n.Message, n.Project, n.Agent));
        }
        finally { _bridge.Notified -= on; }
    }
}

public class ClaudePlanTests
{
    static JsonObject Hook(string tool, string input, string? response = null) => new()
    {
        ["tool_name"] = tool,
        ["tool_input"] = JsonNode.Parse(input),
        ["tool_response"] = response is null ? null : JsonNode.Parse(response)
    };

    [Fact]
    public void Tasks_are_created_updated_and_deleted_per_project()
    {
        var plan = new ClaudePlan();
        // A's first id comes from the answer's task.id. The second comes from the answer text
        // "Task #2 …". B's task has no answer, so it becomes b's task 1.
        plan.Apply(Hook("TaskCreate", """{"subject":"Build","activeForm":"Building"}""", """{"task":{"id":"1"}}"""), "a");
        plan.Apply(Hook("TaskCreate", """{"subject":"Test"}""", "\"Task #2 created successfully: Test\""), "a");
        plan.Apply(Hook("TaskCreate", """{"subject":"Other"}"""), "b");
        // A running task shows its activeForm ("Building"); a pending one shows its subject.
        var s = plan.Apply(Hook("TaskUpdate", """{"taskId":"1","status":"in_progress"}"""), "a")!;
        Assert.Equal([("1", "Building", ClaudePlan.Status.Running), ("2", "Test", ClaudePlan.Status.Pending)],
            s.Items.Select(i => (i.Key, i.Text, i.Status)));
        s = plan.Apply(Hook("TaskUpdate", """{"taskId":"2","status":"deleted"}"""), "a")!;
        Assert.Equal(["1"], s.Items.Select(i => i.Key));
        // Project b numbers its own tasks: its task 1 is not a's.
        Assert.Equal([("Other", ClaudePlan.Status.Done)],
            plan.Apply(Hook("TaskUpdate", """{"taskId":"1","status":"completed"}"""), "b")!.Items.Select(i => (i.Text, i.Status)));
        // An update without a status keeps the current status.
        Assert.Equal(ClaudePlan.Status.Running, plan.Apply(Hook("TaskUpdate", """{"taskId":"1"}"""), "a")!.Items[0].Status);
        plan.Apply(Hook("TaskCreate", """{"subject":"Lint"}""", """{"id":"2"}"""), "b");
        plan.Apply(Hook("TaskUpdate", """{"taskId":"1","status":"deleted"}"""), "b");
        // Without an id in the answer, a new task takes the number after the highest.
        Assert.Equal(["2", "3"], plan.Apply(Hook("TaskCreate", """{"subject":"Docs"}"""), "b")!.Items.Select(i => i.Key));
        // A tool that is not a task tool gives null: the plan is unchanged.
        Assert.Null(plan.Apply(Hook("Bash", """{"command":"ls"}"""), "a"));
    }
}

/// <summary>Hooks written into the agents' own configs, in the sandbox home.</summary>
public class HookTests
{
    static string CodexConfig => Path.Combine(Sandbox.Home, ".codex", "config.toml");
    static string ClaudeSettings => Path.Combine(Sandbox.Home, ".claude", "settings.json");

    [Fact]
    public void Codex_notify_goes_in_first_comes_out_cleanly_and_never_replaces_the_users_own()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CodexConfig)!);
        const string mine = "model = \"o3\"\n\n[profiles.fast]\nmodel = \"mini\"";
        File.WriteAllText(CodexConfig, mine);
        CodexHooks.Install();
        Assert.True(CodexHooks.IsInstalled && CodexHooks.PointsHere());
        var lines = File.ReadAllLines(CodexConfig);
        // The line must come first. In TOML, a key written after the [profiles.fast] header would
        // belong to that table.
        Assert.StartsWith("notify = [", lines[0]);
        Assert.Contains(ClaudeHooks.ScriptPath, lines[0]);
        Assert.True(File.Exists(ClaudeHooks.ScriptPath));
        CodexHooks.Install();                               // again: still one line of ours
        Assert.Single(File.ReadAllLines(CodexConfig), l => l.StartsWith("notify"));
        CodexHooks.Uninstall();
        // Uninstall gives back the file exactly as it was, blank line included.
        Assert.Equal(mine, File.ReadAllText(CodexConfig));
        Assert.False(CodexHooks.IsInstalled);

        File.WriteAllText(CodexConfig, "notify = [\n  \"notify-send\",\n  \"done\"\n]\nmodel = \"o3\"");
        // The user already has a notify of their own, so Install throws and leaves the file
        // untouched.
        Assert.Throws<InvalidOperationException>(CodexHooks.Install);
        Assert.StartsWith("notify = [\n  \"notify-send\"", File.ReadAllText(CodexConfig));
        File.Delete(CodexConfig);
    }

    [Fact]
    public void A_moved_script_is_followed_at_start_and_uninstall_leaves_other_hooks()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CodexConfig)!);
        // The notify points at a script path somewhere else, so PointsHere is false until
        // RefreshScript rewrites that path.
        File.WriteAllText(CodexConfig, "notify = [\"powershell\", \"-File\", 'D:\\old\\claude-hook.ps1', \"Codex\"]\nmodel = \"o3\"");
        Directory.CreateDirectory(Path.GetDirectoryName(ClaudeSettings)!);
        // The user's file has a comment and a trailing comma. The plain JsonNode.Parse below
        // accepts neither, so Install must write strict JSON back.
        File.WriteAllText(ClaudeSettings, """
            { // the user's own
              "hooks": { "Stop": [ { "hooks": [ { "type": "command", "command": "say done" } ] } ] },
            }
            """);
        ClaudeHooks.Install();
        Assert.True(ClaudeHooks.IsInstalled);
        var hooks = JsonNode.Parse(File.ReadAllText(ClaudeSettings))!["hooks"]!;
        // The Stop event holds the user's hook and ours.
        Assert.Equal(2, hooks["Stop"]!.AsArray().Count);
        Assert.Equal("TaskCreate|TaskUpdate|TodoWrite", (string?)hooks["PostToolUse"]![0]!["matcher"]);

        Assert.False(CodexHooks.PointsHere());
        ClaudeHooks.RefreshScript();
        Assert.True(CodexHooks.PointsHere());
        // Repointing the notify line leaves the line after it in place.
        Assert.Equal("model = \"o3\"", File.ReadAllLines(CodexConfig)[1]);

        ClaudeHooks.Uninstall();
        hooks = JsonNode.Parse(File.ReadAllText(ClaudeSettings))!["hooks"]!;
        // Uninstall removes the events it emptied and keeps the user's Stop hook.
        Assert.Equal(["Stop"], hooks.AsObject().Select(p => p.Key));
        Assert.Equal("say done", (string?)hooks["Stop"]![0]!["hooks"]![0]!["command"]);
        File.Delete(CodexConfig);
        File.Delete(ClaudeSettings);
    }
}
