using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Devices.Radios;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// The tools page: quick settings, sound, the equalizer, apps, the system graphs and the upkeep
// rows; and the drop shelf, which stands on the notes page. The pill's indicators, the quick actions and the once-a-second reads are
// in MainWindow.Pill.cs.
public sealed partial class MainWindow
{
    /// <summary>The installed apps: the search box, the quick actions and the voice start them.</summary>
    private readonly AppIndex _toolsApps = new();
    /// <summary>
    /// Ticks only while the tools page is showing: it stops itself on the first tick after another
    /// page comes up, and ToolsShown starts it again.
    /// </summary>
    private readonly DispatcherTimer _micMeter = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>What each section reads again when the page comes up.</summary>
    private readonly List<Action> _toolsShown = new();
    /// <summary>
    /// Both are scroll targets for ShowTools. They hold null until their sections are built, so
    /// nothing may scroll to them before then.
    /// </summary>
    private FrameworkElement _eqSection = null!, _shelfSection = null!;

    partial void BuildTools()
    {
        var page = new StackPanel();
        page.Children.Add(ToolsQuick());
        page.Children.Add(ToolsSound());
        page.Children.Add(_eqSection = ToolsEqualizer());
        page.Children.Add(ToolsAppSearch());
        page.Children.Add(ToolsSystem());
        page.Children.Add(ToolsUpkeep());
        AddPage("Tools", "\uE90F", Loc.T("Инструменты"),
            new ScrollViewer { Content = page, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Two ways onto the page both reread it: switching to the page, and opening the island
        // while it is already on it.
        PageShown += name => { if (name == "Tools") ToolsShown(); };
        Opened += open => { if (open && Showing("Tools")) ToolsShown(); };
        _micMeter.Tick += (_, _) =>
        {
            if (!Showing("Tools")) { _micMeter.Stop(); return; }
            // The peak is clamped to 0..1 first, so the bar never outgrows its track. For example,
            // a peak of 0.5 gives 100 of the 200 pixels.
            _micLevel.Width = MeterWidth * Math.Clamp(_audio.MicPeak, 0, 1);
        };
        _actions["Equalizer"] = () => ShowTools(_eqSection);
        // Files dragged onto the folded pill open it on the shelf, or there is nowhere to drop them.
        _shell.AllowDrop = true;
        // The pill is a drop target only so that a drag can open the shelf. The drop itself lands
        // on the shelf's own border.
        _shell.DragEnter += (_, _) => { if (!Showing("Notes")) ShowTools(_shelfSection, "Notes"); };
        BuildPill();
        BuildUpkeepRows();
        Stopping += _micMeter.Stop;
    }

    private void ToolsShown()
    {
        // Each section registers its own read, so a new section only needs to add to the list.
        foreach (var read in _toolsShown) read();
        ShowSystem();
        _micMeter.Start();
    }

    /// <summary>Opens the island on this page (or the one named), scrolled to <paramref name="at"/>.</summary>
    private void ShowTools(FrameworkElement at, string page = "Tools")
    {
        OpenOn(page);
        // This is queued at Loaded priority so that it runs after the page OpenOn just switched to
        // has been laid out. Scrolling earlier would have nothing measured to scroll to.
        Dispatcher.BeginInvoke(at.BringIntoView, DispatcherPriority.Loaded);
    }

    // ── small pieces of this page ─────────────────────────────────────────────

    private static StackPanel ToolSection(string title, params UIElement[] parts)
    {
        var s = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        s.Children.Add(Caption(title));
        foreach (var p in parts) s.Children.Add(p);
        return s;
    }

    private static StackPanel ToolRow(params UIElement[] parts)
    {
        var r = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        foreach (var p in parts) r.Children.Add(p);
        return r;
    }

    private static TextBlock ToolLabel(string text, double width = double.NaN) => new()
    {
        Text = text, Width = width, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 8, 0)
    };

    /// <summary>A pill button with a glyph and a label.</summary>
    private static Button ToolChip(string glyph, string label, Action click)
    {
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        face.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        // The label is replaced at once by the glyph and text below.
        var b = TextButton("", click);
        b.Content = face;
        b.Margin = new Thickness(0, 0, 6, 6);
        return b;
    }

    /// <summary>A chip's state: lit when on, plain when off, gone when the thing is absent.</summary>
    private static void MarkChip(Button chip, bool? on)
    {
        // A null state hides the chip rather than showing it as off, so hardware that is absent
        // takes no room.
        chip.Visibility = on is null ? Visibility.Collapsed : Visibility.Visible;
        chip.SetResourceReference(Control.BackgroundProperty, on == true ? "AccentSoftBg" : "ButtonBg");
    }

    /// <summary>
    /// This holds only for buttons whose content is a lone TextBlock. Any other content throws
    /// InvalidCastException.
    /// </summary>
    private static void SetButtonGlyph(Button b, string glyph) => ((TextBlock)b.Content).Text = glyph;

    private void OpenToolMenu(ContextMenu menu, UIElement under)
    {
        menu.PlacementTarget = under;
        menu.Placement = PlacementMode.Bottom;
        menu.Opened += (_, _) => _menuOpen = true;
        menu.Closed += (_, _) => _menuOpen = false;
        menu.IsOpen = true;
    }

    private MenuItem ToolMenuRow(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        // The header doubles as the log label for this row's failures.
        item.Click += (_, _) => TryTool(header, click);
        return item;
    }

    /// <summary>Runs what the user asked for; a failure is logged and told in the pill.</summary>
    private void TryTool(string what, Action action)
    {
        // The exception never leaves the click handler: it ends as a log line and a toast.
        try { action(); }
        catch (Exception ex) { Log.Write(what + ": " + ex.Message); ShowToast("\uE783", ex.Message); }
    }

    // ── quick settings ────────────────────────────────────────────────────────

    private readonly List<(RadioKind Kind, Button Chip)> _radios = new();
    private Button _airplane = null!, _vpn = null!;
    private readonly TextBlock _netName = new() { Opacity = .7, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 6) };

