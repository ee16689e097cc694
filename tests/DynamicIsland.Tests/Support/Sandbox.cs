using System.Runtime.CompilerServices;

namespace DynamicIsland.Tests;

/// <summary>
/// Before any test runs, the home and data folders point into a fresh temporary folder, so the
/// settings, hooks, token and logs the code writes never touch the real user's.
/// </summary>
static class Sandbox
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "island-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
    }
}
