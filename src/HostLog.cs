/*
 * Appends timestamped, leveled text lines to one log file under the install folder. A lock
 * serializes writers in this process, and a failed write is swallowed.
 */
using Nucleus.Gaming;
using System;
using System.Globalization;
using System.IO;

namespace Nucleus.Coop.Host
{
    /// <summary>Appends the host's log lines to &lt;InstallRoot&gt;\content\app.log.</summary>
    internal static class HostLog
    {
        private static readonly object Gate = new object();

        public static string FilePath => Path.Combine(InstallPaths.Root, "content", "app.log");

        public static void Info(string message) => Write("INFO", message);

        public static void Warning(string message) => Write("WARN", message);

        public static void Error(string message, Exception exception = null)
        {
            // The exception's full ToString, with type and stack trace, follows the message on the
            // same entry.
            Write("ERROR", exception == null ? message : message + " " + exception);
        }

        public static void Write(string level, string message)
        {
            // Local time to milliseconds in an invariant format, then the level in brackets and
            // the message.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                          + " [" + level + "] " + message + Environment.NewLine;
            try
            {
                lock (Gate)
                {
                    // Called on every write, so a content folder deleted while running does not
                    // stop logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.AppendAllText(FilePath, line);
                }
            }
            catch (Exception)
            {
                // A log line that cannot be written is lost; the program goes on.
            }
        }
    }
}
