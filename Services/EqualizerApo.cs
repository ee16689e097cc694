using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace DynamicIsland.Services;

/// Writes an Equalizer APO curve for the widget into its own file (WidgetEQ.txt),
/// which config.txt pulls in with a single Include line.
///
/// The config root is writable for administrators only, and the app runs
/// unelevated, so hosting the EQ needs a one-time grant on that file (GrantAccess).
public sealed class EqualizerApo
{
	/// 31Hz-16kHz, ISO octave centres.
	public static readonly int[] Bands = { 31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

	/// <summary>
	/// The elevation script in GrantAccess writes 'Include: WidgetEQ.txt' and matches it with its
	/// own regex, so a new file name has to be changed there too.
	/// </summary>
	public const string FileName = "WidgetEQ.txt";
	public const string IncludeLine = "Include: " + FileName;

	/// Per-band limit, in dB, in both directions.
	public const double MaxGain = 12;

	public string ConfigDir { get; }
	public string WidgetFile => Path.Combine(ConfigDir, FileName);
	public string ConfigFile => Path.Combine(ConfigDir, "config.txt");

	public EqualizerApo(string configDir) => ConfigDir = configDir;

	public static readonly IReadOnlyList<(string Name, double[] Gains)> Presets =
	[
		("Плоский", new double[10]),
		("Бас", new double[] { 6, 5.5, 4, 2, 0, 0, 0, 0, 0, 0 }),
		("Вокал", new double[] { -2, -2, -1, 1, 3, 4, 3, 1.5, 0, -1 }),
		("Рок", new double[] { 5, 4, 2, -1, -2, -1, 2, 3, 4, 4 }),
		("Синти-поп", new double[] { 4, 3, 1, 0, -1, 1, 2, 3, 4, 3 }),
	];

	/// The install's config directory, from the installer's record in HKLM;
	/// null when it is missing or the directory does not exist.
	public static string? Find()
	{
		try
		{
			// The 64-bit view is requested explicitly so a 32-bit process still reads the key the
			// installer wrote, not the redirected one.
			using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
			using var key = baseKey.OpenSubKey(@"SOFTWARE\EqualizerAPO");
			var dir = key?.GetValue("ConfigPath") as string;
			return dir is { Length: > 0 } && Directory.Exists(dir) ? dir : null;
		}
		catch (Exception ex) { Log.Write("eq: registry: " + ex.Message); return null; }
	}

	public enum Result { Ok, NoAccess, Failed }

	/// The whole file for a curve: bypass, flat, or three lines.
	public static string Build(IReadOnlyList<double> gains, bool bypass)
	{
		if (gains.Count != Bands.Length) throw new ArgumentException($"need {Bands.Length} gains", nameof(gains));
		// Gains are clamped first and then rounded to 0.1 dB, so 13.27 becomes 12 and 3.04 becomes
		// 3.
		var g = gains.Select(x => Math.Round(Math.Clamp(x, -MaxGain, MaxGain), 1)).ToArray();

		var sb = new StringBuilder();
		sb.Append("# Teldelia Music widget equaliser. Written by the app; edits here are overwritten.\r\n");

		// Bypass and a flat curve write no filter lines at all.
		if (bypass || g.All(x => x == 0))
		{
			sb.Append(bypass ? "# bypassed\r\n" : "# flat\r\n");
			return sb.ToString();
		}

		// The cut that keeps the added energy from meeting the output wall.
		var preamp = -Math.Max(0, g.Max());
		sb.Append("Preamp: ").Append(Format(preamp)).Append(" dB\r\n");
		sb.Append("GraphicEQ: ")
			.Append(string.Join("; ", Bands.Select((b, i) => $"{b} {Format(g[i])}")))
			.Append("\r\n");
		return sb.ToString();
	}

	/// `null` when the config already carries our line; otherwise the config with
	/// the line appended, using the file's own line ending.
	public static string? WithInclude(string config)
	{
		// Splitting on '\n' and trimming also handles CRLF files, because Trim removes the '\r'.
		// The match ignores case and spaces after the colon.
		foreach (var line in config.Split('\n'))
		{
			var t = line.Trim();
			if (t.StartsWith("Include:", StringComparison.OrdinalIgnoreCase) &&
				t["Include:".Length..].Trim().Equals(FileName, StringComparison.OrdinalIgnoreCase))
				return null;
		}

		// "a" becomes "a\nInclude: WidgetEQ.txt\n". An empty config gets the line with no leading
		// break.
		var nl = config.Contains("\r\n") ? "\r\n" : "\n";
		var sep = config.Length == 0 || config.EndsWith('\n') ? "" : nl;
		return config + sep + IncludeLine + nl;
	}

	/// Apply a curve: the config line first, then the curve file.
	public Result Apply(IReadOnlyList<double> gains, bool bypass)
	{
		// The config line is written before the curve, so a denied config write leaves no curve
		// file that nothing includes. The curve is written in place: the grant covers that file,
		// not new ones beside it in the admin-only folder.
		try
		{
			EnsureIncluded();
			File.WriteAllText(WidgetFile, Build(gains, bypass), new UTF8Encoding(false));
			return Result.Ok;
		}
		catch (UnauthorizedAccessException) { return Result.NoAccess; }
		catch (IOException ex) when (ex.HResult == unchecked((int)0x80070005)) { return Result.NoAccess; }
		catch (Exception ex) { Log.Write("eq: write: " + ex.Message); return Result.Failed; }
	}

	/// The config already carries our line.
	public bool Included => File.Exists(ConfigFile) && WithInclude(File.ReadAllText(ConfigFile)) is null;

	/// Adds the Include line when missing, with a backup of config.txt made once.
	private void EnsureIncluded()
	{
		var updated = WithInclude(File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : "");
		if (updated is null) return;

		// The backup is only made when none exists, so later runs keep the config as it was before
		// the first change.
		var backup = ConfigFile + ".atoll-backup";
		if (File.Exists(ConfigFile) && !File.Exists(backup)) File.Copy(ConfigFile, backup);
		WriteAtomic(ConfigFile, updated);
		Log.Write("eq: added the Include line to config.txt (backup: config.txt.atoll-backup)");
	}

	private static void WriteAtomic(string path, string text)
	{
		// The whole text goes to a sibling file and then replaces the target in one move, so a
		// reader never sees a half-written file. It is written as UTF-8 without a BOM.
		var tmp = path + ".tmp";
		File.WriteAllText(tmp, text, new UTF8Encoding(false));
		File.Move(tmp, path, overwrite: true);
	}

	/// The one elevated action, with a single UAC prompt: creates WidgetEQ.txt,
	/// adds the Include line to config.txt (backing it up once), and grants the
	/// current user modify rights on WidgetEQ.txt.
	public bool GrantAccess()
	{
		// `-EncodedCommand` is base64, so no quoting has to survive the command line;
		// paths and the user name are passed as single-quoted PowerShell literals.
		var ps = $"$cfg = {Ps(ConfigFile)}; $eq = {Ps(WidgetFile)}\n" +
			"if (-not (Test-Path -LiteralPath $eq)) { New-Item -ItemType File -Path $eq | Out-Null }\n" +
			"if (Test-Path -LiteralPath $cfg) {\n" +
			"  $text = [IO.File]::ReadAllText($cfg)\n" +
			"  if ($text -notmatch '(?im)^\\s*Include:\\s*WidgetEQ\\.txt\\s*$') {\n" +
			"    if (-not (Test-Path -LiteralPath ($cfg + '.atoll-backup'))) { Copy-Item -LiteralPath $cfg -Destination ($cfg + '.atoll-backup') }\n" +
			"    $nl = if ($text.Contains(\"`r`n\")) { \"`r`n\" } else { \"`n\" }\n" +
			"    $sep = if ($text.Length -eq 0 -or $text.EndsWith(\"`n\")) { '' } else { $nl }\n" +
			"    [IO.File]::WriteAllText($cfg, $text + $sep + 'Include: WidgetEQ.txt' + $nl)\n" +
			"  }\n" +
			"}\n" +
			$"icacls $eq /grant ({Ps(Environment.UserDomainName + "\\" + Environment.UserName)} + ':(M)') | Out-Null";

		// Elevation needs the runas verb with shell execute. A declined prompt throws and returns
		// false. If the script is still running after 30 s, reading ExitCode throws, which also
		// returns false.
		try
		{
			var start = new ProcessStartInfo("powershell.exe",
				"-NoProfile -ExecutionPolicy Bypass -EncodedCommand " +
				Convert.ToBase64String(Encoding.Unicode.GetBytes(ps)))
			{ Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
			using var p = Process.Start(start);
			p?.WaitForExit(30_000);
			return p?.ExitCode == 0;
		}
		catch (Exception ex) { Log.Write("eq: grant access: " + ex.Message); return false; }

		// Doubling a single quote is PowerShell's escape inside a literal: it's becomes 'it''s'.
		static string Ps(string s) => "'" + s.Replace("'", "''") + "'";
	}

	/// Curve value at a normalised position (0-1 over 20Hz-20kHz, log frequency),
	/// for the graph: flat beyond the end bands, smoothstep between them.
	public static double ResponseAt(IReadOnlyList<double> gains, double x)
	{
		// x maps 0 to 20 Hz and 1 to 20 kHz on a log scale; x = 0.5 gives about 632 Hz.
		var f = 20 * Math.Pow(1000, Math.Clamp(x, 0, 1));
		var lf = Math.Log(f);
		if (f <= Bands[0]) return gains[0];
		if (f >= Bands[^1]) return gains[^1];
		var i = 0;
		while (i < Bands.Length - 2 && f > Bands[i + 1]) i++;
		// For 632 Hz, between 500 and 1000, t is about 0.34 and the smoothstep value about 0.27.
		var t = (lf - Math.Log(Bands[i])) / (Math.Log(Bands[i + 1]) - Math.Log(Bands[i]));
		var s = t * t * (3 - 2 * t); // smoothstep: the reference curve bends between points, and an honest picture does too
		return gains[i] + (gains[i + 1] - gains[i]) * s;
	}

	/// <summary>
	/// The invariant culture keeps '.' as the decimal mark on any locale. At most one decimal is
	/// written, so 3.0 becomes "3".
	/// </summary>
	private static string Format(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
}
