namespace DynamicIsland.Services;

/// <summary>
/// Test stand-in for the program's Settings, whose file also holds WPF-bound code: only the members
/// the linked files read, with the program's defaults, kept in memory.
/// </summary>
public sealed class Settings
{
    public static Settings Current { get; } = new();
    public string? CalendarIcs { get; set; }
    public List<Reminder>? Reminders { get; set; }
    public string ToastsBeforeFocus { get; set; } = "";
    public void Save() { }
}
