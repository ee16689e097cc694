/*
 * Eight emotion values; None is zero, so the default means no emotion.
 */
namespace DynamicIsland.Views
{
    public enum Emotion { None, Love, Angry, Surprised, Sad, Dizzy, Laugh, Cool }
}
