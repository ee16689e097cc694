// Stand-in for ScreenRecorderLib, which NuGet does not serve here. It has no recorder: Record
// reports that through OnRecordingFailed, and the audio device lists are empty.
namespace ScreenRecorderLib;

// The recorder. Record never records; it raises OnRecordingFailed from a background task, as a
// recorder reports from its own thread, so the caller's handlers run off the calling thread.
public sealed class Recorder : IDisposable
{
    private const string NoRecorder = "This build has no screen recorder (ScreenRecorderLib stand-in).";

    private Recorder() { }

    // The options are not used: there is nothing to record with.
    public static Recorder CreateRecorder(RecorderOptions options) => new();

    // No audio devices: the stand-in has no audio capture.
    public static List<AudioDevice> GetSystemAudioLoopbackDevices() => new();

    public static List<AudioDevice> GetSystemAudioCaptureDevices() => new();

    // Never raised, since no recording is ever made; handlers are therefore not kept.
    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete
    {
        add { }
        remove { }
    }

    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    // Writes no file at the path; reports the failure asynchronously.
    public void Record(string path)
    {
        _ = Task.Run(() => OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(NoRecorder)));
    }

    // Nothing is running, so there is nothing to stop; the failure from Record still arrives.
    public void Stop() { }

    public void Dispose() { }
}

public sealed class RecordingCompleteEventArgs : EventArgs
{
    public RecordingCompleteEventArgs(string filePath) => FilePath = filePath;

    public string FilePath { get; }
}

public sealed class RecordingFailedEventArgs : EventArgs
{
    public RecordingFailedEventArgs(string error) => Error = error;

    public string Error { get; }
}

// An audio device as the two device lists return it (both lists are always empty here).
public sealed class AudioDevice : AudioSourceBase
{
    public bool IsDefaultDevice { get; set; }
}
