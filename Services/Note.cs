namespace DynamicIsland.Services;

/// <summary>
/// One sticky note. Created is its identity: Settings.StickyNote remembers the picked note by it,
/// and the notes themselves are kept in Settings.Notes, newest first.
/// </summary>
public sealed class Note { public string Text { get; set; } = ""; public DateTime Created { get; set; } }
