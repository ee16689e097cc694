/*
 * Keeps timer, stopwatch and Pomodoro state as wall-clock instants rather than counted ticks: a
 * running countdown stores its end time, a running stopwatch its start time, and pausing freezes
 * either into a stored span. Remaining, Elapsed, Progress and Display are computed from
 * DateTime.Now on each read. The caller must call Tick while running, because Tick is the only
 * place a finished countdown stops or a Pomodoro phase switches and Finished is raised.
 */
namespace DynamicIsland.Services;

/// <summary>
/// Timer / stopwatch / Pomodoro. Runs on wall-clock deadlines so a sleeping
/// laptop can't desync it. The Pomodoro cycle is the classic 25 / 5 / 15.
/// </summary>
public sealed class TimerService
{
    /// <summary>Raised after each completed WORK interval.</summary>
    public event Action? WorkDone;

    public TimerKind Kind { get; private set; } = TimerKind.Timer;
    public bool Running { get; private set; }
    /// <summary>
    /// False again after Reset and after a plain timer finishes, since Start has already cleared
    /// the paused remainder.
    /// </summary>
    public bool Active => Running || _accumulated > TimeSpan.Zero || _remainingWhenPaused.HasValue;

    public event Action<string, string>? Finished;   // done title + detail

    private TimeSpan _duration = TimeSpan.FromMinutes(5);
    private DateTime _endsAt;
    private TimeSpan? _remainingWhenPaused;
    private DateTime _startedAt;
    private TimeSpan _accumulated;

    // Pomodoro state
    public bool PomodoroWork { get; private set; } = true;
    public int PomodoroRound { get; private set; } = 1;

    public static TimeSpan Work       { get; set; } = TimeSpan.FromMinutes(25);
    public static TimeSpan ShortBreak { get; set; } = TimeSpan.FromMinutes(5);
    public static TimeSpan LongBreak  { get; set; } = TimeSpan.FromMinutes(15);

    public void SetKind(TimerKind kind)
    {
        // Reset runs while Kind still holds the old kind, so its Pomodoro branch follows the old
        // one; the next lines then set up the new kind.
        Reset();
        Kind = kind;
        if (kind == TimerKind.Pomodoro) { PomodoroWork = true; PomodoroRound = 1; _duration = Work; }
    }

    /// <summary>
    /// Ignored while running. Clearing the paused remainder makes the next Start count the full new
    /// duration.
    /// </summary>
    public void SetDuration(TimeSpan d) { if (!Running) { _duration = d; _remainingWhenPaused = null; } }
    public TimeSpan Duration => _duration;

    public void Start()
    {
        if (Running) return;
        Running = true;
        if (Kind == TimerKind.Stopwatch) _startedAt = DateTime.Now;
        else _endsAt = DateTime.Now + (_remainingWhenPaused ?? _duration);
        _remainingWhenPaused = null;
    }

    public void Pause()
    {
        if (!Running) return;
        // Each start/pause run adds its span, so the accumulated time is the sum of all runs.
        if (Kind == TimerKind.Stopwatch) _accumulated += DateTime.Now - _startedAt;
        else _remainingWhenPaused = Remaining;
        Running = false;
    }

    public void Reset()
    {
        Running = false;
        _accumulated = TimeSpan.Zero;
        _remainingWhenPaused = null;
        if (Kind == TimerKind.Pomodoro) { PomodoroWork = true; PomodoroRound = 1; _duration = Work; }
    }

    /// <summary>
    /// Clamped at zero because Tick can arrive after the deadline has passed.
    /// </summary>
    public TimeSpan Remaining => Running ? Max0(_endsAt - DateTime.Now) : (_remainingWhenPaused ?? _duration);
    public TimeSpan Elapsed   => _accumulated + (Running ? DateTime.Now - _startedAt : TimeSpan.Zero);

    /// <summary>
    /// For a countdown, a 300 s duration with 75 s left gives 1 - 75/300 = 0.75. The zero-duration
    /// guard avoids dividing by zero.
    /// </summary>
    public double Progress => Kind == TimerKind.Stopwatch
        ? (Elapsed.TotalSeconds % 60) / 60.0   // sweeps once a minute, like a watch
        : _duration.TotalSeconds <= 0 ? 0 : 1 - Remaining.TotalSeconds / _duration.TotalSeconds;

    /// <summary>mm:ss, or h:mm:ss past an hour.</summary>
    public string Display
    {
        get
        {
            var span = Kind == TimerKind.Stopwatch ? Elapsed : Remaining;
            // Countdowns show whole seconds elapsed-to-come: a timer freshly set
            // to 5 minutes must read 05:00, not 04:59.
            if (Kind != TimerKind.Stopwatch) span = TimeSpan.FromSeconds(
                Math.Ceiling(span.TotalSeconds));
            return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
        }
    }

    public string Phase => Kind switch
    {
        TimerKind.Pomodoro  => PomodoroWork ? Loc.F("Работа · {0}/4", PomodoroRound)
                                 : PomodoroRound > 4 ? Loc.T("Длинный перерыв") : Loc.T("Перерыв"),
        TimerKind.Stopwatch => Running ? Loc.T("идёт") : "",
        _                   => Running ? Loc.T("идёт") : _remainingWhenPaused.HasValue ? Loc.T("пауза") : "",
    };

    /// <summary>Called ~1×/s while running.</summary>
    public void Tick()
    {
        // Only a running countdown that has reached zero goes on.
        if (!Running || Kind == TimerKind.Stopwatch || Remaining > TimeSpan.Zero) return;

        if (Kind == TimerKind.Timer)
        {
            Running = false;
            Finished?.Invoke(Loc.T("Таймер закончился"), Loc.F("{0} мин прошло", (int)_duration.TotalMinutes));
            return;
        }
        // Pomodoro: flip phases.
        if (PomodoroWork)
        {
            bool longBreak = PomodoroRound >= 4;
            PomodoroWork = false;
            _duration = longBreak ? LongBreak : ShortBreak;
            if (longBreak) PomodoroRound = 5;             // marks the long break for Phase
            WorkDone?.Invoke();
            Finished?.Invoke(Loc.T("Время отдохнуть"), longBreak ? Loc.F("Длинный перерыв · {0} мин", (int)LongBreak.TotalMinutes)
                                      : Loc.F("Перерыв · {0} мин", (int)ShortBreak.TotalMinutes));
        }
        else
        {
            // After a short break the round goes up by one (2 becomes 3); after the long break it
            // holds 5 and wraps to 1.
            PomodoroRound = PomodoroRound >= 4 ? 1 : PomodoroRound + 1;
            PomodoroWork = true;
            _duration = Work;
            Finished?.Invoke(Loc.T("За работу"), Loc.F("Помодоро {0}/4 · {1} мин", PomodoroRound, (int)Work.TotalMinutes));
        }
        // Running stays true, so the next phase counts down without a Start call, measured from
        // this Tick rather than from the missed deadline.
        _endsAt = DateTime.Now + _duration;   // a fresh slot either way
    }

    private static TimeSpan Max0(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;
}
