using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using static DynamicIsland.Native;

namespace DynamicIsland.Services;

/// <summary>
/// Reads the screen's pictures for the glass.
///
/// The Magnification API sets up an invisible window that MIRRORS a patch of the desktop
/// (leaving out one excluded window) and hands every frame to a callback, which copies it
/// into a buffer; that buffer is then averaged down to the size asked for.
///
/// It NEEDS A MESSAGE LOOP — so it runs on its own dedicated STA thread, and everything
/// else asks that thread.
/// </summary>
public static class MagCapture
{
    private const int WsExLayered = 0x00080000;
    private const int WsPopup = unchecked((int)0x80000000);
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int MwFilterModeExclude = 0;

    /// <summary>The thread LOOP — volatile because every thread reads it.</summary>
    private static volatile Dispatcher? _thread;

    /// <summary>Volatile for the same reason.</summary>
    private static volatile bool _failed;

    private static IntPtr _host, _mag, _excluded;
    private static int _magW, _magH;
    private static bool _initialized;
    private static byte[]? _full;
    private static int _fullW, _fullH, _fullStride;
    private static int _wantW, _wantH;
    private static bool _got;
    private static readonly MagScalingCallback Callback = OnImage;
    private static readonly object StartLock = new();

    /// <summary>
    /// What the last try showed: -1 unknown (nothing tried yet), 0 it failed, 1 it worked.
    /// </summary>
    private static volatile int _works = -1;

    private static string _lastProblem = "";

    /// <summary>
    /// Whether a marker file guards against the Magnification API crashing the app:
    /// a run that dies inside it switches the magnifier off for the next runs.
    /// </summary>
    public static bool UseGuard { get; set; } = true;

    private static string GuardDir => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DynamicIsland");
    private static string PendingFile => System.IO.Path.Combine(GuardDir, "magnifier.pending");
    private static string DisabledFile => System.IO.Path.Combine(GuardDir, "magnifier.disabled");
    private static bool _guardChecked;

    /// <summary>
    /// True when the last run died INSIDE it: the pending flag, written before the FIRST
    /// TOUCH and taken back down after enough good pictures, was still there.
    /// </summary>
    public static bool CrashedBefore { get; private set; }

    /// <summary>
    /// Checked once per run. A pending file left from an earlier run means that run never reached
    /// MarkClean, so it is turned into the lasting disabled file before this run writes its own
    /// pending file.
    /// </summary>
    private static bool GuardAllows()
    {
        // Once checked, or with the guard off, only the failure flag decides.
        if (_guardChecked || !UseGuard) return !_failed;
        _guardChecked = true;
        try
        {
            if (File.Exists(PendingFile))
            {
                File.WriteAllText(DisabledFile,
                    "Teldelia Music died inside the Magnification API; the glass uses no magnifier until this file is gone.");
                File.Delete(PendingFile);
                Log.Write("glass (magnifier): the last run died inside it — switched off");
            }
            if (File.Exists(DisabledFile))
            {
                CrashedBefore = true;
                _failed = true;
                _works = 0;
                return false;
            }
            // The pending file is written before the first magnifier call, so a crash inside the
            // API leaves it behind for the next start to find.
            Directory.CreateDirectory(GuardDir);
            File.WriteAllText(PendingFile, DateTime.UtcNow.ToString("o"));
        }
        catch (Exception ex) { Log.Write("glass (magnifier): guard: " + ex.Message); }
        return true;
    }

    /// <summary>
    /// The Magnification API worked safely: removes the run's pending flag.
    /// Without the guard nothing was written, so there is nothing to remove.
    /// </summary>
    public static void MarkClean()
    {
        if (!UseGuard) return;
        try { File.Delete(PendingFile); }
        catch (Exception ex) { Log.Write("glass (magnifier): guard: " + ex.Message); }
    }

    /// <summary>"Try the glass's magnifier again": removes the warning and both flags.</summary>
    public static void TryAgain()
    {
        try { File.Delete(DisabledFile); }
        catch (Exception ex) { Log.Write("glass (magnifier): guard: " + ex.Message); }
        CrashedBefore = false;
        // Clearing _guardChecked makes the next capture write a new pending file, so a fresh crash
        // is caught again.
        _guardChecked = false;
        _failed = false;
        _works = -1;
        _lastProblem = "";
        // The good pictures are counted again, so the new pending file is removed like the first.
        _goodGrabs = 0;
    }

    /// <summary>The size of the last picture the magnifier delivered.</summary>
    public static (int Width, int Height) LastSize => (_fullW, _fullH);

    /// <summary>
    /// Whether the last try worked (null until something was tried — see <see cref="_works"/>).
    /// </summary>
    public static bool? Works => _works < 0 ? null : _works == 1;

