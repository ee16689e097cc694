using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

/// <summary>One desktop widget - an owned window carrying a <see cref="WidgetCard"/>: clock,
/// photo or calendar. Edit mode lets you drag it around, grab its corner to resize it and
/// remove it; a click opens the surface. Position is an ordinary Left/Top.</summary>
public sealed class DesktopWidgetWindow : Window
{
	/// <summary>Set from Settings: widgets above everything instead of on the desktop.</summary>
	public static bool OnTop { get; set; }

	/// <summary>Paused state; every change is reported through <see cref="PausedChanged"/>.</summary>
	public bool Paused
	{
		get => _paused;
		set
		{
			if (value == _paused) return; _paused = value; PausedChanged?.Invoke(value);
		}
	}
	public event Action<bool>? PausedChanged;

	public event Action<DesktopWidgetWindow>? Moved;
	public event Action<DesktopWidgetWindow>? DragStarted;
	public event Action<DesktopWidgetWindow>? Dragging;
	public event Action<DesktopWidgetWindow>? EditClicked;
	public event Action<DesktopWidgetWindow>? RemoveClicked;
	public event Action<DesktopWidgetWindow>? Clicked;
	public event Action<DesktopWidgetWindow>? ClickedAway;
	public event Action<DesktopWidgetWindow>? BoundsChanged;
	public event Action<DesktopWidgetWindow>? AltHeld;
	public event Action<DesktopWidgetWindow>? Resized;

	public string Id { get; }
	public WidgetCard Card { get; }                         // the drawn card - content goes here
	public Grid Host => Card.Body;

	public WindowSpring Spring { get; }
	public GlassKind Kind { get; }
	public double Pad { get; }
	private readonly Border _remove, _shadowShape, _corner;
	private DateTime _altSince;
	private readonly DropShadowEffect _shadow;
	private nint _hwnd;
	private bool _edit, _raised, _drag, _paused;
	private const int WM_WINDOWPOSCHANGING = 0x0046;
	private bool _owned;
	private readonly System.Windows.Threading.DispatcherTimer _altWatch =
		new() { Interval = TimeSpan.FromMilliseconds(80) };
	private Point? _down;