    private FrameworkElement ToolsQuick()
    {
        var chips = new WrapPanel();
        foreach (var (kind, glyph, label) in new[]
                 {
                     (RadioKind.WiFi, "\uE701", "Wi-Fi"), (RadioKind.Bluetooth, "\uE702", "Bluetooth"),
                     (RadioKind.MobileBroadband, "\uEC3B", Loc.T("Сотовая связь"))
                 })
        {
            var chip = ToolChip(glyph, label, () => _ = FlipRadioAsync(kind));
            _radios.Add((kind, chip));
            chips.Children.Add(chip);
        }
        chips.Children.Add(_airplane = ToolChip("\uE709", Loc.T("В самолёте"), () => _ = FlipAirplaneAsync()));
        chips.Children.Add(_vpn = ToolChip("\uE705", "VPN", ShowVpnMenu));
        chips.Children.Add(_netName);
        var power = ToolRow(
            IconButton("\uE708", Loc.T("Сон"), () => TryTool("sleep", ControlCenter.Sleep)),
            IconButton("\uE777", Loc.T("Перезагрузить"), () => TryTool("restart", ControlCenter.Restart)),
            IconButton("\uE7E8", Loc.T("Выключить"), () => TryTool("shut down", ControlCenter.ShutDown)));
        _toolsShown.Add(() => _ = ReadRadiosAsync());
        return ToolSection(Loc.T("Быстрые настройки"), chips, power);
    }

    private async Task ReadRadiosAsync()
    {
        // Each radio is awaited in turn. A kind the machine lacks reads as null, and its chip is
        // hidden.
        foreach (var (kind, chip) in _radios) MarkChip(chip, await ControlCenter.IsOnAsync(kind));
        MarkChip(_airplane, await ControlCenter.AirplaneAsync());
        _netName.Text = ControlCenter.NetworkName() ?? Loc.T("Нет сети");
        // rasdial runs a process: not on the UI thread.
        var vpn = await Task.Run(ControlCenter.ConnectedVpn);
        MarkChip(_vpn, vpn != null);
        _vpn.ToolTip = vpn ?? Loc.T("VPN не подключён");
    }

    private async Task FlipRadioAsync(RadioKind kind)
    {
        // Nothing happens for a radio whose state cannot be read.
        if (await ControlCenter.IsOnAsync(kind) is not bool on) return;
        // The chips are reread whether or not Windows allowed the change, so they show the real
        // state.
        if (!await ControlCenter.SetAsync(kind, !on)) ShowToast("\uE783", Loc.T("Windows не дал переключить"));
        await ReadRadiosAsync();
    }