    /// <summary>Captures a screen region at w × h. Runs on its own thread; never throws.</summary>
    public static Task<byte[]?> CaptureAsync(nint exclude, Rectangle r, int w, int h, byte[]? buffer)
    {
        // GuardAllows comes last, so invalid sizes never write the pending file.
        if (_failed || w < 1 || h < 1 || r.Width < 1 || r.Height < 1 || !GuardAllows())
            return Task.FromResult<byte[]?>(null);
        var thread = Thread();
        if (thread is null) return Task.FromResult<byte[]?>(null);
        return thread.InvokeAsync(() => CaptureHere(exclude, r, w, h, buffer)).Task;
    }

    /// <summary>
    /// Captures without async, for code that cannot await. Waits up to two seconds for the
    /// capture thread; gives null when it takes longer.
    /// </summary>
    public static byte[]? Capture(nint exclude, Rectangle r, int w, int h, byte[]? buffer)
    {
        var task = CaptureAsync(exclude, r, w, h, buffer);
        // After a timeout the capture still finishes on its thread, and its result is simply
        // dropped.
        return task.Wait(2000) ? task.Result : null;
    }

    private static Dispatcher? Thread()
    {
        if (_thread is not null) return _thread;
        lock (StartLock)
        {
            if (_thread is not null) return _thread;
            // The starter blocks until the new thread has published its Dispatcher, so the value
            // returned is never null once the thread is running.
            using var ready = new ManualResetEventSlim();
            var t = new System.Threading.Thread(() =>
            {
                // Dispatcher.CurrentDispatcher creates this thread's dispatcher, which runs the
                // message loop the magnifier window needs.
                _thread = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            })
            { IsBackground = true, Name = "Teldelia Music glass" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
            return _thread;
        }
    }

    private static void Fail(string why)
    {
        _failed = true;
        _works = 0;
        // The same reason is logged only once in a row.
        if (why != _lastProblem) { _lastProblem = why; Log.Write("glass (magnifier): " + why); }
    }

    private static bool OnImage(nint hwnd, nint src, MAGIMAGEHEADER srcHeader, nint dst,
        MAGIMAGEHEADER dstHeader, RECT unclipped, RECT clipped, nint dirty)
    {
        try
        {
            // Clamped to the requested region because the magnifier window is sized with spare
            // room and can hand over a larger frame.
            int w = Math.Min((int)srcHeader.Width, _wantW), ht = Math.Min((int)srcHeader.Height, _wantH);
            int rowBytes = w * 4;
            if (w < 1 || ht < 1) return true;
            // The buffer is reused and only grows, so a smaller region keeps the older, larger
            // array and _fullStride gives the true row length.
            if (_full is null || _full.Length < rowBytes * ht) _full = new byte[rowBytes * ht];
            // Only the Width/Height asked for is copied, row by row along the header's
            // STRIDE — the magnifier window may be larger than the region.
            for (int y = 0; y < ht; y++)
                Marshal.Copy(src + (int)srcHeader.Offset + y * (int)srcHeader.Stride, _full, y * rowBytes, rowBytes);
            _fullW = w;
            _fullH = ht;
            _fullStride = rowBytes;
            _got = true;
        }
        catch (Exception ex)
        {
            // Errors are logged only when the message changes, so a repeating per-frame fault does
            // not flood the log; capture itself is not marked failed here.
            if (_lastProblem != ex.Message) { _lastProblem = ex.Message; Log.Write("glass (magnifier): picture: " + ex.Message); }
        }
        // Returning true every time keeps the magnifier calling back.
        return true;
    }

    /// <summary>THIS THREAD ONLY.</summary>
    private static bool Ensure(nint exclude, int w, int h)
    {
        // Grows to a quarter more than needed, rounded up to a multiple of 64, and never shrinks:
        // a 1000-pixel region gives (1250+63)/64*64 = 1280, so widths up to 1280 reuse the same
        // window.
        static int Room(int need, int was) =>
            Math.Max(was, ((need * 5 / 4) + 63) / 64 * 64); // 25% spare AND a 64 multiple — so a growing region does NOT RECREATE the window again and again
        if (!_initialized)
        {
            if (!MagInitialize()) { Fail("MagInitialize failed"); return false; }
            _initialized = true;
        }
        // The handle may outlive its window — check that it still exists.
        if (_mag != IntPtr.Zero && !IsWindow(_mag)) _mag = _host = IntPtr.Zero;
        if (_mag == IntPtr.Zero || w > _magW || h > _magH)
        {
            // Destroying the host also destroys its magnifier child; the exclusion is reset so the
            // filter list is set on the new window.
            if (_host != IntPtr.Zero) DestroyWindow(_host);
            _mag = _host = _excluded = IntPtr.Zero;
            _magW = Room(w, _magW);
            _magH = Room(h, _magH);
            var hinst = GetModuleHandle(null);
            _host = CreateWindowEx(WsExLayered, "Static", "TeldeliaGlassHost",
                WsPopup, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, hinst, IntPtr.Zero);
            if (_host == IntPtr.Zero) { Fail("no host window (" + Marshal.GetLastWin32Error() + ")"); return false; }
            _mag = CreateWindowEx(0, "Magnifier", "TeldeliaGlass",
                WsChild | WsVisible, 0, 0, _magW, _magH, _host, IntPtr.Zero, hinst, IntPtr.Zero);
            if (_mag == IntPtr.Zero) { Fail("no magnifier window (" + Marshal.GetLastWin32Error() + ")"); return false; }
            if (!MagSetImageScalingCallback(_mag, Callback)) { Fail("MagSetImageScalingCallback failed"); return false; }
            Log.Write($"glass (magnifier): window {_magW}x{_magH}");
        }
        if (_excluded != exclude)
        {
            // Only one window is ever excluded, and the filter is set again only when that handle
            // changes.
            if (!MagSetWindowFilterList(_mag, MwFilterModeExclude, 1, [exclude]))
            { Fail("MagSetWindowFilterList failed"); return false; }
            _excluded = exclude;
        }
        return true;
    }

    // Good pictures in a row after which the run counts as safe and the pending flag is removed.
    private const int GoodGrabsToTrust = 20;
    private static int _goodGrabs;

    /// <summary>Picture of the region, then averaged down to w × h.</summary>
    private static byte[]? CaptureHere(nint exclude, Rectangle r, int w, int h, byte[]? buffer)
    {
        if (_failed) return null;
        try
        {
            // Regions larger than the whole virtual screen are refused.
            var screen = SystemInformation.VirtualScreen;
            // The 640×480 floor keeps small or odd screen setups from refusing ordinary regions.
            if (r.Width > Math.Max(screen.Width, 640) || r.Height > Math.Max(screen.Height, 480)) return null;
            if (!Ensure(exclude, r.Width, r.Height)) return null;
            _got = false;
            _wantW = r.Width;
            _wantH = r.Height;
            if (!MagSetWindowSource(_mag,
                    new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom }))
            { Fail("MagSetWindowSource failed"); return null; }
            // MagSetWindowSource delivers the frame through OnImage on this same thread before it
            // returns, so _got still being false here means the callback never fired for this
            // region.
            if (!_got || _full is null) { Fail("this Windows gives no picture"); return null; }
            _works = 1;
            // Only the twentieth good picture since the start or TryAgain removes the pending file;
            // later ones never touch it again, and a failure before that leaves it in place.
            if (++_goodGrabs == GoodGrabsToTrust) MarkClean();
            if (buffer is null || buffer.Length != w * h * 4) buffer = new byte[w * h * 4];
            // Each of the result's pixels averages the block of picture pixels it covers.
            int fw = _fullW, fh = _fullH;
            double sx = (double)fw / w, sy = (double)fh / h;
            for (int y = 0; y < h; y++)
            {
                // y1 is at least y0 + 1, so every block holds a pixel and n is never zero, even
                // when the target is larger than the picture; with fh = 10 and h = 4, row 1 covers
                // source rows 2 to 4.
                int y0 = Math.Min(fh - 1, (int)(y * sy)), y1 = Math.Max(y0 + 1, Math.Min(fh, (int)((y + 1) * sy)));
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Min(fw - 1, (int)(x * sx)), x1 = Math.Max(x0 + 1, Math.Min(fw, (int)((x + 1) * sx)));
                    int b = 0, g = 0, rr = 0, n = 0;
                    for (int py = y0; py < y1; py++)
                    {
                        int rowp = py * _fullStride;
                        // Channels are B, G, R in that order; the sums are ints, which is ample
                        // for any block allowed by the virtual-screen limit.
                        for (int px = x0; px < x1; px++) { int o = rowp + px * 4; b += _full[o]; g += _full[o + 1]; rr += _full[o + 2]; n++; }
                    }
                    int d = (y * w + x) * 4;
                    // Alpha is always opaque, since the mirrored desktop carries no useful
                    // transparency.
                    buffer[d] = (byte)(b / n); buffer[d + 1] = (byte)(g / n); buffer[d + 2] = (byte)(rr / n); buffer[d + 3] = 255;
                }
            }
            return buffer;
        }
        catch (Exception ex)
        {
            Fail(ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }
}
