/*
 * Appends timestamped, level-tagged lines to browser.log under the state directory, serializing
 * writers with one lock and swallowing any failure.
 */
using System.IO;

namespace TelviNia;

public static class Log
{
    static readonly object Gate = new();

    static string FilePath => Path.Combine(Paths.StateDir, "browser.log");

    public static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.StateDir);
                // The -5 alignment pads the level on the right to five characters, so "ERR"
                // becomes "ERR  " and messages stay column-aligned.
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level,-5} {message}{Environment.NewLine}";
                File.AppendAllText(FilePath, line);
            }
        }
        catch
        {
            // logging must never take the app down
        }
    }

    public static void Info(string m) => Write("INFO", m);
    public static void Warn(string m) => Write("WARN", m);
    public static void Error(string m) => Write("ERR", m);
}
