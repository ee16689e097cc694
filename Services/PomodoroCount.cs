namespace DynamicIsland.Services;

/// <summary>
/// The Pomodoro widget's running count for today.
/// </summary>
public static class PomodoroCount
{
    /// <summary>What the widget shows: today's finishes, or nothing if the stored count is from an
    /// earlier day. This is what makes the reset at midnight a lookup rather than a timer.</summary>
    public static int Today(DateTime countedOn, int count, DateTime now)
        => countedOn.Date == now.Date ? count : 0;

    /// <summary>A finish: resets to one if the last finish was a different day, otherwise adds
    /// one. Returns the pair to store.</summary>
    public static (DateTime On, int Count) Add(DateTime countedOn, int count, DateTime now)
        => (now.Date, Today(countedOn, count, now) + 1);
}
