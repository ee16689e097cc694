using System;
using System.Linq;

namespace DynamicIsland.Views;

public static class KaraokeTiming
{
    /// <summary>Seconds of weighted pacing per weight unit.</summary>
    public const double PerUnit = 0.11;
    /// <summary>Lead, in seconds.</summary>
    public const double Lead = 1;

    /// <summary>Relative emphasis, keyed to written punctuation rather than typography: commas, stops and
    /// dashes separate phrases, so the sweep opens a space exactly where the line does.</summary>
    public static double[] Weights(string text)
    {
        // One weight per UTF-16 char, so weights index straight into the text and its prefix
        // widths.
        var w = new double[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Em/en dashes and the ellipsis everywhere; a spaced hyphen is a clause break,
            // a joined one is a syllable.
            bool spaceBefore = i > 0 && char.IsWhiteSpace(text[i - 1]);
            // A hyphen with a space on either side, or at the start, counts as a dash; a hyphen
            // between letters weighs like a letter.
            bool spaceAfter = i + 1 < text.Length && char.IsWhiteSpace(text[i + 1]);
            w[i] = c switch
            {
                '–' or '—' => 6,
                '-' when spaceBefore || spaceAfter || i == 0 => 6,
                '…' => 5,
                '.' when i + 1 < text.Length && text[i + 1] == '.' => 2.5, // a dot followed by another dot
                ',' or ':' or ';' => 3,
                '!' or '?' => 2,
                _ when char.IsWhiteSpace(c) => 0.6,
                _ => 1,
            };
        }
        // Only the first dot of a run is weighted as a pause; the last dot weighs 1.
        return w;
    }

    /// <summary>The pacing the words themselves call for.</summary>
    public static double Natural(string text) => Lead + Weights(text).Sum() * PerUnit;

    /// <summary>The slowest pacing a line may be given.</summary>
    public static double Slowest(string text) => Lead + Weights(text).Sum() * 0.3;

    /// <summary>How long to sweep this line, given how long we may take before the next one must arrive.</summary>
    public static double Duration(string text, double gapToNext)
        => Math.Max(0.8, // the floor wins over both bounds: a clipped line still reads
            gapToNext > 0.3
                ? Math.Min(gapToNext * 0.9, Slowest(text))
                : Natural(text));

    /// <summary>Progress (0–1) to a (possibly fractional) weighted character index.</summary>
    public static double CharAt(double[] weights, double progress)
    {
        // All-zero or empty weights give position 0.
        double total = weights.Sum();
        if (total <= 0) return 0;
        // Example: weights {1, 3, 1} total 5; progress 0.5 gives unit 2.5, which falls in the
        // comma (w 3 > 1.5), so the result is 2: the comma is complete and the sweep waits at it.
        double unit = Math.Clamp(progress, 0, 1) * total, seen = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            double w = weights[i];
            if (seen + w >= unit)
                return w > 1.5 ? i + 1 // a pause: the character is already complete
                               : i + (w > 0 ? (unit - seen) / w : 1); // w == 0: already complete when reached
            seen += w;
        }
        // Reached only through rounding at progress 1; the whole line is complete.
        return weights.Length;
    }
}
