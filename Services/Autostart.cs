/*
 * Turns launch-at-sign-in on or off and reports whether it is on. Packaged builds go through the
 * Windows StartupTask named by TaskId, while unpackaged builds write the quoted executable path
 * under the current user's Run registry key. IsEnabled and Set both choose between the two by
 * AppPackage.IsPackaged, and both block on async calls until they finish.
 */
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace DynamicIsland.Services
{
    public static class Autostart
    {
        // Must match the <uap5:StartupTask> TaskId in the packaged manifest.
        const string TaskId = "TeldeliaStartup";

        /// <summary>
        /// The async lookup runs on a pool thread and the caller blocks until it completes.
        /// </summary>
        static StartupTask? GetStartupTask() =>
            Task.Run(() => StartupTask.GetAsync(TaskId).AsTask()).GetAwaiter().GetResult();

        // --- registry path, unpackaged builds only ---
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "Teldelia Island";
        const string LegacyValueName = "DynamicIsland";   // pre-rename builds wrote this; clean it out

        static string Command => $"\"{Environment.ProcessPath}\"";

        public static bool IsEnabled
        {
            get
            {
                if (AppPackage.IsPackaged)
                {
                    try
                    {
                        var state = GetStartupTask()?.State;
                        // EnabledByPolicy also counts as on; any other state, or an exception in
                        // the lookup, reads as off.
                        return state == StartupTaskState.Enabled || state == StartupTaskState.EnabledByPolicy;
                    }
                    catch { return false; }
                }
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only a case-insensitive match of this process's own quoted path counts, so an
                // entry written by an executable at another path reads as off.
                return key?.GetValue(ValueName) is string v
                    && string.Equals(v, Command, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static void Set(bool enabled)
        {
            if (AppPackage.IsPackaged)
            {
                // Windows owns the toggle and may refuse the enable request.
                var task = GetStartupTask();
                if (task == null) return;
                // The result of the enable request is not checked here; IsEnabled reads the state
                // back.
                if (enabled)
                    Task.Run(() => task.RequestEnableAsync().AsTask()).GetAwaiter().GetResult();
                else
                    task.Disable();
                return;
            }

            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The old value name is removed on every call, whether enabling or disabling.
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
            if (enabled) key.SetValue(ValueName, Command);
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
