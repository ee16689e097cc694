/*
 * Three timer kinds; Timer is zero, so an unset value reads as Timer.
 */
namespace DynamicIsland.Services
{
    public enum TimerKind { Timer, Pomodoro, Stopwatch }
}
