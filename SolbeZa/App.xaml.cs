using System.Linq;
using System.Windows;
using DynamicIsland.Services;
using DynamicIsland.Views;

namespace SolbeZa;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // "--fps-helper <pid>": the elevated copy FpsMeter.StartHelper starts. It counts frames for
        // that process until it exits, and shows no window.
        int helper = System.Array.IndexOf(e.Args, "--fps-helper");
        if (helper >= 0 && helper + 1 < e.Args.Length && int.TryParse(e.Args[helper + 1], out var parent))
        {
            FpsMeter.RunHelper(parent);
            Shutdown();
            return;
        }
        // Only exact switches match, ignoring case. "/SILENT=1" would not count.
        bool silent = e.Args.Any(a => a.Equals("/SILENT", System.StringComparison.OrdinalIgnoreCase) ||
                        a.Equals("/VERYSILENT", System.StringComparison.OrdinalIgnoreCase));
        bool relaunch = e.Args.Any(a => a.Equals("/RELAUNCH=1", System.StringComparison.OrdinalIgnoreCase));
        // Uninstall mode also starts when the executable's file name contains "Uninstall". A null
        // process path matches nothing.
        bool uninstall = e.Args.Any(a => a.Equals("--uninstall", System.StringComparison.OrdinalIgnoreCase))
                         || System.IO.Path.GetFileName(System.Environment.ProcessPath ?? "").Contains("Uninstall", System.StringComparison.OrdinalIgnoreCase);
        // The window is still created and set as MainWindow when silent, just never shown.
        var w = new MainWindow(silent, relaunch, uninstall);
        MainWindow = w;
        if (!silent) { w.Show(); }
    }
}
