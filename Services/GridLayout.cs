using System.Windows;

namespace DynamicIsland.Services;

/// <summary>Placement grid. Everything snaps, nothing overlaps. Fixed-size cells with a gutter,
/// centred in the monitor's work area so cells keep their exact size everywhere.</summary>
public static class GridLayout
{
    public static readonly GridSpec A = new(72, 16);
    public static readonly GridSpec B = new(76, 12);
    public static GridSpec Get(string name) => name == "B" ? B : A;

    /// <summary>Visible work area → column/row geometry, origin below the pill.</summary>
    public static WidgetGridArea For(Rect workArea, GridSpec s, double top = 72, double side = 24, double bottom = 24)
    {
        // n cells span n*Step - Gutter, so n fits while n*Step stays within the usable width plus
        // one Gutter. There are never fewer than two columns, even on a tiny area.
        int cols = Math.Max(2, (int)Math.Floor((workArea.Width - 2 * side + s.Gutter) / s.Step));
        int rows = Math.Max(2, (int)Math.Floor((workArea.Height - top - bottom + s.Gutter) / s.Step));
        // Centres the occupied width horizontally and rounds it to a whole unit. Rows start at the
        // top offset and are not centred.
        double x0 = Math.Round(workArea.Left + (workArea.Width - (cols * s.Step - s.Gutter)) / 2);
        return new WidgetGridArea(x0, workArea.Top + top, cols, rows, s);
    }

    /// <summary>
    /// A size of exactly n*Step - Gutter maps to n cells, e.g. 2*Step - Gutter gives 2. Anything
    /// under one cell still counts as one.
    /// </summary>
    public static int Span(double size, GridSpec s) => Math.Max(1, (int)Math.Round((size + s.Gutter) / s.Step));

    /// <summary>Snap a free rect (widget edit mode) to the nearest grid cell.</summary>
    public static Rect Snap(Rect r, WidgetGridArea g)
    {
        int h = Span(r.Width, g.Spec), v = Span(r.Height, g.Spec);
        // Keeps the whole span inside the grid. Math.Max(0, …) stops Math.Clamp throwing when the
        // widget is wider or taller than the grid.
        int col = Math.Clamp((int)Math.Round((r.X - g.X0) / g.Spec.Step), 0, Math.Max(0, g.Cols - h));
        int row = Math.Clamp((int)Math.Round((r.Y - g.Y0) / g.Spec.Step), 0, Math.Max(0, g.Rows - v));
        return g.Cell(col, row, r.Width, r.Height);
    }

    /// <summary>
    /// The minimum size of 1 below keeps rects under 4px valid after the inset.
    /// </summary>
    public static bool Free(Rect r, IEnumerable<Rect> others, Rect? blocked = null)
    {
        // 2px inset: neighbouring cells touch exactly at shared edges.
        Rect inner = new(r.X + 2, r.Y + 2, Math.Max(1, r.Width - 4), Math.Max(1, r.Height - 4));
        if (blocked is { } b && inner.IntersectsWith(b)) return false;
        return others.All(o => !inner.IntersectsWith(o));
    }

    /// <summary>Nearest free cell to <paramref name="want"/>, searching every cell in the grid.</summary>
    public static Rect? Nearest(Rect want, WidgetGridArea g, IReadOnlyCollection<Rect> others, Rect? blocked = null)
    {
        Rect snapped = Snap(want, g);
        if (Free(snapped, others, blocked)) return snapped;

        int h = Span(want.Width, g.Spec), v = Span(want.Height, g.Spec);
        Rect? best = null;
        double bestD = double.MaxValue;
        // Scans column by column over every position the span fits. A tie keeps the first cell
        // found, so the leftmost column wins, then the topmost row. The result is null when
        // nothing is free.
        for (int c = 0; c + h <= g.Cols; c++)
            for (int row = 0; row + v <= g.Rows; row++)
            {
                Rect cell = g.Cell(c, row, want.Width, want.Height);
                if (!Free(cell, others, blocked)) continue;
                double d = (cell.X - snapped.X) * (cell.X - snapped.X) + (cell.Y - snapped.Y) * (cell.Y - snapped.Y);
                if (d < bestD) { bestD = d; best = cell; }
            }
        return best;
    }

    /// <summary>First empty cell large enough.</summary>
    public static Rect? First(double w, double h, WidgetGridArea g, IReadOnlyCollection<Rect> others, Rect? blocked = null)
    {
        int hn = Span(w, g.Spec), vn = Span(h, g.Spec);
        // Fills the left column top to bottom before moving right.
        for (int c = 0; c + hn <= g.Cols; c++)
            for (int row = 0; row + vn <= g.Rows; row++)
            {
                Rect cell = g.Cell(c, row, w, h);
                if (Free(cell, others, blocked)) return cell;
            }
        return null;
    }

    /// <summary>Push: displace colliding widgets to the nearest free cells, closest first. Returns
    /// the moves, or null when a widget cannot be re-seated (caller reverts the drag).</summary>
    public static Dictionary<string, Rect>? MakeRoom(Rect target, IReadOnlyDictionary<string, Rect> others,
                                                     WidgetGridArea g, Rect? blocked = null)
    {
        // This is the working layout. Each displaced widget is removed before its search so its
        // old spot does not block it, then re-added so later widgets avoid it.
        var result = new Dictionary<string, Rect>(others);
        var moves = new Dictionary<string, Rect>();
        // Order is by top-left Manhattan distance from the target. The target joins the obstacle
        // list so nothing lands under it.
        foreach (var (id, rect) in others.OrderBy(p => Distance(p.Value, target)))
        {
            if (Free(rect, [target])) continue;   // no collision, leave it
            result.Remove(id);
            var spot = Nearest(rect, g, result.Values.Append(target).ToList(), blocked);
            // All or nothing: moves found so far are discarded. An empty dictionary means nothing
            // collided.
            if (spot is null) return null;        // cannot fit — caller should bounce
            result[id] = spot.Value;
            moves[id] = spot.Value;
        }
        return moves;
    }

    private static double Distance(Rect a, Rect b)
        => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

    /// <summary>The nearest standard size (by combined width and height difference) for a dragged box.</summary>
    public static int NearestSize(Size dragged, IReadOnlyList<Size> allowed)
    {
        // A tie keeps the earlier index, and an empty list yields 0.
        int best = 0;
        double bestD = double.MaxValue;
        for (int i = 0; i < allowed.Count; i++)
        {
            double dw = allowed[i].Width - dragged.Width, dh = allowed[i].Height - dragged.Height;
            if (dw * dw + dh * dh < bestD) { bestD = dw * dw + dh * dh; best = i; }
        }
        return best;
    }

    /// <summary>Layout key for per-monitor sizes: the ordered monitor sizes and positions joined.</summary>
    public static string LayoutKey(IEnumerable<Rect> screens)
        => string.Join(";", screens.OrderBy(s => s.X).ThenBy(s => s.Y)
                                   .Select(s => $"{s.Width:0}x{s.Height:0}@{s.X:0},{s.Y:0}"));
}
