using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DynamicIsland.Services;

/// <summary>
/// Desktop players that publish no system media session. What they play is read from their main
/// window title ("Artist - Title" while playing, the bare app name while paused), and they are
/// controlled with the standard media commands sent to that window.
/// </summary>
public static class LegacyPlayers
{
    /// <summary>A track read from a player's window. App is the player's display name from the
    /// table, which is also how the controls find the player again.</summary>
    public sealed record Track(string Title, string Artist, string App, bool Playing);

    /// <summary>Process is the exe name without ".exe"; App is the display name, and a title that
    /// starts with it without a separator is the idle window.</summary>
    private sealed record Player(string Process, string App);

    // MediaService names no player of its own here, so the table holds the music player the rest
    // of the app already knows by its exe name. The video players MediaService hides (VLC, MPC,
    // PotPlayer, mpv, KMPlayer) are left out on purpose: adopting them here would bring video back.
    private static readonly Player[] Players =
    [
        new("Spotify", "Spotify"),   // "Spotify Premium" when paused
    ];

    private const string Separator = " - ";

    private const uint WM_APPCOMMAND = 0x0319;
    private const int APPCOMMAND_MEDIA_NEXTTRACK = 11;
    private const int APPCOMMAND_MEDIA_PREVIOUSTRACK = 12;
    private const int APPCOMMAND_MEDIA_PLAY_PAUSE = 14;

    [DllImport("user32.dll")] private static extern bool PostMessage(nint h, uint msg, nint w, nint l);

    // The last playing track and its process: a paused player shows only its name, so the track
    // it paused on is kept from the previous poll.
    private static Track? _last;
    private static int _lastPid;
    private static string _lastError = "";

    /// <summary>The first player showing a track, else the last track of a player that is now
    /// paused, else null. Called on a timer; never throws.</summary>
    public static Track? Detect()
    {
        try
        {
            Track? paused = null;
            bool lastAlive = false;
            foreach (var player in Players)
            {
                var procs = Process.GetProcessesByName(player.Process);
                try
                {
                    foreach (var p in procs)
                    {
                        string title;
                        // A process can exit between the listing and the read; it is simply skipped.
                        try { title = p.MainWindowTitle; } catch { continue; }
                        // Helper processes of the same name have no window title.
                        if (string.IsNullOrWhiteSpace(title)) continue;
                        if (p.Id == _lastPid) lastAlive = true;

                        var track = Parse(player, title);
                        if (track != null)
                        {
                            _last = track;
                            _lastPid = p.Id;
                            return track;
                        }
                        // Idle window of the process that played last: its track, paused.
                        if (p.Id == _lastPid && _last != null && IsIdle(player, title))
                            paused = _last with { Playing = false };
                    }
                }
                finally { foreach (var p in procs) p.Dispose(); }
            }
            // The remembered track goes with its process.
            if (!lastAlive) { _last = null; _lastPid = 0; }
            return paused;
        }
        catch (Exception ex)
        {
            // The poll repeats every tick, so the same failure is logged only once.
            if (ex.Message != _lastError)
            {
                _lastError = ex.Message;
                Log.Write("legacy players: " + ex.Message);
            }
            return null;
        }
    }

    public static void PlayPause(Track track) => Send(track, APPCOMMAND_MEDIA_PLAY_PAUSE);
    public static void Next(Track track) => Send(track, APPCOMMAND_MEDIA_NEXTTRACK);
    public static void Previous(Track track) => Send(track, APPCOMMAND_MEDIA_PREVIOUSTRACK);

    /// <summary>"Artist - Title" split at the first separator, so a title with its own " - "
    /// ("Song - Remastered") stays whole. Anything without a separator is not a track.</summary>
    private static Track? Parse(Player player, string title)
    {
        var i = title.IndexOf(Separator, StringComparison.Ordinal);
        if (i <= 0) return null;
        var left = title[..i].Trim();
        var right = title[(i + Separator.Length)..].Trim();
        if (left.Length == 0 || right.Length == 0) return null;
        return new Track(right, left, player.App, true);
    }

    // The bare name, or the name with a plan or version after it ("Spotify Premium").
    private static bool IsIdle(Player player, string title) =>
        title.StartsWith(player.App, StringComparison.OrdinalIgnoreCase) &&
        !title.Contains(Separator, StringComparison.Ordinal);

    /// <summary>Posts the command to the main window of the player the track came from. Posted,
    /// not sent, so a hung player cannot block the caller.</summary>
    private static void Send(Track track, int command)
    {
        try
        {
            var player = Players.FirstOrDefault(x => x.App == track.App);
            if (player == null) return;
            var procs = Process.GetProcessesByName(player.Process);
            try
            {
                foreach (var p in procs)
                {
                    nint h;
                    try
                    {
                        if (string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                        h = p.MainWindowHandle;
                    }
                    catch { continue; }
                    if (h == 0) continue;
                    // The command sits in the high word of lParam; the low word (keys) stays 0.
                    PostMessage(h, WM_APPCOMMAND, h, (nint)(command << 16));
                    return;
                }
            }
            finally { foreach (var p in procs) p.Dispose(); }
        }
        catch (Exception ex) { Log.Write("legacy players: " + ex.Message); }
    }
}
