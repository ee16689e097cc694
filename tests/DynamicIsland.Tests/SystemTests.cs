using DynamicIsland.Services;
using Xunit;

namespace DynamicIsland.Tests;

public class AppListTests
{
    [Fact]
    public void A_name_matches_the_exe_and_a_path_matches_its_folder_only()
    {
        // The exe name is compared without regard to case.
        Assert.True(AppList.Contains(["game.exe"], "GAME.EXE", @"C:\x\game.exe"));
        Assert.True(AppList.Matches(@"C:\Games\", "a.exe", @"C:\Games\Deep\a.exe"));
        // A folder entry matches only up to a separator, so C:\Games does not cover C:\GamesOld.
        Assert.False(AppList.Matches(@"C:\Games", "a.exe", @"C:\GamesOld\a.exe"));
        // An empty path matches no folder.
        Assert.False(AppList.Matches(@"C:\Games", "a.exe", ""));
    }
}

public class SafeShellTests
{
    [Fact]
    public void Only_web_links_open_and_hosts_match_with_subdomains()
    {
        // Surrounding spaces are trimmed before the check.
        Assert.True(SafeShell.IsWebUrl(" https://example.com/a "));
        Assert.False(SafeShell.IsWebUrl(@"file:///C:/Windows/System32/calc.exe"));
        Assert.False(SafeShell.IsWebUrl("calc.exe"));
        Assert.True(SafeShell.IsOnHost("https://a.example.com/x", ["example.com"]));
        Assert.False(SafeShell.IsOnHost("https://badexample.com/x", ["example.com"]));
        // Only https counts as a host match.
        Assert.False(SafeShell.IsOnHost("http://example.com/x", ["example.com"]));
    }
}

public class StartupGuardTests
{
    [Fact]
    public void A_start_that_never_finished_is_noticed_by_the_next_one()
    {
        StartupGuard.Begin();
        Assert.False(StartupGuard.PreviousFailed);
        StartupGuard.Begin();                     // the run above died before Done
        Assert.True(StartupGuard.PreviousFailed);
        StartupGuard.Done();
        StartupGuard.Begin();
        Assert.False(StartupGuard.PreviousFailed);
        // Ends on Done, so no unfinished start is left for a later run.
        StartupGuard.Done();
    }
}
