/*
 * Appends timestamped lines to desk.log in a BlogDesk folder under the roaming application data
 * folder. Every entry point goes through one locked writer that creates the folder when needed and
 * swallows any failure, so logging never throws to its caller.
 */
using System.IO;

namespace BlogDesk;

/// <summary>A small text log in the person's application data folder.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BlogDesk");

    /// <summary>
    /// where defaults to the calling member's name through CallerMemberName.
    /// </summary>
    public static void Error(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string where = "")
        => Write($"ERROR {where}: {ex.GetType().Name}: {ex.Message}");

    public static void Info(string m) => Write("INFO  " + m);

    /// <summary>
    /// Writes the whole exception text, stack trace included, where Error keeps only the type and
    /// message.
    /// </summary>
    public static void Crash(Exception ex, string where) => Write($"CRASH {where}: {ex}");

    private static void Write(string m)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(Path.Combine(Dir, "desk.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}\r\n");
            }
            catch (Exception) { }
        }
    }
}
