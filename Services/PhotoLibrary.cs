using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace DynamicIsland.Services;

/// <summary>
/// The building blocks of the photo screensaver: which files count as pictures,
/// how their order comes out, on which day each one was taken, and where the
/// picture's centre of interest is.
///
/// Time comes in as a parameter instead of being read here, so that a caller
/// can say what today is.
/// </summary>
public static class PhotoLibrary
{
    /// <summary>
    /// Compared against the lowercased extension, so every entry here must itself be lowercase.
    /// </summary>
    public static readonly string[] Extensions =
        [".jpg", ".jpeg", ".png", ".webp", ".bmp", ".heic"];

    public static bool IsPicture(string path)
        => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    // ----- the library -----

    /// <summary>
    /// Everything the folder offers, in name order, optionally with its
    /// subfolders. The cap keeps a folder with tens of thousands of photos
    /// from being listed whole.
    /// </summary>
    public static List<string> Scan(string folder, bool subfolders, int limit = 3000)
    {
        var result = new List<string>();
        if (!Directory.Exists(folder)) return result;

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = subfolders,
            MaxRecursionDepth = 6,
            IgnoreInaccessible = true,
        };
        // The cap counts only pictures, so a folder full of other files is still walked to the end
        // or to the depth limit.
        foreach (var path in Directory.EnumerateFiles(folder, "*", options))
        {
            if (IsPicture(path)) result.Add(path);
            if (result.Count >= limit) break;
        }
        // Sorting happens after the cap, so with more than limit pictures the kept set is
        // whichever the enumeration met first, not the first by name.
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Name order as-is, or a Fisher-Yates shuffle: walking from the back,
    /// every slot trades places with a random one at or below it, so each file
    /// is equally likely to land in each slot. The seed is explicit so that the
    /// same seed always gives the same order.
    /// </summary>
    public static List<string> Order(IReadOnlyList<string> files, bool shuffle, int seed)
    {
        var result = files.ToList();
        if (!shuffle) return result;

        var random = new Random(seed);
        for (var i = result.Count - 1; i > 0; i--)
        {
            // Next(i + 1) is exclusive of i + 1, so the slot may also trade with itself; using
            // Next(i) would bias the result.
            var other = random.Next(i + 1);
            (result[i], result[other]) = (result[other], result[i]);
        }
        return result;
    }

    // ----- what day each one was taken -----

    /// <summary>
    /// EXIF dates are "yyyy:MM:dd HH:mm:ss" with colons in the date part and
    /// local time - no zone. The formats below are accepted; anything else
    /// gives no date.
    /// </summary>
    private static readonly string[] ExifFormats =
    [
        "yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy:MM:dd", "yyyy-MM-ddTHH:mm:ss",
    ];

