/*
 * Shows a captured bitmap under an ink layer so the user can draw pen or highlighter strokes,
 * erase or undo them, and then flatten the picture and ink into a new bitmap at the capture's
 * pixel size to copy or save as PNG. Text recognition, translation and QR decoding run on the bare
 * capture without ink, and their output appears in a result panel. _color and _marker feed
 * ApplyPen, _undo records strokes as they are drawn, _ocrText lets translation reuse recognized
 * text, and _link is set only by QR decoding. Status messages go to the main window as toasts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

public partial class ScreenshotEditor : Window
{
    private readonly BitmapSource _image;
    /// <summary>
    /// Holds every collected stroke in drawing order, including strokes later erased, which
    /// Undo_Click skips.
    /// </summary>
    private readonly Stack<Stroke> _undo = new();
    private Color _color = Color.FromRgb(255, 69, 58);
    private bool _marker;
    /// <summary>
    /// Null until recognition succeeds; an empty string means no text was found.
    /// </summary>
    private string? _ocrText;
    private string? _link;

    public ScreenshotEditor(BitmapSource image)
    {
        InitializeComponent();
        Loc.TranslateTree(this);
        _image = image;
        Picture.Source = image;
        // The picture and ink layers are sized in image pixels, so one ink unit equals one image
        // pixel and Render can draw the strokes without scaling.
        Surface.Width = Picture.Width = Ink.Width = image.PixelWidth;
        Surface.Height = Picture.Height = Ink.Height = image.PixelHeight;
        SizeBadge.Text = $"{image.PixelWidth} × {image.PixelHeight}";

        var area = SystemParameters.WorkArea;
        // Converts physical pixels to screen units; for example, 1920 px at a DPI scale of 1.5
        // gives 1280 units. MainWindow must exist here.
        double dpiScale = VisualTreeHelper.GetDpi(System.Windows.Application.Current.MainWindow!).DpiScaleX;
        double imageWidth = image.PixelWidth / dpiScale;
        double imageHeight = image.PixelHeight / dpiScale;
        // Scales down to fit 80% of the work area, with 130 units of height kept aside, and never
        // scales up. For a 2560×1440 image in a 1920×1040 area: 1536/2560 = 0.6 and (832−130)/1440
        // ≈ 0.49, so fit ≈ 0.49.
        double fit = Math.Min(1.0, Math.Min(area.Width * 0.8 / imageWidth, (area.Height * 0.8 - 130) / imageHeight));
        // The host keeps at least 760×180 even when the scaled picture is smaller.
        CanvasHost.Width = Math.Max(760, imageWidth * fit);
        CanvasHost.Height = Math.Max(180, imageHeight * fit);
        // Caps the Viewbox at the capture's natural size in screen units, so a small capture is
        // not enlarged to fill a widened host.
        Zoom.MaxWidth = imageWidth * Math.Max(fit, 1.0);
        Zoom.MaxHeight = imageHeight * Math.Max(fit, 1.0);

        Ink.StrokeCollected += (_, e) => _undo.Push(e.Stroke);
        ApplyPen();
        HighlightPalette();
        KeyDown += OnKeyDown;
        // Makes the window active once it is shown, so key presses reach OnKeyDown.
        Loaded += (_, _) => Activate();
    }

    /// <summary>
    /// Dims every palette button whose string Tag parses to a colour other than _color; buttons
    /// without a string Tag are left unchanged.
    /// </summary>
    private void HighlightPalette()
    {
        foreach (var child in PalettePanel.Children)
        {
            if (child is Button b && b.Tag is string hex)
            {
                var c = (Color)ColorConverter.ConvertFromString(hex);
                b.Opacity = c == _color ? 1 : 0.65;
            }
        }
    }

    /// <summary>Толщина штриха в единицах экрана → пиксели картинки. The Viewbox shows the picture at
    /// the largest uniform size within both the host and its own maximum, so a small capture is
    /// narrower than the host widened for the toolbar.</summary>
    private double PixelsPerScreenUnit => _image.PixelWidth / Math.Max(1, Math.Min(
        Math.Min(CanvasHost.Width, Zoom.MaxWidth),
        Math.Min(CanvasHost.Height, Zoom.MaxHeight) * _image.PixelWidth / _image.PixelHeight));

    private void ApplyPen()
    {
        Ink.EditingMode = InkCanvasEditingMode.Ink;
        // The width is given in screen units and converted to image pixels. With a 2560 px image
        // shown 1248 units wide, the factor is about 2.05, so the pen becomes about 8.2 px wide
        // and the marker about 37 px.
        double width = (_marker ? 18 : 4) * PixelsPerScreenUnit;
        Ink.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = _marker ? Color.FromArgb(112, _color.R, _color.G, _color.B) : _color,
            Width = width, Height = width, FitToCurve = true,
            IsHighlighter = _marker,
            StylusTip = _marker ? StylusTip.Rectangle : StylusTip.Ellipse
        };
        var active = new SolidColorBrush(Color.FromArgb(50, _color.R, _color.G, _color.B));
        PenButton.Opacity = _marker ? 0.55 : 1.0;
        MarkerButton.Opacity = _marker ? 1.0 : 0.55;
        EraserButton.Opacity = 0.55;
        PenButton.Background = _marker ? Brushes.Transparent : active;
        MarkerButton.Background = _marker ? active : Brushes.Transparent;
        EraserButton.Background = Brushes.Transparent;
    }

    private void Color_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a colour string that ColorConverter can parse.
        _color = (Color)ColorConverter.ConvertFromString((string)((Button)sender).Tag);
        ApplyPen();
        HighlightPalette();
    }

    private void Pen_Click(object sender, RoutedEventArgs e) { _marker = false; ApplyPen(); }
    private void Marker_Click(object sender, RoutedEventArgs e) { _marker = true; ApplyPen(); }

    private void Eraser_Click(object sender, RoutedEventArgs e)
    {
        // Erasing removes whole strokes; picking the pen or marker calls ApplyPen, which switches
        // back to inking.
        Ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
        EraserButton.Opacity = 1; PenButton.Opacity = MarkerButton.Opacity = 0.55;
        var active = new SolidColorBrush(Color.FromArgb(50, 251, 113, 133));
        EraserButton.Background = active;
        PenButton.Background = MarkerButton.Background = Brushes.Transparent;
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // Pops entries until it finds one still on the canvas and removes only that stroke,
        // discarding already erased entries on the way; erased strokes are not restored.
        while (_undo.Count > 0)
        {
            var stroke = _undo.Pop();
            if (Ink.Strokes.Contains(stroke)) { Ink.Strokes.Remove(stroke); break; }
        }
    }

    private BitmapSource Render()
    {
        // Холст совпадает по масштабу с картинкой
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(_image, new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
            Ink.Strokes.Draw(dc);
        }
        // At 96 DPI one drawing unit maps to one pixel, so the output matches the capture's pixel
        // size. Freezing makes the bitmap read-only.
        var bmp = new RenderTargetBitmap(_image.PixelWidth, _image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Any failure while rendering or setting the clipboard is reported as the clipboard being
        // busy.
        try { Clipboard.SetImage(Render()); Flash(Loc.T("Скопировано")); }
        catch { Flash(Loc.T("Буфер обмена занят")); }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A refused or full Pictures folder is reported in the editor, which stays open with the
        // picture, instead of ending the program.
        string path;
        try { path = CaptureService.SavePng(Render(), null); }
        catch (Exception ex) { Log.Write("screenshot save: " + ex.Message); Flash(Loc.T("Не удалось сохранить")); return; }
        Flash(Loc.T("Сохранено"));
        // The file is already saved at this point, so a failure to open Explorer with the file
        // selected is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); } catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void Ocr_Click(object sender, RoutedEventArgs e) => await RunOcrAsync();

    /// <summary>Распознаёт текст на снимке и показывает его в панели результата.</summary>
    public async Task RunOcrAsync()
    {
        ShowResult(Loc.T("ТЕКСТ"), Loc.T("Распознаю…"));
        try
        {
            // Recognition reads the original capture, not the annotated render.
            _ocrText = await CaptureService.RecognizeTextAsync(_image);
            ShowResult(Loc.T("ТЕКСТ"), _ocrText.Length > 0 ? _ocrText : Loc.T("Текст не найден"));
        }
        catch (Exception ex) { ShowResult(Loc.T("ТЕКСТ"), ex.Message); }
    }

    private async void Translate_Click(object sender, RoutedEventArgs e)
    {
        // Runs recognition only if no text is cached, and stops if there is still none because
        // nothing was found or recognition failed.
        if (string.IsNullOrEmpty(_ocrText)) await RunOcrAsync();
        if (string.IsNullOrEmpty(_ocrText)) return;
        var target = Settings.Current.TranslateTarget;
        ShowResult(Loc.T("ПЕРЕВОД"), Loc.T("Перевожу…"));
        try
        {
            var (text, src, dst) = await CaptureService.TranslateDetailedAsync(_ocrText, target);
            // The returned language codes are upper-cased into the panel title.
            ShowResult(Loc.F("ПЕРЕВОД {0} → {1}", src.ToUpperInvariant(), dst.ToUpperInvariant()), text);
        }
        catch { ShowResult(Loc.T("ПЕРЕВОД"), Loc.T("Нет связи с сервисом перевода")); }
    }

    private void Qr_Click(object sender, RoutedEventArgs e)
    {
        var result = CaptureService.DecodeQr(_image);
        // Keeps only web URLs as openable links; a null result clears _link and displays the
        // not-found message.
        _link = SafeShell.IsWebUrl(result) ? result : null;
        ShowResult(Loc.T("QR-КОД"), result ?? Loc.T("QR-код не найден"));
    }

    private void ShowResult(string title, string text)
    {
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = title;
        ResultText.Text = text;
        // The open-link button appears only when a link is held and the title starts with "QR".
        OpenLinkButton.Visibility = _link != null && title.StartsWith("QR") ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CopyText_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(ResultText.Text); Flash(Loc.T("Скопировано")); } catch { }
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e) => SafeShell.OpenUrl(_link);

    private void Flash(string text)
        => (System.Windows.Application.Current.MainWindow as MainWindow)?.ShowToast("\uE73E", text);

    private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start inside a button's template do not begin a drag, so the button still
        // receives the click.
        if (e.OriginalSource is FrameworkElement src && src.TemplatedParent is Button) return;
        DragMove();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts require Control with no other modifiers, and Ctrl+C copies the image only when
        // the result text lacks focus, so selected result text can still be copied normally.
        if (e.Key == Key.Escape) Close();
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) Undo_Click(this, e);
        else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && !ResultText.IsKeyboardFocusWithin) Copy_Click(this, e);
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) Save_Click(this, e);
    }
}