    private async Task FlipAirplaneAsync()
    {
        // An unreadable airplane state counts as off, so the click tries to turn it on.
        await ControlCenter.SetAirplaneAsync(!(await ControlCenter.AirplaneAsync() ?? false));
        await ReadRadiosAsync();
    }

    /// <summary>The phonebook's profiles (the connected one ticked: a click disconnects it), the
    /// VPN app when one is installed, and Windows' VPN settings.</summary>
    private async void ShowVpnMenu()
    {
        // All three reads run together on the pool, because they start rasdial as the status read
        // does.
        var (profiles, connected, app) = await Task.Run(() => (ControlCenter.VpnProfiles(), ControlCenter.ConnectedVpn(), ControlCenter.VpnApp()));
        var menu = new ContextMenu();
        foreach (var name in profiles)
        {
            // The connected profile is matched by name, so only a profile with exactly that name
            // is ticked.
            var item = new MenuItem { Header = name, IsChecked = name == connected };
            item.Click += async (_, _) =>
            {
                // Clicking the ticked profile disconnects it; any other profile is connected.
                if (name == connected) await ControlCenter.DisconnectVpnAsync(name);
                else if (!await ControlCenter.ConnectVpnAsync(name)) ShowToast("\uE783", Loc.F("Не удалось подключить {0}", name));
                await ReadRadiosAsync();
            };
            menu.Items.Add(item);
        }
        if (app is { } a) menu.Items.Add(ToolMenuRow(Loc.F("Открыть {0}", a.Name), () => ControlCenter.OpenVpnApp(a.Path)));
        menu.Items.Add(ToolMenuRow(Loc.T("Параметры VPN"), ControlCenter.OpenVpnSettings));
        OpenToolMenu(menu, _vpn);
    }

    // ── sound ─────────────────────────────────────────────────────────────────

    private const double MeterWidth = 200;
    private readonly JellySlider _masterVolume = new() { Width = MeterWidth, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _micLevel = new() { Width = 0, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2) };
    private readonly StackPanel _mixer = new();
    private Button _masterMute = null!, _micMute = null!, _outputButton = null!;

    private FrameworkElement ToolsSound()
    {
        // The volume is written only while the user drags. Values that ReadSound sets from code
        // are not written back to the device. The final value is written on release.
        _masterVolume.ValueChanged += (_, e) => { if (_masterVolume.IsDragging) _audio.Master = (float)e.NewValue; };
        _masterVolume.Released += v => _audio.Master = (float)v;
        _masterMute = IconButton("\uE767", Loc.T("Без звука"), () => { _audio.MasterMuted = !_audio.MasterMuted; ReadSound(); });
        _micMute = IconButton("\uE720", Loc.T("Микрофон"), () => { _audio.MicMuted = !_audio.MicMuted; ReadSound(); });
        _micLevel.SetResourceReference(Border.BackgroundProperty, "Accent");
        var meter = new Border { Width = MeterWidth, Height = 4, CornerRadius = new CornerRadius(2), Child = _micLevel, VerticalAlignment = VerticalAlignment.Center };
        meter.SetResourceReference(Border.BackgroundProperty, "TrackBg");
        _outputButton = TextButton(Loc.T("Устройство вывода"), ShowOutputs);
        var reset = TextButton(Loc.T("Сбросить громкость приложений"), () => { _audio.ResetAllAppVolumes(); ReadSound(); });
        _toolsShown.Add(ReadSound);
        return ToolSection(Loc.T("Звук"), ToolRow(_masterMute, _masterVolume), ToolRow(_micMute, meter), _mixer, ToolRow(_outputButton, reset));
    }

