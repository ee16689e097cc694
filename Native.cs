using System.Runtime.InteropServices;
using System.Text;

namespace DynamicIsland;

/// <summary>
/// The Win32 calls several parts share: window styles and z-order for the desktop widgets,
/// the foreground window for the game's frame rate, the island kept out of captures,
/// window titles for the progress watcher, the desktop and its icon view for the glass and the
/// clean desktop, the Magnification API for the glass backdrop, the keyboard state, and a
/// process's package family.
/// </summary>
public static class Native
{
    // ── windows ───────────────────────────────────────────────────────────────
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindow(string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindowEx(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint h, StringBuilder text, int max);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] public static extern int GetWindowLong(nint h, int index);
    [DllImport("user32.dll")] public static extern int SetWindowLong(nint h, int index, int value);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int ht, uint flags);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint h, uint affinity);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] public static extern bool DestroyWindow(nint h);
    [DllImport("user32.dll")] public static extern nint SendMessage(nint h, uint msg, nint w, nint l);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowEx(int exStyle, string cls, string name, int style,
        int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);

    // ── keyboard ──────────────────────────────────────────────────────────────
    public enum VK { MENU = 0x12 }
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);

    /// <summary>The high bit is set while the key is held right now.</summary>
    public static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    // ── packages ──────────────────────────────────────────────────────────────
    private const uint ProcessQueryLimited = 0x1000;
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetPackageFamilyName(nint process, ref uint length, StringBuilder? name);

    /// <summary>The package family of a Store app's process ("Microsoft.ZuneMusic_8wekyb3d8bbwe"),
    /// or null for a plain desktop program or a process that cannot be opened.</summary>
    public static string? PackageFamilyOf(int pid)
    {
        var h = OpenProcess(ProcessQueryLimited, false, pid);
        if (h == 0) return null;
        try
        {
            uint len = 0;
            // The first call only asks for the length; an unpackaged process answers
            // APPMODEL_ERROR_NO_PACKAGE instead of ERROR_INSUFFICIENT_BUFFER (122).
            if (GetPackageFamilyName(h, ref len, null) != 122 || len == 0) return null;
            var sb = new StringBuilder((int)len);
            return GetPackageFamilyName(h, ref len, sb) == 0 ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    // ── Magnification API (MagCapture) ────────────────────────────────────────
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MAGIMAGEHEADER
    {
        public uint Width, Height;
        public Guid Format;
        public uint Stride, Offset;
        public nuint Size;
    }

    public delegate bool MagScalingCallback(nint hwnd, nint src, MAGIMAGEHEADER srcHeader, nint dst,
        MAGIMAGEHEADER dstHeader, RECT unclipped, RECT clipped, nint dirty);

    [DllImport("magnification.dll")] public static extern bool MagInitialize();
    [DllImport("magnification.dll")] public static extern bool MagSetImageScalingCallback(nint h, MagScalingCallback cb);
    [DllImport("magnification.dll")] public static extern bool MagSetWindowFilterList(nint h, int mode, int count, nint[] list);
    [DllImport("magnification.dll")] public static extern bool MagSetWindowSource(nint h, RECT source);
}
