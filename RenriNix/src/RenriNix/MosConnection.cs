using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace RenriNix
{
    /// <summary>
    /// Talks to BelvaDex's local API: a small HTTP listener on 127.0.0.1 whose
    /// port BelvaDex writes to a port file.
    /// </summary>
    internal sealed class MosConnection
    {
        /// <summary>
        /// Bounds the wait in EnsureRunning after a start, checked once a second, so at most about
        /// 90 health checks are made.
        /// </summary>
        private const int MosStartTimeoutSeconds = 90;

        /// <summary>
        /// Remembered from the last successful DiscoverPort; a later failed read leaves the old
        /// value in place, and WaitForRecord and OpenRecord use it without reading the file again.
        /// </summary>
        private int _port;

        /// <summary>
        /// Where BelvaDex writes the port it listens on, inside its own data folder.
        /// </summary>
        private static string PortFilePath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(root, "BelvaDex", "Apps", "BelvaDex", "HostApi.live.port");
            }
        }

        /// <summary>
        /// Reads the port from the port file each time; 0 when there is no usable port.
        /// </summary>
        public int DiscoverPort()
        {
            try
            {
                if (!File.Exists(PortFilePath))
                {
                    return 0;
                }

                string text = File.ReadAllText(PortFilePath).Trim();
                int port;
                // Anything that does not parse as a whole number in 1 to 65535, including an empty
                // file, counts as no port rather than an error.
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port)
                    || port <= 0 || port > 65535)
                {
                    return 0;
                }

                // Stored only after validation, so _port is never outside 1 to 65535 once set.
                _port = port;
                return port;
            }
            catch (Exception ex)
            {
                // Any read failure, such as the file being locked mid-write, gives 0 so callers
                // simply treat BelvaDex as not answering.
                TestRequestLog.Error("MosConnection: could not read the BelvaDex port file", ex);
                return 0;
            }
        }

        /// <summary>
        /// True if BelvaDex's health endpoint answers.
        /// </summary>
        public bool IsAnswering()
        {
            int port = DiscoverPort();
            if (port == 0)
            {
                return false;
            }

            string body;
            // A reachable listener with any status other than 200 counts as not answering, since
            // TryGet returns false for it.
            if (!TryGet(port, "/api/v1/health", out body) || body == null)
            {
                return false;
            }

            // A plain substring test on the raw body, so any "ok" string anywhere in the answer
            // passes.
            return body.Contains("\"ok\"");
        }

        /// <summary>
        /// True if a BelvaDex process is running at all, signed in or not.
        /// </summary>
        public static bool IsProcessPresent()
        {
            try
            {
                Process[] running = Process.GetProcessesByName("BelvaDex");
                foreach (Process process in running)
                {
                    process.Dispose();
                }
                return running.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Make sure BelvaDex is running and wait for its API to answer. If it is not
        /// running at all it is started; this returns when BelvaDex answers, or after
        /// 90 seconds with a description of the problem.
        /// </summary>
        public bool EnsureRunning(out string problem)
        {
            problem = null;

            // A BelvaDex that already answers is used as it is and is never started a second time.
            if (IsAnswering())
            {
                return true;
            }

            bool wasRunning = IsProcessPresent();

            // When the process exists but does not answer yet, it is not started again; the loop
            // below only waits for it.
            if (!wasRunning)
            {
                string mos = FindMosExecutable();
                if (mos == null)
                {
                    problem = "BelvaDex is not running and could not be found on this PC.";
                    TestRequestLog.Error("MosConnection: BelvaDex is not running and its location is unknown.");
                    return false;
                }

                try
                {
                    TestRequestLog.Info("MosConnection: starting BelvaDex from " + mos);
                    // Shell execution with the executable's own folder as working directory, so
                    // BelvaDex starts from its install folder rather than this program's.
                    Process.Start(new ProcessStartInfo(mos)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(mos)
                    });
                }
                catch (Exception ex)
                {
                    problem = "BelvaDex could not be started: " + ex.Message;
                    TestRequestLog.Error("MosConnection: starting BelvaDex failed", ex);
                    return false;
                }
            }

            DateTime deadline = DateTime.UtcNow.AddSeconds(MosStartTimeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                // Sleeps before the first check, so a freshly started BelvaDex gets a second before
                // it is asked.
                Thread.Sleep(1000);
                if (IsAnswering())
                {
                    return true;
                }
            }

            // A process that is still present after the wait is read as sitting at its sign-in
            // screen; one that has gone as a failed load.
            problem = IsProcessPresent()
                ? "BelvaDex is open and waiting for someone to sign in."
                : "BelvaDex was started but did not finish loading.";
            TestRequestLog.Info("MosConnection: BelvaDex not answering after " + MosStartTimeoutSeconds
                + " s (process present: " + IsProcessPresent() + ").");
            return false;
        }

        /// <summary>
        /// Where BelvaDex itself is installed. Found in this order:
        /// 1. The executable of a running BelvaDex process.
        /// 2. BelvaDex.exe in this program's folder or up to five folders above it.
        /// 3. The two known install folders.
        /// </summary>
        public static string FindMosExecutable()
        {
            try
            {
                // Every Process is disposed in the finally, whether or not its path could be read
                // and also after the one whose path is returned.
                Process[] running = Process.GetProcessesByName("BelvaDex");
                try
                {
                    foreach (Process candidate in running)
                    {
                        try
                        {
                            string path = candidate.MainModule.FileName;
                            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                            {
                                return path;
                            }
                        }
                        catch
                        {
                            // Reading the path can be refused for a process owned by
                            // another user. Fall through to the folder search.
                        }
                    }
                }
                finally
                {
                    foreach (Process candidate in running)
                    {
                        candidate.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("MosConnection: could not inspect running BelvaDex processes", ex);
            }

            try
            {
                string folder = Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Checks this program's folder and then up to five parents: six folders in all,
                // stopping early at the drive root.
                for (int up = 0; up < 6 && !string.IsNullOrEmpty(folder); up++)
                {
                    string candidate = Path.Combine(folder, "BelvaDex.exe");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }

                    folder = Path.GetDirectoryName(folder);
                }
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("MosConnection: could not search above this program's folder", ex);
            }

            string[] known = new string[]
            {
                @"C:\Program Files (x86)\BelvaDex MOS\Drasatia\BelvaDex.exe",
                @"C:\Program Files\BelvaDex MOS\Drasatia\BelvaDex.exe"
            };
            foreach (string path in known)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        /// <summary>
        /// Poll BelvaDex's listener until it reports that the record exists, or until
        /// the timeout passes.
        /// </summary>
        public bool WaitForRecord(string recordId, int timeoutSeconds)
        {
            // Uses the remembered port if there is one, so a rewritten port file is not seen here.
            int port = _port > 0 ? _port : DiscoverPort();
            if (port == 0)
            {
                return false;
            }

            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            int checks = 0;
            while (DateTime.UtcNow < deadline)
            {
                checks++;
                string body;
                if (TryGet(port, "/api/v1/external/record?id=" + Uri.EscapeDataString(recordId), out body)
                    && body != null
                    && body.Replace(" ", string.Empty).IndexOf("\"exists\":true", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TestRequestLog.Info("MosConnection: BelvaDex holds record " + recordId + " (" + checks + " check(s)).");
                    return true;
                }

                // Polls four times a second; each request may itself take up to its own 3-second
                // timeout.
                Thread.Sleep(250);
            }

            TestRequestLog.Error("MosConnection: BelvaDex did not create record " + recordId + " within "
                + timeoutSeconds + " s (" + checks + " checks).");
            return false;
        }

        /// <summary>
        /// Ask BelvaDex to open one record. Tries the listener's open route first and
        /// falls back to asking the shell to open the record's gato: link.
        /// </summary>
        public bool OpenRecord(string recordId)
        {
            int port = _port > 0 ? _port : DiscoverPort();
            string body;
            // Any 200 answer counts as opened; the body is not inspected.
            bool fromListener = port > 0 && TryGet(port, "/api/v1/external/open?id=" + Uri.EscapeDataString(recordId), out body);
            if (!fromListener)
            {
                try
                {
                    string uri = "gato:" + recordId;
                    // Reached when there is no port or the open route failed; success here only
                    // means the shell accepted the link, not that the record opened.
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    TestRequestLog.Info("MosConnection: asked BelvaDex to open record " + recordId + " via gato:.");
                    return true;
                }
                catch (Exception ex)
                {
                    TestRequestLog.Error("MosConnection: could not ask BelvaDex to open record " + recordId, ex);
                    return false;
                }
            }

            TestRequestLog.Info("MosConnection: asked BelvaDex to open record " + recordId + ".");
            return true;
        }

        /// <summary>
        /// GETs a path on BelvaDex's listener and reads the whole answer. Returns false on
        /// any failure and on any status other than 200.
        /// </summary>
        private static bool TryGet(int port, string path, out string body)
        {
            body = null;
            try
            {
                // Always the loopback address, so only a listener on this PC is asked.
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + path);
                // Three-second limits keep each poll short so the callers' deadlines stay close to
                // what they ask for.
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.Method = "GET";

                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return false;
                    }

                    // The body is read with the StreamReader's default encoding detection, not the
                    // response's declared charset.
                    using (var reader = new StreamReader(stream))
                    {
                        body = reader.ReadToEnd();
                    }

                    // The body is still returned for a non-200 answer that did not throw, but the
                    // caller is told it failed.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                // A connection refused, a timeout or an error status. Let the caller
                // ask again rather than fail now.
                return false;
            }
            catch (Exception ex)
            {
                // Only unexpected failures are logged; routine WebExceptions during polling stay
                // quiet so logs are not flooded.
                TestRequestLog.Error("MosConnection: request to BelvaDex failed (" + path + ")", ex);
                return false;
            }
        }
    }
}
