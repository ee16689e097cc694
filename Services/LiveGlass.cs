/*
 * Gives WPF windows a live blurred-glass look and a rounded shape through DWM, user32 and GDI
 * calls, and sets or checks a window's owner against the desktop's Progman window. Prepare clears
 * the composition background and extends the frame over the client area, and Blur then asks the
 * compositor for blur-behind on the handle. Round, Shape and Popup clip the window to a rounded
 * region in device pixels so the blur stops at the corners. Popup does the clip and then the blur
 * in one call.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace DynamicIsland.Services;

// Blur behind straight from the compositor through
// SetWindowCompositionAttribute (ACCENT_ENABLE_BLURBEHIND) instead of
// a system backdrop material.
public static class LiveGlass
{
    /// <summary>
    /// The layout is sequential so it matches the native accent record that Blur copies into
    /// unmanaged memory; only State is ever set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public int State;
        public int Flags;
        public uint Gradient;
        public int Animation;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionData
    {
        public int Attribute;
        public nint Data;
        public int Size;
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(nint h, ref WindowCompositionData d);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint h, ref MARGINS m);

    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS { public int L, R, T, B; }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint h, int attr, ref int value, int size);

    [DllImport("gdi32.dll")]
    private static extern nint CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint h, nint rgn, bool redraw);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtr(nint h, int i, nint v);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint h, uint cmd);

    /// <summary>
    /// _noDesktopLogged limits the missing-Progman message to once per process.
    /// </summary>
    private static bool _logged;
    private static bool _noDesktopLogged;

    /// <summary>
    /// The native handle must already exist, because WindowInteropHelper reports zero before then.
    /// The DWM return codes are discarded, and the catches swallow only exceptions thrown by the
    /// calls themselves.
    /// </summary>
    public static void Prepare(Window w, bool roundCorners = false)
    {
        var h = new WindowInteropHelper(w).Handle;
        // Transparent composition background with the frame extended over the
        // whole client area, so the blur behind the window shows through.
        if (HwndSource.FromHwnd(h) is { } src && src.CompositionTarget is { } ct)
            ct.BackgroundColor = Colors.Transparent;
        var m = new MARGINS { L = -1, R = -1, T = -1, B = -1 };
        try { DwmExtendFrameIntoClientArea(h, ref m); } catch { }

        var corners = roundCorners ? 2 : 1; // rounded / do-not-round
        var borderColor = -2;               // no border colour
        try
        {
            DwmSetWindowAttribute(h, 33, ref corners, 4);
            DwmSetWindowAttribute(h, 34, ref borderColor, 4);
        }
        catch { }
    }

    public static void Blur(nint h, bool on)
    {
        var ap = new AccentPolicy { State = on ? 3 : 0 }; // 3 = ACCENT_ENABLE_BLURBEHIND
        int size = Marshal.SizeOf(ap);
        // The native record holds a pointer, so the struct is first copied into unmanaged memory;
        // the finally frees it even when the call throws.
        nint p = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(ap, p, false);
            var data = new WindowCompositionData { Attribute = 19, Data = p, Size = size };
            var rc = SetWindowCompositionAttribute(h, ref data);
            // rc is nonzero when the attribute was accepted, so the first call is always logged
            // and later calls only when rejected.
            if (!_logged || rc == 0)
            {
                _logged = true;
                Log.Write($"live glass: blur {(on ? "on" : "off")}, accepted={rc != 0}");
            }
        }
        catch (Exception ex)
        {
            Log.Write("live glass: " + ex.Message);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    // round the window region to the given corner radius
    public static void Round(Window w, double radius,
                             double width = double.NaN, double height = double.NaN)
    {
        var h = new WindowInteropHelper(w).Handle;
        // Size is the explicit argument, else ActualWidth once layout has run, else the declared
        // Width; height works the same way. Example at 125 % scaling: width 320 and radius 12 give
        // pw = 400 and d = round(13.5 × 2 × 1.25) = round(33.75) = 34, so the region spans (0,0)
        // to (401, ph + 1) with 34-pixel corner ellipses.
        double width0 = !double.IsNaN(width)  ? width
                      : w.ActualWidth  > 0    ? w.ActualWidth  : w.Width;
        double height0 = !double.IsNaN(height) ? height
                       : w.ActualHeight > 0    ? w.ActualHeight : w.Height;
        if (h == nint.Zero || width0 <= 0 || height0 <= 0) return;
        var dpi = VisualTreeHelper.GetDpi(w);
        int pw = (int)Math.Round(width0  * dpi.DpiScaleX);
        int ph = (int)Math.Round(height0 * dpi.DpiScaleY);
        int d = (int)Math.Round((radius + 1.5) * 2 * dpi.DpiScaleX);
        SetWindowRgn(h, CreateRoundRectRgn(0, 0, pw + 1, ph + 1, d, d), true);
    }

    // Region-clip a window to a rounded rectangle given in DIPs.
    public static void Shape(nint h, Visual root, double x, double y,
                             double width, double height, double radius)
    {
        // This is the same shape as Round, shifted to (x, y), in DIPs scaled by root's DPI, so
        // only that rounded sub-rectangle of the window stays visible.
        if (h == nint.Zero) return;
        var dpi = VisualTreeHelper.GetDpi(root);
        int left = (int)Math.Round(x * dpi.DpiScaleX);
        int top = (int)Math.Round(y * dpi.DpiScaleY);
        int pw = (int)Math.Round(width * dpi.DpiScaleX);
        int ph = (int)Math.Round(height * dpi.DpiScaleY);
        int d = (int)Math.Round((radius + 1.5) * 2 * dpi.DpiScaleX);
        SetWindowRgn(h, CreateRoundRectRgn(left, top, left + pw + 1, top + ph + 1, d, d), true);
    }

    // Round the popup window hosting this visual and give it the blur. The region
    // is clipped first so the blur never shows past the corners.
    public static void Popup(Visual root, double radius)
    {
        if (PresentationSource.FromVisual(root) is not HwndSource src ||
            src.RootVisual is not FrameworkElement fe) return;
        // It measures the HwndSource's root element, not root itself, so the region covers the
        // whole popup; a popup that is not yet laid out (size 0) gets neither region nor blur.
        var dpi = VisualTreeHelper.GetDpi(fe);
        int pw = (int)Math.Round(fe.ActualWidth  * dpi.DpiScaleX);
        int ph = (int)Math.Round(fe.ActualHeight * dpi.DpiScaleY);
        int d = (int)Math.Round((radius + 1.5) * 2 * dpi.DpiScaleX);
        if (pw <= 0 || ph <= 0) return;
        SetWindowRgn(src.Handle, CreateRoundRectRgn(0, 0, pw + 1, ph + 1, d, d), true);
        Blur(src.Handle, true);
    }

    // Make the desktop window (Progman) the owner of this window.
    public static bool OwnByDesktop(nint h)
    {
        // Progman is looked up on every call. When it is found, it is written and true is returned
        // without checking the write; false tells the caller to retry later.
        nint desktop = Native.FindWindow("Progman", null);
        if (desktop != nint.Zero)
        {
            SetWindowLongPtr(h, -8, desktop);
            return true;
        }

        if (!_noDesktopLogged)
        {
            _noDesktopLogged = true;
            Log.Write("widgets: no desktop window (Progman) yet, will try again");
        }
        return false;
    }

    public static void Disown(nint h) => SetWindowLongPtr(h, -8, nint.Zero);

    // true when the desktop window (Progman) is the current owner
    public static bool IsOwnedByDesktop(nint h)
    {
        // Compares the current owner with a fresh Progman lookup; the result is false when there
        // is no such window.
        const uint GW_OWNER = 4;
        nint desktop = Native.FindWindow("Progman", null);
        return desktop != nint.Zero && GetWindow(h, GW_OWNER) == desktop;
    }
}
