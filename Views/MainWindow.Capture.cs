using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// The capture page: a region screenshot into the editor, the colour picker, the screen recording
// (also from the quick actions, the tray and the pill) and finding a text on the screen.
public sealed partial class MainWindow
{
    private readonly ScreenRecording _recording = new();
    private readonly Border _swatch = new() { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), Margin = new Thickness(6, 0, 6, 0), Visibility = Visibility.Collapsed };
    private readonly TextBlock _hex = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly CopyButton _copyHex = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(6, 0, 0, 0) };
    private readonly TextBlock _recInfo = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Opacity = .7 };
    private readonly TextBox _findBox = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _found = new() { TextWrapping = TextWrapping.Wrap, Opacity = .7, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Assigned in BuildCapture, which runs before any handler can read it.
    /// </summary>
    private Button _recButton = null!;
    /// <summary>
    /// Empty until a recording ends. It is cleared on each new start, so the row shows the time
    /// rather than the last outcome.
    /// </summary>
    private string _recOutcome = "";

    partial void BuildCapture()
    {
        // Null (settings older than the toggle) counts as on.
        if (_s.CaptureHidden ?? true)
            SourceInitialized += (_, _) => Native.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, Native.WDA_EXCLUDEFROMCAPTURE);

        var shots = new StackPanel { Orientation = Orientation.Horizontal };
        shots.Children.Add(TextButton(Loc.T("Снимок области"), Screenshot));
        shots.Children.Add(TextButton(Loc.T("Пипетка"), PickColor));
        shots.Children.Add(_swatch);
        shots.Children.Add(_hex);
        // Read at click time, so the button always copies the latest picked colour.
        _copyHex.Text = () => _hex.Text;
        shots.Children.Add(_copyHex);

        _recButton = TextButton(Loc.T("Начать запись"), ToggleRecording);
        var rec = new DockPanel();
        rec.Children.Add(_recButton);
        rec.Children.Add(_recInfo);

        var find = new DockPanel();
        var go = TextButton(Loc.T("Найти"), FindOnScreen);
        go.Margin = new Thickness(6, 0, 0, 0);
        // The dock must be set before the box is added. The last child of a DockPanel fills what
        // is left, so the box takes the width beside the button.
        DockPanel.SetDock(go, Dock.Right);
        find.Children.Add(go);
        find.Children.Add(_findBox);
        _findBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) FindOnScreen(); };

        var page = new StackPanel();
        page.Children.Add(Caption(Loc.T("Снимок и цвет")));
        page.Children.Add(shots);
        page.Children.Add(Caption(Loc.T("Запись экрана")));
        page.Children.Add(rec);
        page.Children.Add(Caption(Loc.T("Найти на экране")));
        page.Children.Add(find);
        page.Children.Add(_found);
        AddPage("Capture", "\uE722", Loc.T("Захват"), page);

        _actions["Screenshot region"] = Screenshot;
        _actions["Record screen"] = ToggleRecording;
        TrayRows += rows =>
        {
            rows.Add(new(Loc.T("Снимок области"), "\uE722", "", Screenshot));
            rows.Add(_recording.IsRecording
                ? new(Loc.T("Остановить запись"), "\uE71A", "", ToggleRecording)
                : new(Loc.T("Начать запись"), "\uE7C8", "", ToggleRecording));
        };
        // Null while nothing is recording.
        StatusLine(10, () => _recording.IsRecording ? Loc.F("Запись {0}", Elapsed()) : null);
        Ticked += RecordRow;
        // The recorder reports from its own thread.
        _recording.Finished += (path, error) => Dispatcher.BeginInvoke(() => OnRecorded(path, error));
        // An ongoing recording is stopped when the window stops.
        Stopping += _recording.Stop;
    }

    /// <summary>Folds the island before the desktop is frozen, so the open island is not in the
    /// shot; the short wait lets the folded frame reach the screen.</summary>
    private async Task FoldForCapture()
    {
        if (!IsOpen) return;
        SetOpen(false);
        await Task.Delay(150);
    }

    private async void Screenshot()
    {
        try
        {
            await FoldForCapture();
            // Only the image is used. The tuple's second item is ignored.
            var (image, _) = CaptureService.CaptureDesktop();
            // A cancelled pick gives null, and nothing opens.
            if (await RegionPicker.PickRegionAsync(image) is { } picked) new ScreenshotEditor(picked.Cropped).Show();
        }
        catch (Exception ex) { Log.Write("screenshot: " + ex.Message); ShowToast("\uE783", ex.Message); }
    }

    private async void PickColor()
    {
        try
        {
            await FoldForCapture();
            var (image, _) = CaptureService.CaptureDesktop();
            if (await RegionPicker.PickColorAsync(image) is not { } c) return;
            // Alpha is dropped. For example, R 255, G 128, B 0 gives "#FF8000".
            var hex = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            _hex.Text = hex;
            _swatch.Background = new SolidColorBrush(c);
            _swatch.Visibility = _copyHex.Visibility = Visibility.Visible;
            Clipboard.SetText(hex);
            _copyHex.Done();
            ShowToast("\uE790", Loc.F("Цвет {0} скопирован", hex));
        }
        catch (Exception ex) { Log.Write("colour: " + ex.Message); ShowToast("\uE783", ex.Message); }
    }

    // ── screen recording ──────────────────────────────────────────────────────

    private void ToggleRecording()
    {
        if (_recording.IsRecording) { _recording.Stop(); return; }
        // Settings keep low / medium / high and 0 for the default rate; Start takes a frame size
        // name ("native" = the display's own) and a rate, 60 by its own default.
        var quality = _s.RecordQuality switch { "low" => "720p", "medium" => "1080p", _ => "native" };
        // A rate of 0 or below falls back to 60.
        _recording.Start(_s.RecordSystemAudio, _s.RecordMicrophone, _s.RecordFolder, quality, _s.RecordFps > 0 ? _s.RecordFps : 60);
        _recOutcome = "";
        Refresh();
    }

    private void OnRecorded(string? path, string? error)
    {
        if (error != null)
        {
            Log.Write("record: " + error);
            _recOutcome = error;
            ShowToast("\uE783", error);
        }
        else
        {
            _recOutcome = Loc.F("Запись сохранена: {0}", Path.GetFileName(path));
            ShowToast("\uE7C8", _recOutcome);
        }
        Refresh();
    }

    private string Elapsed()
    {
        var t = DateTime.Now - _recording.StartedAt;
        // Under an hour the form is m:ss, so 75 s is "1:15". From an hour on it is h:mm:ss, so
        // 3725 s is "1:02:05".
        return t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
    }

    /// <summary>The page's recording row: the button's word and the time, or how the last one ended.</summary>
    private void RecordRow()
    {
        _recButton.Content = _recording.IsRecording ? Loc.T("Остановить запись") : Loc.T("Начать запись");
        _recInfo.Text = _recording.IsRecording ? Elapsed() : _recOutcome;
    }

    // ── find on screen ────────────────────────────────────────────────────────

    private async void FindOnScreen()
    {
        var query = _findBox.Text;
        // A blank query does nothing, and the previous result stays on the page.
        if (string.IsNullOrWhiteSpace(query)) return;
        _found.Text = Loc.T("Ищу…");
        try
        {
            // The island's own box holds the query: a match there is no answer.
            var a = _shell.PointToScreen(new Point(0, 0));
            var b = _shell.PointToScreen(new Point(_shell.ActualWidth, _shell.ActualHeight));
            // PointToScreen gives device pixels, so the rectangle follows the display scaling. The
            // corners are truncated to whole pixels.
            var island = new System.Drawing.Rectangle((int)a.X, (int)a.Y, (int)(b.X - a.X), (int)(b.Y - a.Y));
            // Awaited on the UI thread, so "Ищу…" stays on the page until the search returns or
            // throws.
            var match = await CaptureService.FindTextOnScreenAsync(query, excludeArea: island);
            _found.Text = match is null
                ? Loc.F("«{0}» на экране не найдено", query)
                : Loc.F("«{0}»: x {1}, y {2}", match.MatchedText, match.ScreenX, match.ScreenY);
        }
        catch (Exception ex)
        {
            Log.Write("find on screen: " + ex.Message);
            _found.Text = ex.Message;
        }
    }
}
