using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DynamicIsland.Views;

/// <summary>The brand identity: a squircle app icon with a friendly face.
/// Drawn with DrawingContext so it scales crisp on any DPI.</summary>
public static class BrandArt
{
    public static readonly Color Ink = Color.FromRgb(6, 6, 9);
    public static readonly Color Accent = Color.FromRgb(255, 122, 69);
    public static readonly Color Orange = Color.FromRgb(255, 138, 91);
    public static readonly Color Pink = Color.FromRgb(240, 78, 152);
    public static readonly Color Violet = Color.FromRgb(109, 59, 245);
    public static readonly Color Deep = Color.FromRgb(23, 18, 61);

    static Geometry Squircle(Rect r)
    {
        double rad = r.Width * 0.5, exp = 5.0; // superellipse ≈ iOS squircle
        var sg = new StreamGeometry();
        using (var g = sg.Open())
        {
            const int steps = 160;
            // Uses <= steps so the last point repeats the first. The figure is also closed.
            for (int i = 0; i <= steps; i++)
            {
                double a = i / (double)steps * Math.PI * 2;
                double cos = Math.Cos(a), sin = Math.Sin(a);
                // The superellipse |x|^n + |y|^n = 1 with n = 5. Raising cos and sin to 2/n pushes
                // the points toward the corners while Sign keeps the quadrant.
                double x = Math.Sign(cos) * Math.Pow(Math.Abs(cos), 2 / exp) * rad;
                double y = Math.Sign(sin) * Math.Pow(Math.Abs(sin), 2 / exp) * rad;
                // Shape is computed on a circle of radius Width/2, and y is rescaled by
                // Height/Width so non-square rects stretch into an ellipse-like squircle.
                var P = new Point(r.X + rad + x, r.Y + r.Height / 2 + y * r.Height / r.Width);
                if (i == 0) g.BeginFigure(P, true, true);
                else g.LineTo(P, true, true);
            }
        }
        sg.Freeze();
        return sg;
    }

    static ImageSource? _cachedIcon;

    /// <summary>Draws the app icon. When the bundled icon (Assets/icon.ico)
    /// can be loaded, that is rendered at the rect; otherwise we fall back
    /// to the hand-drawn face.
    /// <paramref name="expand"/> springs the eye open on hover.</summary>
    public static void DrawIcon(DrawingContext dc, Rect r, double expand = 0, double blink = 0, double lookX = -0.6)
    {
        // Bundled icon, when present.
        try
        {
            // Loaded once and reused. A failed load leaves the cache null, so every call retries
            // and then draws the fallback.
            _cachedIcon ??= BitmapFrame.Create(new Uri("pack://application:,,,/Assets/icon.ico"), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            dc.DrawImage(_cachedIcon, r);
            return;
        }
        catch { /* fall back to hand-drawn icon below */ }
        double s = r.Width;
        // Under 40 px the face uses a thicker outline and a larger pill so it stays legible.
        bool sm = s < 40;
        var sq = Squircle(r);

        // ---- body: warm graphite squircle ------------------------------
        var body = new LinearGradientBrush(Color.FromRgb(34, 34, 42), Color.FromRgb(13, 13, 17), 90);
        body.Freeze();
        dc.DrawGeometry(body, null, sq);

        // Soft top gloss — glass glint (skipped at menu-bar sizes where it
        // only muddies the dark face).
        if (!sm)
        {
            dc.PushClip(sq);
            var gloss = new LinearGradientBrush(Color.FromArgb(22, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90);
            dc.DrawRectangle(gloss, null, new Rect(r.X, r.Y, s, s * 0.45));
            dc.Pop();
        }

        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(36, 255, 255, 255)), Math.Max(0.6, s * 0.008)), sq);

        // ---- face: white pill + accent eye, springs open on hover -------
        double inset = s * (sm ? 0.095 : 0.056);
        // Hover expand grows the pill by up to 22% in width and 12% in height. For example, at s =
        // 100 and expand = 1, W = 60 × 1.22 = 73.2.
        double W = s * (sm ? 0.70 : 0.60) * (1 + 0.22 * expand);
        double H = s * (sm ? 0.36 : 0.26) * (1 + 0.12 * expand);
        // The pen straddles the rect edge, so the rect is shrunk by the pen width to keep the
        // stroke inside W × H.
        var face = new Rect(r.X + (s - W) / 2 + inset / 2, r.Y + (s - H) / 2 + inset / 2, W - inset, H - inset);
        dc.DrawRoundedRectangle(null, new Pen(Brushes.White, inset), face, face.Height / 2, face.Height / 2);

        double pupr = face.Height - inset;
        double pupr0 = pupr * (sm ? 0.40 : 0.36);
        // The pupil can slide half of the free width either way. lookX of -1 to 1 maps to the full
        // travel, and the default -0.6 glances left.
        double travel = (face.Width - inset - pupr) / 2;
        double pcx = face.X + face.Width / 2 + lookX * travel;
        var pup = new SolidColorBrush(Accent);
        pup.Freeze();
        // A full blink squashes the eye to 25% of its height rather than to nothing.
        dc.DrawEllipse(pup, null, new Point(pcx, face.Y + face.Height / 2), pupr0,
            pupr0 * (1 - 0.75 * Math.Clamp(blink, 0, 1)));
    }
}
