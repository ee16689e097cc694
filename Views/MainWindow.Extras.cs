using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DynamicIsland.Services;
using WF = System.Windows.Forms;

namespace DynamicIsland.Views;

// The rest of the island: the pill's right control (the brand icon or the mascot), the first-run
// greeting, and the settings-menu rows for theme, colours, the right control, the assistant and
// the language. The photos page and the voice live in MainWindow.Photos.cs and MainWindow.Voice.cs.
public sealed partial class MainWindow
{
    /// <summary>The program restarted itself (the language picker): no greeting. Set by the constructor.</summary>
    private readonly bool _relaunch;

    private readonly Border _rightSlot = new() { VerticalAlignment = VerticalAlignment.Center };
    private CharacterView? _mascot;
    private readonly Stopwatch _mascotClock = new();
    private double _mascotLast;
    private bool _mascotFraming;

    /// <summary>A few accents beside "Auto" (Theme.Apply's own blue).</summary>
    private static readonly string[] Accents = { "Auto", "#2997FF", "#FF7A45", "#A78BFA", "#34C759", "#F04E98", "#FFD60A" };

    partial void BuildExtras()
    {
        // Added after every other part's indicators, so the control sits at the pill's right end.
        _pillRight.Children.Add(_rightSlot);
        BuildRight();
        Ticked += MascotMood;
        MenuRows += ExtrasMenu;
        Stopping += () => { if (_mascotFraming) CompositionTarget.Rendering -= MascotFrame; };

        if (Settings.FirstRun && !_relaunch)
        {
            EventHandler? greet = null;
            greet = (_, _) => { ContentRendered -= greet; Greet(); };
            ContentRendered += greet;
        }

        BuildPhotos();
        BuildVoice();
    }

    // ── the right control ─────────────────────────────────────────────────────

    /// <summary>Settings.PillRight: "Brand" the icon, "Character" the mascot, anything else nothing.</summary>
    private void BuildRight()
    {
        if (_mascot != null) _mascot.IsVisibleChanged -= MascotShown;
        _mascot = null;
        UpdateMascotFrames();
        _rightSlot.Child = null;
        if (_s.PillRight == "Brand")
        {
            var icon = new BrandIcon { Width = 22, Height = 22, Margin = new Thickness(6, 0, 0, 0), ToolTip = Loc.T("Открыть остров") };
            icon.MouseLeftButtonUp += (_, e) => { e.Handled = true; _hover.Stop(); SetOpen(true); };
            _rightSlot.Child = icon;
        }
        else if (_s.PillRight == "Character")
        {
            _mascot = new CharacterView { Width = 24, Height = 28, Margin = new Thickness(6, -3, 0, -3) };
            // A click is the mascot's own: it hops instead of folding the island.
            _mascot.MouseLeftButtonUp += (_, e) => { e.Handled = true; _mascot?.Cheer(); };
            _mascot.IsVisibleChanged += MascotShown;
            _rightSlot.Child = _mascot;
            MascotMood();
        }
    }

    private void MascotShown(object sender, DependencyPropertyChangedEventArgs e) => UpdateMascotFrames();

    /// <summary>What the island knows: the assistant speaking is Talk, an agent's card waiting for
    /// an answer is Think, a song playing is Music, else Idle.</summary>
    private void MascotMood()
    {
        if (_mascot == null) return;
        var mood = _speaking ? CharacterMood.Talk
            : _asks.Children.Count > 0 ? CharacterMood.Think
            : _now is { IsPlaying: true } ? CharacterMood.Music : CharacterMood.Idle;
        if (_mascot.Mood != mood) _mascot.Mood = mood;
    }

    /// <summary>Frames run only while the mascot is on screen.</summary>
    private void UpdateMascotFrames()
    {
        bool need = _mascot is { IsVisible: true };
        if (need == _mascotFraming) return;
        _mascotFraming = need;
        if (need) { _mascotClock.Restart(); _mascotLast = 0; CompositionTarget.Rendering += MascotFrame; }
        else CompositionTarget.Rendering -= MascotFrame;
    }

    private void MascotFrame(object? sender, EventArgs e)
    {
        if (_mascot is not { IsVisible: true } m) return;
        double now = _mascotClock.Elapsed.TotalSeconds;
        double dt = Math.Clamp(now - _mascotLast, 0.001, 0.05);
        _mascotLast = now;
        if (_s.Reactive)
        {
            // Both in screen pixels; 300 px away is a full turn of the eyes.
            var mouse = WF.Control.MousePosition;
            var at = m.PointToScreen(new Point(m.ActualWidth / 2, m.ActualHeight / 2));
            m.LookX = (mouse.X - at.X) / 300;
            m.LookY = (mouse.Y - at.Y) / 300;
        }
        m.Tick(dt);
    }

