using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DynamicIsland.Services;

/// <summary>
/// Агентский план по проектам, собранный из PostToolUse-событий инструментов списка задач.
/// TodoWrite присылает весь чеклист целиком; TaskCreate добавляет одну задачу, TaskUpdate
/// меняет её статус или текст (статус «deleted» убирает её). Не потокобезопасен: ClaudeBridge
/// зовёт Apply под lock.
/// </summary>
public sealed partial class ClaudePlan
{
    public enum Status { Pending, Running, Done }

    /// <summary>Key is the step's identity: the task id, or the position in a TodoWrite list.</summary>
    public sealed record Item(string Key, string Text, Status Status);

    /// <summary>One project's plan as it stands after an event, in the order the agent gave it.</summary>
    public sealed record Snapshot(string Project, IReadOnlyList<Item> Items);

    sealed class Entry
    {
        public required string Key;
        public string Subject = "", Active = "";
        public Status Status;
    }

    readonly Dictionary<string, List<Entry>> _plans = new();

    /// <summary>
    /// Feeds one PostToolUse hook body. Returns the project's plan when the event changed it, or
    /// null for any other tool or a body it cannot read.
    /// </summary>
    public Snapshot? Apply(JsonObject root, string project)
    {
        if (root["tool_input"] is not JsonObject input) return null;
        if (!_plans.TryGetValue(project, out var plan)) _plans[project] = plan = [];
        switch (Text(root["tool_name"]))
        {
            case "TodoWrite":
                if (input["todos"] is not JsonArray todos) return null;
                plan.Clear();
                for (int i = 0; i < todos.Count; i++)
                {
                    if (todos[i] is not JsonObject t) continue;
                    plan.Add(new Entry
                    {
                        Key = Text(t["id"]) is { Length: > 0 } id ? id : i.ToString(),
                        Subject = Text(t["content"]) ?? "",
                        Active = Text(t["activeForm"]) ?? "",
                        Status = Parse(Text(t["status"])) ?? Status.Pending
                    });
                }
                break;
            case "TaskCreate":
            {
                // The new id comes back in the tool's answer; tasks are numbered from 1 in order,
                // so without one the number after the highest is the id the agent will use (a
                // deleted task's number is not the count's).
                var key = IdOf(root["tool_response"]) ?? (plan.Select(e => int.TryParse(e.Key, out var n) ? n : 0).DefaultIfEmpty().Max() + 1).ToString();
                plan.RemoveAll(e => e.Key == key);
                plan.Add(new Entry
                {
                    Key = key,
                    Subject = Text(input["subject"]) ?? "",
                    Active = Text(input["activeForm"]) ?? "",
                    Status = Parse(Text(input["status"])) ?? Status.Pending
                });
                break;
            }
            case "TaskUpdate":
            {
                if (Text(input["taskId"]) is not { Length: > 0 } key) return null;
                if (Text(input["status"]) == "deleted") { plan.RemoveAll(e => e.Key == key); break; }
                var e = plan.Find(x => x.Key == key);
                if (e is null) plan.Add(e = new Entry { Key = key, Subject = "#" + key });
                if (Text(input["subject"]) is { Length: > 0 } subject) e.Subject = subject;
                if (Text(input["activeForm"]) is { Length: > 0 } active) e.Active = active;
                if (Parse(Text(input["status"])) is { } status) e.Status = status;
                break;
            }
            default:
                return null;
        }
        // A running step reads as what is being done ("Running tests"), the rest as the task.
        return new Snapshot(project, plan.Select(e => new Item(e.Key,
            e.Status == Status.Running && e.Active.Length > 0 ? e.Active : e.Subject, e.Status)).ToList());
    }

    static Status? Parse(string? s) => s switch
    {
        "pending" => Status.Pending,
        "in_progress" => Status.Running,
        "completed" => Status.Done,
        _ => null
    };

    /// <summary>A string, or a number written as one; anything else is null.</summary>
    static string? Text(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s : v.TryGetValue<long>(out var l) ? l.ToString() : null
        : null;

    /// <summary>The id in TaskCreate's answer: {"task":{"id":..}}, {"id":..}, or a line such as
    /// "Task #3 created successfully".</summary>
    static string? IdOf(JsonNode? response) => response switch
    {
        JsonObject o => Text(o["task"]?["id"]) ?? Text(o["id"]) ?? Text(o["taskId"]),
        JsonValue v when v.TryGetValue<string>(out var s) && TaskNumber().Match(s) is { Success: true } m => m.Groups[1].Value,
        _ => null
    };

    [GeneratedRegex(@"#(\d+)")]
    private static partial Regex TaskNumber();
}
