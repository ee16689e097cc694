using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DynamicIsland.Services;
using NAudio.Wave;

namespace DynamicIsland.Views;

// The voice, when the assistant is on: the local speech server, the spoken greeting, and a
// hold-to-speak button in the open island whose words run a quick action or start an app; the
// wave beside it shows listening and speaking.
public sealed partial class MainWindow
{
    private readonly DockPanel _voiceRow = new() { Margin = new Thickness(0, 10, 0, 0) };
    private readonly SiriWaveView _wave = new() { Height = 36, Margin = new Thickness(8, 0, 0, 0) };
    private readonly DispatcherTimer _voiceLevel = new() { Interval = TimeSpan.FromMilliseconds(60) };
    private readonly MemoryStream _pcm = new();
    private WaveIn? _recorder;
    private WaveOut? _speaker;
    private bool _listening, _speaking;

    private void BuildVoice()
    {
        var hold = IconButton("\uE720", Loc.T("Удерживайте и говорите"), () => { });
        hold.PreviewMouseLeftButtonDown += (_, _) => StartListening();
        hold.PreviewMouseLeftButtonUp += (_, _) => StopListening();
        hold.LostMouseCapture += (_, _) => StopListening();
        DockPanel.SetDock(hold, Dock.Left);
        _voiceRow.Children.Add(hold);
        _voiceRow.Children.Add(_wave);
        // The open island's last row.
        _open.Children.Add(_voiceRow);
        _voiceRow.Visibility = _s.AssistantEnabled ? Visibility.Visible : Visibility.Collapsed;

        _voiceLevel.Tick += (_, _) => _wave.Level = _audio.MicPeak;
        Stopping += () =>
        {
            _voiceLevel.Stop();
            _recorder?.Dispose();
            _speaker?.Dispose();
            SileroTtsService.StopServer();
        };
        if (_s.AssistantEnabled)
        {
            SileroTtsService.StartInBackground();
            if (_s.AssistantGreeting && !_relaunch) _ = GreetAloudAsync();
        }
    }

    /// <summary>The settings menu's assistant toggle.</summary>
    private void SetAssistant(bool on)
    {
        _s.AssistantEnabled = on;
        _voiceRow.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on) { SileroTtsService.StartInBackground(); return; }
        StopListening();
        SileroTtsService.StopServer();
    }

    /// <summary>A line spoken before comes from the cache at once; else the greeting waits a
    /// little for the server to load its model.</summary>
    private async Task GreetAloudAsync()
    {
        // The speech model reads Russian only, so the line is not translated.
        const string line = "Привет! Я на связи.";
        var wav = await SileroTtsService.SynthesizeWavAsync(line);
        if (wav is null)
        {
            for (int i = 0; i < 90 && !SileroTtsService.IsReady; i++) await Task.Delay(1000);
            wav = await SileroTtsService.SynthesizeWavAsync(line);
        }
        if (wav != null && _s.AssistantEnabled) Speak(wav);
    }

    private void Speak(byte[] wav)
    {
        try
        {
            _speaker?.Dispose();
            var reader = new WaveFileReader(new MemoryStream(wav));
            var output = _speaker = new WaveOut();
            output.Init(reader);
            output.PlaybackStopped += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                reader.Dispose();
                if (_speaker == output) { _speaker.Dispose(); _speaker = null; _speaking = false; UpdateWave(); }
            });
            output.Play();
            _speaking = true;
            UpdateWave();
        }
        catch (Exception ex) { Log.Write("voice: play: " + ex.Message); }
    }

    private void StartListening()
    {
        if (_listening || !_s.AssistantEnabled) return;
        try
        {
            lock (_pcm) _pcm.SetLength(0);
            var rec = _recorder = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
            rec.DataAvailable += (_, e) => { lock (_pcm) _pcm.Write(e.Buffer, 0, e.BytesRecorded); };
            // Stopped once the last buffer is in: only then is the clip whole.
            rec.RecordingStopped += (_, e) => Dispatcher.BeginInvoke(() =>
            {
                rec.Dispose();
                if (e.Exception != null) Log.Write("voice: record: " + e.Exception.Message);
                byte[] clip;
                lock (_pcm) clip = _pcm.ToArray();
                _ = RunSpokenAsync(clip);
            });
            rec.StartRecording();
            _listening = true;
            _voiceLevel.Start();
            UpdateWave();
        }
        catch (Exception ex)
        {
            Log.Write("voice: mic: " + ex.Message);
            _recorder?.Dispose();
            _recorder = null;
            ShowToast("\uE720", Loc.T("Микрофон недоступен"));
        }
    }

    private void StopListening()
    {
        if (!_listening) return;
        _listening = false;
        _voiceLevel.Stop();
        UpdateWave();
        try { _recorder?.StopRecording(); } catch (Exception ex) { Log.Write("voice: stop: " + ex.Message); }
        _recorder = null;
    }

    private void UpdateWave()
    {
        _wave.Active = _listening || _speaking;
        _wave.Speaking = _speaking && !_listening;
    }

    /// <summary>The words become the part of the island they name, else a quick action of that
    /// name, else the app that best matches them.</summary>
    private async Task RunSpokenAsync(byte[] pcm)
    {
        if (!SileroTtsService.IsReady)
        {
            SileroTtsService.StartInBackground();
            ShowToast("\uE720", Loc.T("Голосовой движок ещё загружается"));
            return;
        }
        var text = await SileroTtsService.TranscribePcm16Async(pcm, _s.AssistantWakeWordPhrase);
        if (string.IsNullOrWhiteSpace(text)) { ShowToast("\uE720", Loc.T("Не расслышал")); return; }

        var words = text.Trim().TrimEnd('.', '!', '?', ',').Trim();
        var wake = _s.AssistantWakeWordPhrase.Trim();
        if (wake.Length > 0 && words.StartsWith(wake, StringComparison.OrdinalIgnoreCase)) words = words[wake.Length..].TrimStart(' ', ',');
        // "Открой Telegram" names the app after the verb.
        foreach (var verb in new[] { "открой ", "запусти ", "включи " })
            if (words.StartsWith(verb, StringComparison.OrdinalIgnoreCase)) { words = words[verb.Length..].Trim(); break; }

        ShowToast("\uE720", words);
        var part = SileroTtsService.IslandPart(words);
        if (part == "Pause") _media.PauseAllPlaying();
        else RunQuick(part ?? words);
    }
}