    /// <summary>The master volume and mute, the microphone's mute, the default output and the
    /// per-app mixer, as they are now.</summary>
    private void ReadSound()
    {
        var master = _audio.Master;
        // A negative master volume means it could not be read. The slider is then disabled and
        // keeps its old value.
        _masterVolume.IsEnabled = master >= 0;
        // A drag in progress is not overwritten by a reread.
        if (master >= 0 && !_masterVolume.IsDragging) _masterVolume.Value = master;
        SetButtonGlyph(_masterMute, _audio.MasterMuted ? "\uE74F" : "\uE767");
        var mic = _audio.MicMuted;
        // A null mic mute means there is no microphone, so the button is disabled.
        _micMute.IsEnabled = mic != null;
        SetButtonGlyph(_micMute, mic == true ? "\uEC54" : "\uE720");
        _outputButton.Content = _audio.ListOutputDevices().FirstOrDefault(d => d.IsDefault)?.Name ?? Loc.T("Устройство вывода");

        // The mixer is rebuilt on every read, so apps that have gone drop out along with their
        // sliders.
        _mixer.Children.Clear();
        foreach (var app in _audio.AppSounds())
        {
            // Apps are addressed by name from here on, in the volume, the mute and the closures
            // below.
            var name = app.Name;
            var slider = new JellySlider { Width = 160, Value = app.Volume, VerticalAlignment = VerticalAlignment.Center };
            slider.ValueChanged += (_, e) => { if (slider.IsDragging) _audio.SetAppVolume(name, (float)e.NewValue); };
            slider.Released += v => _audio.SetAppVolume(name, (float)v);
            var mute = IconButton(app.Muted ? "\uE74F" : "\uE767", Loc.T("Без звука"), () => { _audio.ToggleAppSoundMute(name); ReadSound(); });
            var label = ToolLabel(name, 120);
            // Apps not playing right now are dimmed but still listed.
            label.Opacity = app.Active ? 1 : .6;
            _mixer.Children.Add(ToolRow(mute, label, slider));
        }
    }

    private void ShowOutputs()
    {
        var menu = new ContextMenu();
        foreach (var d in _audio.ListOutputDevices())
        {
            var item = new MenuItem { Header = d.Name, IsChecked = d.IsDefault };
            item.Click += (_, _) =>
            {
                if (!_audio.SetDefaultOutputDevice(d.Id)) ShowToast("\uE783", Loc.T("Не удалось сменить устройство"));
                ReadSound();
            };
            menu.Items.Add(item);
        }
        OpenToolMenu(menu, _outputButton);
    }

    // ── equalizer ─────────────────────────────────────────────────────────────

    private EqualizerApo? _eq;
    private EqView? _eqView;
    private bool _eqGranting;
    private readonly List<(string Name, Button Chip)> _eqPresets = new();
    private Button _eqBypass = null!;

    private FrameworkElement ToolsEqualizer()
    {
        // Without Equalizer APO the section is only a note. _eq stays null, and ApplyEq returns
        // before writing.
        if (EqualizerApo.Find() is not { } dir)
            return ToolSection(Loc.T("Эквалайзер"), new TextBlock
            {
                Text = Loc.T("Equalizer APO не установлен — без него эквалайзеру нечего настраивать."),
                TextWrapping = TextWrapping.Wrap, Opacity = .7
            });
        _eq = new EqualizerApo(dir);
        var view = _eqView = new EqView { Height = 120, Bypassed = _s.EqBypass, Margin = new Thickness(0, 0, 0, 6) };
        // Without saved gains the curve starts flat: one zero per band.
        view.SetGains(_s.EqGains ?? new double[EqualizerApo.Bands.Length]);
        view.SetAccent((TryFindResource("Accent") as SolidColorBrush)?.Color ?? Colors.White);
        // A hand-edited curve belongs to no preset, so "Custom" leaves every preset chip unlit.
        view.Changed += g => { _s.EqGains = g; _s.EqPreset = "Custom"; ApplyEq(); };

        var chips = new WrapPanel();
        _eqBypass = ToolChip("\uE711", Loc.T("Обход"), () =>
        {
            // The setting and the view flip together, so the drawn curve always matches what is
            // written.
            _s.EqBypass = view.Bypassed = !_s.EqBypass;
            ApplyEq();
        });
        chips.Children.Add(_eqBypass);
        foreach (var (name, gains) in EqualizerApo.Presets)
        {
            var chip = TextButton(Loc.T(name), () =>
            {
                // A copy is stored, so later edits to the settings never change the preset table.
                _s.EqGains = gains.ToArray();
                _s.EqPreset = name;
                view.SetGains(gains);
                ApplyEq();
            });
            chip.Margin = new Thickness(0, 0, 6, 6);
            _eqPresets.Add((name, chip));
            chips.Children.Add(chip);
        }
        MarkEq();
        return ToolSection(Loc.T("Эквалайзер"), view, chips);
    }

