using System;
using System.Collections.Generic;
using System.Windows;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace DynamicIsland.Services;

/// <summary>Where a wallpaper image lands on one monitor, plus the maths for contrast.</summary>
public static class WallpaperLayout
{
    /// <summary>Place an image (W×H, any unit as long as rects and image agree) under the chosen
    /// fit on one monitor. ‘monitor’ is that monitor in the virtual screen's coordinate space;
    /// ‘virtualScreen’ only matters for Span. The returned rect may extend past ‘monitor’ - the
    /// caller crops.</summary>
    public static Rect Place(WallpaperFit fit, Size image, Rect monitor, Rect virtualScreen)
    {
        // A zero or negative image size would divide by zero below, so the image is simply
        // stretched over the monitor instead.
        if (image.Width <= 0 || image.Height <= 0) return monitor;
        // Span sizes the image against the whole virtual screen, so each monitor gets its own
        // slice of one shared placement.
        var area = fit == WallpaperFit.Span ? virtualScreen : monitor;
        return fit switch
        {
            WallpaperFit.Stretch => area,
            WallpaperFit.Fit =>
                Centered(area, image.Width * Math.Min(area.Width / image.Width, area.Height / image.Height),
                               image.Height * Math.Min(area.Width / image.Width, area.Height / image.Height)),
            WallpaperFit.Center => Centered(area, image.Width, image.Height),
            WallpaperFit.Tile => new Rect(area.X, area.Y, image.Width, image.Height),
            _ => // Fill and Span
                 Centered(area, image.Width * Math.Max(area.Width / image.Width, area.Height / image.Height),
                                image.Height * Math.Max(area.Width / image.Width, area.Height / image.Height)),
        };
    }

    static Rect Centered(Rect area, double w, double h)
        => new(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);

    /// <summary>Same placement expressed relative to one monitor's top-left corner, scaled.</summary>
    public static Rect Crop(Rect screenPx, Rect monitorPx, double scale)
        => new((screenPx.X - monitorPx.X) * scale, (screenPx.Y - monitorPx.Y) * scale,
               screenPx.Width * scale, screenPx.Height * scale);

    /// <summary>Which monitor a window belongs to: the one holding its centre.</summary>
    public static int MonitorAt(IReadOnlyList<Rect> monitors, Rect r)
    {
        var c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        for (int i = 0; i < monitors.Count; i++) if (monitors[i].Contains(c)) return i;
        // Window half off-screen: nearest monitor to its centre.
        int best = 0; double bd = double.MaxValue;
        for (int i = 0; i < monitors.Count; i++)
        {
            var m = monitors[i];
            // This is the per-axis gap from the centre to the rectangle, zero while the centre is
            // within that axis's span.
            double dx = Math.Max(0, Math.Max(m.Left - c.X, c.X - m.Right));
            double dy = Math.Max(0, Math.Max(m.Top - c.Y, c.Y - m.Bottom));
            if (dx * dx + dy * dy < bd) { bd = dx * dx + dy * dy; best = i; }
        }
        // An empty list also returns 0.
        return best;
    }

    /// <summary>WCAG relative luminance of a colour.</summary>
    public static double Luminance(System.Windows.Media.Color c)
    {
        double Lin(byte v) { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    /// <summary>
    /// The argument order does not matter. The result runs from 1 to 21.
    /// </summary>
    public static double Contrast(double l1, double l2)
        => (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);

    /// <summary>Smallest overlay (0..1) that keeps text readable over a background of
    /// luminance ‘bg’, never below ‘min’ and capped at 0.85.</summary>
    public static double ScrimFor(double bg, bool lightText, double min = 0)
    {
        // White text over this luminance gives (1 + 0.05) / (0.18333 + 0.05) = 4.5:1. A black
        // overlay of alpha a scales the luminance by (1 - a), which gives a = 1 - Target / bg.
        const double Target = 0.18333333333333335; // 0.18333
        if (lightText) return Math.Clamp(bg <= Target ? min : Math.Max(min, 1 - Target / bg), 0, 0.85);
        const double DarkTarget = 0.22449999999999998; // 0.22449
        // A white overlay of alpha a lifts the luminance to bg + a(1 - bg). Solving that for
        // DarkTarget gives this alpha. bg never equals 1 here, because that case returns min.
        return Math.Clamp(bg >= DarkTarget ? min : Math.Max(min, (DarkTarget - bg) / (1 - bg)), 0, 0.85);
    }
}
