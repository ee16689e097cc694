/*
 * Six wallpaper fit modes; Center is zero and so the default value.
 */
namespace DynamicIsland.Services
{
    public enum WallpaperFit { Center, Tile, Stretch, Fit, Fill, Span }
}
