using System;
using System.IO;
using System.Text;
using System.Threading;

namespace RenriNix
{
    /// <summary>
    /// Files other programs read are never half-written: every one of them is
    /// written to a staging file first and put into its final name with a
    /// single move.
    /// </summary>
    internal static class AtomicFile
    {
        /// <summary>Write UTF-8 text without a byte-order mark.</summary>
        public static void WriteAllText(string path, string text, bool createFolder = true)
        {
            // No byte-order mark, so readers that do not expect one see the JSON starting at its
            // first brace.
            UTF8Encoding utf8 = new UTF8Encoding(false);
            WriteAllBytes(path, utf8.GetBytes(text), createFolder);
        }

        public static void WriteAllBytes(string path, byte[] bytes, bool createFolder = true)
        {
            string folder = Path.GetDirectoryName(path);
            if (createFolder && !string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // The staging file sits beside the target so that the move stays on one volume. A
            // stale .tmp from an earlier crash is overwritten by FileMode.Create.
            string staging = path + ".tmp";
            using (FileStream stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the rename, so a crash cannot leave
                // an empty file under the final name.
                stream.Flush(true);
            }

            MoveIntoPlace(staging, path);
        }

        /// <summary>
        /// Move a finished staging file onto its name, replacing an existing
        /// file if there is one. On an IOException or an access error it
        /// retries for about two seconds before giving up.
        /// </summary>
        public static void MoveIntoPlace(string stagingPath, string finalPath)
        {
            // 20 attempts with 100 ms between them comes to about two seconds, for a reader that
            // briefly holds the target open.
            int attempt = 0;
            while (true)
            {
                try
                {
                    if (File.Exists(finalPath))
                    {
                        // File.Replace swaps in the new content when the target exists; File.Move
                        // would throw on an existing target.
                        File.Replace(stagingPath, finalPath, null);
                    }
                    else
                    {
                        File.Move(stagingPath, finalPath);
                    }

                    return;
                }
                catch (IOException)
                {
                    // After the twentieth failure the last exception is rethrown and the .tmp file
                    // is left in place.
                    if (++attempt >= 20)
                    {
                        throw;
                    }

                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException)
                {
                    if (++attempt >= 20)
                    {
                        throw;
                    }

                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Best effort. A file that is still locked is left for the next pass to retry.</summary>
        public static bool TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                // A file that is already gone also counts as success.
                return true;
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("AtomicFile: could not delete " + Path.GetFileName(path), exception);
                return false;
            }
        }
    }
}
