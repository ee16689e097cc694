/*
 * Settable data classes for a to-do item, a reminder, a custom theme and a saved YouTube track,
 * with no logic in any of them; each string property starts as a non-null value.
 */
namespace DynamicIsland.Services;

public sealed class WidgetTodo { public string Text { get; set; } = ""; public bool Done { get; set; } }
public sealed class Reminder { public string Title { get; set; } = ""; public DateTime When { get; set; } public bool Notified { get; set; } }

public sealed class CustomTheme
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Dark { get; set; } = true;
    /// <summary>
    /// Colors are kept as hex strings; the defaults give a dark theme with a black island and a
    /// green accent.
    /// </summary>
    public string Island { get; set; } = "#000000";
    public string Accent { get; set; } = "#30D158";
    public string Aura { get; set; } = "none";
    public string Scene { get; set; } = "";            // путь к картинке-сцене за островом
}

public sealed class YouTubeSavedTrack
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string CoverUri { get; set; } = "";
    public int DurationSeconds { get; set; }
    public string StreamUrl { get; set; } = "";
}
