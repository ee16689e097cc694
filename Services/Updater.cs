namespace DynamicIsland.Services;

/// <summary>The running build's version, as the project file stamps it on the assembly.</summary>
public static class Updater
{
    public static Version Current { get; } = typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0);
}
