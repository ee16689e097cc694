using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DynamicIsland.Services;

namespace DynamicIsland.Views;

// The photos page: one picture at a time from the user's folder (or the one picture of Single
// mode), today's memories from earlier years first, cropped around the faces; and the VK account
// the music part signs in with.
public sealed partial class MainWindow
{
    private readonly DispatcherTimer _slideshow = new();
    private readonly ComboBox _photoMode = new() { Width = 150, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _photoFolder = new() { MinWidth = 220, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly StackPanel _folderRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel _singleRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _photoFile = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = .7 };
    private readonly Border _picture = new() { Height = 240, CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 10, 0, 4) };
    private readonly TextBlock _photoCaption = new() { Opacity = .7, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly StackPanel _vkRow = new() { Orientation = Orientation.Horizontal };

    private List<string> _photos = new();
    private Dictionary<string, DateTime> _taken = new();
    private int _photoIndex;
    private bool _scanned;
    private int _scanId;
    /// <summary>The next sign-in starts from an empty browser session, not the account just left.</summary>
    private bool _vkSignedOut;

    private static readonly string[] PhotoModes = { "Off", "Single", "Folder" };

    private void BuildPhotos()
    {
        _photoMode.Items.Add(Loc.T("Выключено"));
        _photoMode.Items.Add(Loc.T("Одно фото"));
        _photoMode.Items.Add(Loc.T("Папка"));
        // A saved mode that is not in PhotoModes gives -1 here, which falls back to index 0,
        // "Off".
        _photoMode.SelectedIndex = Math.Max(0, Array.IndexOf(PhotoModes, _s.PhotoMode));
        _photoMode.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 while nothing is picked; that also reads as "Off".
            var mode = PhotoModes[Math.Max(0, _photoMode.SelectedIndex)];
            // The island set it itself (a folder or a file was picked).
            if (mode == _s.PhotoMode) return;
            _s.PhotoMode = mode;
            _s.Save();
            PhotosChanged(rescan: false);
        };

        _photoFolder.Text = _s.PhotoFolder;
        OnCommit(_photoFolder, SetPhotoFolder);
        _folderRow.Children.Add(_photoFolder);
        _folderRow.Children.Add(IconButton("\uE838", Loc.T("Выбрать папку"), PickPhotoFolder));
        _folderRow.Children.Add(PhotoCheck(Loc.T("С подпапками"), () => _s.PhotoSubfolders, v => _s.PhotoSubfolders = v));
        _folderRow.Children.Add(PhotoCheck(Loc.T("Вперемешку"), () => _s.PhotoShuffle, v => _s.PhotoShuffle = v));

        _singleRow.Children.Add(TextButton(Loc.T("Выбрать фото…"), PickPhotoFile));
        _singleRow.Children.Add(_photoFile);

        _picture.SetResourceReference(Border.BackgroundProperty, "WellBg");
        var under = new DockPanel();
        var next = IconButton("\uE893", Loc.T("Следующее фото"), StepPhoto);
        DockPanel.SetDock(next, Dock.Right);
        under.Children.Add(next);
        under.Children.Add(_photoCaption);
        _photoCaption.VerticalAlignment = VerticalAlignment.Center;

        var page = new StackPanel();
        page.Children.Add(_photoMode);
        page.Children.Add(_folderRow);
        page.Children.Add(_singleRow);
        page.Children.Add(_picture);
        page.Children.Add(under);
        // Showing the photo on the island's background does not change which files the folder
        // holds, so this option never asks for a new read.
        page.Children.Add(PhotoCheck(Loc.T("Фото на фоне острова"), () => _s.IslandPhoto, v => _s.IslandPhoto = v, rescan: false));
        page.Children.Add(Caption(Loc.T("Аккаунты")));
        page.Children.Add(_vkRow);
        _photoMode.HorizontalAlignment = HorizontalAlignment.Left;
        AddPage("Photos", "\uE91B", Loc.T("Фото"), page);
        ShowVkRow();

        _actions["Photos"] = OpenPhotos;
        _slideshow.Tick += (_, _) => StepPhoto();
        PageShown += name => { if (name == "Photos") PhotosChanged(rescan: false); };
        Opened += open => { if (open && Showing("Photos")) PhotosChanged(rescan: false); };
        Stopping += () => _slideshow.Stop();
        PhotosChanged(rescan: false);
    }

