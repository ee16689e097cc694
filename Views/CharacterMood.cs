/*
 * Seven character moods; Idle is zero, so an unassigned mood is Idle.
 */
namespace DynamicIsland.Views
{
    public enum CharacterMood { Idle, Music, Happy, Think, Sleep, Typing, Talk }
}