    private void MarkEq()
    {
        MarkChip(_eqBypass, _s.EqBypass);
        foreach (var (name, chip) in _eqPresets) MarkChip(chip, name == _s.EqPreset);
    }

    /// <summary>Writes the curve for Equalizer APO. Its folder is for administrators: the first
    /// refusal asks once a run (UAC) for the right to the widget's file, then writes again; a
    /// refused or failed grant is not asked again.</summary>
    private async void ApplyEq()
    {
        // The chips and the setting are saved before the write, so the choice survives even if
        // writing fails.
        MarkEq();
        _s.Save();
        if (_eq is null || _eqView is null) return;
        var result = _eq.Apply(_eqView.Gains, _s.EqBypass);
        // Only a first refusal goes on to ask. _eqGranting is set before the await and stays set
        // for the run, so changes made while the prompt is up, or after a refusal, never ask
        // again.
        if (result != EqualizerApo.Result.NoAccess || _eqGranting)
        {
            if (result == EqualizerApo.Result.Failed) ShowToast("\uE783", Loc.T("Не удалось записать эквалайзер"));
            return;
        }
        _eqGranting = true;
        // The write is retried only if the grant succeeded. Otherwise the result stays NoAccess.
        if (await Task.Run(_eq.GrantAccess)) result = _eq.Apply(_eqView.Gains, _s.EqBypass);
        // Any result short of Ok after asking is reported as a lack of access.
        if (result != EqualizerApo.Result.Ok) ShowToast("\uE783", Loc.T("Нет доступа к настройкам Equalizer APO"));
    }

    // ── apps ──────────────────────────────────────────────────────────────────