    /// <summary>A check box over a photo setting; a folder option reads the folder again.</summary>
    private CheckBox PhotoCheck(string text, Func<bool> get, Action<bool> set, bool rescan = true)
    {
        var box = new CheckBox { Content = text, IsChecked = get(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        box.SetResourceReference(ForegroundProperty, "Fg");
        // IsChecked is a nullable bool, so only a real tick counts as on; null counts as off.
        box.Click += (_, _) => { set(box.IsChecked == true); _s.Save(); PhotosChanged(rescan); };
        return box;
    }

    /// <summary>The quick action: the island opens on the photos page, shown on the strip or not.</summary>
    private void OpenPhotos() => OpenOn("Photos");

    private void SetPhotoFolder(string folder)
    {
        // The same folder again does nothing, so committing an unchanged box neither saves nor
        // starts a new read.
        if (folder == _s.PhotoFolder) return;
        // The box is written too, so a folder picked in the dialog shows in it.
        _s.PhotoFolder = _photoFolder.Text = folder;
        // Clearing the folder leaves the mode as it was; only a non-empty folder switches to
        // Folder.
        if (folder.Length > 0) _s.PhotoMode = "Folder";
        _s.Save();
        // This raises SelectionChanged, and that handler returns early because the setting already
        // holds the new mode.
        _photoMode.SelectedIndex = Math.Max(0, Array.IndexOf(PhotoModes, _s.PhotoMode));
        PhotosChanged(rescan: true);
    }

    private void PickPhotoFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("Папка с фото") };
        if (Directory.Exists(_s.PhotoFolder)) dialog.InitialDirectory = _s.PhotoFolder;
        // Held for as long as the dialog is up; the finally clears it even if the dialog throws.
        _menuOpen = true;
        try { if (dialog.ShowDialog(this) == true) SetPhotoFolder(dialog.FolderName); }
        finally { _menuOpen = false; }
    }

