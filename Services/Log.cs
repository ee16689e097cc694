/*
 * Appends timestamped lines to log.txt under the local application data folder, creating the
 * folder when needed. Once the file grows past 512 KB it is deleted and started afresh.
 */
using System.IO;

namespace DynamicIsland.Services;

// Appends to a small local diagnostics log; failures never throw.
public static class Log
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DynamicIsland", "log.txt");

    public static void Write(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 512 * 1024)
                File.Delete(FilePath);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch { }
    }
}
