/*
 * Appends levelled, timestamped lines to the one file that Init picks from the INI path, creating
 * that file's folder first. The path change and every append happen under one lock, so lines
 * written from several threads don't interleave. Any I/O failure is swallowed.
 */
using System;
using System.Globalization;
using System.IO;

namespace NordeTia
{
    /// <summary>
    /// Plug-in log. When enabled, each message is one timestamped line with its level in
    /// log\NordeTia.log beside the INI file's folder. Disabled, or before Init, it writes nothing.
    /// It never throws into its caller.
    /// </summary>
    internal static class PluginLogger
    {
        private static readonly object Sync = new object();
        private static string _logPath;

        /// <summary>
        /// A second call first clears the path, so a later call with enabled false, or one whose
        /// folder can't be made, turns logging off. For example, C:\Pos\ini\pos.ini resolves to
        /// C:\Pos\log\NordeTia.log.
        /// </summary>
        public static void Init(string iniFilePath, bool enabled)
        {
            lock (Sync)
            {
                _logPath = null;
                if (!enabled || String.IsNullOrEmpty(iniFilePath)) return;
                try
                {
                    string iniDir = Path.GetDirectoryName(Path.GetFullPath(iniFilePath));
                    string logPath = Path.GetFullPath(Path.Combine(iniDir, "..", "log", "NordeTia.log"));
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    _logPath = logPath;
                }
                catch { }
            }
        }

        public static void Debug(string message) { Write("DEBUG", message); }
        public static void Info(string message)  { Write("INFO", message); }
        public static void Warn(string message)  { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }

        public static void Error(string message, Exception ex)
        {
            // Only the exception's type name and message are added, as in "Send failed.
            // IOException: pipe closed", with no stack trace and no inner exception.
            Write("ERROR", message + (ex == null ? String.Empty : " " + ex.GetType().Name + ": " + ex.Message));
        }

        private static void Write(string level, string message)
        {
            lock (Sync)
            {
                if (_logPath == null) return;
                try
                {
                    // The file is opened, appended and closed on each call. The timestamp is local
                    // time with milliseconds, formatted in the invariant culture so its shape
                    // doesn't follow the machine's locale.
                    File.AppendAllText(_logPath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                        " [" + level + "] " + message + Environment.NewLine);
                }
                catch { }
            }
        }
    }
}
