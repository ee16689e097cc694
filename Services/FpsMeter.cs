using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using System.Diagnostics;
using System.IO;

namespace DynamicIsland.Services;

/// <summary>
/// Frames a process rendered recently, from the DXGI and D3D9 present events.
/// </summary>
public sealed class FpsMeter : IDisposable
{
    static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    static readonly Guid D3D9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");

    // These present frames too, but are not games.
    public static readonly string[] NotGames = {
        "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "yandex",
        "browser", "explorer", "DynamicIsland"
    };

    readonly string _sessionName;
    TraceEventSession? _session;
    readonly Dictionary<int, Queue<DateTime>> _presents = new();
    readonly object _lock = new();

    public FpsMeter(string sessionName = "TeldeliaFps") => _sessionName = sessionName;

    public bool Running => _session != null;
    public bool AccessDenied { get; private set; }

    public bool Start()
    {
        // Calling Start again while a session is open leaves it as it is.
        if (_session != null) return true;
        try
        {
            var session = new TraceEventSession(_sessionName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true
            };
            session.EnableProvider(Dxgi, TraceEventLevel.Informational, ulong.MaxValue);
            session.EnableProvider(D3D9, TraceEventLevel.Informational, ulong.MaxValue);
            // Handlers are attached before Process starts on its own thread, so no early events
            // are missed.
            session.Source.AllEvents += OnEvent;
            _session = session;
            AccessDenied = false;
            new Thread(() =>
            {
                try { session.Source.Process(); }
                catch (Exception ex)
                {
                    // Process() also unblocks when we dispose it ourselves.
                    if (_session == session)
                    {
                        Log.Write($"fps: {ex.Message}");
                        // Clearing the field makes Running false so a later Start can open a new
                        // session instead of returning true for a dead one.
                        _session = null;
                        try { session.Dispose(); } catch { }
                    }
                }
            })
            { IsBackground = true, Name = "FPS" }.Start();
            return true;
        }
        catch (UnauthorizedAccessException) { AccessDenied = true; }
        catch (Exception ex)
        {
            Log.Write($"fps start: {ex.Message}");
            // ERROR_ACCESS_DENIED comes back as its HRESULT when the trace
            // session is refused, not as UnauthorizedAccessException.
            AccessDenied = ex.HResult == unchecked((int)0x80070005);
        }
        // Reached only on failure, so Running stays false and the caller can check AccessDenied to
        // decide whether to try the helper.
        _session = null;
        return false;
    }

    public void Stop()
    {
        var s = _session;
        _session = null;
        try { s?.Dispose(); } catch { }
        // Counts are cleared so a later Start does not report frames from before the stop.
        lock (_lock) _presents.Clear();
    }

    void OnEvent(TraceEvent e)
    {
        bool present = e.ProviderGuid == Dxgi && ((int)e.ID is 42 or 55)
                    || e.ProviderGuid == D3D9 && (int)e.ID == 1;
        if (!present) return;
        var t = e.TimeStamp;
        lock (_lock)
        {
            if (!_presents.TryGetValue(e.ProcessID, out var q))
                _presents[e.ProcessID] = q = new Queue<DateTime>();
            q.Enqueue(t);
            // Only the last second is needed.
            while (q.Count > 0 && (t - q.Peek()).TotalSeconds > 1) q.Dequeue();
        }
    }

    /// <summary>Frames the process rendered in the last second.</summary>
    public int? FpsOf(int pid)
    {
        lock (_lock)
        {
            if (!_presents.TryGetValue(pid, out var q) || q.Count == 0) return null;
            var newest = q.Last();
            // A queue is only trimmed when a new frame arrives, so a process that stopped
            // presenting keeps its last second forever; after three seconds of silence it counts
            // as not rendering.
            if ((DateTime.Now - newest).TotalSeconds > 3) return null;
            // Counted against the newest frame rather than now, so a process that paused briefly
            // still reports its last full second, e.g. 60 frames within one second of the newest
            // gives 60.
            return q.Count(t => (newest - t).TotalSeconds <= 1);
        }
    }

    /// <summary>
    /// Which processes the home screen counts as a game at all.
    /// </summary>
    public static bool CountsAsGame(string? processName, string? path, bool onlyListed,
        IEnumerable<string> listed)
    {
        // Name matching ignores case and needs the whole process name, without extension, to equal
        // an entry.
        if (NotGames.Contains(processName, StringComparer.OrdinalIgnoreCase)) return false;
        return !onlyListed || AppList.Contains(listed, processName, path ?? "");
    }

    // ------------------------------------------------------------------
    // Reading it from a process that is allowed to run it
    //
    // The session is started by an elevated helper process, and Teldelia
    // Music only reads a counter file back.
    // ------------------------------------------------------------------

    public static string HelperFile =>
        Path.Combine(Path.GetDirectoryName(ClaudeBridge.TokenPath)!, "fps-helper.json");

