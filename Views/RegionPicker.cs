/*
 * Shows a borderless, topmost window across the whole virtual desktop that displays a frozen
 * screenshot, and hands either a cropped region or one pixel's color back through a task. The
 * static entry methods build and show the window, then await a TaskCompletionSource; a null result
 * means cancelled. In region mode, a left press records a start point and captures the mouse.
 * Moves then redraw the frame, the dimming overlay with its hole and the size label, and release
 * converts the DIP rectangle to image pixels and crops. In color mode the first left press returns
 * the pixel under the cursor, while moves drive a magnifier and a hex label.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DynamicIsland.Services;
using Path = System.Windows.Shapes.Path;

namespace DynamicIsland.Views;

/// <summary>
/// Fullscreen area picker (familiar Windows snipping-bar feel): the frozen desktop with dimmed
/// surroundings, drag a rectangle to capture it, Esc/right-click cancels.
/// </summary>
public sealed class RegionPicker : Window
{
    private readonly BitmapSource _desktop;
    private readonly Mode _mode;
    /// <summary>
    /// Image pixels per DIP, taken from the width alone and used for both axes; for example, a
    /// 3840-pixel image under a 1920-DIP window gives 2.
    /// </summary>
    private readonly double _scale;
    private readonly Canvas _canvas = new();
    /// <summary>
    /// Its geometry is the full window minus the selection. In color mode its fill becomes
    /// transparent, so the desktop is not dimmed.
    /// </summary>
    private readonly Path _dim = new() { Fill = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)), IsHitTestVisible = false };
    private readonly Rectangle _frame = new() { Stroke = Brushes.White, StrokeThickness = 2, RadiusX = 6, RadiusY = 6, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly Border _label = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 4, 9, 4), BorderThickness = new Thickness(1), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly TextBlock _labelText = new() { FontSize = 12 };
    private readonly Border _loupe = new() { Width = 128, Height = 128, CornerRadius = new CornerRadius(64), BorderBrush = Brushes.White, BorderThickness = new Thickness(3), IsHitTestVisible = false };
    private readonly ImageBrush _loupeBrush;
    /// <summary>
    /// Null until a region drag starts; OnMove and OnUp do nothing with the selection while it is
    /// null.
    /// </summary>
    private Point? _start;
    /// <summary>
    /// The first TrySetResult wins, whether from Finish or Closed, and later calls leave the result
    /// unchanged.
    /// </summary>
    private readonly TaskCompletionSource<object?> _result = new();

    private enum Mode { Region, Color }

    private RegionPicker(BitmapSource desktop, Mode mode)
    {
        _desktop = desktop;
        _mode = mode;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        // The frozen image spans the virtual desktop; mouse coordinates are DIPs, the image pixels.
        _scale = desktop.PixelWidth / Width;
        var image = new Image { Source = desktop, Width = Width, Height = Height, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        _canvas.Children.Add(image);
        _canvas.Children.Add(_dim);
        _canvas.Children.Add(_frame);
        // Themed label chrome: the surfaces switch with the island theme.
        _label.SetResourceReference(Border.BackgroundProperty, "WindowBg");
        _label.SetResourceReference(Border.BorderBrushProperty, "SurfaceStroke");
        _labelText.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
        _label.Child = _labelText;
        _canvas.Children.Add(_label);

        // The viewbox is set in absolute image pixels on each move; nearest-neighbor scaling keeps
        // the magnified pixels as hard squares.
        _loupeBrush = new ImageBrush(desktop) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
        RenderOptions.SetBitmapScalingMode(_loupeBrush, BitmapScalingMode.NearestNeighbor);
        if (mode == Mode.Color)
        {
            // Pixel loupe: a 15x15 magnifier with a plate showing the hex below it (CleanShot-style).
            _loupe.Child = new Grid
            {
                Children =
                {
                    new Border { CornerRadius = new CornerRadius(62), Background = _loupeBrush },
                    new Rectangle { Width = 9, Height = 9, Stroke = Brushes.White, StrokeThickness = 1.5 }
                }
            };
            _loupe.Effect = new DropShadowEffect { BlurRadius = 16, Opacity = 0.5, ShadowDepth = 2 };
            _canvas.Children.Add(_loupe);
            _dim.Fill = Brushes.Transparent;
        }
        // With an empty hole, the overlay starts as a single full-window rectangle.
        UpdateDim(Rect.Empty);
        Content = _canvas;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Finish(null); };
        MouseRightButtonUp += (_, _) => Finish(null);
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        // Activation and focus let KeyDown receive Escape without the user clicking first.
        Loaded += (_, _) => { Activate(); Focus(); };
        // Closing the window by any other route still completes awaiting callers with null.
        Closed += (_, _) => _result.TrySetResult(null);
    }

    public static async Task<(BitmapSource Cropped, Int32Rect Rect)?> PickRegionAsync(BitmapSource desktop)
    {
        var picker = new RegionPicker(desktop, Mode.Region);
        picker.Show();
        // The boxed tuple unboxes through `as`; a null or non-tuple result yields null.
        return await picker._result.Task as (BitmapSource, Int32Rect)?;
    }

    public static async Task<Color?> PickColorAsync(BitmapSource desktop)
    {
        var picker = new RegionPicker(desktop, Mode.Color);
        picker.Show();
        return await picker._result.Task as Color?;
    }

    private void UpdateDim(Rect hole)
    {
        // When a hole is given, a rounded rectangle with radius 6, the same as the frame's
        // corners, is cut out of the full-window rectangle.
        Geometry full = new RectangleGeometry(new Rect(0, 0, Width, Height));
        _dim.Data = hole.IsEmpty ? full : new CombinedGeometry(GeometryCombineMode.Exclude, full,
            new RectangleGeometry(hole, 6, 6));
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (_mode == Mode.Color) { Finish(PixelAt(e.GetPosition(_canvas))); return; }
        _start = e.GetPosition(_canvas);
        // Capture keeps the move and release events coming to this window for the rest of the
        // drag.
        CaptureMouse();
    }

    private void OnMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(_canvas);
        if (_mode == Mode.Color)
        {
            // Magnifier + pixel info that follows QuickTime-style, off the cursor.
            _loupeBrush.Viewbox = new Rect(p.X * _scale - 7.5, p.Y * _scale - 7.5, 15, 15);
            Canvas.SetLeft(_loupe, p.X + 18);
            Canvas.SetTop(_loupe, p.Y + 18);
            var color = PixelAt(p);
            _labelText.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            _label.Background = new SolidColorBrush(color);
            // Weighted brightness picks the text color; for yellow (255,255,0), 76.5 + 150.45 =
            // 226.95 > 140 gives black text.
            _labelText.Foreground = color.R * 0.3 + color.G * 0.59 + color.B * 0.11 > 140 ? Brushes.Black : Brushes.White;
            _label.Visibility = Visibility.Visible;
            Canvas.SetLeft(_label, p.X + 40);
            // The loupe spans 18 to 146 DIPs below the cursor, so 152 places the plate just under
            // it.
            Canvas.SetTop(_label, p.Y + 152);
            return;
        }
        if (_start is not { } origin) return;
        // Rect(Point, Point) normalizes the corners, so dragging up or left still gives a positive
        // size.
        var rect = new Rect(origin, p);
        _frame.Visibility = Visibility.Visible;
        _frame.Width = rect.Width;
        _frame.Height = rect.Height;
        Canvas.SetLeft(_frame, rect.X);
        Canvas.SetTop(_frame, rect.Y);
        UpdateDim(rect);
        // The size pill, CleanShot-style: always visible, rides above the selection.
        _labelText.Text = $"{Math.Round(rect.Width * _scale)} × {Math.Round(rect.Height * _scale)}";
        _label.Visibility = Visibility.Visible;
        Canvas.SetLeft(_label, rect.X);
        // Clamping to 0 keeps the pill on screen when the selection touches the top edge.
        Canvas.SetTop(_label, Math.Max(0, rect.Y - 30));
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_mode == Mode.Color || _start is not { } origin) return;
        ReleaseMouseCapture();
        var rect = new Rect(origin, e.GetPosition(_canvas));
        // A selection under 4 DIPs on either side is treated as a click and cancels.
        if (rect.Width < 4 || rect.Height < 4) { Finish(null); return; }
        // Device (physical) pixels for the real crop.
        var px = new Int32Rect((int)Math.Round(rect.X * _scale), (int)Math.Round(rect.Y * _scale),
            (int)Math.Round(rect.Width * _scale), (int)Math.Round(rect.Height * _scale));
        // Rounding can push the far edge past the bitmap, so the width and height are trimmed to
        // what remains from X and Y.
        px.Width = Math.Min(px.Width, _desktop.PixelWidth - px.X);
        px.Height = Math.Min(px.Height, _desktop.PixelHeight - px.Y);
        Finish((CaptureService.Crop(_desktop, px), px));
    }

    private Color PixelAt(Point p)
    {
        // Truncating and then clamping keeps the index inside the bitmap, even at the right and
        // bottom edges.
        int x = Math.Clamp((int)(p.X * _scale), 0, _desktop.PixelWidth - 1);
        int y = Math.Clamp((int)(p.Y * _scale), 0, _desktop.PixelHeight - 1);
        // Converting to Bgra32 fixes the byte order as B, G, R, A, so the indices below read the
        // channels correctly and alpha is dropped.
        var px = new FormatConvertedBitmap(
            new CroppedBitmap(_desktop, new Int32Rect(x, y, 1, 1)), PixelFormats.Bgra32, null, 0);
        var bytes = new byte[4];
        px.CopyPixels(bytes, 4, 0);
        return Color.FromRgb(bytes[2], bytes[1], bytes[0]);
    }

    private void Finish(object? value)
    {
        // The result is set before Close, so the Closed handler's null cannot replace it.
        _result.TrySetResult(value);
        Close();
    }
}
