using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DynamicIsland.Services;

/// <summary>
/// Ловит hook-события Claude Code и показывает их в острове: одобрить команды прямо
/// из ноутча, не перематывая консоль, и видеть, что ассистенту нужно внимание.
///
/// Протокол: Claude запускает наш скрипт и кладёт event-JSON в stdin; если это
/// PermissionRequest — мы возвращаем ему решение в stdout. Связь по localhost, как у
/// HomeKitBridge; слушает только на loopback (в этом месте и живут ответы «allow»).
///
/// Установка hooks — в ClaudeHooks: правим ~/.claude/settings.json с бэкапом и
/// выпиливаем наши записи по маркеру, не трогая чужие.
/// </summary>
public sealed class ClaudeBridge
{
    public const int Port = 47811;

    /// <summary>One gate for CodexBridge too — both are loopback plus this secret.</summary>
    public static string TokenPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".atoll", "bridge.token");

    /// <summary>
    /// Reuses the stored token only if it is at least 32 characters after trimming; otherwise it
    /// mints a new one. If the file cannot be read or written, it falls back to random bytes held
    /// only in memory, which the hook script can never present.
    /// </summary>
    static readonly Lazy<byte[]> Token = new(() =>
    {
        try
        {
            if (File.Exists(TokenPath) && File.ReadAllText(TokenPath).Trim() is { Length: >= 32 } t)
                return Encoding.ASCII.GetBytes(t);
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            // 32 random bytes become 64 hex characters, so the next start passes the length check
            // and reuses this token.
            var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            File.WriteAllText(TokenPath, hex);
            return Encoding.ASCII.GetBytes(hex);
        }
        catch { return RandomNumberGenerator.GetBytes(32); } // ephemeral: still safe, just not reconnectable
    });

    /// <summary>Loopback alone is not a boundary — any site in any tab can POST here. Requests
    /// that could return "allow" also need a secret header, and must carry no Origin or Referer,
    /// which a browser page would send.</summary>
    static bool IsTrusted(HttpListenerRequest r)
    {
        if (r.HttpMethod != "POST") return false;
        if (r.Headers["Origin"] != null || r.Headers["Referer"] != null) return false; // no page gets here
        if (!(r.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) return false;
        // ContentLength64 is -1 when the length is unknown, such as a chunked body, so those
        // requests are refused along with oversized ones.
        if (r.ContentLength64 is < 0 or > MaxBody) return false; // caps the body of a single request
        if (!r.IsLocal) return false; // we skip the netsh urlacl, so on http.sys + / this is NOT just loopback
        // A missing header becomes an empty array, which never matches the non-empty token. The
        // comparison time does not depend on where the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(r.Headers["X-Island-Token"] ?? ""), Token.Value);
    }

    const long MaxBody = 1_000_000;
    const int MaxPending = 4;
    /// <summary>
    /// Every increment is paired with a decrement in the /permission branch, including when the
    /// request is over the limit.
    /// </summary>
    int _pending;   // Interlocked; each /permission waits inline for ≤110 s

    public sealed class PermissionRequest
    {
        public required string Tool { get; init; }
        public required string Details { get; init; }
        public required string Project { get; init; }
        /// <summary>«Claude Code» или «Codex» — по какому эндпоинту пришло hook-событие.</summary>
        public string Agent { get; init; } = "Claude Code";
        /// <summary>
        /// Completing the decision from the UI thread must not run the handler's continuation
        /// inline on that thread.
        /// </summary>
        public TaskCompletionSource<string?> Decision { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public sealed record Notice(string Kind, string Title, string Message, string Project,
                                string Agent = "Claude Code");

    public event Action<PermissionRequest>? PermissionRequested;
    public event Action<Notice>? Notified;
    public event Action<ClaudePlan.Snapshot>? PlanChanged;

    readonly ClaudePlan _plan = new();

    HttpListener? _listener;

    /// <summary>Listening? — for the toggle notice.</summary>
    public bool IsRunning => _listener?.IsListening ?? false;

    public void Start()
    {
        try
        {
            _ = Token.Value; // mint it once, on the main thread — not on the loop's first request
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }
        catch { _listener = null; }
    }

    async Task LoopAsync()
    {
        while (_listener?.IsListening ?? false)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }

            // No per-request timeout: a /permission call waits up to 110 s for the user.
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    async Task HandleAsync(HttpListenerContext ctx)
    {
        var response = "";
        // Rejected before the body is read: the caller gets a bare 403 and no event is raised.
        if (!IsTrusted(ctx.Request))
        {
            try { ctx.Response.StatusCode = 403; ctx.Response.Close(); } catch { }
            return;
        }
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            // A body that is valid JSON but not an object yields an empty object, so every field
            // takes its default. Malformed JSON throws and ends in an empty 200 reply.
            var root = JsonNode.Parse(body) as JsonObject ?? [];

            var cwd = root["cwd"]?.GetValue<string>() ?? "";
            // The trim keeps a trailing separator from producing an empty name, so "C:\repo\app\"
            // gives "app". An empty cwd gives "".
            var project = Path.GetFileName(cwd.TrimEnd('\\', '/')); // basename of project dir
            // Пути общие; источник (Claude или Codex) задаёт параметр ?src=codex.
            var src = ctx.Request.QueryString["src"] == "codex" ? "Codex" : "Claude Code";

            switch (ctx.Request.Url?.AbsolutePath)
            {
                case "/permission":
                {
                    // Hold the hook call while the user decides; at most MaxPending wait at once.
                    if (Interlocked.Increment(ref _pending) > MaxPending) { Interlocked.Decrement(ref _pending); break; }
                    try
                    {
                        var req = new PermissionRequest
                        {
                            Tool = root["tool_name"]?.GetValue<string>() ?? "?",
                            Details = Describe(root["tool_name"]?.GetValue<string>(), root["tool_input"]),
                            Project = project,
                            Agent = src
                        };
                        PermissionRequested?.Invoke(req);
                        // 110 s stays under the 120 s hook timeout set in ClaudeHooks, so the
                        // reply lands before the hook is killed.
                        var decided = await Task.WhenAny(req.Decision.Task, Task.Delay(TimeSpan.FromSeconds(110)));
                        var answer = decided == req.Decision.Task ? req.Decision.Task.Result : null;
                        // Once settled here, a decision arriving after the timeout no longer takes
                        // effect.
                        req.Decision.TrySetResult(null); // settle it if the wait timed out

                        // Any other value, including null from a timeout, leaves the body empty.
                        if (answer is "allow" or "deny")
                        {
                            var d = new JsonObject { ["behavior"] = answer };
                            if (answer == "deny") d["message"] = "The user denied this from Teldelia Music.";
                            response = new JsonObject
                            {
                                ["hookSpecificOutput"] = new JsonObject
                                {
                                    ["hookEventName"] = "PermissionRequest",
                                    ["decision"] = d
                                }
                            }.ToJsonString();
                        }
                        // else: empty stdout → interactive prompt locally (never claim "allowed")
                    }
                    finally { Interlocked.Decrement(ref _pending); }
                    break;
                }
                case "/notify":
                {
                    // PostToolUse от инструментов списка задач → обновляем план.
                    if ((root["hook_event_name"]?.GetValue<string>() ?? "") == "PostToolUse")
                    {
                        ClaudePlan.Snapshot? snap;
                        // Handlers run concurrently on pool threads, and the plan is shared across
                        // them.
                        lock (_plan) snap = _plan.Apply(root, project);
                        if (snap is not null) PlanChanged?.Invoke(snap);
                        // Task-list events only update the plan and never raise a notice.
                        break;
                    }
                    if ((root["hook_event_name"]?.GetValue<string>() ?? "") == "Stop")
                    {
                        var last = root["last_assistant_message"]?.GetValue<string>() ?? "";
                        Notified?.Invoke(new Notice("stop",
                            src == "Codex" ? Loc.T("Codex закончил") : Loc.T("Claude Code закончил"),
                            last, project, src));
                        break;
                    }
                    var type = root["notification_type"]?.GetValue<string>() ?? "";
                    // Without a title, the agent name is shown.
                    var title = root["title"]?.GetValue<string>() ?? src;
                    var message = root["message"]?.GetValue<string>() ?? "";
                    Notified?.Invoke(new Notice(type, title, message, project, src));
                    break;
                }
            }
        }
        catch { }
        // Every trusted request gets a reply, even after an exception or an unknown path: status
        // 200 with an empty or decision body.
        try
        {
            var data = Encoding.UTF8.GetBytes(response);
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            await ctx.Response.OutputStream.WriteAsync(data);
            ctx.Response.Close();
        }
        catch { }
    }

    static string Describe(string? tool, JsonNode? input)
    {
        if (input is not JsonObject o) return "";
        // Non-string values give null rather than throwing.
        string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        // Unknown tools, or a missing or non-string key, fall back to the whole input as compact
        // JSON.
        var cmd = tool switch
        {
            "Bash" or "PowerShell" or "apply_patch" or "shell" => S("command"),
            "Edit" or "Read" or "Write" or "NotebookEdit" => S("file_path"),
            "WebFetch" => S("url"),
            "WebSearch" => S("query"),
            _ => null
        } ?? o.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        var desc = S("description");
        if (!string.IsNullOrWhiteSpace(desc) && desc != cmd) cmd = $"{desc}\n{cmd}";
        // Capped at 600 characters plus an ellipsis: a 1000-character command becomes 601
        // characters.
        return cmd.Length <= 600 ? cmd : cmd[..600] + "…";
    }
}
