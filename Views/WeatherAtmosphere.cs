using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DynamicIsland.Views
{
    // Живые погодные эффекты, нарисованные прямо в WPF — без видео и ассетов:
    // дождь / снег / туман / блик солнца поверх карточки. Только декор:
    // IsHitTestVisible=false, кадр перерисовывается по таймеру через InvalidateVisual.
    public sealed class WeatherAtmosphere : FrameworkElement
    {
        public enum Kind { None, Mist, Rain, Snow, Glare }

        // WW-коды погоды → вид эффекта.
        public static Kind For(int code, bool isDay) => code switch
        {
            >= 80 and <= 82 or >= 95 => Kind.Rain,   // ливни и грозы
            >= 85 and <= 86 => Kind.Snow,            // снежные ливни
            >= 71 and <= 77 => Kind.Snow,
            >= 51 and <= 67 => Kind.Rain,            // дождь, морось, ледяной дождь
            45 or 48 => Kind.Mist,                   // туман
            0 or 1 when isDay => Kind.Glare,         // чистое небо днём — «блик» сверху
            _ => Kind.None,
        };

        private Kind _kind = Kind.None;
        private bool _wanted;
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(125) };
        /// <summary>
        /// The fixed seed gives the same particle layout every time a kind is chosen.
        /// </summary>
        private readonly Random _rnd = new(7);
        /// <summary>
        /// X and Y are fractions of the card size in 0..1, Speed is in 0.4..1.0, Size is in
        /// 0.5..1.5, and Phase is in 0..2π.
        /// </summary>
        private readonly List<(double X, double Y, double Speed, double Size, double Phase)> _bits = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public WeatherAtmosphere()
        {
            IsHitTestVisible = false;
            _timer.Tick += (_, _) => InvalidateVisual();
            IsVisibleChanged += (_, _) => Apply();
            Unloaded += (_, _) => _timer.Stop();
            Loaded += (_, _) => Apply();
        }

        // Сменить вид эффекта; None — спрятать.
        public void Show(Kind kind)
        {
            // Particles are rebuilt only when the kind changes, so repeated Show calls with the
            // same kind do not make the animation jump.
            if (kind != _kind)
            {
                _kind = kind;
                _bits.Clear();
                int n = kind switch { Kind.Rain => 9, Kind.Snow => 16, Kind.Mist => 4, _ => 0 };
                for (int i = 0; i < n; i++)
                    _bits.Add((_rnd.NextDouble(), _rnd.NextDouble(), 0.4 + _rnd.NextDouble() * 0.6,
                               0.5 + _rnd.NextDouble() * 1.0, _rnd.NextDouble() * 6.28));
                InvalidateVisual();
            }
            Apply();
        }

        public bool Running { get { return _wanted; } set { _wanted = value; Apply(); } }

        private void Apply()
        {
            // The timer runs only when it is requested, a kind is set, and the control is visible
            // and loaded. Every one of those changes calls this method.
            bool want = _wanted && _kind != Kind.None && IsVisible && IsLoaded;
            if (want && !_timer.IsEnabled) _timer.Start();
            else if (!want && _timer.IsEnabled) _timer.Stop();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            double t = _clock.Elapsed.TotalSeconds;
            if (w <= 0 || h <= 0 || _kind == Kind.None) return;

            switch (_kind)
            {
                case Kind.Glare:
                {
                    // медленно «дышащий» тёплый блик справа сверху карточки
                    double a = 0.16 + 0.05 * Math.Sin(t * 2 * Math.PI / 30);
                    var c = Color.FromRgb(255, 208, 128);
                    var bg = new RadialGradientBrush(
                        Color.FromArgb((byte)(255 * a), c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B))
                    { Center = new Point(0.85, 0.05), GradientOrigin = new Point(0.85, 0.05),
                        RadiusX = 0.7, RadiusY = 0.7 };
                    dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));
                    break;
                }
                case Kind.Mist:
                    foreach (var p in _bits)
                    {
                        // The modulo wraps x over -0.2..1.2 of the width, so puffs enter and leave
                        // off the card. At Speed 1 one pass takes 1.4 × 120 = 168 s.
                        double x = ((p.X + t * p.Speed / 120) % 1.4 - 0.2) * w;
                        double y = (0.25 + p.Y * 0.6) * h;
                        var bg = new RadialGradientBrush(
                            Color.FromArgb(48, 255, 255, 255), Color.FromArgb(0, 255, 255, 255));
                        dc.DrawEllipse(bg, null, new Point(x, y), w * 0.45 * p.Size, h * 0.22 * p.Size);
                    }
                    break;
                case Kind.Rain:
                    foreach (var p in _bits)
                    {
                        // The phase wraps over -0.1..1.1 of the height, so drops appear above the
                        // top edge and vanish below the bottom. At Speed 1 a cycle lasts 1.2 × 14
                        // ≈ 17 s.
                        double ph = (p.Y + t * p.Speed / 14) % 1.2 - 0.1;
                        double jx = p.X * w + Math.Sin(t * 0.3 + p.Phase) * 2;
                        double jy = ph * h;
                        double len = 1.6 + p.Size * 1.4;                       // тонкая полоска
                        var bg = new LinearGradientBrush(
                            Color.FromArgb(0, 255, 255, 255), Color.FromArgb(42, 255, 255, 255), 90);
                        dc.DrawRoundedRectangle(bg, null, new Rect(jx - len * 0.4, jy - 26 * p.Size, len * 0.8, 26 * p.Size), len * 0.4, len * 0.4);
                        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), null, new Point(jx, jy), len * 0.8, len);
                    }
                    break;
                case Kind.Snow:
                    foreach (var p in _bits)
                    {
                        // The phase spans -0.05..1.05 of the height. At Speed 1 a fall takes 1.1 ×
                        // 40 = 44 s, with a sideways sway of ±8 px.
                        double ph = (p.Y + t * p.Speed / 40) % 1.1 - 0.05;
                        double jx = p.X * w + Math.Sin(t * 0.6 + p.Phase) * 8;
                        double jy = ph * h;
                        double size = 1.4 * p.Size + 0.8;
                        // Bigger flakes are more opaque. Size 0.5..1.5 gives alpha of about
                        // 117..160.
                        var bg = new SolidColorBrush(Color.FromArgb((byte)(96 + 64 * p.Size / 1.5), 255, 255, 255));
                        dc.DrawEllipse(bg, null, new Point(jx, jy), size, size);
                    }
                    break;
            }
        }
    }
}
