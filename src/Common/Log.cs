using System;
using System.IO;

namespace BravaRex.Common
{
    /// <summary>
    /// Service log: one time-stamped line a message, written to the console and, once
    /// initialized, to the log file.
    /// </summary>
    public static class Log
    {
        private static readonly object syncLock = new object();
        private static string logFile;
        private static bool disabled;

        /// <summary>
        /// Opens &lt;directory&gt;/&lt;name&gt;.log, creating the directory when needed.
        /// </summary>
        public static void Initialize(string name, string directory)
        {
            Directory.CreateDirectory(directory);
            lock (syncLock)
            {
                logFile = Path.Combine(directory, name + ".log");
            }
        }

        /// <summary>
        /// Turns writing of the log off (true) and on again (false).
        /// </summary>
        public static void DisableXtuLogging(bool disable)
        {
            disabled = disable;
        }

        public static void LogCritical(string format, params object[] args) { Write("CRITICAL", format, args); }

        public static void LogError(string format, params object[] args) { Write("ERROR", format, args); }

        public static void LogError(Exception e, string message) { Write("ERROR", message + ": " + e, null); }

        public static void LogWarning(string format, params object[] args) { Write("WARNING", format, args); }

        public static void LogImportant(string format, params object[] args) { Write("IMPORTANT", format, args); }

        public static void LogInformation(string format, params object[] args) { Write("INFO", format, args); }

        private static void Write(string level, string format, object[] args)
        {
            if (disabled)
            {
                return;
            }

            // Many callers pass exception text holding braces, so only format when given arguments.
            string message = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            lock (syncLock)
            {
                Console.WriteLine(line);
                if (logFile != null)
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
            }
        }
    }
}
