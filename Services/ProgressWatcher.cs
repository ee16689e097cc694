using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DynamicIsland.Services;

// Следит за прогрессом чужих программ. Перебирает видимые окна и только читает их заголовки: если в заголовке есть процент, это работа, и Island показывает её кольцом.
//
// Браузеры, мессенджеры и сам Island пропускаются: у вкладки тоже бывает заголовок с процентом, но это не работа.
public sealed partial class ProgressWatcher
{
    /// <summary>
    /// Keyed by window handle, so one program with two progress windows yields two separate jobs.
    /// </summary>
    private readonly Dictionary<nint, Job> _jobs = new();
    private readonly Dictionary<uint, string> _names = new(); // pid → имя процесса; кэш сбрасывается, когда в нём больше 200 записей
    private readonly uint _self = (uint)Environment.ProcessId;

    // Программы, чей процент в заголовке не означает работы.
    private static readonly string[] Skip =
        new[] { "chrome", "msedge", "firefox", "opera", "brave", "browser", "vivaldi", "iexplore", "telegram", "discord", "dynamicisland", "atoll" };

    /// <summary>
    /// First is the percent seen when the window was first found; a job whose percent still equals
    /// First is never Current and never reported as finished.
    /// </summary>
    public sealed record Job(nint Window, string App, int Percent, DateTime Since, int First);

    // Что Island показал бы СЕЙЧАС (null — работы нет): самая свежая работа, чей процент уже сдвинулся.
    public Job? Current { get; private set; }

    // Работа пропала, а её последний процент был не меньше 90: Island показывает, что она закончилась.
    public event Action<string>? Finished;

    // Демо: показать кольцо без настоящей работы. Чужих окон не трогает.
    public void Demo(string? app, int percent) =>
        Current = app is null ? null : new Job(nint.Zero, app, percent, DateTime.Now, 0);

    /// <summary>
    /// Scan is public on its own, so a snapshot can be taken in one place and applied in another.
    /// </summary>
    public void Poll() => Apply(Scan());

    // Видимые окна с процентом в заголовке: окно → (процесс, процент).
    public Dictionary<nint, (string App, int Percent)> Scan()
    {
            var found = new Dictionary<nint, (string, int)>();
            var sb = new StringBuilder(256);
            EnumWindows((h, _) =>
            {
                if (!IsWindowVisible(h)) return true;
                int len = GetWindowTextLength(h);
                // Titles shorter than 2 or longer than 200 characters are skipped before reading,
                // which also keeps every read title inside the 256-character buffer.
                if (len is < 2 or > 200) return true;
                sb.Clear();
                Native.GetWindowText(h, sb, sb.Capacity);
                var title = sb.ToString();
                // A cheap check for '%' before the regex, since most titles have none.
                if (title.IndexOf('%') < 0) return true;
                var m = Percent().Match(title);
                if (!m.Success) return true;
                // Exactly one group matches: group 1 for a percent near the start, group 2 for one
                // at the end. Only the whole part is kept, so "42,7%" gives 42.
                int p = int.Parse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                if (p > 100) return true;                       // больше ста — не прогресс
                Native.GetWindowThreadProcessId(h, out var pid);
                if (pid == _self) return true;                       // свои окна не считаем
                var app = AppName(pid);
                // An empty name means the process could not be opened, and such windows are
                // dropped.
                if (app.Length == 0 || Skip.Any(s => app.Contains(s, StringComparison.OrdinalIgnoreCase))) return true;
                found[h] = (app, p);
                return true;
            }, 0);
            // The cache is cleared only after a full pass, so names stay valid during one
            // enumeration.
            if (_names.Count > 200) _names.Clear();
        return found;
    }

    // По снимку окон обновляет работы, Current и Finished.
    public void Apply(Dictionary<nint, (string App, int Percent)> found)
    {
        var now = DateTime.Now;

        // Окно пропало, последний процент — от 90, он менялся и работа шла дольше 4 секунд: работа кончилась.
        foreach (var gone in _jobs.Keys.Where(k => !found.ContainsKey(k)).ToList())
        {
            var j = _jobs[gone];
            _jobs.Remove(gone);
            // Example: a job first seen at 12%, last seen at 95%, gone 10 seconds later, fires
            // Finished. One that stayed at 95% the whole time, or vanished within 4 seconds, does
            // not.
            if (j.Percent >= 90 && j.Percent != j.First && now - j.Since > TimeSpan.FromSeconds(4))
                Finished?.Invoke(j.App);
        }

        // An existing job keeps its App, Since and First; only Percent is updated.
        foreach (var (h, (app, pct)) in found)
            _jobs[h] = _jobs.TryGetValue(h, out var j) ? j with { Percent = pct } : new Job(h, app, pct, now, pct);

        // The newest job whose percent has moved wins. A window that is found but never changes
        // stays hidden.
        Current = _jobs.Values.Where(j => j.Percent != j.First).OrderByDescending(j => j.Since).FirstOrDefault();
    }

    // Имя процесса по pid, с кэшем. Процесс, который не открыть, даёт пустое имя.
    private string AppName(uint pid)
    {
        if (_names.TryGetValue(pid, out var cached)) return cached;
        try { using var p = Process.GetProcessById((int)pid); cached = p.ProcessName; }
        catch { cached = ""; }
        // Failures are cached as "" too, so a process that cannot be opened is not retried until
        // the cache is cleared.
        return _names[pid] = cached;
    }

    private delegate bool EnumProc(nint h, nint l);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, nint l);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint h);
    // «42%», «42% готово», «Запись видео 88%»: процент в начале заголовка (после не более 24 нецифр) или в самом конце.
    [GeneratedRegex(@"^\s*\D{0,24}?(\d{1,3})(?:[.,]\d+)?\s?%|(\d{1,3})(?:[.,]\d+)?\s?%\s*$")]
    private static partial Regex Percent();

    // Имя программы для строки статуса: известные — по-своему, остальные — с заглавной буквы.
    public static string Friendly(string process) => process.ToLowerInvariant() switch
    {
        "explorer" => Loc.T("Файлы"),
        "7zg" or "7zfm" or "7z" => "7-Zip",
        "winrar" => "WinRAR",
        "handbrake" => "HandBrake",
        "steam" or "steamwebhelper" => "Steam",
        _ => process.Length > 0 ? char.ToUpper(process[0]) + process[1..] : process,
    };
}
