using System.Runtime.InteropServices;

namespace DynamicIsland.Services;

/// <summary>
/// Clean desktop: the desktop icons hidden and the taskbar on auto-hide while the app runs, and
/// both put back as the user had them. Settings keeps what they were (TaskbarWasAutoHide,
/// IconsWereVisible), so a crash in between still restores them at the next exit or uninstall.
/// </summary>
public static class CleanDesktop
{
    /// <summary>
    /// On: hides the icons and auto-hides the taskbar, returning how both were before, for the
    /// caller to keep. Off: puts the taskbar's auto-hide and the icons back to the given state.
    /// </summary>
    public static (bool TaskbarWasAutoHide, bool IconsWereVisible) Apply(bool on, bool taskbarWasAutoHide, bool iconsWereVisible)
    {
        var before = (TaskbarAutoHide(), IconsVisible());
        SetTaskbarAutoHide(on || taskbarWasAutoHide);
        SetIconsVisible(!on && iconsWereVisible);
        return before;
    }

    // ── taskbar ───────────────────────────────────────────────────────────────
    const uint ABM_GETSTATE = 4, ABM_SETSTATE = 10;
    const int ABS_AUTOHIDE = 1, ABS_ALWAYSONTOP = 2;

    [StructLayout(LayoutKind.Sequential)]
    struct APPBARDATA
    {
        public uint cbSize;
        public nint hWnd;
        public uint uCallbackMessage, uEdge;
        public Native.RECT rc;
        public nint lParam;
    }

    [DllImport("shell32.dll")] static extern nint SHAppBarMessage(uint msg, ref APPBARDATA data);

    static APPBARDATA Bar() => new()
    {
        cbSize = (uint)Marshal.SizeOf<APPBARDATA>(),
        hWnd = Native.FindWindow("Shell_TrayWnd", null)
    };

    static bool TaskbarAutoHide()
    {
        var d = Bar();
        return (SHAppBarMessage(ABM_GETSTATE, ref d) & ABS_AUTOHIDE) != 0;
    }

    static void SetTaskbarAutoHide(bool on)
    {
        var d = Bar();
        d.lParam = on ? ABS_AUTOHIDE : ABS_ALWAYSONTOP;
        SHAppBarMessage(ABM_SETSTATE, ref d);
    }

    // ── desktop icons ─────────────────────────────────────────────────────────
    // Explorer's own "Show desktop icons" command; it toggles.
    const uint WM_COMMAND = 0x0111;
    const nint ToggleIcons = 0x7402;

    /// <summary>The view that holds the icons: under Progman, or under a WorkerW once the
    /// wallpaper slideshow or Task View has moved it.</summary>
    static nint DefView()
    {
        var view = Native.FindWindowEx(Native.FindWindow("Progman", null), 0, "SHELLDLL_DefView", null);
        for (nint w = 0; view == 0 && (w = Native.FindWindowEx(0, w, "WorkerW", null)) != 0;)
            view = Native.FindWindowEx(w, 0, "SHELLDLL_DefView", null);
        return view;
    }

    static bool IconsVisible()
    {
        var list = Native.FindWindowEx(DefView(), 0, "SysListView32", null);
        return list != 0 && Native.IsWindowVisible(list);
    }

    static void SetIconsVisible(bool visible)
    {
        var view = DefView();
        if (view != 0 && IconsVisible() != visible) Native.SendMessage(view, WM_COMMAND, ToggleIcons, 0);
    }
}
