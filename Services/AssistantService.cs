namespace DynamicIsland.Services;

/// <summary>The assistant's text matching: how far a heard or read word is from the one meant.</summary>
public static class AssistantService
{
    /// <summary>
    /// Edits (insert, delete, substitute, swap two neighbours) from a to b. Counting stops once
    /// every path is past max, so the answer is then only known to be max + 1.
    /// </summary>
    public static int DamerauLevenshtein(string a, string b, int max)
    {
        if (Math.Abs(a.Length - b.Length) > max) return max + 1;
        // Three rows: two back for the swap, one back, and the one being filled.
        var back2 = new int[b.Length + 1];
        var back1 = new int[b.Length + 1];
        var row = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) back1[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            row[0] = i;
            int best = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                int d = Math.Min(Math.Min(back1[j] + 1, row[j - 1] + 1), back1[j - 1] + cost);
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    d = Math.Min(d, back2[j - 2] + 1);
                row[j] = d;
                best = Math.Min(best, d);
            }
            if (best > max) return max + 1;
            (back2, back1, row) = (back1, row, back2);
        }
        return Math.Min(back1[b.Length], max + 1);
    }
}
