using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DynamicIsland.Services;

/// <summary>A fixed-capacity rolling window of one reading. The largest a series ever holds is at
/// startup, when it is still warming up, so it is bounded no matter how long the widget is left open.</summary>
public sealed class Series
{
    readonly double[] _values;
    int _start, _count;

    public Series(int capacity) => _values = new double[capacity];

    public int Capacity => _values.Length;
    public int Count => _count;

    public void Add(double v)
    {
        // While filling, writes go after the last item; once full, the oldest slot is overwritten
        // and the start moves on.
        if (_count < _values.Length) _values[(_start + _count++) % _values.Length] = v;
        else { _values[_start] = v; _start = (_start + 1) % _values.Length; }
    }

    /// <summary>Oldest first, which is what a mini graph draws in order.</summary>
    public double[] ToArray()
    {
        var a = new double[_count];
        for (int i = 0; i < _count; i++) a[i] = _values[(_start + i) % _values.Length];
        return a;
    }

    /// <summary>
    /// Reads 0 when empty, indistinguishable from a real zero reading.
    /// </summary>
    public double Last => _count == 0 ? 0 : _values[(_start + _count - 1) % _values.Length];
}

/// <summary>Rolling histories for the system widget's mini graphs.</summary>
public sealed class SystemHistory
{
    /// <summary>One sample a second, so a minute of history. The panel's cadence.</summary>
    public const int Samples = 60;

    public Series Cpu { get; } = new(Samples);
    public Series Gpu { get; } = new(Samples);
    public Series Ram { get; } = new(Samples);
    public Series NetDown { get; } = new(Samples);
    public Series NetUp { get; } = new(Samples);
    public Series GpuTemp { get; } = new(Samples);
}

/// <summary>When a GPU temperature is high enough to call for a warning strip.</summary>
public sealed class OverheatWatch
{
    public const double Hot = 90, Cool = 85;
    public static readonly TimeSpan Hold = TimeSpan.FromSeconds(30);

    DateTime? _hotSince;
    public bool Warning { get; private set; }

    /// <summary>Returns true on the tick the warning turns on. A single hot reading is not enough:
    /// a game's first second can spike past it and decode a couple off again.</summary>
    public bool Update(double? celsius, DateTime now)
    {
        // A missing reading clears both the warning and the timer.
        if (celsius is not double c) { _hotSince = null; Warning = false; return false; }
        // Once on, the warning stays until the reading drops below Cool, so 86–89 °C doesn't
        // flicker it off and on.
        if (Warning) { if (c < Cool) { Warning = false; _hotSince = null; } return false; }
        // Any reading under Hot resets the timer, so the 30 seconds must be continuous.
        if (c < Hot) { _hotSince = null; return false; }
        _hotSince ??= now;
        if (now - _hotSince.Value < Hold) return false;
        Warning = true;
        return true;
    }
}

/// <summary>GPU temperature via D3DKMT performance counters — the same interface hardware monitors
/// read. Works on any display driver that implements it.</summary>
public static class GpuSensor
{
    const int ADAPTERPERFDATA = 62;   // D3DKMT_QUERYSTATISTICS_ADAPTER_INFORMATION

    static bool _unsupported;

    [StructLayout(LayoutKind.Sequential)]
    struct LUID { public uint Low; public int High; }

    [StructLayout(LayoutKind.Sequential)]
    struct ADAPTERINFO { public uint hAdapter; public LUID Luid; public uint NumOfSources; public int PreciseRegions; }

    [StructLayout(LayoutKind.Sequential)]
    struct ENUMADAPTERS2 { public uint NumAdapters; public nint pAdapters; }

    [StructLayout(LayoutKind.Sequential)]
    struct QUERYADAPTERINFO { public uint hAdapter; public int Type; public nint pData; public uint DataSize; }

    // Field order matters.
    [StructLayout(LayoutKind.Sequential)]
    struct PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth, PCIEBandwidth;
        public uint FanRPM, Power, Temperature;
        public byte PowerStateOverride;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CLOSEADAPTER { public uint hAdapter; }

    [DllImport("gdi32.dll")] static extern int D3DKMTEnumAdapters2(ref ENUMADAPTERS2 e);
    [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref QUERYADAPTERINFO q);
    [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref CLOSEADAPTER c);

