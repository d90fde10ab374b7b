/*
 * Appends timestamped, level-tagged lines to one per-day log file in the user profile. Every
 * public method funnels into Write, which holds a shared lock so concurrent callers never
 * interleave partial lines, recreates the folder on each call, and swallows any exception.
 */
using System;
using System.IO;
using System.Text;

namespace Renbelia.Desktop.Services {
    /// <summary>
    /// Desktop-side log. One line per message, in a dated file under %USERPROFILE%\Renbelia\logs.
    /// Best-effort only: a logging failure must never take the app down.
    /// </summary>
    public static class DiagnosticLog {
        private static readonly object Gate = new object();
        private static readonly string Directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Renbelia", "logs");
        /// <summary>
        /// The date is fixed when the class is first used, so a process running past midnight keeps
        /// writing to that day's file.
        /// </summary>
        public static string CurrentFile { get; } =
            Path.Combine(Directory, $"renbelia-{DateTime.Now:yyyyMMdd}.log");

        public static void Info(string message) => Write("INFO ", message);
        public static void Warn(string message) => Write("WARN ", message);
        /// <summary>
        /// The stack trace follows on separate lines.
        /// </summary>
        public static void Error(string context, Exception ex) =>
            Write("ERROR", $"{context}: {ex.GetType().Name} - {ex.Message}\n{ex.StackTrace}");
        public static void Session(string what) => Write("SESS ", what);

        private static void Write(string level, string message) {
            try {
                lock (Gate) {
                    System.IO.Directory.CreateDirectory(Directory);
                    File.AppendAllText(CurrentFile,
                        $"{DateTime.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}",
                        Encoding.UTF8);
                }
            } catch { /* best-effort logging */ }
        }
    }
}
