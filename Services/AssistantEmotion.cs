/*
 * Lists seven assistant emotion values; Neutral is zero, so it is the default.
 */
namespace DynamicIsland.Services
{
    public enum AssistantEmotion
    {
        Neutral,
        Confident,
        Happy,
        Amused,
        Caring,
        Surprised,
        Stern
    }
}
