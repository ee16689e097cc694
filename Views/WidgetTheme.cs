using System.Windows;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>
/// A two-stop gradient look for a widget, with the text colours that read on it.
/// </summary>
public sealed record WidgetTheme(string Id, string Name, Color A, Color B,
    bool LightText, Color Fallback, bool TextShadow = false)
{
    /// <summary>Foreground and its companions flip to whatever reads on this gradient.</summary>
    public Color Fg => LightText ? Colors.White : Color.FromRgb(28, 28, 30);
    /// <summary>
    /// Dim, Fill and Track are translucent versions of the text colour, for secondary text and
    /// surfaces.
    /// </summary>
    public Color Dim => LightText ? Color.FromArgb(176, 255, 255, 255) : Color.FromArgb(140, 28, 28, 30);
    public Color Fill => LightText ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(28, 0, 0, 0);
    public Color Track => LightText ? Color.FromArgb(51, 255, 255, 255) : Color.FromArgb(36, 0, 0, 0);

    /// <summary>A solid preview of the gradient: the translucent endpoints are made opaque, and
    /// nearly clear ones become a pale default.</summary>
    public Brush Swatch => new LinearGradientBrush(Opaque(A), Opaque(B), 45);
    /// <summary>
    /// Below alpha 64 the colour is too faint to judge, so the swatch shows a fixed pale tone
    /// instead.
    /// </summary>
    private static Color Opaque(Color c) => c.A >= 64
        ? Color.FromRgb(c.R, c.G, c.B) : Color.FromRgb(216, 228, 240);
}

/// <summary>The available widget themes.</summary>
public static class WidgetThemes
{
    /// <summary>
    /// The top byte is alpha, then red, green and blue, matching how the table below is written.
    /// </summary>
    private static Color C(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>Resolve a theme by id. A "custom:RRGGBB" id is built from the user's own colour;
    /// an unknown or retired id falls back to black rather than leaving the widget unpainted.</summary>
    public static WidgetTheme Get(string id)
    {
        // Seven characters of "custom:" plus six hex digits make thirteen, so only the RRGGBB form
        // gets this far.
        if (id != null && id.StartsWith("custom:") && id.Length == 13)
        {
            try
            {
                // A malformed hex part makes the converter throw, and the empty catch below sends
                // that id on to the ordinary lookup.
                var c = (Color)ColorConverter.ConvertFromString("#" + id[7..])!;
                // Weighted brightness from 0 to 1, e.g. pure white gives 1.0 and pure red about
                // 0.30, so only quite pale colours get dark text.
                var lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
                // Translucent, like the presets, so the widget's own backdrop still reads through;
                // still flips the type to whatever reads on the colour.
                return new WidgetTheme(id, Loc.T("Свой цвет"),
                    Color.FromArgb(166, c.R, c.G, c.B),
                    Color.FromArgb(150, Darken(c.R, 0.62), Darken(c.G, 0.62), Darken(c.B, 0.62)),
                    LightText: lum < 0.72,
                    Fallback: Color.FromArgb(242, Darken(c.R, 0.85), Darken(c.G, 0.85), Darken(c.B, 0.85)));
            }
            catch { }
        }
        // All[0] is the black theme, so a null or unknown id still paints.
        return All.FirstOrDefault(t => t.Id == id) ?? All[0];

        // Scales a channel down to darken the second stop, e.g. 200 at 0.62 becomes 124; the cast
        // truncates.
        static byte Darken(byte v, double f) => (byte)(v * f);
    }

    public static readonly WidgetTheme[] All =
    [
        new("black", Loc.T("Чёрный"), C(0xec000000), C(0xf208080a), true, C(0xf5000000)),
        new("smoke", Loc.T("Дымка"), C(0x8c18181c), C(0xa610101a), true, C(0xf01c1c21)),
        new("frost", Loc.T("Иней"), C(0xc4f7f7fa), C(0xa8e6e8ee), false, C(0xf5f2f2f7)),
        new("aurora", Loc.T("Аврора"), C(0x9c3a2e8c), C(0x8a0e6b6b), true, C(0xf02e2670)),
        new("sunset", Loc.T("Закат"), C(0x9cc2410c), C(0x8c9d174d), true, C(0xf0a2380f)),
        new("ocean", Loc.T("Океан"), C(0x9c0a4d9c), C(0x880b6e8a), true, C(0xf00a4280)),
        new("forest", Loc.T("Лес"), C(0x9c14532d), C(0x883f6212), true, C(0xf0154a2a)),
        new("rose", Loc.T("Роза"), C(0x9cbe185d), C(0x886d28d9), true, C(0xf0a3164f)),
        new("graphite", Loc.T("Графит"), C(0xf21c1c1e), C(0xf2141416), true, C(0xf21c1c1e)),
        new("paper", Loc.T("Бумага"), C(0xf5ffffff), C(0xf5f0f0f5), false, C(0xf5ffffff)),
    ];
}
