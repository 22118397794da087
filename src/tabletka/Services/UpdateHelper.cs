using System;
using System.IO;

namespace tabletka.Services;

public static partial class UpdateHelper
{
    private static readonly object _logLock = new();

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "tabletka", "tabletka.log");

    /// <summary>
    /// Appends a time-stamped line to the log file in the program's data folder. Never throws:
    /// logging must not break the caller.
    /// </summary>
    public static void LogMessage(string source, string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] {message}{Environment.NewLine}";
            lock (_logLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
        }
    }
}
