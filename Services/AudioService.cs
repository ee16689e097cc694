using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace DynamicIsland.Services;

/// <summary>
/// Per-app volume/mute, using the WASAPI audio sessions of the default output
/// device. App identity is the exe name (e.g. "spotify", "chrome").
/// </summary>
public sealed partial class AudioService
{
    private const long PeakStaleMs = 15;
    private const long FoundMs = 2000;

    private readonly MMDeviceEnumerator _enumerator = new();
    private MMDevice? _device;
    private DateTime _deviceAt;
    private AudioMeterInformation? _meter;
    private MMDevice? _meterDevice;
    private float _peak;
    private long _peakAt;
    private AudioSessionControl? _found;
    private long _foundAt;

    /// <summary>
    /// The current default output device, re-checked every few seconds so
    /// volume/mute always applies to the device in use right now.
    /// </summary>
    private MMDevice? Device
    {
        get
        {
            if (_device == null || (DateTime.Now - _deviceAt).TotalSeconds > 5)
            {
                try
                {
                    var fresh = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    // Compares the old and new device references. When the references differ, the
                    // cached meter and session belong to the old device and must be dropped before
                    // the old device is disposed.
                    if (_device != null && _device != fresh)
                    {
                        // Device changed: rebind the live level meter too.
                        var old = _device;
                        _device = fresh;
                        _meter = null;
                        _meterDevice = null;
                        _found = null;
                        _foundFor = "";
                        // The old device is disposed last, after every reference derived from it
                        // has been cleared.
                        try { old.Dispose(); } catch { }
                    }
                    else
                    {
                        _device = fresh;
                    }
                    _deviceAt = DateTime.Now;
                }
                catch
                {
                    // Enumeration failed, so every cache tied to the device is cleared. Device
                    // stays null until the next attempt, which happens on the very next read
                    // because _device is null.
                    try { _device?.Dispose(); } catch { }
                    _device = null;
                    _meter = null;
                    _meterDevice = null;
                    _found = null;
                    _foundFor = "";
                }
            }
            return _device;
        }
    }

    /// <summary>Current output peak level (0..1) of the default endpoint.</summary>
    public float Peak
    {
        get
        {
            long now = Environment.TickCount64;
            // Repeated reads within 15 ms return the last value without touching COM. The
            // timestamp is set before the read, so a failed read is also throttled.
            if (now - _peakAt < PeakStaleMs) return _peak; // same answer for ~15ms
            _peakAt = now;
            try
            {
                var device = Device;
                if (device == null) return _peak = 0;
                if (device != _meterDevice || _meter == null)
                {
                    _meter = device.AudioMeterInformation;
                    _meterDevice = device;
                }
                return _peak = _meter.MasterPeakValue;
            }
            catch
            {
                // The device is disposed and dropped. The next Device read re-resolves it
                // immediately, since a null _device skips the five-second wait.
                try { _device?.Dispose(); } catch { }
                _device = null; // force re-resolve on the next poll only
                _meter = null;
                return _peak = 0;
            }
        }
    }

    private string _foundFor = "";

