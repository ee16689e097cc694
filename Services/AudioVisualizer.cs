// DynamicIsland.Services.AudioVisualizer
//   Public            : Size . BandCount . Running . FailedAt . SilentFor . Start() . Stop() . Frame() . Bands . Dispose()
//
//   Owns the WASAPI loopback capture and feeds the 2048-sample ring from
//   `OnData`, which NAudio runs on its own thread. `Frame()` snapshots the
//   ring, windows it, transforms and bins it into `Bands`.
namespace DynamicIsland.Services
{
    /// <summary>
    /// Loopback capture of the default output device, plus the FFT that
    /// turns what it hears into a set of band heights.
    /// </summary>
    public sealed class AudioVisualizer : IDisposable
    {
        /// <summary>
        /// Bin width is the sample rate over Size, so 48000 / 2048 ≈ 23.4 Hz per FFT bin.
        /// </summary>
        public const int Size = 2048;               // ~43 ms at 48 kHz
        public const int BandCount = 48;

        private const int AUDCLNT_BUFFERFLAGS_SILENT = 2;

        private readonly object _lock = new();
        /// <summary>
        /// Twice Size, so the newest Size samples are always present; slots not yet written read as
        /// zero.
        /// </summary>
        private readonly float[] _ring = new float[4096];   // mono mix of what we hear
        private int _write;
        private int _channels = 2;
        private int _rate = 48000;
        private bool _float = true;                 // 32-bit float vs 16-bit PCM
        private long _loudAt;

        private readonly float[] _window = Spectrum.Hann(Size);
        private readonly float[] _re = new float[Size], _im = new float[Size];
        private readonly float[] _now = new float[BandCount];

        private NAudio.Wave.WasapiRecorder? _rec;
        private int[] _edges = Spectrum.BandEdges(BandCount, 30, 16000, 48000, Size);

        /// <summary>What the island draws; written only from Frame().</summary>
        public float[] Bands { get; } = new float[BandCount];
        public bool Running => _rec != null;

        // When capture last failed to start.
        public DateTime FailedAt { get; private set; }

        // How long since the last audible, non-silent buffer.
        public TimeSpan SilentFor => TimeSpan.FromMilliseconds(Environment.TickCount64 - Interlocked.Read(ref _loudAt));

        public void Start()
        {
            if (_rec != null) return;
            NAudio.Wave.WasapiRecorder? rec = null;
            try
            {
                rec = new NAudio.Wave.WasapiRecorderBuilder()
                    .WithLoopbackCapture()
                    .Build();
                var wf = rec.WaveFormat;
                _channels = Math.Max(1, wf.Channels);
                _rate = wf.SampleRate;
                _float = wf.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat
                      || (wf is NAudio.Wave.WaveFormatExtensible && wf.BitsPerSample == 32);
                // Only 32-bit float and 16-bit PCM can be decoded by OnData; any other format ends
                // the start attempt here and records FailedAt.
                if (!_float && wf.BitsPerSample != 16) { rec.Dispose(); Log.Write($"visualiser: unsupported format {wf}"); FailedAt = DateTime.Now; return; }
                // Band edges depend on the real device rate, so they are rebuilt once the format
                // is known.
                _edges = Spectrum.BandEdges(BandCount, 30, 16000, _rate, Size);

                rec.DataAvailable += OnData;
                // A capture ended by an error, such as unplugged headphones, is stopped here too, so
                // Running turns false and the island starts a new one instead of keeping still bars.
                rec.RecordingStopped += (_, e) =>
                {
                    if (e.Exception != null) { Log.Write("visualiser stopped: " + e.Exception.Message); FailedAt = DateTime.Now; if (_rec == rec) Stop(); }
                };
                // Resets the loudness clock so SilentFor counts from the moment capture opens, not
                // from earlier quiet.
                Interlocked.Exchange(ref _loudAt, Environment.TickCount64);   // grace from open
                rec.StartRecording();
                _rec = rec;
            }
            // A recorder built but not started is disposed here, so a retry does not leave it behind.
            catch (Exception ex) { try { rec?.Dispose(); } catch { } Log.Write("visualiser: " + ex.Message); FailedAt = DateTime.Now; _rec = null; }
        }

        public void Stop()
        {
            var rec = _rec;
            // Cleared before stopping, so Frame() returns early from here on.
            _rec = null;
            if (rec == null) return;
            try { rec.StopRecording(); } catch (Exception ex) { Log.Write("visualiser stop: " + ex.Message); }
            try { rec.Dispose(); } catch { }
            // Drops the bars to zero so a stopped visualiser shows nothing.
            Array.Clear(Bands);
        }

        // Runs on NAudio's thread. Only the ring and the peak flow out.
        private void OnData(ReadOnlySpan<byte> buffer, NAudio.CoreAudioApi.AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
        {
            // No _rec check: Stop() clears it first and disposes second, and
            // the ring is only ever drained under the same lock that this
            // takes. A straggling buffer lands in a dead array, harmlessly.
            int bytesPer = _float ? 4 : 2;
            // A trailing partial frame is dropped. For example, 3840 bytes of stereo float make
            // 480 frames, which is 10 ms at 48 kHz.
            int frames = buffer.Length / (bytesPer * _channels);
            float peak = 0f;
            lock (_lock)
            {
                for (int f = 0; f < frames; f++)
                {
                    float mix = 0f;
                    for (int c = 0; c < _channels; c++)
                    {
                        int o = (f * _channels + c) * bytesPer;
                        mix += _float
                            ? BitConverter.ToSingle(buffer.Slice(o, 4))
                            : BitConverter.ToInt16(buffer.Slice(o, 2)) / 32768f;
                    }
                    mix /= _channels;   // signals are largely common across channels; summing doubles and clips
                    if (Math.Abs(mix) > peak) peak = Math.Abs(mix);
                    _ring[_write] = mix;
                    // Wraps at the ring length and overwrites the oldest samples.
                    _write = (_write + 1) % _ring.Length;
                }
            }
            // Only audible buffers not flagged silent refresh the loudness clock.
            if (peak > 0.004f && ((int)flags & AUDCLNT_BUFFERFLAGS_SILENT) == 0)
                Interlocked.Exchange(ref _loudAt, Environment.TickCount64);
        }

        /// <summary>UI thread, once per render: latest window, to the bands once.</summary>
        public void Frame()
        {
            if (_rec == null) return;
            lock (_lock)
            {
                // Oldest-first slice of the ring, windowed as it is copied.
                int start = (_write - Size + _ring.Length) % _ring.Length;
                for (int i = 0; i < Size; i++)
                {
                    _re[i] = _ring[(start + i) % _ring.Length] * _window[i];
                    // The FFT works in place, so the imaginary part left by the last frame must be
                    // zeroed.
                    _im[i] = 0f;
                }
            }
            // Runs outside the lock so the capture thread is never held up by the transform.
            Spectrum.Fft(_re, _im);
            Spectrum.Bands(_re, _im, _edges, _now);
            Spectrum.Smooth(Bands, _now, attack: 0.6f, decay: 0.12f);

        }

        public void Dispose() => Stop();
    }
}
