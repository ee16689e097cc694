/*
 * Declares two enums, whose defaults are Image and Wave, their zero members.
 */
namespace DynamicIsland.Views
{
    public enum GlassKind          { Image, Live, Solid }
    public enum VizStyle         { Wave, Bars, Ring }
}
