/*
 * Records shared by the lyrics code: timed lines, a fetched result, and scored search candidates.
 */
namespace DynamicIsland.Services;

public sealed record LyricLine(TimeSpan Time, string Text);
public sealed record Lyrics(IReadOnlyList<LyricLine> Lines, bool Synced, bool Instrumental = false);

public sealed record LyricsCandidate(
    double Duration, bool Synced, bool Plain, bool Instrumental,
    string Artist = "");