    private FrameworkElement ToolsAppSearch()
    {
        var box = new TextBox { Padding = new Thickness(8, 4, 8, 4), BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 6) };
        box.SetResourceReference(Control.BackgroundProperty, "WellBg");
        box.SetResourceReference(Control.ForegroundProperty, "Fg");
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, "Fg");
        var found = new WrapPanel();
        // The first keystroke may wait for the index to load. The list is then rebuilt from
        // scratch for the current text.
        box.TextChanged += async (_, _) =>
        {
            await _toolsApps.EnsureLoadedAsync();
            found.Children.Clear();
            foreach (var app in _toolsApps.Search(box.Text))
            {
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(new Image { Source = _toolsApps.Icon(app.Path), Width = 18, Height = 18, Margin = new Thickness(0, 0, 6, 0) });
                face.Children.Add(new TextBlock { Text = app.Name, VerticalAlignment = VerticalAlignment.Center });
                var b = TextButton("", () => AppIndex.Launch(app.Path));
                b.Content = face;
                b.Margin = new Thickness(0, 0, 6, 6);
                found.Children.Add(b);
            }
        };
        box.KeyDown += (_, e) =>
        {
            // Enter launches the single best match, if there is one.
            if (e.Key == Key.Enter && _toolsApps.Search(box.Text, 1).FirstOrDefault() is { } first) AppIndex.Launch(first.Path);
        };
        // The index starts loading when the page shows, so the first search need not wait as long.
        _toolsShown.Add(() => _ = _toolsApps.EnsureLoadedAsync());
        return ToolSection(Loc.T("Приложения"), box, found);
    }

    // ── drop shelf ────────────────────────────────────────────────────────────

    private readonly DropCore _dropCore = new();
    private readonly StackPanel _shelfList = new();
    private readonly WrapPanel _shelfActions = new();
    private Button _toPng = null!, _toJpg = null!;

    private FrameworkElement ToolsShelf()
    {
        var hint = ToolLabel(Loc.T("Перетащите сюда файлы или папки"));
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.Opacity = .7;
        var face = new DockPanel();
        face.Children.Add(_dropCore);
        face.Children.Add(hint);
        var target = new Border { AllowDrop = true, CornerRadius = new CornerRadius(12), Padding = new Thickness(8), Child = face, Margin = new Thickness(0, 0, 0, 6) };
        target.SetResourceReference(Border.BackgroundProperty, "WellBg");
        // The chip is reset first, so the state left by an earlier drop does not carry into this
        // one.
        target.DragEnter += (_, _) => { _dropCore.Reset(); _dropCore.Near(true); };
        target.DragLeave += (_, _) => _dropCore.Near(false);
        target.Drop += (_, e) =>
        {
            _dropCore.Gulp();
            // A drop that is not files still plays the gulp, but parks nothing.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            // The shelf list is created on the first drop.
            _s.Shelf ??= new();
            foreach (var f in files)
                if (!_s.Shelf.Contains(f, StringComparer.OrdinalIgnoreCase)) _s.Shelf.Add(f);
            _s.Save();
            ShowShelf();
        };

        foreach (var b in new[]
                 {
                     TextButton(Loc.T("Копировать"), () => TryTool("shelf copy", () => FileDropActions.CopyFiles(Parked()))),
                     TextButton(Loc.T("В архив"), ZipShelf),
                     _toPng = TextButton(Loc.T("В PNG"), () => ConvertShelf("png")),
                     _toJpg = TextButton(Loc.T("В JPG"), () => ConvertShelf("jpg")),
                     TextButton(Loc.T("Поделиться"), () => TryTool("shelf share", () => FileDropActions.Share(new WindowInteropHelper(this).Handle, Parked()))),
                 })
        {
            b.Margin = new Thickness(0, 0, 6, 6);
            _shelfActions.Children.Add(b);
        }
        ShowShelf();
        return ToolSection(Loc.T("Полка"), target, _shelfList, _shelfActions);
    }

    /// <summary>
    /// This is never null. With no shelf saved it hands out a fresh empty list, and additions to
    /// that list are not kept.
    /// </summary>
    private List<string> Parked() => _s.Shelf ?? new();

    /// <summary>The parked files, each with a button that takes it off the shelf.</summary>
    private void ShowShelf()
    {
        _shelfList.Children.Clear();
        foreach (var path in Parked())
        {
            // The path is removed by value, so the button stays correct after other rows go.
            var remove = IconButton("\uE711", Loc.T("Убрать с полки"), () => { _s.Shelf?.Remove(path); _s.Save(); ShowShelf(); });
            DockPanel.SetDock(remove, Dock.Right);
            // A trailing backslash is trimmed so a folder still shows its name. For example,
            // "C:\Photos\" shows "Photos".
            var name = ToolLabel(Path.GetFileName(path.TrimEnd('\\')));
            name.ToolTip = path;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            row.Children.Add(remove);
            row.Children.Add(name);
            _shelfList.Children.Add(row);
        }
        // The actions are hidden while the shelf is empty.
        _shelfActions.Visibility = Parked().Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The PNG and JPG buttons show only when at least one parked file is an image.
        _toPng.Visibility = _toJpg.Visibility = Parked().Any(FileDropActions.IsImage) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One archive of the whole shelf, beside its first file; the drop chip counts it up.</summary>
    private async void ZipShelf()
    {
        // A snapshot is taken, so shelf changes during the zip do not touch the list being
        // archived.
        var files = Parked().ToList();
        _dropCore.Begin();
        // Made on the UI thread, so its reports come back to it.
        var progress = new Progress<double>(_dropCore.SetProgress);
        try
        {
            var zip = await Task.Run(() => FileDropActions.Zip(files, progress));
            _dropCore.Finish(() => ShowToast("\uE73E", Loc.F("Архив готов: {0}", Path.GetFileName(zip))));
        }
        catch (Exception ex)
        {
            Log.Write("shelf zip: " + ex.Message);
            // On failure the chip is put back to rest instead of stopping part-way through its
            // count.
            _dropCore.Reset();
            ShowToast("\uE783", Loc.T("Не удалось собрать архив"));
        }
    }

    private async void ConvertShelf(string format)
    {
        var pictures = Parked().Where(FileDropActions.IsImage).ToList();
        try
        {
            // The images are converted one by one on the pool. The first failure ends the run:
            // files already made stay, and the user sees only the failure.
            var made = await Task.Run(() => pictures.Select(p => FileDropActions.ConvertImage(p, format)).ToList());
            ShowToast("\uE73E", Loc.F("Готово: {0}", string.Join(", ", made.Select(Path.GetFileName))));
        }
        catch (Exception ex)
        {
            Log.Write("shelf convert: " + ex.Message);
            ShowToast("\uE783", Loc.T("Не удалось преобразовать картинку"));
        }
    }
}