    /// <summary>The hottest per-adapter GPU temperature, in °C.</summary>
    public static double? Temperature()
    {
        if (_unsupported) return null;
        try
        {
            var e = new ENUMADAPTERS2();
            // The first call with no buffer only returns the adapter count; a failure or zero
            // adapters marks the sensor unsupported for good.
            if (D3DKMTEnumAdapters2(ref e) != 0 || e.NumAdapters == 0) { _unsupported = true; return null; }

            int size = Marshal.SizeOf<ADAPTERINFO>();
            nint buf = Marshal.AllocHGlobal(size * (int)e.NumAdapters);
            try
            {
                e.pAdapters = buf;
                // The second call fills the buffer; the count may have changed between calls.
                if (D3DKMTEnumAdapters2(ref e) != 0) return null;
                double? hottest = null;

            for (int i = 0; i < e.NumAdapters; i++)
            {
                var a = Marshal.PtrToStructure<ADAPTERINFO>(buf + i * size);
                var perf = new PERFDATA();
                nint pd = Marshal.AllocHGlobal(Marshal.SizeOf<PERFDATA>());
                try
                {
                    // Zeroes the unmanaged buffer before the driver writes into it.
                    Marshal.StructureToPtr(perf, pd, false);
                    var q = new QUERYADAPTERINFO
                    {
                        hAdapter = a.hAdapter,
                        Type = ADAPTERPERFDATA,
                        pData = pd,
                        DataSize = (uint)Marshal.SizeOf<PERFDATA>(),
                    };
                    // The finally still frees the buffer and closes the adapter when the query
                    // fails.
                    if (D3DKMTQueryAdapterInfo(ref q) != 0) continue;
                    perf = Marshal.PtrToStructure<PERFDATA>(pd);
                    // MSDN D3DKMT_ADAPTER_PERFDATA.Temperature: in 0.1 Centigrade (ADAPTERPERFDATA_CAP_THERMAL_CONTROL).
                    double c = perf.Temperature / 10.0;
                    // Readings outside 5–150 °C are ignored as unreported or invalid; e.g. raw 655
                    // gives 65.5 °C.
                    if (c > 5 && c < 150) hottest = Math.Max(hottest ?? 0, c);
                }
                finally
                {
                    Marshal.FreeHGlobal(pd);
                    var ca = new CLOSEADAPTER { hAdapter = a.hAdapter };
                    D3DKMTCloseAdapter(ref ca);
                }
            }
                return hottest;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception ex)
        {
            // An unsupported driver is common and worth logging once, not breaking the panel over.
            _unsupported = true;
            Log.Write("gpu temperature: " + ex.Message);
            return null;
        }
    }
}

/// <summary>Processes ranked by CPU since the last sample — the widget's "CPU VIEW" rows. The first
/// sample has no baseline and ranks nothing, so callers skip a frame rather than showing false zeroes.</summary>
public sealed class CpuTop
{
    public sealed record Entry(string Name, double Percent);

    Dictionary<int, (string Name, TimeSpan Cpu)> _last = new();
    DateTime _lastAt;

    public List<Entry> Sample(int n)
    {
        var now = DateTime.UtcNow;
        var cur = new Dictionary<int, (string, TimeSpan)>();
        foreach (var p in Process.GetProcesses())
        {
            // Processes that exit or deny access are skipped; every Process is disposed either
            // way.
            try { cur[p.Id] = (p.ProcessName, p.TotalProcessorTime); } catch { } finally { p.Dispose(); }
        }

        var result = new List<Entry>();
        // On the first call _lastAt is default, so the empty list is returned while the baseline
        // is stored.
        if (_lastAt != default) result = Top(_last, cur, (now - _lastAt).TotalSeconds, Environment.ProcessorCount, n);
        _last = cur;
        _lastAt = now;
        return result;
    }

    /// <summary>Top consumers between two samples, as a share of every core (so one pegged core on a
    /// 16-core machine reads 6%, matching Task Manager and the bar next to it).</summary>
    public static List<Entry> Top(IReadOnlyDictionary<int, (string Name, TimeSpan Cpu)> before,
        IReadOnlyDictionary<int, (string Name, TimeSpan Cpu)> after, double seconds, int cores, int n)
    {
        if (seconds <= 0 || cores <= 0) return new();
        var byName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, (name, cpu)) in after)
        {
            if (name is "Idle" or "System Idle Process") continue;
            // A PID present only in the new sample, or now under a different name, has no usable
            // baseline.
            if (!before.TryGetValue(id, out var prev) || prev.Name != name) continue;   // recycled PID
            double delta = (cpu - prev.Cpu).TotalSeconds;
            // Zero or negative deltas are dropped so idle processes don't fill the list.
            if (delta <= 0) continue;
            // Summed by name, so several instances of one program show as one row.
            byName[name] = byName.GetValueOrDefault(name) + delta;
        }
        // For example, 2 s of CPU over 1 s on 4 cores is 50%; capped at 100 against timing jitter.
        return byName.Select(kv => new Entry(kv.Key, Math.Min(100, kv.Value / seconds / cores * 100)))
            .OrderByDescending(e => e.Percent).Take(n).ToList();
    }
}