	/// <param name="kind">Glass to dress it in.</param>
	public DesktopWidgetWindow(string id, double width, double height, GlassKind kind)
	{
		Id = id;
		Kind     = kind;
		// The pad is room for the shadow; a Live widget casts none, so it has no pad.
		Pad = kind == GlassKind.Live ? 0 : 36;
		WindowStyle = WindowStyle.None; AllowsTransparency = kind != GlassKind.Live;
		Background  = Brushes.Transparent;
		ShowInTaskbar = false;   ShowActivated = false;
		ResizeMode    = ResizeMode.NoResize;
		UseLayoutRounding = true;                          // crisp edges
		// The window is the card plus its shadow and padding, so window (0,0) sits off the glass.
		Width = width + 2 * Pad;  Height = height + 2 * Pad;
		Title = "Teldelia Music widget";

		Spring = new WindowSpring(this, Pad);
		Card = new WidgetCard(double.NaN, double.NaN);
		// A Live widget gets tighter corners.
		if (kind == GlassKind.Live) Card.SetCornerRadius(8);

		// Edit mode's remove badge: a drawn bar rather than a glyph, so that the button looks
		// the same in every font and theme.
		var bar = new Border
		{
			Width = 10, Height = 2.2, CornerRadius = new CornerRadius(1), Background = Brushes.Black,
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
		};
		// An opaque light-grey badge, so it reads over any desktop.
		_remove = new Border
		{
			Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Child = bar,
			Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
			Background = new SolidColorBrush(Color.FromRgb(0xE5, 0xE5, 0xEA)),
			HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
			Margin = new Thickness(7),
		};
		_remove.MouseLeftButtonUp += (_, e) => { e.Handled = true; RemoveClicked?.Invoke(this); };
		// The resize grip: a white quarter arc with a soft shadow.
		var mark = new System.Windows.Shapes.Path
		{
			Data = Geometry.Parse("M 2,16 A 14,14 0 0 0 16,2"),
			Stroke = Brushes.White, StrokeThickness = 3.2,
			StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
			Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 0, Opacity = .6 },
		};
		// A touch big so that a near miss still lands on it (the corner sits along the edge).
		_corner = new Border
		{
			Width = 30, Height = 30, Background = Brushes.Transparent, Child = mark,
			Cursor = Cursors.SizeNWSE, Visibility = Visibility.Collapsed,
			HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0, 0, Pad + 4, Pad + 4), ToolTip = Loc.T("Потяните, чтобы сменить размер"),
		};
		// The grip captures the mouse while pressed; its moves report the cursor and the
		// release ends the resize.
		_corner.MouseLeftButtonDown   += (_, e) => { e.Handled = true; _corner.CaptureMouse(); };
		_corner.MouseMove             += CornerResize;
		// Resized fires only if this grip still held the capture, so a release that follows a lost
		// capture does not count as a finished resize.
		_corner.MouseLeftButtonUp     += (_, e) => { e.Handled = true; if (_corner.IsMouseCaptured) { _corner.ReleaseMouseCapture(); Resized?.Invoke(this); } };

		// Alt is polled while the pointer is over the card: held for more than 400 ms outside
		// edit mode, it raises AltHeld.
		_altWatch.Tick += (_, _) =>
		{
			// Polling Alt clears the start time whenever the key is up, so the 400 ms must be one
			// unbroken hold.
			if (!Native.KeyDown((int)Native.VK.MENU)) { _altSince = default; return; }
			// The first tick that sees Alt down only records the time; the hold is measured from
			// the next ticks, roughly 80 ms apart.
			if (_altSince == default) { _altSince = DateTime.Now; return; }
			if ((DateTime.Now - _altSince).TotalMilliseconds > 400 && !_edit)
			{ _altSince = default; _altWatch.Stop(); AltHeld?.Invoke(this); }
		};

		// The shadow is cast by its own rounded rect sitting in the root grid BEHIND the card, not
		// by a DropShadowEffect on the whole card, so it follows the card's rounded corners
		// without depending on compositing any of the card's content.
		_shadowShape = new Border
		{
			CornerRadius = new CornerRadius(WidgetCard.Radius), Margin = new Thickness(Pad + 3), Background = Brushes.Black,
			IsHitTestVisible = false,
		};
		if (kind != GlassKind.Live)
		{
			_shadow = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 7, Direction = 270, Opacity = .20, RenderingBias = RenderingBias.Performance };
			_shadowShape.Effect = _shadow;
		}
		else _shadowShape.Visibility = Visibility.Collapsed;

		// The card is inset so there is room for the shadow around it without it being clipped.
		Card.Card.Margin = new Thickness(Pad);
		// The badge sits seven pixels inside the card's corner, so the margin includes the pad.
		_remove.Margin = new Thickness(Pad + 7);
		var root = new Grid();
		root.Children.Add(_shadowShape);
		root.Children.Add(Card.Card);
		root.Children.Add(_remove);
		root.Children.Add(_corner);
		Content = root;

		// The Alt watch runs only while the pointer is over the card.
		Card.Card.MouseEnter += (_, _) => { _altSince = default; _altWatch.Start(); };
		Card.Card.MouseLeave += (_, _) => _altWatch.Stop();
		// The shadow deepens as the pointer arrives.
		Card.Hovered += on =>
		{
			if (_shadow is null) return;                       // a Live widget has no shadow
			var d = TimeSpan.FromMilliseconds(Motion.Reduced ? 1 : 220);
			_shadow.BeginAnimation(DropShadowEffect.OpacityProperty,    new DoubleAnimation(on ? .30 : .20, d));
			_shadow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, new DoubleAnimation(on ? 36 : 30, d));
		};

		// A click opens the surface; pressing and moving past the threshold drags the widget.
		// In edit mode a press starts the drag at once.
		Card.Card.MouseLeftButtonDown += (_, e) =>
		{
			// While raised the card takes no press, so clicks work on its content instead of
			// starting a drag.
			if (e.Handled || e.ButtonState != MouseButtonState.Pressed || _raised) return;
			_down = e.GetPosition(this);
			if (_edit) { e.Handled = true; Drag(); }
		};
		Card.Card.MouseMove += (_, e) =>
		{
			if (_down is not { } d || _drag || _raised || e.LeftButton != MouseButtonState.Pressed) return;
			// Six device-independent pixels of travel separate a wobbly click from a drag.
			if ((e.GetPosition(this) - d).Length > 6) Drag();
		};
		Card.Card.MouseLeftButtonUp += (_, e) =>
		{
			// A release counts as a click only after a press that never became a drag; a drag
			// clears _down in Drag, so its own release never reaches Clicked.
			bool moved = _down.HasValue && !_drag;
			_down = null;
			if (!_edit && !e.Handled && moved) Clicked?.Invoke(this);
		};
		// Re-anchor the surface and the watching light whenever the widget moves.
		LocationChanged += (_, _) => { BoundsChanged?.Invoke(this); if (_drag) Dragging?.Invoke(this); };
		SizeChanged += (_, _) => BoundsChanged?.Invoke(this);
		Deactivated += (_, _) => { if (_raised) ClickedAway?.Invoke(this); };   // click somewhere else to dismiss
		PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && _raised) { e.Handled = true; ClickedAway?.Invoke(this); } };
		Closed += (_, _) => { Spring.Stop(); _altWatch.Stop(); };
		// Each spring frame re-rounds a Live widget's corners to the new size.
		Spring.Resizing += r => { if (Kind == GlassKind.Live) LiveGlass.Round(this, 26, r.Width, r.Height); };
		Loaded += (_, _) => { if (Kind == GlassKind.Live) LiveGlass.Round(this, 26, double.NaN, double.NaN); };
		SourceInitialized += (_, _) =>
		{
			_hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			// A tool window (never in Alt+Tab) that does not take activation.
			Native.SetWindowLong(_hwnd, Native.GWL_EXSTYLE,
				Native.GetWindowLong(_hwnd, Native.GWL_EXSTYLE) | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE);
			// A Live widget blurs its backdrop.
			if (Kind == GlassKind.Live) { LiveGlass.Prepare(this, true); LiveGlass.Blur(_hwnd, true); }
			// Keep it on the desktop: owned by the desktop and sent to the bottom.
			_owned = LiveGlass.OwnByDesktop(_hwnd);
			System.Windows.Interop.HwndSource.FromHwnd(_hwnd).AddHook(WndProc);
			// Sending it to the bottom happens after the hook is added, so later position changes
			// are also held at the bottom.
			SendToBottom();
		};
	}

	private void CornerResize(object s, MouseEventArgs e)
	{
		// Reports the cursor in screen units (device-independent where a transform is known);
		// the listener sizes the card from it.
		if (!_corner.IsMouseCaptured) return;
		// The position is taken in device pixels and converted back to device-independent units
		// when a presentation source exists; otherwise raw pixels are reported.
		var p = PointToScreen(e.GetPosition(this));
		var m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.Transform(p) ?? p;
		Resizing?.Invoke(this, m);
	}
	public event Action<DesktopWidgetWindow, Point>? Resizing;

	public IntPtr Handle => _hwnd;

	// Position is of the window, inside the shadow; where the card itself is, is this.
	public double CardX { get => Left + Pad;                set => Left = value - Pad; }
	public double CardY { get => Top  + Pad;                set => Top  = value - Pad; }
	public double CardW => Width  - 2 * Pad;
	public double CardH => Height - 2 * Pad;
	public Rect CardRect => new(CardX, CardY, CardW, CardH);

	private void Drag()
	{
		var before = new Point(Left, Top);
		_drag = true;
		DragStarted?.Invoke(this);
		// Any sort of refusal to start (an unsettled button release, a failed capture) just means
		// a tap reads as one - never an exception out of the input dispatch.
		try { DragMove(); } catch (InvalidOperationException) { }
		// Both flags are cleared after DragMove returns, since DragMove blocks until the button is
		// released.
		_drag = false; _down = null;
		Card.Unpress();                                    // its Released can be lost to the capture
		// A drag that went nowhere is a tap in edit mode - open the editor.
		if (Math.Abs(Left - before.X) + Math.Abs(Top - before.Y) > 2) Moved?.Invoke(this);
		else if (_edit) EditClicked?.Invoke(this);
		else Moved?.Invoke(this);
	}

	public void ApplyTheme(WidgetTheme t, double strength = 0.5) => Card.Apply(t, Kind, strength);

	public bool EditMode
	{
		get => _edit;
		set
		{
			_edit = value;
			_remove.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			_corner.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			// In edit mode the card shows a drag cursor and glows, and the widget comes to the front.
			Card.Card.Cursor = value ? Cursors.SizeAll : Cursors.Hand;   // a drag handle
			Card.Glow(value);
			// Each of edit mode, raised and OnTop keeps the widget in front, so leaving one state
			// keeps it there while another still holds.
			Front = value || _raised || OnTop;
		}
	}

	public bool Raised
	{
		get => _raised;
		set
		{
			_raised = value;
			// Before the handle exists or the window has loaded, only the flag is stored; the
			// style and z-order are not touched until a later set.
			if (_hwnd == IntPtr.Zero || !IsLoaded) return;
			int ex = Native.GetWindowLong(_hwnd, Native.GWL_EXSTYLE);
			// While raised it may be activated, so it gets the keyboard and learns when it is
			// clicked away from.
			Native.SetWindowLong(_hwnd, Native.GWL_EXSTYLE,
				value ? ex & ~Native.WS_EX_NOACTIVATE : ex | Native.WS_EX_NOACTIVATE);
			// At the front while raised, in edit mode or when widgets stay on top.
			Front = value || _edit || OnTop;
			// Activate alone may not bring a no-activate tool window to the foreground, so
			// SetForegroundWindow follows.
			if (value) { Activate(); Native.SetForegroundWindow(_hwnd); }
		}
	}

	// While the widget rests on the desktop (owned, not topmost, not being edited or raised),
	// every position change is forced to the bottom of the z-order, so neither DragMove nor the
	// spring can lift it above other windows.
	private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		// Only while the widget rests on the desktop is the requested z-order overridden; in edit
		// mode, while raised or when topmost, position changes pass through untouched.
		if (msg == WM_WINDOWPOSCHANGING && !_edit && !_raised && _owned && !Topmost)
		{
			var wp = System.Runtime.InteropServices.Marshal
				.PtrToStructure<WINDOWPOS>(lParam);
			// Forcing HWND_BOTTOM alone is not enough: if the caller set SWP_NOZORDER the
			// insert-after handle would be ignored, so that flag is cleared next.
			wp.hwndInsertAfter = new IntPtr(1);                 // HWND_BOTTOM
			wp.flags &= ~0x0004u;                               // clear SWP_NOZORDER
			// The edited copy must be written back into the caller's buffer, or the change is
			// lost; the return value stays zero and handled is left unset so WPF still processes
			// the message.
			System.Runtime.InteropServices.Marshal.StructureToPtr(wp, lParam, false);
		}
		return IntPtr.Zero;
	}

	/// <summary>Gives the widget back to the desktop when it lost its owner (an Explorer
	/// restart) and, when it is neither edited nor raised, sends it back to the bottom.
	/// Topmost widgets are left alone.</summary>
	public void EnsureOwned()
	{
		if (_hwnd == IntPtr.Zero || !IsLoaded) return;
		// Topmost widgets are skipped because owning one would drop it from the topmost level.
		if (!Topmost && !LiveGlass.IsOwnedByDesktop(_hwnd))
		{
			_owned = LiveGlass.OwnByDesktop(_hwnd);         // an Explorer restart loses the owner
			if (_owned && !_edit && !_raised) SendToBottom();
		}
	}

	public bool Front
	{
		get => Topmost;
		set
		{
			// An unchanged value is skipped, except putting back a widget that is neither
			// topmost nor owned.
			if (value == Topmost && (value || _owned)) return;
			if (value)
			{
				// topmost and owned are mutually exclusive: an owned window cannot take the
				// topmost level.
				if (_hwnd != IntPtr.Zero) { LiveGlass.Disown(_hwnd); _owned = false; }
				Topmost = true;
			}
			else
			{
				Topmost = false;
				// Owning fails quietly by leaving _owned false; SendToBottom then does nothing
				// rather than moving an unowned window.
				if (_hwnd != IntPtr.Zero) _owned = LiveGlass.OwnByDesktop(_hwnd);
				SendToBottom();
			}
		}
	}

	/// <summary>Puts an owned, non-topmost widget at the bottom of the z-order without moving,
	/// sizing or activating it. Anything else is left where it is.</summary>
	public void SendToBottom()
	{
		if (_hwnd == IntPtr.Zero || !_owned || Topmost) return;
		Native.SetWindowPos(_hwnd, new IntPtr(1), 0, 0, 0, 0,   // HWND_BOTTOM
			Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
	}

	/// <summary>
	/// Field order and widths follow the Win32 WINDOWPOS layout; the two handles are pointer-sized
	/// so the marshalled struct matches on both 32-bit and 64-bit.
	/// </summary>
	private struct WINDOWPOS
	{
		public nint hwnd;
		public nint hwndInsertAfter;
		public int x;
		public int y;
		public int cx;
		public int cy;
		public uint flags;
	}
}