    public static DateTime? ParseExifDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // EXIF strings are frequently padded with 0x00 out to their fixed width.
        s = s.Trim().TrimEnd('\0');
        // Formats are tried in order and the first exact match wins; years of 1900 or earlier are
        // treated as placeholder dates and skipped.
        foreach (var format in ExifFormats)
            if (DateTime.TryParseExact(s, format, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) && date.Year > 1900)
                return date;
        return null;
    }

    /// <summary>
    /// The day the shot was taken: the EXIF capture dates first, then the
    /// metadata's own DateTaken, and failing both the file's last write time.
    /// </summary>
    public static DateTime TakenOn(string path, out bool fromExif)
    {
        fromExif = false;
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapFrame.Create(stream,
                BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);

            if (frame.Metadata is BitmapMetadata meta)
            {
                // DateTimeOriginal, DateTimeDigitized, then the TIFF DateTime,
                // tried in order of authority.
                string[] queries = ["/app1/ifd/exif/{ushort=36867}", "/app1/ifd/exif/{ushort=36868}", "/app1/ifd/{ushort=306}"];
                foreach (var q in queries)
                {
                    try
                    {
                        // A field holding a non-string value gives null here and falls through to
                        // the next query rather than throwing.
                        if (meta.ContainsQuery(q) && ParseExifDate(meta.GetQuery(q) as string) is { } a)
                        {
                            fromExif = true;
                            return a;
                        }
                    }
                    catch { /* this container does not hold the field */ }
                }

                var dateTaken = meta.DateTaken;
                // DateTaken is parsed with the current culture, unlike the EXIF strings, and still
                // counts as fromExif.
                if (dateTaken != null && DateTime.TryParse(dateTaken, out var dt))
                {
                    fromExif = true;
                    return dt;
                }
            }
        }
        catch (Exception ex) { Log.Write($"photos: date of {Path.GetFileName(path)}: {ex.Message}"); }

        // MinValue marks a file that could not be read at all; callers sorting by date see it as
        // the oldest.
        try { return File.GetLastWriteTime(path); }
        catch { return DateTime.MinValue; }
    }

    /// <summary>
    /// Every picture taken on today's month and day in an earlier year,
    /// newest first.
    /// </summary>
    public static List<string> ThisDay(IEnumerable<(string Path, DateTime Taken)> photos, DateTime today)
        => photos
            .Where(p => p.Taken.Month == today.Month && p.Taken.Day == today.Day
                        && p.Taken.Year < today.Year)
            .OrderByDescending(p => p.Taken)
            .Select(p => p.Path)
            .ToList();

    /// <summary>
    /// The line on a memory: "3 years ago", in the plural form the count takes.
    /// </summary>
    public static string YearsAgo(DateTime taken, DateTime today)
    {
        var years = today.Year - taken.Year;
        // Zero or one year both read as "a year ago"; ThisDay only passes earlier years, so zero
        // does not arise from it.
        if (years <= 1) return Loc.T("год назад");
        // Russian plurals: 1, 21, 101 take the singular except 11, 111; 2-4, 22-24 take the few
        // form except 12-14; the rest, e.g. 5 or 11, take the many form.
        if (years % 10 == 1 && years % 100 != 11) return Loc.F("{0} год назад", years);
        var few = years % 10 is >= 2 and <= 4 && years % 100 is < 12 or > 14;
        return few ? Loc.F("{0} года назад", years) : Loc.F("{0} лет назад", years);
    }

    // ----- cropping -----

    /// <summary>
    /// The visible window into a picture as fractions of it, for fitting a
    /// picture of one aspect ratio into a view of another, centred as close to
    /// (fx, fy) as the picture's edges allow.
    /// </summary>
    public static Rect Crop(double imageW, double imageH, double viewW, double viewH, double fx, double fy)
    {
        if (imageW <= 0 || imageH <= 0 || viewW <= 0 || viewH <= 0) return new Rect(0, 0, 1, 1);
        var image = imageW / imageH;
        var view = viewW / viewH;
        var w = 1.0;
        var h = 1.0;
        // Only one side shrinks. Example: a 4:3 picture in a 16:9 view gives h = 1.333 / 1.778 =
        // 0.75, w = 1.
        if (image > view) w = view / image; else h = image / view;
        // Clamping the left/top edge to 0..1-w keeps the window inside the picture; a focus of
        // (0.5, 0.9) with h = 0.75 gives top 0.25, not 0.525.
        return new Rect(
            Math.Clamp(Clamp01(fx) - w / 2, 0, 1 - w),
            Math.Clamp(Clamp01(fy) - h / 2, 0, 1 - h),
            w, h);
    }

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);

    /// <summary>
    /// The mean of the face rectangles' centres, weighted by their area, as a
    /// fraction of the photo. No faces means no opinion.
    /// </summary>
    public static Point? FacesCenter(IReadOnlyList<Rect> faces, double imageW, double imageH)
    {
        if (faces.Count == 0 || imageW <= 0 || imageH <= 0) return null;
        double x = 0, y = 0, total = 0;
        foreach (var f in faces)
        {
            // Weighting by area lets the largest face dominate; a zero-area face adds nothing, and
            // if all are zero, total is 0 and the result is NaN before clamping.
            double w = f.Width * f.Height;
            x += (f.X + f.Width / 2) * w;
            y += (f.Y + f.Height / 2) * w;
            total += w;
        }
        // The resting point sits a little below the faces' centre.
        return new Point(
            Math.Clamp(x / total / imageW, 0, 1),
            Math.Clamp(y / total / imageH + 0.06, 0, 1));
    }

    /// <summary>
    /// Where the faces in the picture are, using Windows' own face detector on
    /// a copy scaled down to at most 640 pixels on a side. Null when there is
    /// no detector on the machine or when reading fails.
    /// </summary>
    public static async Task<Point?> DetectFacesAsync(string path)
    {
        try
        {
            if (!Windows.Media.FaceAnalysis.FaceDetector.IsSupported) return null;

            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            // Math.Min(1, ...) never scales up; a 4000x3000 photo gives 0.16 and a 640x480 copy.
            var scale = Math.Min(1, 640.0 / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
            var transform = new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = (uint)(decoder.PixelWidth * scale),
                ScaledHeight = (uint)(decoder.PixelHeight * scale),
            };
            using var bitmap = await decoder.GetSoftwareBitmapAsync(
                // Gray8: the detector only needs luminance.
                Windows.Graphics.Imaging.BitmapPixelFormat.Gray8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Ignore,
                transform,
                Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);

            var detector = await Windows.Media.FaceAnalysis.FaceDetector.CreateAsync();
            var found = await detector.DetectFacesAsync(bitmap);
            // Face boxes are in the scaled bitmap's pixels, so the scaled size is passed, not the
            // original; the fractions are the same either way.
            return FacesCenter(
                found.Select(f => new Rect(f.FaceBox.X, f.FaceBox.Y, f.FaceBox.Width, f.FaceBox.Height)).ToList(),
                bitmap.PixelWidth, bitmap.PixelHeight);
        }
        catch (Exception ex)
        {
            // A file the decoder declines is not a reason to stop; it gets
            // logged and treated as no faces.
            Log.Write($"photos: faces in {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }
}
