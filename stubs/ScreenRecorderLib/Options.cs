// Stand-in for ScreenRecorderLib, which NuGet does not serve here. It has no recorder and reports
// that through OnRecordingFailed; these option types only carry the settings the caller sets.
namespace ScreenRecorderLib;

public sealed class RecorderOptions
{
    public SourceOptions? SourceOptions { get; set; }
    public OutputOptions? OutputOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public MouseOptions? MouseOptions { get; set; }
}

public sealed class SourceOptions
{
    public List<DisplayRecordingSource> RecordingSources { get; } = new();
}

public sealed class DisplayRecordingSource
{
    public const string MainMonitor = "MainMonitor";

    // The display name is not kept: there is no display capture.
    public DisplayRecordingSource(string deviceName) { }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }

    // Null until the caller sets it.
    public List<AudioSourceBase>? AudioSources { get; set; }
}

public abstract class AudioSourceBase
{
}

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public StretchMode Stretch { get; set; }

    // Null means the display's own size.
    public ScreenSize? OutputFrameSize { get; set; }
}

public sealed class ScreenSize
{
    // The size is not kept: nothing is encoded.
    public ScreenSize(int width, int height) { }
}

public sealed class VideoEncoderOptions
{
    public int Framerate { get; set; }
    public bool IsFixedFramerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public int Quality { get; set; }
    public H264VideoEncoder? Encoder { get; set; }
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class MouseOptions
{
    public bool IsMousePointerEnabled { get; set; }
}

public enum RecorderMode
{
    Video,
}

public enum StretchMode
{
    Uniform,
}

public enum H264BitrateControlMode
{
    Quality,
}

public enum H264Profile
{
    High,
}
