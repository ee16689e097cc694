using System;
using System.Windows.Media.Imaging;

namespace DynamicIsland.Services;

/// <summary>
/// A point-in-time snapshot of the current media session. <see cref="Position"/> is a
/// snapshot captured at <see cref="PositionUpdatedAt"/> — render layers that advance the
/// timeline locally read the live elapsed value via <see cref="CurrentPosition"/>.
/// </summary>
public sealed record MediaSnapshot(
    string Title,
    string Artist,
    string SourceApp,
    string AppId,
    BitmapImage? Art,
    bool IsPlaying,
    TimeSpan Position,
    DateTimeOffset PositionUpdatedAt,
    TimeSpan Duration)
{
    /// <summary>
    /// The album name; empty unless set.
    /// </summary>
    public string Album { get; init; } = "";

    /// <summary>
    /// Position adjusted for elapsed real time since the OS reported it, clamped to
    /// <c>[0, Duration]</c>. Falls back to the raw snapshot value when the timestamp
    /// is unset (default/idle snapshots).
    /// </summary>
    public TimeSpan CurrentPosition
    {
        get
        {
            var elapsed = Position;
            // Only moves while playing; a paused snapshot keeps its reported position.
            if (IsPlaying && PositionUpdatedAt != default)
                elapsed += DateTimeOffset.Now - PositionUpdatedAt;
            // The clock can go back, or the stamp can be in the future, so the result is floored
            // at zero.
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            // A zero Duration means the length is unknown, so there is no upper clamp and the
            // position keeps growing.
            if (Duration > TimeSpan.Zero && elapsed > Duration) elapsed = Duration;
            return elapsed;
        }
    }
}
