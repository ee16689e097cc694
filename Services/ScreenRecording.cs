/*
 * Records the main monitor to an H.264 MP4 file with ScreenRecorderLib, optionally adding the
 * default loopback and microphone devices. Start turns the quality and frame rate settings into
 * recorder options, creates a recorder and begins writing to a timestamped file in the resolved
 * folder, and Stop only asks the recorder to stop. Both completion and failure go through Done,
 * which clears the state and raises Finished with a path or an error. IsRecording guards Start and
 * Stop, so only one recording runs at a time.
 */
using System.IO;
using ScreenRecorderLib;

namespace DynamicIsland.Services;

// Запись экрана.
public sealed class ScreenRecording
{
    /// <summary>
    /// Set only between a successful Start and Done or a failed start, and always cleared before it
    /// is disposed.
    /// </summary>
    private Recorder? _recorder;

    // Запись идёт прямо сейчас.
    public bool IsRecording { get; private set; }

    // Момент начала записи.
    public DateTime StartedAt { get; private set; }

    // Закончилась запись: путь к файлу при успехе, сообщение об ошибке при неудаче.
    public event Action<string?, string?>? Finished;

    // Папка по умолчанию: прежняя «Dynamic Island», если она уже есть, иначе новая.
    public static string VideosFolder
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            var dir = Path.Combine(root, "Dynamic Island");
            // When the first folder is missing, the other name is used, and CreateDirectory makes
            // it if needed.
            if (!Directory.Exists(dir))
                dir = Path.Combine(root, "Teldelia Music");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // Папка сохранения: своя — если указана и доступна, система — в любом другом случае.
    public static string ResolveFolder(string? customFolder)
    {
        if (!string.IsNullOrWhiteSpace(customFolder))
        {
            try
            {
                // CreateDirectory does nothing for an existing folder, so this call both creates
                // and tests the folder; any exception falls back to the default folder.
                Directory.CreateDirectory(customFolder);
                return customFolder;
            }
            catch { /* недоступная папка — падаем в системную */ }
        }
        return VideosFolder;
    }

    public void Start(bool systemAudio, bool microphone, string? folder = null,
        string quality = "native", int fps = 60)
    {
        // A Start during a recording is ignored, not queued.
        if (IsRecording) return;

        // For example, 240 becomes 120 and 5 becomes 15.
        fps = Math.Clamp(fps, 15, 120);
        // Качество → уровень Quality кодировщика.
        var encoderQuality = quality switch
        {
            "720p" => 70,
            "1080p" => 82,
            "1440p" => 90,
            _ => 92, // родное разрешение
        };
        var outSize = quality switch
        {
            "720p" => new ScreenSize(1280, 720),
            "1080p" => new ScreenSize(1920, 1080),
            "1440p" => new ScreenSize(2560, 1440),
            _ => null, // родное разрешение: размер кадра не задаём
        };

        var sources = new SourceOptions
        {
            RecordingSources = { new DisplayRecordingSource(DisplayRecordingSource.MainMonitor) }
        };

        var audio = new AudioOptions { IsAudioEnabled = systemAudio || microphone };
        audio.AudioSources ??= new List<AudioSourceBase>();
        if (systemAudio)
        {
            // Loopback — это запись с вывода динамиков/наушников: PC-звук так и пишется.
            try
            {
                var loops = Recorder.GetSystemAudioLoopbackDevices();
                // The default device is preferred, then the first listed; an empty list adds
                // nothing.
                var dev = loops.FirstOrDefault(d => d.IsDefaultDevice) ?? loops.FirstOrDefault();
                if (dev is not null) audio.AudioSources.Add(dev);
            }
            catch (Exception ex) { Log.Write("record loopback audio: " + ex.Message); }
        }
        if (microphone)
        {
            try
            {
                var caps = Recorder.GetSystemAudioCaptureDevices();
                var dev = caps.FirstOrDefault(d => d.IsDefaultDevice) ?? caps.FirstOrDefault();
                if (dev is not null) audio.AudioSources.Add(dev);
            }
            catch (Exception ex) { Log.Write("record mic audio: " + ex.Message); }
        }
        // Recomputed from the devices actually found, so a request for audio with no device found
        // leaves audio disabled.
        audio.IsAudioEnabled = audio.AudioSources.Count > 0;

        var outOpts = new OutputOptions
        {
            // Видео; заданный размер кадра вписывается с сохранением пропорций.
            RecorderMode = RecorderMode.Video,
            Stretch = StretchMode.Uniform
        };
        if (outSize is not null) outOpts.OutputFrameSize = outSize;

        var options = new RecorderOptions
        {
            SourceOptions = sources,
            OutputOptions = outOpts,
            AudioOptions = audio,
            VideoEncoderOptions = new VideoEncoderOptions
            {
                Framerate = fps,
                IsFixedFramerate = false,
                IsHardwareEncodingEnabled = true,
                Quality = encoderQuality,
                Encoder = new H264VideoEncoder
                {
                    BitrateMode = H264BitrateControlMode.Quality, EncoderProfile = H264Profile.High
                }
            },
        };

        // Курсор всегда на записи.
        options.MouseOptions = new MouseOptions { IsMousePointerEnabled = true };

        try
        {
            _recorder = Recorder.CreateRecorder(options);
            // Handlers are attached before Record, so a completion or failure reported after
            // recording begins reaches Done.
            _recorder.OnRecordingComplete += (_, e) => Done(e.FilePath, null);
            _recorder.OnRecordingFailed += (_, e) => Done(null, e.Error);

            // Hyphens replace colons in the time because colons are not allowed in Windows file
            // names.
            var path = Path.Combine(ResolveFolder(folder),
                Loc.T("Запись экрана") + DateTime.Now.ToString(" yyyy-MM-dd HH-mm-ss") + ".mp4");
            StartedAt = DateTime.Now;
            // Set before Record; if Record throws, the catch resets it.
            IsRecording = true;
            _recorder.Record(path);
        }
        catch (Exception ex)
        {
            IsRecording = false;
            // The recorder is detached first and dispose errors are swallowed, so the failure
            // still reaches Finished.
            var r = _recorder;
            _recorder = null;
            try { r?.Dispose(); } catch { }
            Log.Write("record start failed: " + ex.Message);
            Finished?.Invoke(null, ex.Message);
        }
    }

    public void Stop()
    {
        if (!IsRecording) return;
        // IsRecording stays true until the recorder reports back through Done.
        _recorder?.Stop();
    }

    private void Done(string? path, string? error)
    {
        // State is cleared before Finished is raised, so a handler already sees IsRecording false
        // and can start again.
        IsRecording = false;
        var r = _recorder;
        _recorder = null;
        Finished?.Invoke(path, error);

        // Recorder освобождаем с небольшой задержкой после завершения записи.
        _ = Task.Run(async () =>
        {
            // The local copy r is disposed, not the field, so a recorder made by a new Start
            // meanwhile is left alone.
            await Task.Delay(500);
            try { r?.Dispose(); } catch { }
        });
    }
}
