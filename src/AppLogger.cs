/*
 * Appends timestamped lines to two log files in the runtime logs directory: ui.log for general
 * messages and tray.log for four-row tray menu snapshots. Both public writers go through Append,
 * which creates the directory if needed. Append serializes writes with one lock and swallows every
 * exception, so logging never throws to callers.
 */
using System.Text;

namespace Jalvirio.UI;

internal static class AppLogger
{
    private static readonly object Sync = new();

    public static void Write(string message)
    {
        Append("ui.log", $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}");
    }

    public static void WriteTrayMenuRows(string row1, string row2, string row3, string row4)
    {
        Append("tray.log", FormatTrayMenuLine(DateTimeOffset.Now, row1, row2, row3, row4));
    }

    private static void Append(string fileName, string text)
    {
        try
        {
            string logsDir = RuntimePaths.LogsDirectory();
            Directory.CreateDirectory(logsDir);
            string logPath = Path.Combine(logsDir, fileName);
            string line = text + Environment.NewLine;
            // One lock guards both files, so concurrent writers in this process do not interleave
            // lines.
            lock (Sync)
            {
                File.AppendAllText(logPath, line, new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    internal static string FormatTrayMenuLine(DateTimeOffset now, string row1, string row2, string row3, string row4)
    {
        return $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{EscapeRow(row1)}] [{EscapeRow(row2)}] [{EscapeRow(row3)}] [{EscapeRow(row4)}]";
    }

    /// <summary>
    /// Turns line breaks into spaces so each tray snapshot stays on a single log line.
    /// </summary>
    private static string EscapeRow(string value)
    {
        return value
            .Replace("\r", " ")
            .Replace("\n", " ");
    }
}
