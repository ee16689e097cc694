using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;

namespace DynamicIsland.Services;

/// What the widget can do with files dropped on it: copy to the clipboard, zip, convert images, share. Results are written next to the original, which is left untouched.
public static class FileDropActions
{
	private static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".ico" };
	/// <summary>
	/// This is the IID that GetForWindow is asked to return.
	/// </summary>
	private static readonly Guid DtmIid = new(0xa5caee9b, 0x8708, 0x49d1, 0x8d, 0x36, 0x67, 0xd2, 0x5a, 0x8d, 0xa0, 0x0c); // IDataTransferManager
	/// <summary>The last share's request handler, taken off before the next share adds its own.</summary>
	private static Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? _onRequest;
	public static bool IsImage(string path) => ImageExt.Contains(Path.GetExtension(path).ToLowerInvariant());

	// ---------------------------------------------------------- copy / zip

	public static void CopyFiles(IEnumerable<string> files)
	{
		var col = new StringCollection();
		col.AddRange(files.ToArray());
		// The WPF Clipboard needs an STA thread, such as the UI thread.
		System.Windows.Clipboard.SetFileDropList(col); // system clipboard, not ours: paste works wherever someone would paste
	}

	public static long SizeOf(IEnumerable<string> paths) => paths.Sum(p =>
		Directory.Exists(p) ? Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
		: File.Exists(p) ? new FileInfo(p).Length : 0);

	/// One archive holding everything, rooted exactly as dropped (a folder lands as a folder, with its contents under it): unpacking it gives back what went in. Returns the archive's path.
	public static string Zip(IReadOnlyList<string> paths, IProgress<double>? progress = null)
	{
		// Clamping to 1 avoids dividing by zero when every file is empty.
		var total = Math.Max(1L, SizeOf(paths));
		long done = 0;
		// One 1 MiB buffer is shared by all entries.
		var buffer = new byte[1 << 20];
		void Add(ZipArchive archive, string file, string entryName)
		{
			var e = archive.CreateEntry(entryName, CompressionLevel.Optimal);
			e.LastWriteTime = File.GetLastWriteTime(file); // the timestamp people sort and find by outlives the copy
			using var src = File.OpenRead(file);
			using var dst = e.Open();
			int n;
			while ((n = src.Read(buffer, 0, buffer.Length)) > 0)
			{
				dst.Write(buffer, 0, n);
				done += n;
				progress?.Report((double)done / total);
			}
		}

		// The archive goes beside the first item, so paths must not be empty.
		var dir = Path.GetDirectoryName(paths[0])!;
		// A single dropped item lends its name: report.pdf becomes report.zip.
		var name = paths.Count == 1 ? Path.GetFileNameWithoutExtension(paths[0]) : Loc.T("Архив") + DateTime.Now.ToString(" yyyy-MM-dd HH-mm");
		var target = Unique(Path.Combine(dir, name + ".zip"));

		using var archiveFile = ZipFile.Open(target, ZipArchiveMode.Create);
		foreach (var p in paths)
		{
			if (Directory.Exists(p))
			{
				// Trimming a trailing backslash makes C:\a\b\ give parent C:\a, so entries start
				// with b\. Empty folders add no entries.
				var parent = Path.GetDirectoryName(p.TrimEnd('\\'))!;
				foreach (var file in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
					Add(archiveFile, file, Path.GetRelativePath(parent, file));
			}
			else Add(archiveFile, p, Path.GetFileName(p));
		}
		progress?.Report(1);
		return target;
	}

	/// WIC, not drawing: decodes at the original's pixel format, and png round-trips losslessly.
	/// `maxSide` caps the longest edge (0 = keep size); never upscales.
	public static string ConvertImage(string path, string format, int quality = 90, int maxSide = 0)
	{
		BitmapSource img;
		using (var stream = File.OpenRead(path))
			img = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];

		if (maxSide > 0 && Math.Max(img.PixelWidth, img.PixelHeight) > maxSide)
		{
			// At 4000x3000 with maxSide 1000, k = 0.25 and the result is 1000x750.
			var k = (double)maxSide / Math.Max(img.PixelWidth, img.PixelHeight);
			img = new TransformedBitmap(img, new ScaleTransform(k, k));
		}

		// Every format other than "png" is encoded as JPEG, but the extension still uses the
		// format string as given.
		BitmapEncoder encoder = format == "png"
			? new PngBitmapEncoder()
			: new JpegBitmapEncoder { QualityLevel = quality };
		// JPEG has no alpha: flatten first or the encoder refuses outright.
		if (encoder is JpegBitmapEncoder) img = new FormatConvertedBitmap(img, PixelFormats.Bgr24, null, 0);
		encoder.Frames.Add(BitmapFrame.Create(img));

		var suffix = maxSide > 0 ? Loc.T(" (сжато)") : "";
		var target = Unique(Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + suffix + "." + format));
		using (var o = File.Create(target))
			encoder.Save(o);
		return target;
	}

	private static string Unique(string path)
	{
		if (!File.Exists(path)) return path;
		var dir = Path.GetDirectoryName(path)!;
		var stem = Path.GetFileNameWithoutExtension(path);
		var ext = Path.GetExtension(path);
		// a.zip becomes a (2).zip, then a (3).zip, and so on.
		for (var i = 2; ; i++)
		{
			var candidate = Path.Combine(dir, stem + " (" + i + ")" + ext);
			if (!File.Exists(candidate)) return candidate;
		}
	}

	// --------------------------------------------------------------- share

	/// The system's own share sheet for the window, with the files as StorageItems. The items are resolved when the sheet requests the data, inside the request's deferral.
	public static void Share(nint hwnd, IReadOnlyList<string> files)
	{
		// A desktop window has no CoreWindow, so the manager is obtained for the hwnd through the
		// interop interface.
		var dtm = DataTransferManager.As<IDataTransferManagerInterop>();
		var iid = DtmIid;
		var mgr = MarshalInterface<DataTransferManager>.FromAbi(dtm.GetForWindow(hwnd, ref iid));

		// Only this share's files answer the request, not those of an earlier share.
		if (_onRequest != null) mgr.DataRequested -= _onRequest;
		mgr.DataRequested += _onRequest = async (_, args) =>
		{
			// The deferral keeps the request open across the awaits. The finally block completes
			// it even when a path cannot be resolved.
			var deferral = args.Request.GetDeferral();
			try
			{
				var items = new List<IStorageItem>();
				foreach (var p in files)
					items.Add(Directory.Exists(p)
						? await StorageFolder.GetFolderFromPathAsync(p)
						: await StorageFile.GetFileFromPathAsync(p));
				args.Request.Data.Properties.Title = files.Count == 1 ? Path.GetFileName(files[0]) : Loc.F("{0} файла(ов)", files.Count);
				args.Request.Data.SetStorageItems(items);
			}
			finally { deferral.Complete(); }
		};
		dtm.ShowShareUIForWindow(hwnd);
	}

	[ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IDataTransferManagerInterop
	{
		nint GetForWindow([In] nint appWindow, [In] ref Guid riid);
		void ShowShareUIForWindow(nint appWindow);
	}
}
