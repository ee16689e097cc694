/*
 * Runs a local speech service as a Python child process and talks to it over HTTP on the loopback
 * address. StartInBackground throttles and launches EnsureServerRunningAsync. That method writes
 * the embedded server script, installs the Python environment and model through
 * BootstrapEnvironmentAsync when they are missing, starts the process and polls its health
 * endpoint until _isReady is set. SynthesizeWavAsync checks a memory cache and then a disk cache,
 * both keyed by CacheKey, before posting to /tts; TranscribePcm16Async posts raw 16-bit PCM to
 * /stt. The static flags _isReady and _starting tie these paths together: request failures clear
 * _isReady so a later call starts the server again, and StopServer kills the process tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DynamicIsland.Services
{
    /// <summary>
    /// All state is static, so every caller in the process shares one server process, one pair of
    /// caches and one HttpClient.
    /// </summary>
    public static class SileroTtsService
    {
        /// <summary>
        /// Port reaches the script through the SILERO_PORT environment variable, so the client URL
        /// and the server's listening port stay in step when only this constant changes.
        /// </summary>
        private const int Port = 5055;
        private static readonly string BaseUrl = $"http://127.0.0.1:{Port}";
        /// <summary>
        /// Default voice when SynthesizeWavAsync gets no speaker; it is also handed to the server
        /// at launch as SILERO_SPEAKER. The server replaces any name outside its own five-voice
        /// list with that default.
        /// </summary>
        public static string Speaker { get; set; } = "eugene";

        /// <summary>
        /// Everything the service installs or writes lives under the per-user local application
        /// data folder. Deleting this folder makes IsInstalledLocally false, so the next start
        /// reinstalls everything.
        /// </summary>
        private static readonly string RootDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DynamicIsland", "silero-tts");
        private static readonly string PyDir = Path.Combine(RootDir, "python");
        private static readonly string PyExe = Path.Combine(PyDir, "python.exe");
        /// <summary>
        /// The script loads the model by the same file name relative to its own folder, so
        /// ModelPath and ServerScriptPath must stay in the same RootDir.
        /// </summary>
        private static readonly string ModelPath = Path.Combine(RootDir, "v4_ru.pt");
        private static readonly string ServerScriptPath = Path.Combine(RootDir, "silero_server.py");
        /// <summary>
        /// Holds one file per cached phrase, named by CacheKey plus ".wav".
        /// </summary>
        private static readonly string CacheDir = Path.Combine(RootDir, "cache");

        /// <summary>
        /// The child process launched by EnsureServerRunningAsync; it stays null when an
        /// already-running server was adopted instead.
        /// </summary>
        private static Process _serverProc;
        /// <summary>
        /// Reads the child's entire stderr; it is awaited only after the process has exited, to log
        /// why it exited.
        /// </summary>
        private static Task<string> _serverErr;
        /// <summary>
        /// Set only after a successful /health probe; cleared by failed synthesis requests, HTTP
        /// errors during transcription and StopServer. Volatile because thread-pool tasks read and
        /// write it without a lock.
        /// </summary>
        private static volatile bool _isReady;
        /// <summary>
        /// True while a background start task is running; SynthesizeWavAsync uses it to decide how
        /// long to wait for readiness.
        /// </summary>
        private static volatile bool _starting;
        /// <summary>
        /// TickCount64 of the last StartInBackground attempt, used for the 15-second throttle.
        /// </summary>
        private static long _lastStartAttemptTick;
        /// <summary>
        /// Entries are added only while the cache holds fewer than 128 and are never removed, so
        /// once it is full, new phrases are cached only on disk.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> MemCache = new();
        /// <summary>
        /// Shared by health, /tts and /stt requests. Its 20-second timeout bounds a synthesis
        /// request, while ProbeHealthAsync and TranscribePcm16Async set shorter limits through
        /// linked tokens.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Serializes EnsureServerRunningAsync so only one sequence at a time probes, installs and
        /// launches.
        /// </summary>
        private static readonly SemaphoreSlim StartLock = new(1, 1);

        /// <summary>
        /// Python source for the server. It loads the TTS model once and lazily loads a small
        /// Whisper model on CPU, unloading it after 900 idle seconds. It serves GET /health, POST
        /// /tts (JSON text, speaker and sample_rate in, WAV out) and POST /stt (raw PCM16 body plus
        /// an optional URL-encoded X-Wake-Word header in, JSON text out). It synthesizes a warm-up
        /// phrase before serving. The file is rewritten from this string before every launch, so
        /// edits here take effect on the next start.
        /// </summary>
        private const string ServerScriptSource = """
            import ctypes, gc, io, json, os, re, threading, time, urllib.parse, wave
            from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
            import numpy as np
            import torch

            os.environ["HF_HUB_DISABLE_SYMLINKS_WARNING"] = "1"
            ROOT_DIR = os.path.dirname(os.path.abspath(__file__))
            MODEL_PATH = os.path.join(ROOT_DIR, "v4_ru.pt")
            WHISPER_CACHE = os.path.join(ROOT_DIR, "whisper-cache")
            PORT = int(os.environ.get("SILERO_PORT", "5055"))
            DEFAULT_SPEAKER = os.environ.get("SILERO_SPEAKER", "eugene")
            SAMPLE_RATE = 48000
            WHISPER_IDLE_SECONDS = 900.0

            torch.set_num_threads(min(4, os.cpu_count() or 4))
            importer = torch.package.PackageImporter(MODEL_PATH)
            model = importer.load_pickle("tts_models", "model")
            model.to(torch.device("cpu"))
            model_lock = threading.Lock()

            whisper_model = None
            whisper_last_used = 0.0
            whisper_lock = threading.Lock()

            def trim_working_set():
                try:
                    gc.collect()
                    h = ctypes.windll.kernel32.GetCurrentProcess()
                    ctypes.windll.psapi.EmptyWorkingSet(h)
                except Exception:
                    pass

            def ensure_whisper_loaded():
                global whisper_model, whisper_last_used
                if whisper_model is not None:
                    whisper_last_used = time.monotonic()
                    return whisper_model
                try:
                    from faster_whisper import WhisperModel
                    threads = min(8, os.cpu_count() or 4)
                    try:
                        wm = WhisperModel("small", device="cpu", compute_type="int8", cpu_threads=threads, download_root=WHISPER_CACHE, local_files_only=True)
                    except Exception:
                        wm = WhisperModel("small", device="cpu", compute_type="int8", cpu_threads=threads, download_root=WHISPER_CACHE)
                    whisper_model = wm
                    whisper_last_used = time.monotonic()
                    return whisper_model
                except Exception:
                    whisper_model = None
                    return None

            def preload_whisper():
                with whisper_lock:
                    ensure_whisper_loaded()

            def whisper_idle_reaper():
                global whisper_model
                while True:
                    time.sleep(15)
                    if whisper_model is not None and (time.monotonic() - whisper_last_used) >= WHISPER_IDLE_SECONDS:
                        with whisper_lock:
                            if whisper_model is not None and (time.monotonic() - whisper_last_used) >= WHISPER_IDLE_SECONDS:
                                whisper_model = None
                                trim_working_set()

            def transcribe_pcm16(pcm_bytes, wake_word=""):
                global whisper_last_used
                if len(pcm_bytes) < 3200:
                    return ""
                audio = np.frombuffer(pcm_bytes, dtype=np.int16).astype(np.float32) / 32768.0
                # Remove DC offset so quiet mics decode cleanly
                audio = audio - float(np.mean(audio))
                peak = float(np.max(np.abs(audio)))
                if peak < 0.004:
                    return ""
                # Single clean peak normalization before VAD/trimming
                audio = np.clip(audio * min(10.0, 0.88 / peak), -1.0, 1.0)
                nz = np.where(np.abs(audio) > 0.035)[0]
                if len(nz) == 0:
                    return ""
                s0 = max(0, int(nz[0]) - 4000)
                s1 = min(len(audio), int(nz[-1]) + 4000)
                audio = audio[s0:s1]
                if len(audio) < 2000:
                    return ""
                prompt = f"{wake_word}, Агент. Включи, выключи, выруби звук, Roblox, Discord, Telegram, YouTube, Steam, Spotify, автокликер, режим АФК, анти-АФК, зажми пробел, отпусти зажатые клавиши, стоп, музыка, пауза, открой, закрой, напиши в чат, скриншот, таймер."
                with whisper_lock:
                    wm = ensure_whisper_loaded()
                    if wm is None:
                        return ""
                    whisper_last_used = time.monotonic()
                    try:
                        segs, _ = wm.transcribe(
                            audio,
                            language="ru",
                            beam_size=2,
                            best_of=1,
                            temperature=0.0,
                            repetition_penalty=1.18,
                            no_repeat_ngram_size=3,
                            condition_on_previous_text=False,
                            without_timestamps=True,
                            vad_filter=True,
                            vad_parameters={"min_silence_duration_ms": 350, "speech_pad_ms": 280},
                            no_speech_threshold=0.62,
                            compression_ratio_threshold=2.0,
                            initial_prompt=prompt,
                        )
                        seg_list = list(segs)
                    except Exception:
                        segs, _ = wm.transcribe(
                            audio,
                            language="ru",
                            beam_size=3,
                            temperature=0.0,
                            repetition_penalty=1.18,
                            condition_on_previous_text=False,
                            without_timestamps=True,
                            vad_filter=False,
                            no_speech_threshold=0.62,
                            compression_ratio_threshold=2.0,
                            initial_prompt=prompt,
                        )
                        seg_list = list(segs)
                    whisper_last_used = time.monotonic()
                    text = " ".join(s.text.strip() for s in seg_list if getattr(s, "no_speech_prob", 0.0) < 0.72).strip()
                    low_t = text.lower()
                    if "субтитр" in low_t or "продолжение следует" in low_t or re.search(r"(.)\1{6,}", low_t):
                        return ""
                    return text

            DIGITS_RU = {"0":"ноль","1":"один","2":"два","3":"три","4":"четыре","5":"пять","6":"шесть","7":"семь","8":"восемь","9":"девять"}

            def sanitize(text):
                text = text.replace("—", ", ").replace("–", ", ").replace("…", "...")
                text = re.sub(r"\d", lambda m: " " + DIGITS_RU[m.group(0)] + " ", text)
                text = re.sub(r"[^А-Яа-яЁё0-9\s.,!?;:+\-]", " ", text)
                text = re.sub(r"\s+", " ", text).strip()
                if not text or not re.search(r"[А-Яа-яЁё]", text):
                    return ""
                if text[-1] not in ".!?":
                    text += "."
                return text

            def split_chunks(text, max_len=240):
                if len(text) <= max_len:
                    return [text]
                parts = re.split(r"(?<=[.!?])\s+", text)
                chunks, cur = [], ""
                for p in parts:
                    p = p.strip()
                    if not p: continue
                    if len(cur) + len(p) + 1 <= max_len:
                        cur = (cur + " " + p).strip()
                    else:
                        if cur: chunks.append(cur)
                        cur = p[:max_len]
                if cur: chunks.append(cur)
                return chunks or [text[:max_len]]

            def synth_wav(text, speaker=DEFAULT_SPEAKER, sr=SAMPLE_RATE):
                clean = sanitize(text)
                if not clean: return b""
                if speaker not in ("aidar","baya","kseniya","xenia","eugene"):
                    speaker = DEFAULT_SPEAKER
                audios = []
                with model_lock, torch.inference_mode():
                    for ch in split_chunks(clean):
                        a = model.apply_tts(text=ch, speaker=speaker, sample_rate=sr, put_accent=True, put_yo=True)
                        audios.append(a.cpu().numpy())
                audio = np.concatenate(audios) if len(audios) > 1 else audios[0]
                d1 = int(sr * 0.0045)
                d2 = int(sr * 0.011)
                if len(audio) > d2:
                    polished = audio.copy()
                    polished[d1:] += 0.16 * audio[:-d1]
                    polished[d2:] += 0.09 * audio[:-d2]
                    peak = float(np.max(np.abs(polished)))
                    if peak > 0.95:
                        polished = polished * (0.95 / peak)
                    audio = polished
                pcm = np.clip(audio * 32767.0, -32768, 32767).astype(np.int16)
                buf = io.BytesIO()
                with wave.open(buf, "wb") as wf:
                    wf.setnchannels(1)
                    wf.setsampwidth(2)
                    wf.setframerate(sr)
                    wf.writeframes(pcm.tobytes())
                return buf.getvalue()

            class Handler(BaseHTTPRequestHandler):
                def log_message(self, fmt, *args): pass
                def do_GET(self):
                    if self.path == "/health":
                        payload = json.dumps({"ok": True, "engine": "silero_v4", "whisper": True, "whisper_loaded": whisper_model is not None}).encode("utf-8")
                        self.send_response(200)
                        self.send_header("Content-Type", "application/json")
                        self.send_header("Content-Length", str(len(payload)))
                        self.end_headers()
                        self.wfile.write(payload)
                    else:
                        self.send_response(404)
                        self.end_headers()
                def do_POST(self):
                    if self.path == "/stt":
                        try:
                            n = int(self.headers.get("Content-Length", "0"))
                            pcm = self.rfile.read(n)
                            wake = urllib.parse.unquote(self.headers.get("X-Wake-Word", ""))
                            txt = transcribe_pcm16(pcm, wake)
                            msg = json.dumps({"ok": True, "text": txt}, ensure_ascii=False).encode("utf-8")
                            self.send_response(200)
                            self.send_header("Content-Type", "application/json; charset=utf-8")
                            self.send_header("Content-Length", str(len(msg)))
                            self.end_headers()
                            self.wfile.write(msg)
                        except Exception as e:
                            msg = json.dumps({"ok": False, "error": str(e)}).encode("utf-8")
                            self.send_response(500)
                            self.send_header("Content-Type", "application/json")
                            self.send_header("Content-Length", str(len(msg)))
                            self.end_headers()
                            self.wfile.write(msg)
                        return
                    if self.path != "/tts":
                        self.send_response(404)
                        self.end_headers()
                        return
                    try:
                        n = int(self.headers.get("Content-Length", "0"))
                        body = json.loads(self.rfile.read(n).decode("utf-8"))
                        wav = synth_wav(str(body.get("text","")).strip(), str(body.get("speaker", DEFAULT_SPEAKER)).strip().lower(), int(body.get("sample_rate", SAMPLE_RATE)))
                        if not wav:
                            self.send_response(400)
                            self.end_headers()
                            return
                        self.send_response(200)
                        self.send_header("Content-Type", "audio/wav")
                        self.send_header("Content-Length", str(len(wav)))
                        self.end_headers()
                        self.wfile.write(wav)
                    except Exception as e:
                        msg = json.dumps({"ok":False,"error":str(e)}).encode("utf-8")
                        self.send_response(500)
                        self.send_header("Content-Type", "application/json")
                        self.send_header("Content-Length", str(len(msg)))
                        self.end_headers()
                        self.wfile.write(msg)

            if __name__ == "__main__":
                # Full multi-word JIT warmup under inference_mode so the very first user phrase takes ~100ms instead of ~2s
                try: synth_wav("С возвращением, босс. Система готова к работе.", DEFAULT_SPEAKER, SAMPLE_RATE)
                except Exception: pass
                trim_working_set()
                threading.Thread(target=whisper_idle_reaper, daemon=True).start()
                threading.Thread(target=preload_whisper, daemon=True).start()
                ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
            """;

        /// <summary>
        /// Reflects the last known health; it can stay true after the server dies until a request
        /// fails.
        /// </summary>
        public static bool IsReady => _isReady;

        /// <summary>
        /// Checks for the interpreter and for the package entry files of torch, torch.package,
        /// numpy and faster_whisper in the embedded site-packages. If any is missing,
        /// BootstrapEnvironmentAsync wipes and reinstalls the whole Python folder.
        /// </summary>
        public static bool IsEnvironmentValid =>
            File.Exists(PyExe) &&
            File.Exists(Path.Combine(PyDir, "Lib", "site-packages", "torch", "__init__.py")) &&
            File.Exists(Path.Combine(PyDir, "Lib", "site-packages", "torch", "package", "__init__.py")) &&
            File.Exists(Path.Combine(PyDir, "Lib", "site-packages", "numpy", "__init__.py")) &&
            File.Exists(Path.Combine(PyDir, "Lib", "site-packages", "faster_whisper", "__init__.py"));

        /// <summary>
        /// Also requires the model file to be at least 35,000,000 bytes, so a truncated download
        /// counts as not installed and is fetched again.
        /// </summary>
        public static bool IsInstalledLocally =>
            IsEnvironmentValid &&
            File.Exists(ModelPath) &&
            new FileInfo(ModelPath).Length >= 35_000_000;

        /// <summary>Fire-and-forget server bootstrap, throttled to one attempt every 15 seconds.</summary>
        public static void StartInBackground()
        {
            // Does nothing while the server is ready or a start is already running.
            if (_isReady || _starting) return;
            long now = Environment.TickCount64;
            // Example: if the last attempt was at tick 100000, calls before tick 115000 return
            // here. Two racing callers can both pass; StartLock in EnsureServerRunningAsync then
            // makes the second start sequence wait for the first.
            if (now - Volatile.Read(ref _lastStartAttemptTick) < 15000) return;
            Volatile.Write(ref _lastStartAttemptTick, now);
            // Set before Task.Run so callers immediately afterwards see a start in progress; the
            // finally clears it whether the start succeeded, returned early or threw.
            _starting = true;
            _ = Task.Run(async () =>
            {
                // A background start is never cancelled by a caller, and its exceptions, download
                // failures included, are logged rather than surfaced.
                try { await EnsureServerRunningAsync(CancellationToken.None); }
                catch (Exception ex) { Log.Write("silero bootstrap: " + ex.Message); }
                finally { _starting = false; }
            });
        }


        /// <summary>
        /// Hashes a version prefix, the speaker and the trimmed text with SHA-256 and keeps the
        /// first 24 hex characters, lowercased. Texts that differ only in surrounding whitespace
        /// share a key. Changing the prefix leaves every existing disk cache file unreachable.
        /// </summary>
        private static string CacheKey(string text, string spk)
        {
            var bytes = Encoding.UTF8.GetBytes("v2|" + spk + "|" + text.Trim());
            var hash = SHA256.HashData(bytes);
            return Convert.ToHexString(hash)[..24].ToLowerInvariant();
        }

        public static async Task<byte[]> SynthesizeWavAsync(string text, string speaker = null, CancellationToken ct = default)
        {
            // Null or blank text returns null without touching either cache or the server.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // An explicit speaker is trimmed and lowercased so it matches both the cache key and
            // the server's voice list; the default Speaker is used exactly as set.
            var spk = string.IsNullOrWhiteSpace(speaker) ? Speaker : speaker.Trim().ToLowerInvariant();

            // Cache first: repeated lines are instant and never block on bootstrap.
            var key = CacheKey(text, spk);
            // A memory hit hands every caller the same array instance, so callers must not modify
            // the returned bytes.
            if (MemCache.TryGetValue(key, out var m)) return m;
            var cacheFile = Path.Combine(CacheDir, key + ".wav");
            if (File.Exists(cacheFile))
            {
                try
                {
                    var c = await File.ReadAllBytesAsync(cacheFile, ct);
                    // A file of 256 bytes or less holds almost no audio beyond a WAV header, so it
                    // is ignored and the phrase is synthesized again.
                    if (c.Length > 256)
                    {
                        if (MemCache.Count < 128) MemCache[key] = c;
                        // A cache hit still warms the server in the background, so the next
                        // uncached phrase is less likely to wait.
                        StartInBackground();
                        return c;
                    }
                }
                catch { }
            }

            // The caches are checked before this point, so cached phrases play even while the
            // server is down.
            if (!_isReady)
            {
                // Kick bootstrap in parallel instead of blocking the caller.
                // Short grace for an already-running server; longer wait while an installed server is starting.
                StartInBackground();
                // Example: with the model installed and a start in progress, grace is 6000 ms, so
                // probing lasts up to about six seconds. Otherwise it is 200 ms, enough for about
                // one probe of a server that is up but not yet marked ready.
                int grace = (IsInstalledLocally && _starting) ? 6000 : 200;
                long deadline = Environment.TickCount64 + grace;
                while (!_isReady && Environment.TickCount64 < deadline && !ct.IsCancellationRequested)
                {
                    // A successful probe marks readiness here too, because a server left running
                    // from an earlier session can answer before any bootstrap here notices it.
                    if (await ProbeHealthAsync(250, ct)) { _isReady = true; break; }
                    // With no start running, nothing will become ready soon, so waiting longer is
                    // pointless.
                    if (!_starting) break;
                    await Task.Delay(100, ct);
                }
                // The caller gets null rather than audio while the server is down; a later call
                // tries again.
                if (!_isReady) return null;
            }

            // Any failure here other than the caller's own cancellation, including the 20-second
            // client timeout, is logged, clears _isReady and returns null, so the next call
            // restarts the bootstrap.
            try
            {
                // The sample rate is fixed at 48000, which matches the server's default.
                var body = JsonSerializer.Serialize(new { text, speaker = spk, sample_rate = 48000 });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(BaseUrl + "/tts", content, ct);
                // A 400 means the server's sanitizer left nothing to speak, for example input with
                // no Cyrillic letters; a 500 carries the Python exception as JSON. Neither status
                // clears _isReady.
                if (!resp.IsSuccessStatusCode) { Log.Write($"silero tts http {(int)resp.StatusCode}"); return null; }
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
                // Uses the same 256-byte floor as the disk cache check.
                if (bytes.Length <= 256) return null;
                if (MemCache.Count < 128) MemCache[key] = bytes;
                // Only texts of 180 characters or less go to disk. The write runs on an unawaited
                // task, so the method returns before it finishes and a failed write is simply
                // skipped.
                if (text.Length <= 180)
                {
                    _ = Task.Run(() =>
                    {
                        try { Directory.CreateDirectory(CacheDir); File.WriteAllBytes(cacheFile, bytes); } catch { }
                    });
                }
                return bytes;
            }
            // Only the caller's own cancellation goes on as one; the client's timeout is a failure
            // like any other.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log.Write("silero tts: " + ex.Message); _isReady = false; return null; }
        }

        /// <summary>The prompt's words that name a part of the island, by the island's name for it
        /// ("Pause" is every player paused at once); null for any other words.</summary>
        public static string? IslandPart(string words) => words.ToLowerInvariant() switch
        {
            "пауза" or "стоп" => "Pause",
            "скриншот" => "Screenshot region",
            _ => null
        };

        public static async Task<string> TranscribePcm16Async(byte[] pcm16, string wakeWord = null, CancellationToken ct = default)
        {
            // Requires at least 3200 bytes, the same floor the server applies, and a ready server;
            // this method never starts the server itself.
            if (pcm16 == null || pcm16.Length < 3200 || !_isReady) return null;
            // Timeouts and JSON parse errors return null but leave _isReady set; only
            // HttpRequestException clears it.
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This 15-second cap is shorter than the shared client's 20-second timeout, so it
                // is the one that normally ends a slow transcription.
                linked.CancelAfter(TimeSpan.FromSeconds(15));
                using var content = new ByteArrayContent(pcm16);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The wake word is escaped because header values must be ASCII; the server
                // unquotes it and puts it at the start of Whisper's initial prompt.
                if (!string.IsNullOrWhiteSpace(wakeWord))
                    content.Headers.Add("X-Wake-Word", Uri.EscapeDataString(wakeWord));
                using var resp = await Http.PostAsync(BaseUrl + "/stt", content, linked.Token);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(linked.Token));
                // Only ok:true with a text property yields a result. Empty text, which the server
                // returns for silence, audio too short after trimming, or output its filters
                // reject, becomes null.
                if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True &&
                    doc.RootElement.TryGetProperty("text", out var txt))
                {
                    var s = txt.GetString()?.Trim();
                    return string.IsNullOrWhiteSpace(s) ? null : s;
                }
            }
            // A server that no longer answers is no longer ready, so the next press starts it again.
            catch (HttpRequestException) { _isReady = false; }
            catch { }
            return null;
        }

        private static async Task EnsureServerRunningAsync(CancellationToken ct)
        {
            // The start path passes CancellationToken.None, so in practice this wait is never
            // cancelled.
            await StartLock.WaitAsync(ct);
            try
            {
                // A server that already answers, such as one left from an earlier session, is
                // adopted instead of launching another.
                if (await ProbeHealthAsync(600, ct))
                {
                    _isReady = true;
                    return;
                }

                Directory.CreateDirectory(RootDir);
                // A missing or outdated script is replaced before any install work; the full text
                // read back is compared with ServerScriptSource.
                bool needScript = !File.Exists(ServerScriptPath);
                if (!needScript)
                    needScript = await File.ReadAllTextAsync(ServerScriptPath, ct) != ServerScriptSource;
                if (needScript)
                    await File.WriteAllTextAsync(ServerScriptPath, ServerScriptSource, new UTF8Encoding(false), ct);

                // Bootstrap runs only when the interpreter, a package or the model is missing, and
                // can take minutes; each of its downloads has a 10-minute timeout.
                if (!IsInstalledLocally)
                {
                    await BootstrapEnvironmentAsync(ct);
                }

                // Checked again because installer exit codes are never examined; a failed install
                // shows up only as missing files, and a later StartInBackground retries it.
                if (!IsInstalledLocally)
                {
                    Log.Write("silero: environment still invalid after bootstrap");
                    return;
                }
                // Rewrite the script after bootstrap so the server process reads the current version
                await File.WriteAllTextAsync(ServerScriptPath, ServerScriptSource, new UTF8Encoding(false), ct);

                // Stdout is not redirected but stderr is, so the exit log can include the Python
                // traceback.
                var psi = new ProcessStartInfo
                {
                    FileName = PyExe,
                    Arguments = "\"" + ServerScriptPath + "\"",
                    WorkingDirectory = RootDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true
                };
                // The script reads these variables for its port and default voice.
                psi.Environment["SILERO_PORT"] = Port.ToString();
                psi.Environment["SILERO_SPEAKER"] = Speaker;
                // A server still loading from an earlier start is waited for again, not started a
                // second time beside it.
                if (_serverProc is not { HasExited: false })
                {
                    _serverProc = Process.Start(psi);
                    // Stderr is drained from the start, so a server that writes a lot while running
                    // never stalls on a full pipe.
                    _serverErr = _serverProc?.StandardError.ReadToEndAsync();
                }

                // Polls up to 80 rounds of a 150 ms delay plus a probe of at most 250 ms, about 12
                // to 32 seconds in total, which covers model loading and the warm-up synthesis. If
                // the rounds run out, the method returns with _isReady still false and the process
                // still running; the next start waits for that process instead of launching
                // another.
                for (int attempt = 0; attempt < 80; attempt++)
                {
                    await Task.Delay(150, ct);
                    if (await ProbeHealthAsync(250, ct))
                    {
                        _isReady = true;
                        Log.Write("silero v4 tts ready");
                        return;
                    }
                    // An early exit ends the wait at once and logs the exit code together with
                    // everything the script wrote to stderr.
                    if (_serverProc != null && _serverProc.HasExited)
                    {
                        string err = "";
                        // A failure while reading stderr leaves the logged message empty instead
                        // of throwing.
                        try { err = await _serverErr; } catch { }
                        Log.Write($"silero server exited ({_serverProc.ExitCode}): {err.Trim()}");
                        return;
                    }
                }
            }
            finally { StartLock.Release(); }
        }

        /// <summary>
        /// Works in two independent stages: the Python environment when IsEnvironmentValid fails,
        /// and the model when it is missing or under 35,000,000 bytes. A working environment with a
        /// bad model therefore downloads only the model.
        /// </summary>
        private static async Task BootstrapEnvironmentAsync(CancellationToken ct)
        {
            // A separate client, because the shared one's 20-second timeout would cut off large
            // downloads.
            using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

            if (!IsEnvironmentValid)
            {
                Log.Write("silero: installing/repairing portable Python 3.11 + PyTorch CPU...");
                // A partial install is removed first so the archive extracts onto an empty folder;
                // if the delete fails, extraction overwrites the existing files.
                try { if (Directory.Exists(PyDir)) Directory.Delete(PyDir, true); } catch { }
                Directory.CreateDirectory(PyDir);

                string zipPath = Path.Combine(RootDir, "python-embed.zip");
                var py = await dl.GetByteArrayAsync("https://www.python.org/ftp/python/3.11.9/python-embed-amd64.zip".Replace("python-embed-amd64", "python-3.11.9-embed-amd64"), ct);
                await File.WriteAllBytesAsync(zipPath, py, ct);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, PyDir, true);
                try { File.Delete(zipPath); } catch { }

                // The embeddable distribution's ._pth file leaves site disabled; uncommenting
                // import site lets the interpreter find the packages pip installs into
                // Lib/site-packages.
                string pth = Path.Combine(PyDir, "python311._pth");
                if (File.Exists(pth))
                {
                    var content = await File.ReadAllTextAsync(pth, ct);
                    await File.WriteAllTextAsync(pth, content.Replace("#import site", "import site"), ct);
                }

                string gpPath = Path.Combine(RootDir, "get-pip.py");
                var gp = await dl.GetByteArrayAsync("https://bootstrap.pypa.io/get-pip.py", ct);
                await File.WriteAllBytesAsync(gpPath, gp, ct);
                // Installs pip into the embedded interpreter. RunHiddenAsync waits for exit but
                // ignores the exit code, so failures surface only through IsEnvironmentValid.
                await RunHiddenAsync(PyExe, "\"" + gpPath + "\" --no-warn-script-location", RootDir, ct);
                try { File.Delete(gpPath); } catch { }

                Log.Write("silero: installing PyTorch CPU...");
                // Installs from the CPU-only index, matching the server, which runs both models on
                // the CPU.
                await RunHiddenAsync(PyExe, "-m pip install --no-cache-dir --no-warn-script-location torch --index-url https://download.pytorch.org/whl/cpu", RootDir, ct);
                await RunHiddenAsync(PyExe, "-m pip install --no-cache-dir --no-warn-script-location numpy", RootDir, ct);
                // The server's speech-to-text; IsEnvironmentValid looks for it too, so a failed install is tried again.
                await RunHiddenAsync(PyExe, "-m pip install --no-cache-dir --no-warn-script-location faster-whisper", RootDir, ct);
            }

            // Uses the same size threshold as IsInstalledLocally.
            if (!File.Exists(ModelPath) || new FileInfo(ModelPath).Length < 35_000_000)
            {
                Log.Write("silero: downloading v4_ru.pt...");
                using var resp = await dl.GetAsync("https://models.silero.ai/models/tts/ru/v4_ru.pt", HttpCompletionOption.ResponseHeadersRead, ct);
                resp.EnsureSuccessStatusCode();
                // Streams into a .part file and moves it over ModelPath only after the copy
                // finishes, so an interrupted download never leaves a partial file under the real
                // name. A failed status throws before any file is created.
                var tmp = ModelPath + ".part";
                await using (var fs = File.Create(tmp))
                await using (var s = await resp.Content.ReadAsStreamAsync(ct))
                {
                    await s.CopyToAsync(fs, ct);
                }
                File.Move(tmp, ModelPath, true);
            }
        }

        /// <summary>
        /// Starts a windowless process and awaits its exit. Cancellation stops the wait, not the
        /// process, and the exit code is never examined.
        /// </summary>
        private static async Task RunHiddenAsync(string fileName, string args, string workDir, CancellationToken ct)
        {
            var psi = new ProcessStartInfo { FileName = fileName, Arguments = args, WorkingDirectory = workDir, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            if (proc != null) await proc.WaitForExitAsync(ct);
        }

        /// <summary>
        /// Any non-success status, timeout, refused connection or caller cancellation yields false
        /// instead of throwing, so the loops above can simply poll.
        /// </summary>
        private static async Task<bool> ProbeHealthAsync(int timeoutMs, CancellationToken ct)
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(timeoutMs);
                using var resp = await Http.GetAsync(BaseUrl + "/health", linked.Token);
                return resp.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears readiness first, so new synthesis calls wait or return null, then kills the whole
        /// process tree. A server that was adopted rather than started here has no _serverProc and
        /// keeps running.
        /// </summary>
        public static void StopServer()
        {
            _isReady = false;
            try { if (_serverProc != null && !_serverProc.HasExited) _serverProc.Kill(true); } catch { }
            _serverProc = null;
        }
    }
}
