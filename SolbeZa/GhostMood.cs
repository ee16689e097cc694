/*
 * Declares the set of six moods a ghost can be in.
 */
namespace SolbeZa
{
    /// <summary>
    /// Members take values 0 to 5 in order, so reordering changes their numbers.
    /// </summary>
    public enum GhostMood { Happy, Curious, Excited, Sad, Scared, Celebrate }
}
