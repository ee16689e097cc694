using System.Windows;

namespace DynamicIsland.Services;

/// <summary>A grid of fixed cells: a cell every Step px, Gutter px of it between neighbours, so n
/// cells span n*Step - Gutter.</summary>
public sealed record GridSpec(double Step, double Gutter);

/// <summary>The grid laid over one work area: the top-left cell's corner and how many cells fit.</summary>
public sealed record WidgetGridArea(double X0, double Y0, int Cols, int Rows, GridSpec Spec)
{
    /// <summary>A w × h box with its corner on the cell at (col, row).</summary>
    public Rect Cell(int col, int row, double w, double h) =>
        new(X0 + col * Spec.Step, Y0 + row * Spec.Step, w, h);
}
