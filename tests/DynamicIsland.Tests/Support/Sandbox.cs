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
        // Made here: .NET reads a data folder that does not exist as none, and the code then
        // writes beside the test run instead.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Home, ".config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("CODEX_HOME", null);
    }
}
