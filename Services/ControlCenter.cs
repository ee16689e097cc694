using System.IO;
using System.Text.RegularExpressions;
using Windows.Devices.Radios;

namespace DynamicIsland.Services;

/// <summary>
/// The controls behind the Wi-Fi / airplane / battery / VPN chips and the power actions.
/// The radio states need WinRT, which means asking the user once — the prompt only happens on
/// the first call.
/// </summary>
public static class ControlCenter
{
    // RequestAccessAsync shows the OS permission consent dialog — calling it on every
    // refresh would re-prompt. Asked once per session.
    private static bool _accessAsked;

    private static async Task<IReadOnlyList<Radio>> RadiosAsync()
    {
        if (!_accessAsked)
        {
            // Set before the await, so a second caller arriving while the dialog is open does not
            // ask again.
            _accessAsked = true; // sticky even if the prompt throws — no re-prompt loops
            try { await Radio.RequestAccessAsync(); } catch { }
        }
        try { return await Radio.GetRadiosAsync(); }
        catch { return []; }
    }

    /// <summary>null = no radio of that kind exists (no Wi-Fi card / no cellular modem).
    /// Any radio of the kind on = on.</summary>
    public static async Task<bool?> IsOnAsync(RadioKind kind)
    {
        var radios = (await RadiosAsync()).Where(r => r.Kind == kind).ToList();
        // With no radio of this kind the answer is null, not false, so the chip can tell "off"
        // apart from "absent".
        return radios.Count == 0 ? null : radios.Any(r => r.State == RadioState.On);
    }

    /// <summary>True when at least one radio of that kind accepted the change; a radio that
    /// throws is logged and skipped.</summary>
    public static async Task<bool> SetAsync(RadioKind kind, bool on)
    {
        var ok = false;
        foreach (var r in (await RadiosAsync()).Where(r => r.Kind == kind))
        {
            try
            {
                // Denied access counts as not accepted, but the other radios of the kind are still
                // tried.
                ok |= await r.SetStateAsync(on ? RadioState.On : RadioState.Off) == RadioAccessStatus.Allowed;
            }
            catch (Exception ex) { Log.Write($"radio {kind}: {ex.Message}"); }
        }
        return ok;
    }

    /// <summary>Airplane mode on = every radio off (Wi-Fi, Bluetooth, cellular). Off turns
    /// them all back on.</summary>
    public static async Task<bool?> AirplaneAsync()
    {
        var radios = (await RadiosAsync())
            .Where(r => r.Kind is RadioKind.WiFi or RadioKind.Bluetooth or RadioKind.MobileBroadband).ToList();
        // A radio that is absent or in any state other than On counts as off here, so airplane
        // mode reads as on when nothing is on.
        return radios.Count == 0 ? null : radios.All(r => r.State != RadioState.On);
    }

    public static async Task SetAirplaneAsync(bool on)
    {
        // Each kind is set on its own and the results are ignored, so one missing or refusing
        // radio does not stop the rest.
        foreach (var k in new[] { RadioKind.WiFi, RadioKind.Bluetooth, RadioKind.MobileBroadband })
            await SetAsync(k, !on);
    }

    /// <summary>Current network name: the Wi-Fi SSID when on Wi-Fi, otherwise the profile name.
    /// null when there is no internet connection profile or no connectivity.</summary>
    public static string? NetworkName()
    {
        try
        {
            var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            if (profile == null || profile.GetNetworkConnectivityLevel() == Windows.Networking.Connectivity.NetworkConnectivityLevel.None)
                return null;
            // A Wi-Fi profile with no SSID available falls back to the profile name.
            return profile.IsWlanConnectionProfile
                ? profile.WlanConnectionProfileDetails?.GetConnectedSsid() ?? profile.ProfileName
                : profile.ProfileName;
        }
        catch { return null; }
    }