    /// <summary>
    /// The started half. It adds the user to the group first, then writes
    /// the counts to the helper file until the parent process exits.
    /// </summary>
    public static void RunHelper(int parentPid)
    {
        Log.Write($"fps helper: started for {parentPid}");
        // Group membership only takes effect at the next sign-in, so this session still relies on
        // the helper; a failure here does not stop it.
        try { AddToGroup(); }
        catch (Exception ex) { Log.Write($"fps helper: group: {ex.Message}"); }

        // A separate session name keeps the helper from clashing with a session the parent may
        // hold under the default name.
        using var meter = new FpsMeter("TeldeliaFpsHelper");
        if (!meter.Start())
        {
            Log.Write($"fps helper: no access (denied={meter.AccessDenied})");
            return;
        }

        Process? parent;
        try { parent = Process.GetProcessById(parentPid); }
        catch { Log.Write("fps helper: Teldelia Music is gone"); return; }

        Directory.CreateDirectory(Path.GetDirectoryName(HelperFile)!);
        // The loop ends with the parent, so the helper does not outlive the program that started
        // it.
        while (!parent.HasExited)
        {
            try
            {
                var json = System.Text.Json.JsonSerializer.Serialize(
                    meter.All().ToDictionary(k => k.Key.ToString(), k => k.Value));
                // A link left there by another user would redirect this write
                // as an administrator, so refuse rather than follow it.
                var tmp = HelperFile + ".tmp";
                // Checked every pass, since the directory or files can be replaced between writes.
                if (IsLink(tmp) || IsLink(HelperFile) || IsLink(Path.GetDirectoryName(HelperFile)))
                {
                    Log.Write("fps helper: a link in the way, stopping");
                    return;
                }
                // Written to a temporary file and then moved over, so a reader never sees a
                // half-written file.
                File.WriteAllText(tmp, json);
                File.Move(tmp, HelperFile, true);
            }
            catch { }
            Thread.Sleep(500);
        }
        // Removing the file makes HelperAlive and FromHelper report nothing at once instead of
        // waiting out the three-second limit.
        try { File.Delete(HelperFile); }
        catch { }
    }

    static bool IsLink(string path)
    {
        try
        {
            return (File.Exists(path) || Directory.Exists(path))
                && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch
        {
            // A path whose attributes cannot be read is treated as a link, which stops the helper
            // rather than writing blind.
            return true;
        }
    }

    /// <summary>Frames from the helper, or null when it is not there or stopped writing.</summary>
    public static int? FromHelper(int pid)
    {
        try
        {
            var fi = new FileInfo(HelperFile);
            // The helper writes every 500 ms, so a file older than three seconds means it has
            // stopped; stale counts are not returned.
            if (!fi.Exists || (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds > 3) return null;
            var d = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(HelperFile));
            // Keys are process ids as strings because the helper serialises them that way.
            return d != null && d.TryGetValue(pid.ToString(), out var v) ? v : null;
        }
        catch { return null; }
    }

    public static bool HelperAlive()
    {
        try
        {
            var fi = new FileInfo(HelperFile);
            return fi.Exists && (DateTime.UtcNow - fi.LastWriteTimeUtc).TotalSeconds <= 3;
        }
        catch { return false; }
    }

    public static bool StartHelper()
    {
        try
        {
            // The helper is this same executable started again with a flag and this process's id,
            // so it knows whom to watch.
            var psi = new ProcessStartInfo(Environment.ProcessPath!, $"--fps-helper {Environment.ProcessId}")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var p = Process.Start(psi);
            // A refused elevation prompt surfaces as an exception, which returns false.
            return p != null;
        }
        catch { return false; }
    }

    // The built-in Windows PowerShell, not whichever one is on PATH.
    static string SystemPowerShell =>
        Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    static void AddToGroup()
    {
        // The group by SID, the member as domain and user.
        var me = $"{Environment.UserDomainName}\\{Environment.UserName}";
        const string performanceLogUsers = "S-1-5-32-559";
        var script =
            $"Add-LocalGroupMember -SID '{performanceLogUsers}' -Member '{me.Replace("'", "''")}' -ErrorAction SilentlyContinue";
        var psi = new ProcessStartInfo(SystemPowerShell,
            $"-NoProfile -WindowStyle Hidden -Command \"{script}\"")
        { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi);
        if (p == null) return;
        // Waits at most 30 seconds so a hung shell cannot block the helper from starting the
        // meter.
        p.WaitForExit(30000);
    }

    public static bool GrantAccess()
    {
        try
        {
            // The user running this rather than the account that is elevating,
            // which in a split-admin setup is a different one.
            var me = $"{Environment.UserDomainName}\\{Environment.UserName}";
            const string performanceLogUsers = "S-1-5-32-559";
            var script =
                $"Add-LocalGroupMember -SID '{performanceLogUsers}' -Member '{me.Replace("'", "''")}' -ErrorAction SilentlyContinue";
            var psi = new ProcessStartInfo(SystemPowerShell,
                $"-NoProfile -WindowStyle Hidden -Command \"{script}\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            p?.WaitForExit(30000);
            // ExitCode is read without checking that the wait finished, and null when no process
            // started, which yields false.
            return p?.ExitCode == 0;
        }
        catch { return false; }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Every process seen presenting frames, with what it rendered in the last
    /// second.</summary>
    public Dictionary<int, int> All()
    {
        List<int> pids;
        // Ids are copied under the lock, and FpsOf takes the lock again for each one, so the event
        // thread is never blocked for the whole pass.
        lock (_lock) pids = new(_presents.Keys);
        var r = new Dictionary<int, int>();
        foreach (var pid in pids)
        {
            if (FpsOf(pid) is int v) r[pid] = v;
        }
        return r;
    }
}
