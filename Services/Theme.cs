using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Services;

/// <summary>
/// The light/dark theme + container colour + look. The island is a physical
/// object: its window background really is transparent, and the material — a
/// dimmed copy of the desktop with a specular lift, a fresnel ring and a soft
/// drop shadow — is drawn by the island itself (IslandGlass), because Windows
/// only offers Mica/Acrylic on window chrome, never on a transparent window.
///
/// From this file, IslandBg takes glass as its ALPHA, not a fixed 91 %, so
/// Серый acrylic can be the solid plate the user asked for while Стекло stays
/// physical.
/// </summary>
public static class Theme
{
    public static void Apply(bool dark, string islandHex, double glass = 1.0, string accentHex = "")
    {
        // A missing or malformed container colour falls back to black. In the dark branch, black
        // then takes the near-black container path.
        var isl  = Parse(islandHex) ?? System.Windows.Media.Colors.Black;
        // Glass is clamped to 0.40–1.0 before it becomes the plate alpha, so the plate never drops
        // below about 40 % opacity; 0.40 → 102, 1.0 → 255.
        var a    = (byte)Math.Round(Math.Clamp(glass, 0.40, 1.0) * 255);
        var r    = System.Windows.Application.Current.Resources;

        // The accent (Автоцвет in settings): when it's set, the whole island
        // keeps the chosen colour. Empty = automatic blue.
        var acc = (accentHex.Length > 0 ? Parse(accentHex) : null) ?? System.Windows.Media.Color.FromRgb(41, 151, 255);
        r["Accent"] = Solid(acc);
        // The pill built in Settings → Pill: a gradient from the accent (light
        // end up top → dark end down), a foreground that keeps contrast on
        // either end, a one-pixel specular rim, and the two soft accent washes
        // (ghost / tint) derived from the same colour.
        double lum = (0.299 * acc.R + 0.587 * acc.G + 0.114 * acc.B) / 255.0;   // perceived luminance
        var pillTop = Mix(acc, System.Windows.Media.Colors.White, 0.16);
        var pillBot = Mix(acc, System.Windows.Media.Colors.Black, 0.14);
        r["AccentPillBg"]     = Gradient(pillTop, pillBot);
        // Pill text turns near-black only on very light accents. The default blue has a luminance
        // of about 0.50 and keeps white text.
        r["AccentPillFg"]     = Solid(lum > 0.72 ? System.Windows.Media.Color.FromRgb(0x10, 0x10, 0x14) : System.Windows.Media.Colors.White);
        r["AccentPillStroke"] = Solid(System.Windows.Media.Color.FromArgb(56, 255, 255, 255));
        r["AccentSoftBg"]     = Solid(System.Windows.Media.Color.FromArgb(38, acc.R, acc.G, acc.B));
        r["AccentSoftStroke"] = Solid(System.Windows.Media.Color.FromArgb(70, acc.R, acc.G, acc.B));
        // On dark accents (luminance below 0.42), the soft-wash text is lifted 35 % toward white
        // so it stays readable on the dark plate.
        r["AccentSoftFg"]     = Solid(lum < 0.42 ? Mix(acc, System.Windows.Media.Colors.White, 0.35) : acc);

        if (dark)
        {
            // Any container with every channel below 10 counts as black. It gets a fixed neutral
            // palette instead of accent-mixed tints, which would look muddy near zero.
            bool darkerContainer = isl.R < 10 && isl.G < 10 && isl.B < 10;
            // Pure black is raised to 20,20,24 so cards and buttons derived from it still separate
            // from the plate.
            var island = darkerContainer ? System.Windows.Media.Color.FromRgb(20, 20, 24) : isl;
            var atmosphere = darkerContainer ? island
                : Mix(island, acc, 0.08);
            var surface = darkerContainer
                ? System.Windows.Media.Color.FromArgb(246, 22, 22, 26)
                : WithAlpha(Mix(atmosphere, System.Windows.Media.Colors.White, 0.05), 246);
            var well = darkerContainer ? System.Windows.Media.Color.FromArgb(220, 17, 17, 21)
                : WithAlpha(Mix(atmosphere, System.Windows.Media.Colors.White, 0.04), 220);
            var card = darkerContainer
                ? System.Windows.Media.Color.FromArgb(216, 34, 34, 39)
                : WithAlpha(Mix(atmosphere, System.Windows.Media.Colors.White, 0.13), 216);
            var cardBottom = darkerContainer
                ? System.Windows.Media.Color.FromArgb(204, 25, 25, 30)
                : WithAlpha(Mix(atmosphere, System.Windows.Media.Colors.White, 0.07), 204);
            var cardHover = darkerContainer
                ? System.Windows.Media.Color.FromArgb(230, 43, 43, 49)
                : WithAlpha(Mix(atmosphere, System.Windows.Media.Colors.White, 0.19), 230);
            var button = darkerContainer
                ? System.Windows.Media.Color.FromArgb(226, 45, 45, 51)
                : WithAlpha(Mix(Mix(island, acc, 0.11), System.Windows.Media.Colors.White, 0.19), 226);
            var buttonBottom = darkerContainer
                ? System.Windows.Media.Color.FromArgb(212, 33, 33, 38)
                : WithAlpha(Mix(Mix(island, acc, 0.08), System.Windows.Media.Colors.White, 0.12), 212);
            var seg = darkerContainer
                ? System.Windows.Media.Color.FromArgb(240, 62, 62, 69)
                : WithAlpha(Mix(Mix(island, acc, 0.18), System.Windows.Media.Colors.White, 0.27), 240);
            var segBottom = darkerContainer
                ? System.Windows.Media.Color.FromArgb(228, 46, 46, 52)
                : WithAlpha(Mix(Mix(island, acc, 0.12), System.Windows.Media.Colors.White, 0.18), 228);
            var rubber = darkerContainer
                ? System.Windows.Media.Color.FromArgb(236, 52, 52, 59)
                : WithAlpha(Mix(Mix(island, acc, 0.18), System.Windows.Media.Colors.White, 0.23), 236);
            // Stroke tint: neutral white on the near-black container, a touch of
            // the accent on a coloured one.
            var strokeTint = darkerContainer ? System.Windows.Media.Colors.White
                : Mix(System.Windows.Media.Colors.White, acc, 0.28);

            // Only IslandBg takes the glass alpha; every other surface keeps its own fixed alpha,
            // so glass changes the island plate alone.
            r["IslandBg"]     = Solid(System.Windows.Media.Color.FromArgb(a, island.R, island.G, island.B));
            r["WindowBg"]     = Solid(surface);
            r["MenuBg"]       = Solid(surface);
            r["WellBg"]       = Solid(well);
            r["SurfaceBg"]    = Gradient(card, cardBottom);
            r["SurfaceBgHover"] = Solid(cardHover);
            r["SurfaceStroke"]  = Solid(WithAlpha(strokeTint, 36));
            r["ButtonBg"]     = Gradient(button, buttonBottom);
            r["ButtonStroke"] = Solid(WithAlpha(strokeTint, 48));
            r["SegActiveBg"]  = Gradient(seg, segBottom);
            // RubberPillColor is stored as a Color, not a brush, unlike every other key, so
            // consumers must read it as a Color.
            r["RubberPillColor"] = rubber;
            r["GlassRim"]     = Gradient(System.Windows.Media.Color.FromArgb(36, 255, 255, 255),
                                         System.Windows.Media.Color.FromArgb(6, 255, 255, 255), 0, 0.7);   // 1-px inner specular ring
            r["GlassShine"]   = Solid(System.Windows.Media.Colors.Transparent);   // legacy no-op
            // Panel tiles: provider / pill tiles only — dialogs, menus and pickers
            // keep flat SurfaceBg cards.
            r["TileBg"]       = Gradient(System.Windows.Media.Color.FromArgb(30, 255, 255, 255),
                                         System.Windows.Media.Color.FromArgb(12, 255, 255, 255));
            r["TileBgHover"]  = Gradient(System.Windows.Media.Color.FromArgb(48, 255, 255, 255),
                                         System.Windows.Media.Color.FromArgb(24, 255, 255, 255));
            r["TileStroke"]   = Gradient(System.Windows.Media.Color.FromArgb(42, 255, 255, 255),
                                         System.Windows.Media.Color.FromArgb(8, 255, 255, 255));
            r["Fg"]           = Solid(System.Windows.Media.Colors.White);
            r["Fg2"]          = Solid(System.Windows.Media.Color.FromRgb(180, 180, 186));
            r["Fg3"]          = Solid(System.Windows.Media.Color.FromRgb(124, 124, 132));
            r["TrackBg"]      = Solid(System.Windows.Media.Color.FromArgb(56, 255, 255, 255));
            r["ChipBg"]       = Solid(System.Windows.Media.Color.FromArgb(38, 255, 255, 255));
            r["PlayBg"]       = Solid(System.Windows.Media.Colors.White);
            r["PlayFg"]       = Solid(System.Windows.Media.Colors.Black);
        }
        else
        {
            // The container's hue tints the plate (at reduced intensity); "Чёрный"
            // gets its own greyish plate: neither the dark theme nor white.
            var plateBase = isl == System.Windows.Media.Colors.Black
                ? System.Windows.Media.Color.FromRgb(246, 246, 249) : Mix(isl, System.Windows.Media.Colors.White, 0.86);
            var plate = System.Windows.Media.Color.FromArgb(a,
                plateBase.R, plateBase.G, plateBase.B);

            // Window / menu panel: a lighter, near-solid version of the plate.
            var window = WithAlpha(Mix(plateBase, System.Windows.Media.Colors.White, 0.35), 248);

            // Input well (numpad / timer fields): slightly darker than the plate.
            var well = WithAlpha(Mix(plateBase, System.Windows.Media.Colors.Black, 0.06), 216);

            // Embedded surfaces: near-white cards fading into the plate colour.
            var surface       = System.Windows.Media.Color.FromArgb(238, 255, 255, 255);
            var surfaceBottom = WithAlpha(Mix(plateBase, System.Windows.Media.Colors.White, 0.65), 226);
            var button        = System.Windows.Media.Color.FromArgb(250, 255, 255, 255);         // normal control white
            var buttonBottom  = WithAlpha(Mix(plateBase, System.Windows.Media.Colors.Black, 0.03), 238);
            // Active/pressed font segment.
            var seg          = System.Windows.Media.Colors.White;
            var segBottom    = System.Windows.Media.Color.FromRgb(242, 242, 247);
            var rubber       = System.Windows.Media.Color.FromArgb(242, 255, 255, 255);

            // Light mode follows the same rule as dark: the glass alpha applies to the island
            // plate only.
            r["IslandBg"]     = Solid(plate);
            r["WindowBg"]     = Solid(window);
            r["MenuBg"]       = Solid(window);
            r["WellBg"]       = Solid(well);
            r["SurfaceBg"]    = Gradient(surface, surfaceBottom);
            r["SurfaceBgHover"] = Solid(System.Windows.Media.Colors.White);
            r["SurfaceStroke"]  = Solid(System.Windows.Media.Color.FromArgb(30, 0, 0, 0));
            r["ButtonBg"]     = Gradient(button, buttonBottom);
            r["ButtonStroke"] = Solid(System.Windows.Media.Color.FromArgb(34, 0, 0, 0));
            r["SegActiveBg"]  = Gradient(seg, segBottom);
            r["RubberPillColor"] = rubber;
            r["GlassRim"]     = Solid(System.Windows.Media.Color.FromArgb(22, 0, 0, 0));   // 1pt border shadow
            r["GlassShine"]   = Solid(System.Windows.Media.Colors.Transparent);   // legacy no-op
            // Panel tiles (light): near-opaque white with a translucent bottom,
            // a one-pixel emboss from light top edge to soft bottom.
            r["TileBg"]       = Gradient(System.Windows.Media.Color.FromArgb(232, 255, 255, 255),
                                         System.Windows.Media.Color.FromArgb(168, 255, 255, 255));
            r["TileBgHover"]  = Solid(System.Windows.Media.Colors.White);
            r["TileStroke"]   = Gradient(System.Windows.Media.Color.FromArgb(255, 255, 255, 255),
                                         System.Windows.Media.Color.FromArgb(20, 0, 0, 0));
            r["Fg"]           = Solid(System.Windows.Media.Color.FromRgb(28, 28, 30));    // #1C1C1E
            r["Fg2"]          = Solid(System.Windows.Media.Color.FromRgb(94, 94, 100));
            r["Fg3"]          = Solid(System.Windows.Media.Color.FromRgb(152, 152, 158));
            r["TrackBg"]      = Solid(System.Windows.Media.Color.FromArgb(30, 0, 0, 0));
            r["ChipBg"]       = Solid(System.Windows.Media.Color.FromArgb(18, 0, 0, 0));
            r["PlayBg"]       = Solid(System.Windows.Media.Color.FromRgb(28, 28, 30));     // #1C1C1E
            r["PlayFg"]       = Solid(System.Windows.Media.Colors.White);
        }
    }

