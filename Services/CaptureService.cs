/*
 * Screen capture, offline text recognition, QR decoding and online translation, all as static
 * helpers that share no state except a cached downscale bitmap and one HTTP client. Captures go
 * through CaptureRect, which copies a screen rectangle into a frozen WPF BitmapSource; cropping,
 * saving, OCR and QR decoding all take that bitmap as input. OCR has two routes:
 * RecognizeTextAsync returns the best text across several language engines, and
 * FindTextOnScreenAsync maps a matching word, phrase or line back to screen pixels. CaptureSmall
 * and CropSmall produce tightly packed 32-bit pixel buffers that the caller can hand back in for
 * reuse.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Windows.Media.Imaging;
using ZXing;

namespace DynamicIsland.Services;

public static class CaptureService
{
    /// <summary>
    /// One client serves every translation request, so the 15-second timeout applies to each POST,
    /// and a two-step translation can take up to two timeouts.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string PicturesFolder
    {
        get
        {
            string pic = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            string nested = Path.Combine(pic, "Dynamic Island");
            // If the "Dynamic Island" folder does not exist, the older "Teldelia Music" folder
            // name is used and created on demand.
            if (!Directory.Exists(nested)) nested = Path.Combine(pic, "Teldelia Music");
            // Runs on every read of the property, so the folder is recreated if it was deleted
            // between saves; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(nested);
            return nested;
        }
    }

    // ----- скриншот всех мониторов -----
    public static (BitmapSource image, Rectangle bounds) CaptureDesktop()
    {
        // The virtual screen spans all monitors and can have a negative Left or Top when a monitor
        // sits left of or above the primary one; the bounds are returned so callers can map image
        // pixels back to screen coordinates.
        var bounds = System.Windows.Forms.SystemInformation.VirtualScreen;
        return (CaptureRect(bounds), bounds);
    }

    public static BitmapSource CaptureMonitorUnderCursor()
    {
        // Only the monitor containing the cursor is captured, at its full bounds including any
        // taskbar area.
        var bounds = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds;
        return CaptureRect(bounds);
    }

    public static BitmapSource CaptureRect(Rectangle r)
    {
        using var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
            g.CopyFromScreen(r.Left, r.Top, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);

        // GetHbitmap creates a GDI handle that the managed Bitmap does not own, so it is released
        // in the finally block even when the conversion throws.
        var hBitmap = bmp.GetHbitmap();
        try
        {
            var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the BitmapSource read-only, so it can be passed to other threads such
            // as the OCR tasks.
            src.Freeze();
            return src;
        }
        finally { DeleteObject(hBitmap); }
    }

    /// <summary>
    /// Scales region r of a plate image whose top-left corner sits at screen point at into a w×h
    /// buffer of 4 bytes per pixel, with rows packed and no stride padding. For example, w=4 and
    /// h=3 give 48 bytes, and row y starts at offset y*16.
    /// </summary>
    public static byte[]? CropSmall(Bitmap plate, Point at, Rectangle r, int w, int h, byte[]? buffer)
    {
        // Empty output or source sizes return null before any bitmap is created.
        if (w < 1 || h < 1 || r.Width < 1 || r.Height < 1) return null;
        using var small = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            // Subtracting at turns the screen rectangle into plate-local pixels; with the plate at
            // (100,50) and r at (120,60), drawing starts at plate pixel (20,10).
            g.DrawImage(plate, new Rectangle(0, 0, w, h), new Rectangle(r.Left - at.X, r.Top - at.Y, r.Width, r.Height), GraphicsUnit.Pixel);
        }
        // The caller's buffer is reused only when its length matches exactly; otherwise a new
        // array is returned, so callers should keep the returned reference.
        if (buffer is null || buffer.Length != w * h * 4) buffer = new byte[w * h * 4];
        var data = small.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Rows are copied one at a time because Stride can exceed w*4; this drops any padding
            // at the end of each row.
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * w * 4, w * 4);
        }
        finally { small.UnlockBits(data); }
        return buffer;
    }

    /// <summary>
    /// Cached target for CaptureSmall, shared by every call and reallocated only when the requested
    /// size changes.
    /// </summary>
    private static Bitmap? _small;

    public static byte[]? CaptureSmall(Rectangle r, int w, int h, byte[]? buffer)
    {
        if (w < 1 || h < 1 || r.Width < 1 || r.Height < 1) return null;
        // The old bitmap is disposed before the replacement is created, so no reference to a
        // previous size stays live.
        if (_small is null || _small.Width != w || _small.Height != h)
        {
            _small?.Dispose();
            _small = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        }
        using (var g = Graphics.FromImage(_small))
        {
            // StretchBlt copies straight from the desktop device context into the cached bitmap,
            // so the full-size region is never held in memory.
            var dc = g.GetHdc();
            var src = GetDC(IntPtr.Zero);
            try
            {
                SetStretchBltMode(dc, 4);           // COLORONCOLOR
                StretchBlt(dc, 0, 0, w, h, src, r.Left, r.Top, r.Width, r.Height, 0x00CC0020);   // SRCCOPY
            }
            finally { ReleaseDC(IntPtr.Zero, src); g.ReleaseHdc(dc); }
        }
        // Same buffer contract as CropSmall: w*h*4 bytes with packed rows, reused only on an exact
        // length match.
        if (buffer is null || buffer.Length != w * h * 4) buffer = new byte[w * h * 4];
        var data = _small.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppRgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * w * 4, w * 4);
        }
        finally { _small.UnlockBits(data); }
        return buffer;
    }

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr h);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr dc, int mode);
    [DllImport("gdi32.dll")] private static extern bool StretchBlt(IntPtr dst, int x, int y,
        int w, int h, IntPtr src, int sx, int sy, int sw, int sh, int rop);

    /// <summary>
    /// rect is in pixels of src and must lie inside it, or CroppedBitmap throws; the result is
    /// frozen like the capture methods' results.
    /// </summary>
    public static BitmapSource Crop(BitmapSource src, System.Windows.Int32Rect rect)
    {
        var cropped = new CroppedBitmap(src, rect);
        cropped.Freeze();
        return cropped;
    }

    public static string SavePng(BitmapSource bmp, string? path = null)
    {
        // The default file name is a localized prefix plus a timestamp to the second, so two saves
        // within one second target the same file, and File.Create overwrites it.
        path ??= Path.Combine(PicturesFolder, Loc.T("Скриншот") + DateTime.Now.ToString(" yyyy-MM-dd HH-mm-ss") + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        encoder.Save(fs);
        return path;
    }

    // ----- OCR: распознавание текста встроенным Windows OCR (язык — из Windows, без своих движков) -----
    private static byte[] ToBgra(BitmapSource bmp, out int w, out int h)
    {
        // Converting to Bgra32 and copying with stride w*4 gives a packed buffer with the layout
        // that both the SoftwareBitmap and the ZXing source expect.
        var conv = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        w = conv.PixelWidth; h = conv.PixelHeight;
        var px = new byte[w * h * 4];
        conv.CopyPixels(px, w * 4, 0);
        return px;
    }

    /// <summary>
    /// ScreenX and ScreenY are the centre of the matched word, phrase or line in screen pixels;
    /// MatchedText is the recognized text, not the query.
    /// </summary>
    public sealed record OcrMatch(int ScreenX, int ScreenY, string MatchedText);

    /// <summary>
    /// Lowercases, treats ё as е, keeps letters and digits, and collapses every run of other
    /// characters into one space. For example, "  Hello, World!" becomes "hello world": the leading
    /// spaces are dropped because space starts true, the comma becomes a space, and the trailing
    /// one is trimmed.
    /// </summary>
    private static string NormalizeOcrQuery(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool space = true;
        foreach (char raw in s.ToLowerInvariant().Replace('ё', 'е'))
        {
            if (char.IsLetterOrDigit(raw)) { sb.Append(raw); space = false; }
            else if (!space) { sb.Append(' '); space = true; }
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Both strings must already be normalized. Exact equality scores 100, a prefix 64–84, a
    /// substring 48–72, and a near match 76. For example, with target "save", "saved" scores
    /// 84-2=82 and "autosave" scores 72-8=64.
    /// </summary>
    private static double ScoreOcrMatch(string target, string candidate)
    {
        if (candidate == target) return 100;
        // Each extra candidate character costs 2 points, capped at 20, so a long prefix match
        // never drops below 64; targets shorter than 3 characters skip the prefix and substring
        // rules.
        if (candidate.StartsWith(target, StringComparison.Ordinal) && target.Length >= 3)
            return 84 - Math.Min(20, (candidate.Length - target.Length) * 2);
        if (candidate.Contains(target, StringComparison.Ordinal) && target.Length >= 3)
            return 72 - Math.Min(24, (candidate.Length - target.Length) * 2);
        // This rule runs only when the earlier rules fail, so it covers OCR slips of one character
        // in words of 4 or more letters whose length differs by at most one.
        if (target.Length >= 4 && Math.Abs(candidate.Length - target.Length) <= 1
            && AssistantService.DamerauLevenshtein(candidate, target, 1) <= 1)
            return 76;
        return 0;
    }

    // Windows OCR может пропустить мелкий текст. Поднимаем разрешение и
    // добавляем белую подложку: по-прежнему локально, без подключения к внешним сервисам.
    private static BitmapSource PrepareForOcr(BitmapSource bmp)
    {
        // Images under 360 pixels tall are enlarged toward that height, but never more than 3×: a
        // height of 120 gives scale 3, and a height of 60 also stops at 3, giving 180.
        double scale = 1;
        if (bmp.PixelHeight < 360) scale = Math.Min(3, 360.0 / Math.Max(1, bmp.PixelHeight));
        int w = (int)Math.Round(bmp.PixelWidth * scale);
        int h = (int)Math.Round(bmp.PixelHeight * scale);
        // Keeping 64 pixels below the engine limit leaves room for the 48-pixel white border added
        // below, so the final image stays within the limit.
        int maxDim = (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension - 64;
        if (Math.Max(w, h) > maxDim)
        {
            double shrink = (double)maxDim / Math.Max(w, h);
            w = Math.Max(1, (int)Math.Round(w * shrink));
            h = Math.Max(1, (int)Math.Round(h * shrink));
        }
        var visual = new System.Windows.Media.DrawingVisual();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(visual, System.Windows.Media.BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            // The image is drawn 24 units in from each edge on a white background; at 96 DPI one
            // unit is one pixel, so the bitmap is exactly w+48 by h+48. Word positions in this
            // image are offset and scaled, which is why only RecognizeTextAsync uses it.
            dc.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, w + 48, h + 48));
            dc.DrawImage(bmp, new System.Windows.Rect(24, 24, w, h));
        }
        var result = new System.Windows.Media.Imaging.RenderTargetBitmap(
            w + 48, h + 48, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        result.Render(visual);
        result.Freeze();
        return result;
    }

    // Windows.Media.Ocr путает похожие cyrillic/latin glyphs и разрывает текст на слова,
    // склеенные или распознанные во всех регистрах. Распознаём локально на нескольких языках и
    // предпочитаем связный текст целиком, а не первый случайно распознанный кусок.
    private static double ScoreOcrText(string text)
    {
        // Empty output gets a fixed low score, but it still beats the NegativeInfinity that
        // RecognizeTextAsync starts from, so some engine's text is always chosen.
        if (string.IsNullOrWhiteSpace(text)) return -1000;
        double s = 0;
        foreach (var tok in text.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Surrounding punctuation is stripped before scoring, so "Привет," is scored as
            // "Привет".
            var raw = tok.Trim('.', ',', '!', '?', ':', ';', '"', '\'', '«', '»', '—', '-');
            if (raw.Length == 0) continue;
            int cyr = 0, lat = 0, dig = 0, other = 0, suspicious = 0;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c is (>= 'А' and <= 'я') or 'Ё' or 'ё') cyr++;
                else if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')) lat++;
                else if (char.IsDigit(c)) dig++; else other++;
                // A capital letter right after a lowercase one, as in "helloWorld", counts as
                // suspicious and costs 4 points.
                if (i > 0 && char.IsUpper(c) && char.IsLower(raw[i - 1])) suspicious++;
            }
            int letters = cyr + lat;
            bool mixedWord = letters > 0 && dig > 0 && raw.Length >= 3;
            bool noisySeparated = letters > 0 && other > 0;
            if (mixedWord) s -= 7;
            if (noisySeparated) s -= 5;
            if (suspicious > 0 && letters > 0) s -= 4 * suspicious;
            if (cyr > 0 && lat > 0) s -= 6;
            // Words written in a single script earn the most. "Привет" scores 6*2.2+3.5=16.7,
            // while "Пpивeт" with two Latin letters loses 6 for mixed scripts and gains only
            // 6*0.5=3, giving -3.
            if (letters == raw.Length && (cyr == raw.Length || lat == raw.Length))
                s += raw.Length * 2.2 + (raw.Length >= 3 ? 3.5 : 1);
            else if (dig == raw.Length) s += raw.Length * 1.2;
            else s += letters * 0.5;
        }
        return s;
    }

    public static async Task<string> RecognizeTextAsync(BitmapSource bmp)
    {
        // Engines are tried as Russian, then English; tags already present are skipped. Because
        // later engines must score strictly higher, the Russian result wins ties.
        var available = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages;
        var engines = new List<(string, Windows.Media.Ocr.OcrEngine)>();
        AddRecognizer(available.FirstOrDefault(l =>
            l.LanguageTag.StartsWith("ru", StringComparison.OrdinalIgnoreCase)), ref engines);
        AddRecognizer(available.FirstOrDefault(l =>
            l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)), ref engines);
        // The user-profile engine and then an en-US engine are tried only when neither Russian nor
        // English is installed.
        if (engines.Count == 0)
        {
            var profile = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                          ?? Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
            if (profile is not null) engines.Add((profile.RecognizerLanguage.LanguageTag, profile));
        }
        if (engines.Count == 0) throw new InvalidOperationException(Loc.T("В Windows не установлен язык для распознавания текста"));

        // The image is prepared and copied once, and the same SoftwareBitmap is passed to every
        // engine.
        byte[] px = ToBgra(PrepareForOcr(bmp), out int w, out int h);
        using var bitmap = new Windows.Graphics.Imaging.SoftwareBitmap(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, w, h,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        bitmap.CopyFromBuffer(px.AsBuffer());

        string best = "";
        double bestScore = double.NegativeInfinity;
        // Each engine's lines are joined with newlines and trimmed before scoring, so the whole
        // result is compared rather than single lines.
        foreach (var (_, engine) in engines)
        {
            var result = await engine.RecognizeAsync(bitmap);
            string text = string.Join(Environment.NewLine, result.Lines.Select(l => l.Text)).Trim();
            double score = ScoreOcrText(text);
            if (score > bestScore)
            {
                bestScore = score;
                best = text;
            }
        }
        return best;
    }

    // Найти экранные координаты текста слово-в-слово по локальному Windows OCR.
    // Использует порядок распознавания, layout строки и евристику похожести, чтобы
    // отличить реальные частые кнопки от длинных служебных строк вроде дат.
    public static async Task<OcrMatch?> FindTextOnScreenAsync(string query,
        Rectangle? searchArea = null, Rectangle? excludeArea = null)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        // The query is normalized the same way as the recognized words, so case, ё and punctuation
        // do not affect matching.
        string target = NormalizeOcrQuery(query);
        if (target.Length == 0) return null;
        string[] targetWords = target.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Without a search area, the monitor under the cursor is captured; areas under 16 pixels
        // on either side return null.
        Rectangle area = searchArea ?? System.Windows.Forms.Screen.FromPoint(
            System.Windows.Forms.Cursor.Position).Bounds;
        if (area.Width < 16 || area.Height < 16) return null;
        var image = CaptureRect(area);
        var available = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages;
        var engines = new List<Windows.Media.Ocr.OcrEngine>();
        // After normalization the target is lowercase, so this range test detects Cyrillic and
        // puts the Russian engine first; otherwise English goes first.
        if (target.Any(c => c is >= 'а' and <= '\u044F'))
        {
            AddRecognizer(available.FirstOrDefault(l =>
                l.LanguageTag.StartsWith("ru", StringComparison.OrdinalIgnoreCase)), ref engines);
            AddRecognizer(available.FirstOrDefault(l =>
                l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)), ref engines);
        }
        else
        {
            AddRecognizer(available.FirstOrDefault(l =>
                l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase)), ref engines);
            AddRecognizer(available.FirstOrDefault(l =>
                l.LanguageTag.StartsWith("ru", StringComparison.OrdinalIgnoreCase)), ref engines);
        }
        if (engines.Count == 0)
        {
            // Unlike RecognizeTextAsync there is no en-US fallback, and having no engine returns
            // null instead of throwing.
            var profile = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
            if (profile is not null) engines.Add(profile);
        }
        if (engines.Count == 0) return null;

        double scale = 1;
        var workImage = image;
        // The capture is only ever shrunk, never padded or enlarged, so dividing OCR coordinates
        // by scale maps them straight back to area pixels. With scale 0.5, a word centred at OCR
        // x=100 maps to area.Left+200.
        int maxDim = (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension - 32;
        if (Math.Max(image.PixelWidth, image.PixelHeight) > maxDim)
        {
            scale = (double)maxDim / Math.Max(image.PixelWidth, image.PixelHeight);
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(
                image, new System.Windows.Media.ScaleTransform(scale, scale));
            scaled.Freeze();
            workImage = scaled;
        }
        byte[] px = ToBgra(workImage, out int w, out int h);

        using var bitmap = new Windows.Graphics.Imaging.SoftwareBitmap(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, w, h,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        bitmap.CopyFromBuffer(px.AsBuffer());

        OcrMatch? best = null;
        double bestScore = double.NegativeInfinity;
        // Every line gets three passes: a sliding window of as many words as the target has,
        // single words, and the whole line. Because the comparison is a strict greater-than,
        // earlier passes and earlier engines keep ties.
        foreach (var engine in engines)
        {
        var result = await engine.RecognizeAsync(bitmap);
        foreach (var line in result.Lines)
        {
            var words = line.Words;
            if (words.Count == 0) continue;

            // Сначала ищем полную запись внутри длинной строки, потом отдельные ячейки
            // и, наконец, фразу внутри строки.
            if (targetWords.Length > 1 && words.Count >= targetWords.Length)
            {
                // Each window of consecutive words is normalized as a phrase, and its point is the
                // centre of the union of their bounding boxes.
                for (int start = 0; start <= words.Count - targetWords.Length; start++)
                {
                    string candidate = NormalizeOcrQuery(
                        string.Join(' ', words.Skip(start).Take(targetWords.Length).Select(x => x.Text)));
                    double score = ScoreOcrMatch(target, candidate);
                    if (score <= 0) continue;
                    double minX = double.MaxValue, minY = double.MaxValue;
                    double maxX = double.MinValue, maxY = double.MinValue;
                    for (int i = start; i < start + targetWords.Length; i++)
                    {
                        var r = words[i].BoundingRect;
                        minX = Math.Min(minX, r.Left); minY = Math.Min(minY, r.Top);
                        maxX = Math.Max(maxX, r.Right); maxY = Math.Max(maxY, r.Bottom);
                    }
                    int x = area.Left + (int)Math.Round((minX + maxX) * 0.5 / scale);
                    int y = area.Top + (int)Math.Round((minY + maxY) * 0.5 / scale);
                    // Matches whose centre falls inside excludeArea are dropped, so the caller can
                    // hide its own window from the search.
                    if (excludeArea is Rectangle exclude && exclude.Contains(x, y)) continue;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = new OcrMatch(x, y,
                            string.Join(' ', words.Skip(start).Take(targetWords.Length).Select(x => x.Text)));
                    }
                }
            }

            // Single words are scored here even for multi-word queries, so one word containing the
            // whole target can still match through the prefix or substring rules.
            foreach (var word in words)
            {
                string candidate = NormalizeOcrQuery(word.Text);
                if (candidate.Length == 0) continue;
                double score = ScoreOcrMatch(target, candidate);
                if (score <= 0) continue;
                var rBounds = word.BoundingRect;
                int x = area.Left + (int)Math.Round(
                    (rBounds.X + rBounds.Width * 0.5) / scale);
                int y = area.Top + (int)Math.Round(
                    (rBounds.Y + rBounds.Height * 0.5) / scale);
                if (excludeArea is Rectangle exclude && exclude.Contains(x, y)) continue;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = new OcrMatch(x, y, word.Text);
                }
            }

            // Кнопка может распознаться как всё ещё разорванное "До бра"/"Добра":
            // тогда ищем запрос во всей нормализованной строке и возвращаем координаты
            // геометрического центра строки в экранных пикселях.
            string lineCandidate = NormalizeOcrQuery(line.Text);
            if (lineCandidate.Contains(target, StringComparison.Ordinal))
            {
                // An exact line scores 95; a line that only contains the target scores 55 minus
                // half a point per extra character, floored at 25. For example, target "save" in
                // line "save as copy" scores 55-4=51.
                double score = lineCandidate == target ? 95 : 55 - Math.Min(30,
                    (lineCandidate.Length - target.Length) * 0.5);
                if (score > bestScore)
                {
                    double minX = words.Min(x => x.BoundingRect.Left);
                    double minY = words.Min(x => x.BoundingRect.Top);
                    double maxX = words.Max(x => x.BoundingRect.Right);
                    double maxY = words.Max(x => x.BoundingRect.Bottom);
                    int x = area.Left + (int)Math.Round((minX + maxX) * 0.5 / scale);
                    int y = area.Top + (int)Math.Round((minY + maxY) * 0.5 / scale);
                    if (excludeArea is Rectangle exclude && exclude.Contains(x, y)) continue;
                    bestScore = score;
                    best = new OcrMatch(x, y, line.Text);
                }
            }
        }
            // A score of 95 or more means an exact word, phrase or line match, so the remaining
            // engines are skipped.
            if (bestScore >= 95) break;
        }
        return best;
    }

    private static void AddRecognizer(Windows.Globalization.Language? lang,
        ref List<(string, Windows.Media.Ocr.OcrEngine)> engines)
    {
        // Null languages and duplicate tags are ignored, so listing the same language twice adds
        // one engine.
        if (lang is null || engines.Any(e =>
            e.Item1.Equals(lang.LanguageTag, StringComparison.OrdinalIgnoreCase))) return;
        var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang);
        if (engine is not null) engines.Add((lang.LanguageTag, engine));
    }

    private static void AddRecognizer(Windows.Globalization.Language? lang,
        ref List<Windows.Media.Ocr.OcrEngine> engines)
    {
        // Same rule as the tagged overload, except that the tag is read from the engine's own
        // recognizer language.
        if (lang is null || engines.Any(e =>
            e.RecognizerLanguage.LanguageTag.Equals(lang.LanguageTag, StringComparison.OrdinalIgnoreCase))) return;
        var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(lang);
        if (engine is not null) engines.Add(engine);
    }

    // ----- QR -----
    public static string? DecodeQr(BitmapSource bmp)
    {
        // AutoRotate, TryHarder and TryInverted trade speed for finding codes that are rotated,
        // small or light-on-dark; null means nothing was decoded.
        var px = ToBgra(bmp, out int w, out int h);
        var src = new ZXing.RGBLuminanceSource(px, w, h, RGBLuminanceSource.BitmapFormat.BGRA32);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = { TryHarder = true, TryInverted = true }
        };
        return reader.Decode(src)?.Text;
    }

    // ----- перевод -----
    public static async Task<string> TranslateAsync(string text, string to)
    {
        var (translation, _, _) = await TranslateDetailedAsync(text, to);
        return translation;
    }

    public static async Task<(string translation, string detected, string shownTag)>
        TranslateDetailedAsync(string text, string to)
    {
        // When the source is already in the target language, or the text comes back unchanged, the
        // text is sent a second time and the second result replaces the first entirely.
        var first = await TranslateOnceAsync(text, to);
        string translation = first.t, detected = first.det;
        // Если определённый язык совпал с целевым или перевод не изменил текст —
        // переводим на другой язык (английский, иначе язык интерфейса или русский)
        // и сообщаем, на какой язык показан перевод.
        if (string.Equals(detected, to, StringComparison.OrdinalIgnoreCase)
            || translation.Trim() == text.Trim())
        {
            // The fallback language is English unless the target was English, then the interface
            // language unless it is also English, then Russian. With to="en" and an English
            // interface, the text goes to "ru".
            string other = !to.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en"
                         : (Loc.Lang != "en" ? Loc.Lang : "ru");
            var back = await TranslateOnceAsync(text, other);
            return (back.t, back.det, other);
        }
        return (translation, detected, to);
    }

    private static async Task<(string t, string det)> TranslateOnceAsync(string text, string to)
    {
        // q goes in the POST body as x-www-form-urlencoded.
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = text });
        // The service detects the source language itself; only the target tag goes in the query
        // string, escaped.
        string url = "https://translate.googleapis.com/translate_a/single?client=gtx&sl=auto&tl="
                     + Uri.EscapeDataString(to) + "&dt=t";
        using var resp = await Http.PostAsync(url, form);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());

        var sb = new System.Text.StringBuilder();
        // Element 0 of the response holds translated segments, each with its text at index 0; the
        // segments are joined with no separator because they already carry their own spacing.
        foreach (var sentence in doc.RootElement[0].EnumerateArray())
            if (sentence.ValueKind == JsonValueKind.Array && sentence[0].ValueKind == JsonValueKind.String)
                sb.Append(sentence[0].GetString());

        // The detected language is read from element 2 when it is a string; otherwise it is empty,
        // which never equals a target tag, so the language check in TranslateDetailedAsync fails.
        string det = doc.RootElement.GetArrayLength() > 2
                   && doc.RootElement[2].ValueKind == JsonValueKind.String
                   ? doc.RootElement[2].GetString() ?? "" : "";
        return (sb.ToString(), det);
    }

    /// <summary>OCR text cleanup: unified line breaks and quotes, invisible chars removed,
    /// repeated spaces and runs of blank lines collapsed.</summary>
    public static string CleanText(string s)
    {
        // CRLF and lone CR become LF before splitting, so the split on '\n' sees every line break.
        s = s.Replace("\u00A0", " ").Replace("\u200B", "").Replace("\u200C", "")
             .Replace("\u200D", "").Replace("\uFEFF", "")
             .Replace("\r\n", "\n").Replace('\r', '\n')
             .Replace('“', '"').Replace('”', '"').Replace('„', '"')
             .Replace('«', '"').Replace('»', '"').Replace('‘', '\'').Replace('’', '\'')
             .Replace('\t', ' ');
        // Runs of spaces collapse to one and each line is trimmed, so lines holding only spaces
        // become empty.
        var lines = s.Split('\n').Select(l => System.Text.RegularExpressions.Regex.Replace(l, " {2,}", " ").Trim());
        // Three or more consecutive breaks collapse to two, leaving at most one blank line. For
        // example, "a", four breaks, "b" becomes "a", one blank line, "b".
        return System.Text.RegularExpressions.Regex.Replace(
            string.Join(Environment.NewLine, lines), @"(\r?\n){3,}", Environment.NewLine + Environment.NewLine).Trim();
    }
}
