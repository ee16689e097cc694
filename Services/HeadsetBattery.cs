using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DynamicIsland.Services;

/// <summary>Headset battery over HID++, queried directly on the Logitech vendor interface so no
/// Logitech software is needed, with G HUB's local API as an alternative source. Tries 0x1004
/// UnifiedBattery first, then 0x1000 BatteryLevelStatus, then the voltage features.</summary>
public static class HeadsetBattery
{
    [StructLayout(LayoutKind.Sequential)]
    private struct HIDD_ATTRIBUTES { public int Size; public ushort VendorID, ProductID, VersionNumber; }

    [DllImport("hid.dll")] private static extern void HidD_GetHidGuid(out Guid g);
    [DllImport("hid.dll")] private static extern bool HidD_GetAttributes(SafeFileHandle h, ref HIDD_ATTRIBUTES a);
    [DllImport("hid.dll")] private static extern bool HidD_GetPreparsedData(SafeFileHandle h, out nint data);
    [DllImport("hid.dll")] private static extern bool HidD_FreePreparsedData(nint data);
    [DllImport("hid.dll")] private static extern int HidP_GetCaps(nint data, out HIDP_CAPS caps);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(ref Guid g, string? e, nint p, int flags);
    [DllImport("setupapi.dll")] private static extern bool SetupDiEnumDeviceInterfaces(nint set,
        nint info, ref Guid g, int i, ref SP_DEVICE_INTERFACE_DATA d);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref SP_DEVICE_INTERFACE_DATA d,
        nint detail, int size, out int required, nint info);
    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(nint set);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        nint sec, uint disp, uint flags, nint template);

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA { public int cbSize; public Guid InterfaceClassGuid; public int Flags; public nint Reserved; }
    /// <summary>
    /// HidP_GetCaps fills this in place, so the field order and the 17 reserved words must match
    /// the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HIDP_CAPS
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength,
                      FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps,
                      NumberInputValueCaps, NumberInputDataIndices, NumberOutputButtonCaps,
                      NumberOutputValueCaps, NumberOutputDataIndices, NumberFeatureButtonCaps,
                      NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    private const ushort LogitechVid = 0x046D;
    /// <summary>
    /// This goes in the low nibble of byte 3 and replies echo it, which lets Call tell its own
    /// answer from other traffic.
    /// </summary>
    private const byte SwId = 0x0A;

    public sealed record Reading(string Device, int Percent, bool Charging, string Method);

    /// <summary>True when any Logitech HID interface carries this product id.</summary>
    public static bool HasDevice(ushort pid)
        => HidPaths(LogitechVid).Any(p => p.Contains($"pid_{pid:x4}", StringComparison.OrdinalIgnoreCase));

    /// <summary>Probe the Logitech vendor interface directly; null if no answer appears within
    /// the timeout (headset asleep or off).</summary>
    public static Reading? Read(string deviceName = "Logitech")
    {
        foreach (string path in HidPaths(LogitechVid))
        {
            try
            {
                SafeFileHandle? handle = Open(path, out var caps);
                using (handle)
                {
                    // Only interfaces with a 20-byte output report take the long reports Call
                    // writes. A null handle is skipped, and the using accepts null.
                    if (handle == null || caps.OutputReportByteLength != 20) continue;
                    // isAsync must match the overlapped open in Open.
                    using var fs = new FileStream(handle, FileAccess.ReadWrite, 20, isAsync: true);
                    // The first device index that yields a reading wins, and later ones are not
                    // asked.
                    foreach (byte dev in new byte[] { 0xFF, 0x01, 0x02 })    // receiver, direct link, paired slot 2
                    {
                        Reading? reading = Probe(fs, dev);
                        if (reading != null) return reading with { Device = deviceName };
                    }
                }
            }
            catch { /* device vanished mid-probe */ }
        }
        return null;
    }

    /// <summary>Battery via G HUB's local WebSocket API; empty when G HUB does not answer.</summary>
    public static async Task<List<Reading>> ReadFromGHubAsync()
    {
        using var ws = new ClientWebSocket();
        ws.Options.AddSubProtocol("json");
        ws.Options.SetRequestHeader("Origin", "file://");
        // One 3-second budget covers the connect and every request together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var result = new List<Reading>();
        try
        {
            await ws.ConnectAsync(new Uri("ws://localhost:9010"), cts.Token);
            // A missing list or deviceInfos array gives an empty result.
            if (await Request("/devices/list") is not { } list
                || !list.TryGetProperty("deviceInfos", out var infos)) return result;
            foreach (var d in infos.EnumerateArray())
            {
                // Skip devices that explicitly report no battery status.
                if (d.TryGetProperty("capabilities", out var caps) && caps.TryGetProperty("hasBatteryStatus", out var hb)
                    && hb.ValueKind == JsonValueKind.False) continue;
                // A device without an id throws, and the catch then returns the readings gathered
                // so far.
                var id = d.GetProperty("id").GetString()!;
                string name = d.TryGetProperty("displayName", out var dn) ? dn.GetString() ?? id : id;
                var state = await Request($"/battery/{id}/state");
                // The percentage is truncated, e.g. 87.9 becomes 87. A missing charging flag reads
                // as not charging.
                if (state?.TryGetProperty("percentage", out var pct) == true)
                    result.Add(new(name ?? "", (int)pct.GetDouble(),
                        state.Value.TryGetProperty("charging", out var ch) && ch.GetBoolean(), "G HUB"));
            }
        }
        catch { /* G HUB not running or WebSocket blocked */ }
        return result;

        // Send a request; read up to ten messages until the reply for this exact path arrives.
        async Task<JsonElement?> Request(string path)
        {
            string req = JsonSerializer.Serialize(new { msgId = "", verb = "GET", path });
            await ws.SendAsync(Encoding.UTF8.GetBytes(req), WebSocketMessageType.Text, true, cts.Token);
            // Replies larger than the buffer are assembled across several receives into the
            // stream.
            var buf = new byte[65_536];
            // Messages for other paths are discarded. After ten without a match the request gives
            // null.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, cts.Token);
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                using var doc = JsonDocument.Parse(ms.ToArray());
                if (doc.RootElement.TryGetProperty("path", out var p) && p.GetString() == path)
                    return doc.RootElement.TryGetProperty("payload", out var payload) ? payload.Clone() : null;
            }
            return null;
        }
    }

    /// <summary>
    /// Tries each source in turn. A feature index of 0 means the feature is absent, and a charge of
    /// 0 or above 100 falls through to the next source. Device is left empty for Read to fill.
    /// </summary>
    private static Reading? Probe(FileStream fs, byte dev)
    {
        // Newest protocol first: 0x1004 UnifiedBattery — function 1 returns the charge level
        // and charge status; status 1–3 counts as charging.
        if (Feature(fs, dev, 0x1004) is byte u && u > 0
            && Call(fs, dev, u, func: 1) is { } ub
            && ub[4] is > 0 and <= 100)
            return new("", ub[4], ub[6] is >= 1 and <= 3, "HID++ 0x1004");

        // Older protocol: 0x1000 BatteryLevelStatus — function 0 gives percentage + charge status;
        // status 1–4 counts as charging.
        if (Feature(fs, dev, 0x1000) is byte d && d > 0
            && Call(fs, dev, d, func: 0) is { } bl
            && bl[4] is > 0 and <= 100)
            return new("", bl[4], bl[6] is >= 1 and <= 4, "HID++ 0x1000");

        // Fallback: voltage (millivolts) → percentage via curve. Bit 7 (0x80) marks charging;
        // 0x1F20 also reports it in the low two bits.
        foreach (ushort feat in new ushort[] { 0x1001, 0x1F20 })
            if (Feature(fs, dev, feat) is byte idx && idx > 0
                && Call(fs, dev, idx, func: 0) is { } bas)
            {
                // Bytes 4–5 hold big-endian millivolts, e.g. 0x0F, 0xA0 gives 4000 mV.
                int mv = (bas[4] << 8) | bas[5];
                // Readings outside 3001–4499 mV are ignored and the next voltage feature is tried.
                if (mv is > 3000 and < 4500)
                    return new("", VoltageToPercent(mv),
                        ((bas[6] & 0x03) != 0 && feat == 0x1F20) || (bas[6] & 0x80) != 0,
                        $"HID++ 0x{feat:X4} {mv} mV");
            }
        return null;
    }

    // LiPo open-circuit curve.
    private static int VoltageToPercent(int mv)
    {
        (int v, int pct)[] curve =
        {
            (4186, 100), (4067, 90), (3989, 80), (3922, 70), (3859, 60),
            (3811, 50), (3778, 40), (3751, 30), (3717, 20), (3671, 10), (3462, 0),
        };
        if (mv >= curve[0].v) return 100;
        // The curve must stay sorted by falling voltage. Between neighbours the value is
        // interpolated linearly, e.g. 3800 mV lies between 3778 (40) and 3811 (50): 40 + 22/33 ×
        // 10 ≈ 46.7, which rounds to 47.
        for (int i = 1; i < curve.Length; i++)
            if (mv >= curve[i].v)
            {
                var (hv, hp) = curve[i - 1];
                var (lv, lp) = curve[i];
                return (int)Math.Round(lp + (mv - lv) / (double)(hv - lv) * (hp - lp));
            }
        // Only reached below 3462 mV.
        return 0;
    }

    /// <summary>Feature index for a feature id, via the root feature (0x0000).</summary>
    private static byte? Feature(FileStream fs, byte dev, ushort feature)
        => Call(fs, dev, 0x00, func: 0, (byte)(feature >> 8), (byte)feature) is { } r ? r[4] : null;

    /// <summary>One HID++ long exchange; returns the 20-byte reply, or null on an error reply or timeout.</summary>
    private static byte[]? Call(FileStream fs, byte dev, byte featIdx, byte func, params byte[] args)
    {
        var msg = new byte[20];
        msg[0] = 0x11;   // long report
        msg[1] = dev;
        msg[2] = featIdx;
        // The function goes in the high nibble and the software id in the low one.
        msg[3] = (byte)((func << 4) | SwId);
        // At most 16 argument bytes fit after the 4-byte header, and any further bytes are
        // dropped.
        Array.Copy(args, 0, msg, 4, Math.Min(args.Length, 16));
        fs.Write(msg, 0, msg.Length);
        fs.Flush();

        // The 700 ms deadline covers all reads together, not each one. A read still pending at the
        // deadline is cancelled, so it cannot take the reply to a later request.
        var deadline = DateTime.Now.AddMilliseconds(700);
        using var cancel = new CancellationTokenSource();
        var buf = new byte[20];
        while (DateTime.Now < deadline)
        {
            var t = fs.ReadAsync(buf, 0, buf.Length, cancel.Token);
            if (!t.Wait(deadline - DateTime.Now)) { cancel.Cancel(); return null; }
            // Reads shorter than 7 bytes are ignored.
            if (t.Result < 7) continue;
            // Only 0x10 or 0x11 reports from this device index count, and traffic from other
            // indices is skipped.
            if (buf[0] is not (0x10 or 0x11) || buf[1] != dev) continue;
            // Error replies: 0xFF echoing the feature index, or a short report with 0x8F.
            if (buf[2] == 0xFF && buf[3] == featIdx) return null;
            if (buf[0] == 0x10 && buf[2] == 0x8F) return null;
            // A reply matches on the feature index and the echoed function/software-id byte.
            if (buf[2] == featIdx && buf[3] == msg[3]) return (byte[])buf.Clone();
        }
        return null;
    }

    private static IEnumerable<string> HidPaths(ushort vid)
    {
        HidD_GetHidGuid(out var g);
        // 0x12 is DIGCF_PRESENT | DIGCF_DEVICEINTERFACE, so only present devices are listed,
        // enumerated by interface.
        nint set = SetupDiGetClassDevs(ref g, null, nint.Zero, 0x12);
        var paths = new List<string>();
        try
        {
            var di = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            // Enumeration ends when the call returns false past the last item.
            for (int i = 0; SetupDiEnumDeviceInterfaces(set, nint.Zero, ref g, i, ref di); i++)
            {
                // This sizing call fails by design and only fills req.
                SetupDiGetDeviceInterfaceDetail(set, ref di, nint.Zero, 0, out int req, nint.Zero);
                nint detail = Marshal.AllocHGlobal(req);
                try
                {
                    // cbSize is the fixed struct size (8 on 64-bit, 6 on 32-bit), not the
                    // allocation size.
                    Marshal.WriteInt32(detail, nint.Size == 8 ? 8 : 6);
                    if (SetupDiGetDeviceInterfaceDetail(set, ref di, detail, req, out _, nint.Zero))
                    {
                        // The path string follows the 4-byte cbSize field.
                        string p = Marshal.PtrToStringUni(detail + 4) ?? "";
                        if (p.Contains($"vid_{vid:x4}", StringComparison.OrdinalIgnoreCase)) paths.Add(p);
                    }
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        // Paths are collected into a list so the device info set is destroyed before callers
        // iterate.
        return paths;
    }

    private static SafeFileHandle? Open(string path, out HIDP_CAPS caps)
    {
        caps = default;
        var h = CreateFile(path, 0xC0000000, 3, nint.Zero, 3, 0x40000000, nint.Zero);  // read+write, overlapped
        // A failed open gives null, so Read skips the path.
        if (h.IsInvalid) { h.Dispose(); return null; }
        // If preparsed data is unavailable, caps stays default, and its output length of 0 makes
        // Read skip the path.
        if (HidD_GetPreparsedData(h, out nint p)) { HidP_GetCaps(p, out caps); HidD_FreePreparsedData(p); }
        return h;
    }
}
