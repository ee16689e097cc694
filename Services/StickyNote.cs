namespace DynamicIsland.Services;

/// <summary>The sticky-note editing rules the note view relies on, with no window in them.</summary>
public static class StickyNote
{
    /// <summary>The note to edit: the one the user last picked while it still exists, else the newest.</summary>
    public static Note? Current(System.Collections.Generic.IReadOnlyList<Note> notes, System.DateTime? picked)
    {
        if (picked is System.DateTime p)
            if (notes.FirstOrDefault(n => n.Created == p) is Note keep) return keep;
        // Falls back to the first note, which Commit keeps as the newest by inserting at the
        // front.
        return notes.FirstOrDefault();
    }

    /// <summary>What committing the edited text should do to the list.</summary>
    public static Note? Commit(System.Collections.Generic.List<Note> notes, Note? current, string text, System.DateTime now)
    {
        bool empty = string.IsNullOrWhiteSpace(text);
        // A current note removed elsewhere is treated as absent, so the text becomes a new note
        // instead of editing a detached one.
        if (current is null || !notes.Contains(current))
        {
            // Blank text never creates a note.
            if (empty) return null;
            var note = new Note { Text = text, Created = now };
            notes.Insert(0, note);
            return note;
        }
        // Clearing a note's text deletes it.
        if (empty) { notes.Remove(current); return null; }
        current.Text = text;
        return current;
    }

    /// <summary>A note's first non-empty line, capped, for lists and widgets.</summary>
    public static string Title(string text, int max = 60)
    {
        string t = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        // Cuts to max - 1 characters plus the ellipsis, so the result is at most max long; max
        // must be at least 1.
        return t.Length <= max ? t : t[..(max - 1)].TrimEnd() + "…";
    }
}