    /// <summary>Dial-up/VPN entries from the phonebooks — the [section] lines of the user's
    /// and the machine-wide rasphone.pbk.</summary>
    public static List<string> VpnProfiles()
    {
        var names = new List<string>();
        string[] pbks =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Network\Connections\Pbk\rasphone.pbk"),
        ];
        foreach (var pbk in pbks)
        {
            try
            {
                if (!File.Exists(pbk)) continue;
                // Multiline makes ^ and $ match each line, so only whole "[name]" lines count as
                // sections. A name in both phonebooks is listed once.
                foreach (Match m in Regex.Matches(File.ReadAllText(pbk), @"^\[(.+)\]\s*$", RegexOptions.Multiline))
                    if (!names.Contains(m.Groups[1].Value)) names.Add(m.Groups[1].Value);
            }
            catch { }
        }
        return names;
    }

    /// <summary>rasdial with no args lists "Connected to X" only while a connection is up —
    /// one call is the whole connected-VPN probe.</summary>
    private static string Rasdial(params string[] args)
    {
        try
        {
            // OEM code page, not UTF-8: rasdial.exe writes in the console output code page,
            // and reading its bytes as UTF-8 would garble non-ASCII profile names before the
            // caller's Contains check runs. .NET itself knows no OEM code page, so it comes from
            // the code-pages provider; asking Encoding.GetEncoding for one throws.
            var psi = new System.Diagnostics.ProcessStartInfo("rasdial.exe")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(
                    System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
            };
            // ArgumentList quotes each item separately, so a profile name with spaces reaches
            // rasdial as one argument.
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var proc = System.Diagnostics.Process.Start(psi)!;
            // Output is read to the end before waiting, so rasdial cannot stall on a full output
            // pipe. The wait is capped at 20 seconds.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(20000);
            return output;
        }
        catch { return ""; }
    }

    /// <summary>Which known profile (if any) rasdial reports as connected.</summary>
    public static string? ConnectedVpn()
    {
        var known = VpnProfiles();
        if (known.Count == 0) return null;
        var output = Rasdial();
        // This is a substring test, so when one profile name is part of another, the first profile
        // in the list that matches wins.
        return known.FirstOrDefault(n => output.Contains(n, StringComparison.OrdinalIgnoreCase));
    }

    public static Task<bool> ConnectVpnAsync(string name) => Task.Run(() =>
    {
        Rasdial(name);
        // Success means a fresh rasdial probe reports this exact profile, not the exit of the
        // connect call.
        return ConnectedVpn() == name;
    });

    public static Task DisconnectVpnAsync(string name) => Task.Run(() => Rasdial(name, "/disconnect"));

    /// <summary>VPN/proxy *apps* — the programs whose own chip on the quick-settings sheet
    /// opens their UI. Matched as shortcut-name prefixes, first hit wins.</summary>
    private static readonly string[] VpnApps =
    [
        "Happ", "Hiddify", "v2rayN", "AmneziaVPN", "Amnezia", "Outline", "WireGuard",
        "NekoRay", "Nekobox", "Throne", "Clash Verge", "Karing", "Streisand",
        "Proton VPN", "Windscribe", "Mullvad VPN", "Cloudflare WARP",
    ];

    private static (string Name, string Path)? _vpnApp;
    private static DateTime _vpnAppAt;

    /// <summary>Installed VPN app, found by its .lnk in the Start Menu folders or on the
    /// desktop, skipping uninstaller shortcuts. Cached for a minute — the disk walk is not
    /// cheap. Matched by shortcut NAME, not exe path.</summary>
    public static (string Name, string Path)? VpnApp()
    {
        // Within a minute the last result is returned again, including a null one. A new app is
        // seen at most a minute late.
        if (DateTime.UtcNow - _vpnAppAt < TimeSpan.FromMinutes(1)) return _vpnApp;
        _vpnAppAt = DateTime.UtcNow;
        // The result is cleared before the walk, so a failed walk caches null for the minute.
        _vpnApp = null;
        try
        {
            var lnks = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            }
            .Where(Directory.Exists)
            // An unreadable subfolder is skipped by the walk itself, so the rest of its root is kept.
            .SelectMany(r => { try { return Directory.EnumerateFiles(r, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }); } catch { return Array.Empty<string>(); } })
            .ToList();
            // VpnApps order is the priority, so "AmneziaVPN" is tried before its shorter prefix
            // "Amnezia".
            foreach (var app in VpnApps)
            {
                var lnk = lnks.FirstOrDefault(l => Path.GetFileNameWithoutExtension(l).StartsWith(app, StringComparison.OrdinalIgnoreCase)
                    && !Path.GetFileNameWithoutExtension(l).Contains("uninstall", StringComparison.OrdinalIgnoreCase));
                if (lnk != null) { _vpnApp = (app, lnk); break; }
            }
        }
        catch { }
        return _vpnApp;
    }

    public static void OpenVpnApp(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>Windows' own VPN settings page — the fallback when there's no app to open.</summary>
    public static void OpenVpnSettings() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:network-vpn") { UseShellExecute = true });

    /// <summary>Power actions: suspend through Windows Forms, restart and shut down through
    /// shutdown.exe.</summary>
    public static void Sleep() => System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, false, false);
    public static void Restart() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });
    public static void ShutDown() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", "/s /t 0") { UseShellExecute = false, CreateNoWindow = true });

    /// <summary>Battery chip. null = no battery (desktop) or an unknown charge level.</summary>
    public static (int Percent, bool PluggedIn)? Battery()
    {
        var p = System.Windows.Forms.SystemInformation.PowerStatus;
        // BatteryLifePercent is a fraction from 0 to 1, and a value above 1 means the level is
        // unknown. For example, 0.734 becomes 73.
        if (p.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery) || p.BatteryLifePercent > 1f) return null;
        return ((int)Math.Round(p.BatteryLifePercent * 100), p.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online);
    }
}