    private void PickPhotoFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.T("Фото"),
            Filter = Loc.T("Изображения") + "|" + string.Join(";", PhotoLibrary.Extensions.Select(e => "*" + e))
        };
        _menuOpen = true;
        try
        {
            if (dialog.ShowDialog(this) != true) return;
            _s.PhotoFile = dialog.FileName;
            _s.PhotoMode = "Single";
            _s.Save();
            // Same as for the folder: the handler sees "Single" already saved and does not save
            // again.
            _photoMode.SelectedIndex = Array.IndexOf(PhotoModes, "Single");
            PhotosChanged(rescan: false);
        }
        finally { _menuOpen = false; }
    }

    /// <summary>Rows and timer follow the mode; the folder is read the first time it is needed
    /// (the page shows, or at once for the island's background) and again whenever its settings change.</summary>
    private void PhotosChanged(bool rescan)
    {
        bool folder = _s.PhotoMode == "Folder", single = _s.PhotoMode == "Single";
        _folderRow.Visibility = folder ? Visibility.Visible : Visibility.Collapsed;
        _singleRow.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
        _picture.Visibility = folder || single ? Visibility.Visible : Visibility.Collapsed;
        _photoFile.Text = Path.GetFileName(_s.PhotoFile);
        // Setting the interval restarts a running timer, so only a new one is set.
        var every = TimeSpan.FromMinutes(Math.Max(1, _s.PhotoIntervalMin));
        if (_slideshow.Interval != every) _slideshow.Interval = every;
        // Only Folder mode has anything to step through.
        if (folder) _slideshow.Start(); else _slideshow.Stop();
        // This only marks the list as stale; it is read once the page or the island background
        // needs it.
        if (rescan) _scanned = false;
        // With neither the page nor the island background showing a photo, nothing is read or
        // decoded.
        if (!Showing("Photos") && !_s.IslandPhoto) return;
        // The scan shows the first photo itself when it ends.
        if (folder && !_scanned) { _ = ScanPhotosAsync(); return; }
        ShowPhoto();
    }

    /// <summary>The folder's pictures in their order, with the ones taken on this day in an
    /// earlier year up front; reading every date is slow, so it runs off the UI thread.</summary>
    private async Task ScanPhotosAsync()
    {
        // Set before the await, so further calls while this read runs do not start another; a
        // rescan clears it and starts a new one with a newer id.
        _scanned = true;
        int id = ++_scanId;
        // The settings are copied here on the UI thread; the background work does not read them.
        string folder = _s.PhotoFolder;
        bool sub = _s.PhotoSubfolders, shuffle = _s.PhotoShuffle;
        _picture.SetResourceReference(Border.BackgroundProperty, "WellBg");
        _photoCaption.Text = Loc.T("Ищу фото…");
        List<string> order;
        Dictionary<string, DateTime> taken;
        try
        {
            (order, taken) = await Task.Run(() =>
            {
                var files = PhotoLibrary.Scan(folder, sub);
                var dates = files.ToDictionary(f => f, f => PhotoLibrary.TakenOn(f, out _));
                var ago = PhotoLibrary.ThisDay(dates.Select(d => (d.Key, d.Value)), DateTime.Today);
                var rest = PhotoLibrary.Order(files.Except(ago).ToList(), shuffle, Environment.TickCount);
                // Today's memories come first, the rest in their order or shuffled after them.
                return (ago.Concat(rest).ToList(), dates);
            });
        }
        catch (Exception ex) { Log.Write("photos: scan: " + ex.Message); (order, taken) = (new(), new()); }
        // The folder or its options changed while this one was read.
        if (id != _scanId) return;
        _photos = order;
        _taken = taken;
        // Back to the start, so the first memory of this day shows first.
        _photoIndex = 0;
        ShowPhoto();
    }

    private void StepPhoto()
    {
        // Single mode and an empty folder have nothing to step to.
        if (_s.PhotoMode != "Folder" || _photos.Count == 0) return;
        // Wraps around: with 5 photos, index 4 goes back to 0.
        _photoIndex = (_photoIndex + 1) % _photos.Count;
        // The index moves on even when nothing is shown, so the slideshow keeps its place.
        if (Showing("Photos") || _s.IslandPhoto) ShowPhoto();
    }

    private string? CurrentPhoto() => _s.PhotoMode switch
    {
        "Single" when File.Exists(_s.PhotoFile) => _s.PhotoFile,
        "Folder" when _photos.Count > 0 => _photos[Math.Min(_photoIndex, _photos.Count - 1)],
        _ => null
    };

    /// <summary>A photo decoded at <paramref name="width"/>, upright: BitmapImage ignores the EXIF
    /// orientation, and the faces are found on the upright picture.</summary>
    private static BitmapSource UprightPhoto(string path, int width)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(path);
        // Only the width is given, so the height follows the photo's aspect ratio.
        bmp.DecodePixelWidth = width;
        // OnLoad reads the whole file at EndInit, so the file is not held open afterwards.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        try
        {
            using var file = File.OpenRead(path);
            // DelayCreation reads the metadata without decoding the pixels; tag 274 is the EXIF
            // Orientation.
            if (BitmapFrame.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata is BitmapMetadata meta
                && meta.GetQuery("/app1/ifd/{ushort=274}") is ushort turn)
                bmp.Rotation = turn switch { 3 or 4 => Rotation.Rotate180, 5 or 6 => Rotation.Rotate90, 7 or 8 => Rotation.Rotate270, _ => Rotation.Rotate0 };
        }
        catch { /* no orientation: as stored */ }
        // Rotation only takes effect if it is set before EndInit.
        bmp.EndInit();
        // Frozen because it is built on a worker thread and used by brushes on the UI thread.
        bmp.Freeze();
        return bmp;
    }

    private async void ShowPhoto()
    {
        var path = CurrentPhoto();
        // With no photo, or with the background option off, the island goes back to its theme
        // brush.
        if (path is null || !_s.IslandPhoto) _shell.SetResourceReference(Border.BackgroundProperty, "IslandBg");
        if (path is null)
        {
            _picture.SetResourceReference(Border.BackgroundProperty, "WellBg");
            _photoCaption.Text = _s.PhotoMode == "Off" ? Loc.T("Фото выключены") : Loc.T("Фото не найдены");
            return;
        }
        BitmapSource? image = null;
        DateTime taken = default;
        try
        {
            (image, taken) = await Task.Run(() =>
                (UprightPhoto(path, 1200), _taken.TryGetValue(path, out var t) ? t : PhotoLibrary.TakenOn(path, out _)));
        }
        catch (Exception ex) { Log.Write($"photos: {Path.GetFileName(path)}: {ex.Message}"); }
        // Another photo came up while this one loaded.
        if (path != CurrentPhoto()) return;
        // A null image means the load failed and was logged above.
        if (image is null) { _photoCaption.Text = Loc.F("Не открылось: {0}", Path.GetFileName(path)); return; }

        // Fill stretches exactly the Viewbox that FramePhoto sets, so the crop decides which part
        // shows.
        var brush = new ImageBrush(image) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox };
        _picture.Background = brush;
        // The island gets a brush of its own that covers its shape, not the page's crop.
        if (_s.IslandPhoto) _shell.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        var today = DateTime.Today;
        _photoCaption.Text = PhotoLibrary.ThisDay([(path, taken)], today).Count > 0
            ? Loc.F("В этот день · {0}", PhotoLibrary.YearsAgo(taken, today))
            : taken == DateTime.MinValue ? Path.GetFileName(path) : taken.ToString("D", Loc.Culture);

        // The crop centres on the faces: found once per photo and kept in the settings.
        _s.PhotoFocus ??= new();
        if (!_s.PhotoFocus.TryGetValue(path, out var focus))
        {
            // Framed on the centre first, so the photo is not shown uncropped while the faces are
            // searched for.
            FramePhoto(brush, image, 0.5, 0.5);
            var faces = await PhotoLibrary.DetectFacesAsync(path);
            // A photo without faces keeps the centre and is still stored, so the search is not run
            // on it again.
            focus = faces is { } f ? new[] { f.X, f.Y } : new[] { 0.5, 0.5 };
            // Keyed by the full path: a moved or renamed file is searched again.
            _s.PhotoFocus[path] = focus;
            _s.Save();
        }
        FramePhoto(brush, image, focus[0], focus[1]);
    }

    private void FramePhoto(ImageBrush brush, BitmapSource image, double fx, double fy)
    {
        // Before the first layout ActualWidth is 0, so the width comes from the open island's
        // width less 32.
        double w = _picture.ActualWidth > 0 ? _picture.ActualWidth : OpenWidth - 32;
        brush.Viewbox = PhotoLibrary.Crop(image.PixelWidth, image.PixelHeight, w, _picture.Height, fx, fy);
    }

    // ── VK account ────────────────────────────────────────────────────────────

    private void ShowVkRow()
    {
        _vkRow.Children.Clear();
        // Signed in means cookies are stored; an empty string counts as signed out.
        bool signedIn = !string.IsNullOrEmpty(_s.VkCookies);
        _vkRow.Children.Add(new TextBlock
        {
            Text = signedIn ? Loc.F("ВКонтакте: {0}", _s.VkUserName ?? "id" + _s.VkUserId) : Loc.T("ВКонтакте: вход не выполнен"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
        });
        _vkRow.Children.Add(signedIn ? TextButton(Loc.T("Выйти"), () => _ = VkSignOutAsync()) : TextButton(Loc.T("Войти"), VkSignIn));
    }

    private void VkSignIn()
    {
        // After a sign-out the browser starts from an empty session, so it cannot sign straight
        // back into the old account.
        var login = new VkLoginWindow(clearSessionFirst: _vkSignedOut);
        Loc.TranslateTree(login);
        _menuOpen = true;
        try
        {
            // A cancel or a missing result saves nothing; the finally still redraws the row.
            if (login.ShowDialog() != true || login.Result is not { } r) return;
            _s.VkCookies = r.CookieHeader;
            _s.VkUserId = r.UserId;
            _s.VkUserName = r.DisplayName;
            _s.Save();
            ShowToast("\uE77B", Loc.F("ВКонтакте: {0}", r.DisplayName));
        }
        catch (Exception ex) { Log.Write("vk login: " + ex.Message); ShowToast("\uE783", Loc.T("Не удалось войти во ВКонтакте")); }
        finally { _menuOpen = false; ShowVkRow(); }
    }

    private async Task VkSignOutAsync()
    {
        // The settings are cleared and the row redrawn before the slower cookie clean-up, so the
        // page shows signed out at once.
        _vkSignedOut = true;
        _s.VkCookies = null;
        _s.VkUserId = 0;
        _s.VkUserName = null;
        _s.Save();
        ShowVkRow();
        await VkLoginWindow.ClearSavedWebViewCookiesAsync();
        ShowToast("\uE77B", Loc.T("Вы вышли из ВКонтакте"));
    }
}
