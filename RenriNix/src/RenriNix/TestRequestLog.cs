using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace RenriNix
{
    /// <summary>
    /// The adapter's own log, one line per entry.
    ///
    /// Writing is switched off while the log folder is absent, so running the
    /// code away from an installation never needs admin rights.
    /// </summary>
    internal static class TestRequestLog
    {
        /// <summary>
        /// When this folder is missing, IsEnabled is false and every entry is dropped without
        /// error.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaDex", "Logs");
        private const string LogFileName = "RenriNix.log";

        private static readonly object WriteLock = new object();

        /// <summary>True when the log folder exists.</summary>
        public static bool IsEnabled
        {
            get
            {
                try
                {
                    // Checked on every write, so creating the folder while the process runs turns
                    // logging on without a restart.
                    return Directory.Exists(LogFolder);
                }
                catch
                {
                    return false;
                }
            }
        }

        public static void Info(string message)
        {
            Write("INFO ", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message + " | " + DescribeException(exception));
        }

        /// <summary>
        /// One line that names the exception type and carries the text of up to
        /// five nested exceptions.
        /// </summary>
        public static string DescribeException(Exception exception)
        {
            if (exception == null)
            {
                return "(no exception)";
            }

            StringBuilder text = new StringBuilder();
            Exception current = exception;
            int depth = 0;
            // Stops after five levels so a long chain of inner exceptions cannot make one log line
            // grow without bound.
            while (current != null && depth < 5)
            {
                if (depth > 0)
                {
                    text.Append(" <- ");
                }

                text.Append(current.GetType().Name).Append(": ").Append(current.Message);
                current = current.InnerException;
                depth++;
            }

            return text.ToString();
        }

        private static void Write(string level, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                // Invariant culture keeps the timestamp format fixed whatever the machine's
                // regional settings are.
                string line =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [pid {2}] {3}{4}",
                        DateTime.Now,
                        level,
                        Process.GetCurrentProcess().Id,
                        message,
                        Environment.NewLine);

                // The lock only orders writers inside this process; other processes can still
                // append at the same moment, which is why each line carries the pid.
                lock (WriteLock)
                {
                    File.AppendAllText(Path.Combine(LogFolder, LogFileName), line, Encoding.UTF8);
                }
            }
            catch
            {
                // A log that cannot be written must never stop the work it is
                // describing.
            }
        }
    }
}