    /// <summary>The brand icon, drawn at its size.</summary>
    private sealed class BrandIcon : FrameworkElement
    {
        public BrandIcon() => Cursor = Cursors.Hand;

        protected override void OnRender(DrawingContext dc) =>
            BrandArt.DrawIcon(dc, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    // ── first run ─────────────────────────────────────────────────────────────

    /// <summary>The ghost says hello once, centred under the pill; the window leaves by itself.</summary>
    private void Greet()
    {
        var hello = new GhostGreetingWindow();
        Loc.TranslateTree(hello);
        hello.Left = Left + ActualWidth / 2 - hello.Width / 2;
        hello.Top = Top + ActualHeight + 8;
        hello.Show();
    }

    // ── settings menu ─────────────────────────────────────────────────────────

    private void ExtrasMenu(ContextMenu menu)
    {
        menu.Items.Add(Toggle(Loc.T("Тёмная тема"), () => _s.DarkTheme, on => { _s.DarkTheme = on; ApplyTheme(); }));

        var island = new MenuItem { Header = Loc.T("Цвет острова") };
        foreach (var hex in Theme.Palette)
            island.Items.Add(Choice(hex, Swatch(hex), SameColor(_s.IslandColor, hex), () => { _s.IslandColor = hex; ApplyTheme(); }));
        menu.Items.Add(island);

        var accent = new MenuItem { Header = Loc.T("Акцент") };
        foreach (var hex in Accents)
            accent.Items.Add(Choice(hex == "Auto" ? Loc.T("Авто") : hex, hex == "Auto" ? null : Swatch(hex),
                hex == "Auto" ? Theme.Parse(_s.AccentColor) is null : SameColor(_s.AccentColor, hex),
                () => { _s.AccentColor = hex; ApplyTheme(); }));
        menu.Items.Add(accent);

        var right = new MenuItem { Header = Loc.T("Справа на острове") };
        foreach (var (kind, label) in new[] { ("Brand", Loc.T("Значок")), ("Character", Loc.T("Призрак")), ("None", Loc.T("Ничего")) })
            right.Items.Add(Choice(label, null, (_s.PillRight ?? "None") == kind, () => { _s.PillRight = kind; BuildRight(); }));
        right.Items.Add(new Separator());
        right.Items.Add(Toggle(Loc.T("Призрак смотрит на мышь"), () => _s.Reactive, on => _s.Reactive = on));
        menu.Items.Add(right);

        menu.Items.Add(Toggle(Loc.T("Голосовой помощник"), () => _s.AssistantEnabled, SetAssistant));
        menu.Items.Add(Toggle(Loc.T("Звуки"), () => _s.Sounds, on => _s.Sounds = on));

        var language = new MenuItem { Header = Loc.T("Язык") };
        foreach (var (code, native) in Loc.Languages)
            language.Items.Add(Choice(native, null, Loc.Lang == code, () => Relaunch(code)));
        menu.Items.Add(language);
    }

    private void ApplyTheme() => Theme.Apply(_s.DarkTheme, _s.IslandColor, _s.GlassOpacity, _s.AccentColor);

    /// <summary>One pick of a submenu: shows whether it is the current one, sets it and saves.</summary>
    private MenuItem Choice(string header, UIElement? icon, bool current, Action pick)
    {
        var item = new MenuItem { Header = header, Icon = icon, IsChecked = current };
        item.Click += (_, _) =>
        {
            TryTool("settings", pick);
            _s.Save();
        };
        return item;
    }

    private static Border Swatch(string hex) => new()
    {
        Width = 14, Height = 14, CornerRadius = new CornerRadius(4),
        Background = new SolidColorBrush(Theme.Parse(hex) ?? Colors.Black),
        BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)), BorderThickness = new Thickness(1)
    };

    private static bool SameColor(string? a, string b) => a != null && Theme.Parse(a) is { } c && c == Theme.Parse(b);

    /// <summary>Loc.Init applies once per run, so a new language means a new run.</summary>
    private void Relaunch(string code)
    {
        if (Loc.Lang == code) return;
        _s.Language = code;
        _s.Save();
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "/RELAUNCH=1") { UseShellExecute = false });
        Application.Current.Shutdown();
    }
}