    private AudioSessionControl? FindSession(string appId)
    {
        var device = Device;
        if (device == null || string.IsNullOrWhiteSpace(appId)) return null;

        long now = Environment.TickCount64;
        // Caches the result for two seconds per appId, including a null "not found" result. A
        // session that appears within that window is not seen until the cache expires or the
        // device changes.
        if (appId == _foundFor && now - _foundAt < FoundMs) return _found;

        // Score every candidate by process name and the package family of the
        // session's process. Ties go to the session actually carrying audio.
        AudioSessionControl? best = null;
        int bestScore = 0;
        float bestPeak = -1f;
        try
        {
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            for (int i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                if (session.IsSystemSoundsSession) continue;

                int pid = (int)session.GetProcessID;
                string exe;
                try { using var p = Process.GetProcessById(pid); exe = p.ProcessName; }
                catch { continue; }

                string? family = Native.PackageFamilyOf(pid);

                int score = AudioMatch.Score(appId, exe, family);
                // A score of zero means no relation to appId. Such sessions are never picked, even
                // when they are the only ones.
                if (score == 0) continue;

                float peak = 0f;
                try { peak = session.AudioMeterInformation.MasterPeakValue; } catch { }
                // Nudges an active session slightly above an inactive one at the same peak. Two
                // silent sessions with equal score then resolve to the active one, e.g. 0.001
                // beats 0.
                if (session.State == AudioSessionState.AudioSessionStateActive) peak += 0.001f;

                // Score wins first and peak only breaks ties. A strictly greater peak is required,
                // so between exact equals the first session seen is kept. The bestPeak start value
                // of -1 lets even a zero-peak first match win.
                if (score > bestScore || (score == bestScore && peak > bestPeak))
                {
                    best = session;
                    bestScore = score;
                    bestPeak = peak;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("audio sessions: " + ex.Message);
        }
        // The cache is stored even when enumeration threw partway. In that case the best match
        // found so far, or null, is served for the next two seconds.
        _foundFor = appId;
        _found = best;
        _foundAt = now;
        return best;
    }

    /// <summary>Meaningful sub-tokens of an app id.</summary>
    private static List<string> Tokens(string appId) =>
        appId.ToLowerInvariant().Replace(".exe", "").Split(new[] { '.', '_', '!', ' ', '-', '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
             .Where(t => t.Length >= 4
                         && t != "microsoft"
                         && t != "app"
                         && !t.All(Uri.IsHexDigit)) // skip Chromium install-hash dirs
             .ToList();

    /// <summary>Volume 0..1 and whether an app session exists.</summary>
    public (float volume, bool found) GetVolume(string appId)
    {
        try
        {
            var s = FindSession(appId);
            if (s != null) return (s.SimpleAudioVolume.Volume, true);
            // With no app session, the master level is reported with found=false so the caller can
            // tell the two apart.
            return (Device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? 0f, false);
        }
        catch { return (0f, false); }
    }

    /// <summary>(exists, muted, live peak) of an app's audio session.</summary>
    public (bool exists, bool muted, float peak) AppState(string app)
    {
        try
        {
            var s = FindSession(app);
            if (s == null) return (false, false, 0);
            return (true, s.SimpleAudioVolume.Mute, s.AudioMeterInformation.MasterPeakValue);
        }
        catch { return (false, false, 0); }
    }

    /// <summary>Toggles mute on the app's own session; returns the new state.</summary>
    public bool ToggleAppMute(string app)
    {
        try
        {
            var s = FindSession(app);
            if (s == null) return false;
            s.SimpleAudioVolume.Mute = !s.SimpleAudioVolume.Mute;
            // The mute state is read back after the write, so the return value reflects what the
            // session actually holds.
            return s.SimpleAudioVolume.Mute;
        }
        catch { return false; }
    }

    /// <summary>
    /// A new device object is created on every read and the caller owns it. MicMuted and MicPeak
    /// dispose it after each use.
    /// </summary>
    private MMDevice? Mic
    {
        get
        {
            try { return _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Exe names of apps with an active capture session on any active
    /// capture endpoint.
    /// </summary>
    public HashSet<string> AppsRecording()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Every active capture endpoint is scanned, not only the default one. Each endpoint is
            // disposed after its sessions are read.
            foreach (var dev in _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                using (dev)
                {
                    try
                    {
                        var manager = dev.AudioSessionManager;
                        manager.RefreshSessions();
                        var sessions = manager.Sessions;
                        for (int i = 0; i < sessions.Count; i++)
                        {
                            var s = sessions[i];
                            if (s.State != AudioSessionState.AudioSessionStateActive) continue;
                            // Processes that have exited or cannot be opened are skipped silently.
                            try { using var p = Process.GetProcessById((int)s.GetProcessID); set.Add(p.ProcessName); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Exe names with an actually *active* playback session on any render
    /// endpoint, not just an idle session existing.
    /// </summary>
    public HashSet<string> AppsPlayingAudio()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var dev in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                using (dev)
                {
                    try
                    {
                        var manager = dev.AudioSessionManager;
                        manager.RefreshSessions();
                        var sessions = manager.Sessions;
                        for (int i = 0; i < sessions.Count; i++)
                        {
                            var s = sessions[i];
                            // System sounds are excluded here but not in AppsRecording.
                            if (s.IsSystemSoundsSession) continue;
                            if (s.State != AudioSessionState.AudioSessionStateActive) continue;
                            try { using var p = Process.GetProcessById((int)s.GetProcessID); set.Add(p.ProcessName); }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return set;
    }

    /// <summary>
    /// Whether the default microphone is muted (Communications role). null =
    /// no capture device.
    /// </summary>
    public bool? MicMuted
    {
        get
        {
            try { using var mic = Mic; return mic?.AudioEndpointVolume.Mute; }
            catch { return null; }
        }
        set
        {
            // A null value leaves the mute state unchanged.
            try { using var mic = Mic; if (mic != null && value.HasValue) mic.AudioEndpointVolume.Mute = value.Value; }
            catch { }
        }
    }

    /// <summary>Current microphone peak level 0..1 (for a live meter).</summary>
    public float MicPeak
    {
        get
        {
            try { using var mic = Mic; return mic?.AudioMeterInformation.MasterPeakValue ?? 0f; }
            catch { return 0f; }
        }
    }

    /// <summary>
    /// Every app audio session on the default render device: exe name, the
    /// full exe path, and the session's control.
    /// </summary>
    private IEnumerable<(string name, string? path, AudioSessionControl ctl)> LiveSessions()
    {
        var device = Device;
        // Lazy iterator: nothing runs until enumeration, and each caller re-reads the sessions.
        if (device == null) yield break;
        SessionCollection sessions;
        try
        {
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            sessions = manager.Sessions;
        }
        catch { yield break; }
        int self = Environment.ProcessId;
        for (int i = 0; i < sessions.Count; i++)
        {
            string name;
            string? path = null;
            AudioSessionControl ctl;
            try
            {
                ctl = sessions[i];
                // Any failure while reading a session skips only that session, not the rest.
                if (ctl.IsSystemSoundsSession || ctl.State == AudioSessionState.AudioSessionStateExpired) continue;
                int pid = (int)ctl.GetProcessID;
                // Pid 0 and this process's own session are skipped, so the mixer never lists or
                // changes itself.
                if (pid == 0 || pid == self) continue;
                using var p = Process.GetProcessById(pid);
                name = p.ProcessName;
                // MainModule can throw for processes this one may not inspect. The name is still
                // kept and the path stays null.
                try { path = p.MainModule?.FileName; } catch { }
            }
            catch { continue; }
            yield return (name, path, ctl);
        }
    }

    /// <summary>
    /// Named app audio sessions, marked active when playing or audible.
    /// System sounds and expired sessions are skipped.
    /// </summary>
    public List<AppSound> AppSounds()
    {
        var seen = new Dictionary<string, AppSound>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (name, path, ctl) in LiveSessions())
            {
                bool playing = false;
                try { playing = ctl.State == AudioSessionState.AudioSessionStateActive
                                || ctl.AudioMeterInformation.MasterPeakValue > 0.008f; } catch { }
                // One entry per process — several of its sessions collapse.
                if (seen.TryGetValue(name, out var prev))
                {
                    // A later session replaces the entry only when it is playing and the stored
                    // one is not. The entry then shows the audible session's volume and mute, and
                    // it keeps the earlier path if the new one lacks it.
                    if (playing && !prev.Active)
                        seen[name] = new AppSound(name, ctl.SimpleAudioVolume.Volume, ctl.SimpleAudioVolume.Mute, path ?? prev.ExePath, true);
                }
                else
                    seen[name] = new AppSound(name, ctl.SimpleAudioVolume.Volume, ctl.SimpleAudioVolume.Mute, path, playing);
            }
        }
        catch { }
        // Playing first, then alphabetical — the matrix has room for ten.
        return seen.Values.OrderByDescending(a => a.Active).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Take(10).ToList();
    }

    /// <summary>Resets every session to full volume and unmuted (an accidental
    /// mute could leave an app silent with no obvious way back).</summary>
    public void ResetAllAppVolumes()
    {
        try
        {
            foreach (var (_, _, ctl) in LiveSessions())
            {
                ctl.SimpleAudioVolume.Mute = false;
                ctl.SimpleAudioVolume.Volume = 1f;
            }
        }
        catch { }
    }

    public void SetAppVolume(string name, float value)
    {
        // Out-of-range input is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        value = Math.Clamp(value, 0, 1);
        try
        {
            foreach (var (n, _, ctl) in LiveSessions())
                if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) ctl.SimpleAudioVolume.Volume = value;
        }
        catch { }
    }

    public void ToggleAppSoundMute(string name)
    {
        try
        {
            bool? target = null;
            foreach (var (n, _, ctl) in LiveSessions())
            {
                if (!n.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                // The first matching session decides the new state. All of that app's sessions are
                // then set to the same value, so mixed states converge instead of each one
                // flipping.
                target ??= !ctl.SimpleAudioVolume.Mute;
                ctl.SimpleAudioVolume.Mute = target.Value;
            }
        }
        catch { }
    }

    /// <summary>Master volume 0..1 of the default output; -1 = no device.</summary>
    public float Master
    {
        get
        {
            try { return Device?.AudioEndpointVolume.MasterVolumeLevelScalar ?? -1f; }
            catch { return -1f; }
        }
        set
        {
            // Device is read twice. Each read may trigger a re-resolve, though within five seconds
            // both return the same object.
            try { if (Device != null) Device.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(value, 0, 1); }
            catch { }
        }
    }

    public bool MasterMuted
    {
        get
        {
            try { return Device?.AudioEndpointVolume.Mute ?? false; }
            catch { return false; }
        }
        set
        {
            try { if (Device != null) Device.AudioEndpointVolume.Mute = value; }
            catch { }
        }
    }

    /// <summary>Sets the app's session volume, or the master volume when the
    /// app has no session.</summary>
    public void SetVolume(string appId, float value)
    {
        value = Math.Clamp(value, 0, 1);
        try
        {
            var s = FindSession(appId);
            if (s != null) s.SimpleAudioVolume.Volume = value;
            else if (Device != null) Device.AudioEndpointVolume.MasterVolumeLevelScalar = value;
        }
        catch { }
    }

    /// <summary>A playable output endpoint, for the mixer's device list.</summary>
    public sealed record OutputDeviceInfo(string Id, string Name, bool IsDefault);

    /// <summary>An app's audio session, for the mixer widget.</summary>
    public sealed record AppSound(string Name, float Volume, bool Muted, string? ExePath = null, bool Active = false);

    // MMDevice.ID is the endpoint *instance* GUID, i.e. {0.0.0.00000000}.{guid}
    // — that full string is what IPolicyConfig wants.
    public List<OutputDeviceInfo> ListOutputDevices()
    {
        var list = new List<OutputDeviceInfo>();
        try
        {
            string? defId = null;
            // The default is looked up separately so each entry can be flagged. If that lookup
            // fails, no entry is marked default.
            // Each device object is disposed once its id and name are read.
            try { using var def = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia); defId = def?.ID; } catch { }
            foreach (var d in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                using (d)
                {
                    try { list.Add(new OutputDeviceInfo(d.ID, d.FriendlyName, d.ID == defId)); }
                    catch { }
                }
            }
        }
        catch (Exception ex) { Log.Write("audio devices: " + ex.Message); }
        return list;
    }

    /// <summary>
    /// Switches the default output device for the console, multimedia and
    /// communications roles.
    /// </summary>
    public bool SetDefaultOutputDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        try
        {
            var cfg = (IPolicyConfig)new PolicyConfigClient();
            // All three roles are set so that playback and call audio both move to the new device.
            cfg.SetDefaultEndpoint(deviceId, ERole.eConsole);
            cfg.SetDefaultEndpoint(deviceId, ERole.eMultimedia);
            cfg.SetDefaultEndpoint(deviceId, ERole.eCommunications);
            // The bound device just changed; rebind the level meter too.
            try { _device?.Dispose(); } catch { }
            _device = null;
            _meter = null;
            _foundFor = "";
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("set output device: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The values 0, 1 and 2 are passed straight to SetDefaultEndpoint as the role, so the member
    /// order must not change.
    /// </summary>
    private enum ERole { eConsole, eMultimedia, eCommunications }

    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        int GetMixFormat(string pszDeviceName, IntPtr ppFormat);
        int GetDeviceFormat(string pszDeviceName, bool bDefault, IntPtr ppFormat);
        int ResetDeviceFormat(string pszDeviceName);
        int SetDeviceFormat(string pszDeviceName, IntPtr pEndpointFormat, IntPtr mixFormat);
        int GetProcessingPeriod(string pszDeviceName, bool bDefault, IntPtr pmftDefaultPeriod, IntPtr pmftMinimumPeriod);
        int SetProcessingPeriod(string pszDeviceName, IntPtr pmftPeriod);
        int GetShareMode(string pszDeviceName, IntPtr pMode);
        int SetShareMode(string pszDeviceName, IntPtr mode);
        int GetPropertyValue(string pszDeviceName, bool bFxStore, IntPtr key, IntPtr pv);
        int SetPropertyValue(string pszDeviceName, bool bFxStore, IntPtr key, IntPtr pv);
        /// <summary>
        /// Vtable slot order matters for this COM interface, since each method is called by its
        /// position. The unused methods above must stay in place and keep their order so that
        /// SetDefaultEndpoint lands in the right slot.
        /// </summary>
        int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId, ERole eRole);
        int SetEndpointVisibility(string pszDeviceName, bool bVisible);
    }
}
