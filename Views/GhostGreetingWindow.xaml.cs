using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DynamicIsland.Views
{
    // The Ghost's very first appearance ("Hi, I'm Ghost"): a transparent, click-through,
    // borderless window with its own Rendering driver. The body is the app's real
    // CharacterView, scaled up and lit with the app's violet tint.
    public partial class GhostGreetingWindow : Window
    {
        // SetWindowLong on WS_EX_TRANSPARENT makes mouse input pass through to whatever's behind.
        private const int GwlExStyle = -20;
        /// <summary>
        /// Extended window style bits for GWL_EXSTYLE: 32 is WS_EX_TRANSPARENT, 128 is
        /// WS_EX_TOOLWINDOW, which also keeps the window out of Alt+Tab.
        /// </summary>
        private const int WsExTransparent = 32;
        private const int WsExToolWindow = 128;

        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private double _lastSec;
        /// <summary>
        /// Set once the exit has begun; each await in the sequence checks it so a later step never
        /// restarts animations on a window that is leaving.
        /// </summary>
        private bool _closing;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        public GhostGreetingWindow()
        {
            InitializeComponent();

            // Click-through: SourceInitialized fires once the window's HwndSource exists,
            // the first point at which its extended styles can be changed.
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                int ex = GetWindowLong(hwnd, GwlExStyle);
                // OR-ing onto the existing bits keeps the styles WPF set for a layered transparent
                // window; overwriting them would break AllowsTransparency.
                SetWindowLong(hwnd, GwlExStyle, ex | WsExTransparent | WsExToolWindow);
            };

            Loaded += async (_, _) =>
            {
                GiantGhost.Kind = "ghost";
                // The app's signature violet.
                GiantGhost.Tint = Color.FromRgb(0xA7, 0x8B, 0xFA);
                GiantGhost.Mood = CharacterMood.Happy;
                GiantGhost.Cheer();

                // Hooked only after Loaded so the named elements exist; Closed unhooks it,
                // otherwise the static Rendering event would keep this window alive and ticking.
                CompositionTarget.Rendering += OnRenderFrame;
                await PlayGreetingSequenceAsync();
            };
            Closed += (_, _) => CompositionTarget.Rendering -= OnRenderFrame;
        }

        private void OnRenderFrame(object? sender, EventArgs e)
        {
            double now = _clock.Elapsed.TotalSeconds;
            // The step is held to 1 to 50 ms, so the first frame (measured from construction) or a
            // stall after the window was hidden can't make Tick jump.
            double dt = Math.Clamp(now - _lastSec, 0.001, 0.05);
            _lastSec = now;

            // A slow hover, so the idle Ghost reads as floating rather than standing on the floor.
            GhostFloat.Y = Math.Sin(now * 2.6) * 8.0;

            // The two lights drift out of phase, so the glow under the body isn't one static disc.
            HaloViolet.Opacity = 0.28 + Math.Sin(now * 2.1) * 0.08;
            HaloCyan.Opacity = 0.20 + Math.Cos(now * 1.8) * 0.07;

            // Eyes wander a touch on their own, like a bystander taking in the scene.
            GiantGhost.LookX = Math.Sin(now * 1.4) * 0.25;
            GiantGhost.LookY = 0.12 + Math.Cos(now * 1.1) * 0.08;

            GiantGhost.Tick(dt);
        }

        // The stage eases in, the speech box lands a beat later with the same soft overshoot,
        // then the whole stage breathes back out with a cubic ease-in on its way off.
        private async System.Threading.Tasks.Task PlayGreetingSequenceAsync()
        {
            var appearEase = new BackEase { Amplitude = 0.28, EasingMode = EasingMode.EaseOut };
            var smoothOut  = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Opacity finishes at 650 ms, before the 760 ms scale and shift, so the stage is fully
            // visible while the overshoot settles.
            RootStage.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(650)) { EasingFunction = smoothOut });
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.58, 1.0, TimeSpan.FromMilliseconds(760)) { EasingFunction = appearEase });
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.58, 1.0, TimeSpan.FromMilliseconds(760)) { EasingFunction = appearEase });
            RootShift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(42, 0, TimeSpan.FromMilliseconds(760)) { EasingFunction = smoothOut });

            // 380 ms lets the stage get about halfway in before the speech box starts, giving the
            // staggered entrance.
            await System.Threading.Tasks.Task.Delay(380);
            if (_closing) return;

            SpeechBox.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { EasingFunction = smoothOut });
            SpeechScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(0.86, 1.0, TimeSpan.FromMilliseconds(480)) { EasingFunction = appearEase });
            SpeechScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(0.86, 1.0, TimeSpan.FromMilliseconds(480)) { EasingFunction = appearEase });
            SpeechShift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(480)) { EasingFunction = smoothOut });

            await System.Threading.Tasks.Task.Delay(700);
            if (_closing) return;

            // A second Cheer once the bubble has landed, so the reaction lines up with the
            // greeting being read.
            GiantGhost.Cheer();

            await System.Threading.Tasks.Task.Delay(1950);
            if (_closing) return;
            // Set before the exit so any pending check sees the window as leaving.
            _closing = true;

            var exitEase = new CubicEase { EasingMode = EasingMode.EaseIn };
            var exitDur = TimeSpan.FromMilliseconds(1250);

            RootStage.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, 0, exitDur) { EasingFunction = exitEase });
            RootShift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, -44, exitDur) { EasingFunction = exitEase });
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(1.0, 1.12, exitDur) { EasingFunction = exitEase });
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(1.0, 1.12, exitDur) { EasingFunction = exitEase });

            // Waits 50 ms longer than the 1250 ms exit so the last frame at opacity 0 has rendered
            // before Close.
            await System.Threading.Tasks.Task.Delay(1300);
            Close();
        }
    }
}