    /// <summary>
    /// The container colour swatches offered in settings.
    /// </summary>
    public static readonly string[] Palette =
    {
        "#000000","#1C1C1E","#1B2A4A","#16324F","#123B32",
        "#3A1F4D","#4A1C2C","#4A2E12","#2E2E2E","#0F3D3E",
    };

    // ── colour helpers ───────────────────────────────────────────────────────
    private static System.Windows.Media.Color WithAlpha(System.Windows.Media.Color c, byte alpha) =>
        System.Windows.Media.Color.FromArgb(alpha, c.R, c.G, c.B);

    /// <summary>Parses the palette's swatch strings; null on anything malformed.</summary>
    public static System.Windows.Media.Color? Parse(string hex)
    {
        // ColorConverter accepts any WPF colour string (named colours, #RGB, #AARRGGBB). An alpha
        // parsed here is dropped wherever the result goes through Mix or FromArgb.
        try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
        catch { return null; }
    }

    /// <summary>
    /// Linear blend of RGB only, with alpha always 255. t = 0 returns a, t = 1 returns b. The byte
    /// cast truncates, so Mix(black, white, 0.5) gives 127. Callers re-add alpha with WithAlpha.
    /// </summary>
    private static System.Windows.Media.Color Mix(System.Windows.Media.Color a, System.Windows.Media.Color b, double t) =>
        System.Windows.Media.Color.FromRgb((byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));

    private static System.Windows.Media.SolidColorBrush Solid(System.Windows.Media.Color c)
    {
        var b = new System.Windows.Media.SolidColorBrush(c);
        // Freezing makes the brush immutable and usable across threads. Apply replaces resource
        // entries wholesale instead of mutating brushes.
        b.Freeze();
        return b;
    }

    private static System.Windows.Media.LinearGradientBrush Gradient(System.Windows.Media.Color top, System.Windows.Media.Color bottom,
        double from = 0, double to = 1)
    {
        // The gradient is vertical. from/to set where it starts and ends on the Y axis, so
        // GlassRim (0 → 0.7) reaches its bottom colour at 70 % height and holds it below.
        var b = new System.Windows.Media.LinearGradientBrush
        { StartPoint = new System.Windows.Point(0.5, from), EndPoint = new System.Windows.Point(0.5, to) };
        b.GradientStops.Add(new System.Windows.Media.GradientStop(top, 0));
        b.GradientStops.Add(new System.Windows.Media.GradientStop(bottom, 1));
        b.Freeze();
        return b;
    }
}
