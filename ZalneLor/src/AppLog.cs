/*
 * Writes timestamped, levelled lines to a log file under the common application-data folder, but
 * only while that folder already exists, since nothing here creates it. Info and both Error
 * overloads pass through Write, which checks the folder, formats one line and appends it under a
 * static lock. Any failure while checking or writing is swallowed, so logging never throws into
 * the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalneLor
{
    internal static class AppLog
    {
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaDex", "Logs");
        private const string LogFileName = "ZalneLor.log";
        /// <summary>
        /// Serialises appends between threads of this process only.
        /// </summary>
        private static readonly object WriteLock = new object();

        public static bool IsEnabled
        {
            get
            {
                // The folder's existence is the on/off switch and is re-checked on every write, so
                // creating or deleting it takes effect at once.
                try { return Directory.Exists(LogFolder); }
                catch { return false; }
            }
        }

        public static string LogFilePath
        {
            get { return Path.Combine(LogFolder, LogFileName); }
        }

        public static void Info(string message)
        {
            // The trailing space pads the level to the width of ERROR so the columns line up.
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
        /// Exception type plus message, walking up to five levels of InnerException.
        /// Deliberately no stack trace.
        /// </summary>
        public static string DescribeException(Exception exception)
        {
            if (exception == null)
            {
                return "(no exception)";
            }

            StringBuilder result = new StringBuilder();
            Exception current = exception;
            // With seven nested exceptions, five are written outermost first, joined by arrows,
            // and the two innermost are dropped.
            for (int depth = 0; current != null && depth < 5; depth++)
            {
                if (depth > 0)
                {
                    result.Append(" <- ");
                }
                result.Append(current.GetType().Name).Append(": ").Append(current.Message);
                current = current.InnerException;
            }
            return result.ToString();
        }

        private static void Write(string level, string message)
        {
            if (!IsEnabled)
            {
                return;
            }

            try
            {
                string line = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                    DateTime.Now, level, message, Environment.NewLine);

                lock (WriteLock)
                {
                    File.AppendAllText(LogFilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never disturb the work in progress.
            }
        }
    }
}
