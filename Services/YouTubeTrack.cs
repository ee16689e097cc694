/*
 * Immutable record holding a track's id, display text, cover, stream address and duration.
 */
using System;

namespace DynamicIsland.Services
{
    /// <summary>Snapshot of a YouTube track for display.</summary>
    public sealed record YouTubeTrack(
        string Id,
        string Title,
        string Artist,
        string CoverUri,
        string StreamUrl,
        TimeSpan Duration)
    {
        /// <summary>
        /// A null or whitespace-only CoverUri yields an empty string, so callers never get null.
        /// </summary>
        public string CoverUrl() => !string.IsNullOrWhiteSpace(CoverUri) ? CoverUri : "";
    }
}
