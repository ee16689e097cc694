using Microsoft.Win32;

namespace DynamicIsland.Services;

/// Quieting notifications for a while: Windows' own per-user toast switch
/// (HKCU...Notifications\Settings\NOC_GLOBAL_SETTING_TOASTS_ENABLED).
/// Restored on end, and on the next launch too if the app died with it on.
public static class FocusMode
{
	private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";
	private const string Value = "NOC_GLOBAL_SETTING_TOASTS_ENABLED";

	/// When it ends; `null` is off.
	public static DateTime? Until { get; private set; }
	/// <summary>
	/// An end time in the past counts as off even before Tick clears it.
	/// </summary>
	public static bool IsOn => Until is { } u && u > DateTime.Now;

	/// Turns toasts off for `duration`; the state to restore is remembered in Settings, across a crash.
	public static void Start(TimeSpan duration)
	{
		var s = Settings.Current;
		// The original value is only recorded when none is pending, so a second Start does not
		// record 0 as the state to restore.
		if (string.IsNullOrEmpty(s.ToastsBeforeFocus))
		{
			using var key = Registry.CurrentUser.OpenSubKey(Key);
			// A missing value is recorded as 1, meaning toasts are enabled.
			s.ToastsBeforeFocus = (key?.GetValue(Value) as int? ?? 1).ToString();
			s.Save();
		}
		Set(0);
		// Until is not persisted. After a crash, recovery relies only on ToastsBeforeFocus.
		Until = DateTime.Now + duration;
	}

	public static void End()
	{
		Until = null;
		var s = Settings.Current;
		if (string.IsNullOrEmpty(s.ToastsBeforeFocus)) return;
		// Any stored value other than "0" restores toasts as enabled.
		Set(s.ToastsBeforeFocus == "0" ? 0 : 1);
		s.ToastsBeforeFocus = "";
		s.Save();
	}

	/// A restore value left from a previous run means it ended with focus on: restore now.
	public static void RecoverAfterCrash()
	{
		if (!string.IsNullOrEmpty(Settings.Current.ToastsBeforeFocus)) End();
	}

	public static void Tick()
	{
		if (Until is { } u && u <= DateTime.Now) End();
	}

	private static void Set(int enabled)
	{
		try
		{
			using var key = Registry.CurrentUser.CreateSubKey(Key);
			key.SetValue(Value, enabled, RegistryValueKind.DWord);
		}
		catch { }
	}
}
