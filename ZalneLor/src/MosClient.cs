using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace ZalneLor
{
    /// <summary>
    /// Talks to BelvaDex. BelvaDex publishes a local HTTP API; its port is written to a fixed
    /// file when it starts, so we never hard-code it.
    ///
    /// The API is used to check that BelvaDex is up (api/v1/health), to ask whether a record
    /// exists (api/v1/external/record) and to open a record or note (api/v1/external/open).
    /// If the API is unavailable, a record is instead opened through BelvaDex's gato: link.
    /// </summary>
    internal sealed class MosClient
    {
        private readonly Settings _settings;
        private int _cachedPort;

        public MosClient(Settings settings)
        {
            _settings = settings;
        }

        /// <summary>Where BelvaDex writes its live port.</summary>
        private static string PortFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "BelvaDex", "Apps", "BelvaDex", "HostApi.live.port");
            }
        }

        /// <summary>Returns the port BelvaDex is serving, or 0 if it cannot be found.</summary>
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
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
                {
                    return 0;
                }

                // Rejects values outside the TCP port range, so 0 always means "no usable port" to
                // callers.
                if (port <= 0 || port > 65535)
                {
                    return 0;
                }

                // Only a valid port is cached; failures leave any earlier cached port unchanged.
                _cachedPort = port;
                return port;
            }
            catch (Exception ex)
            {
                AppLog.Error("MosClient: could not read the BelvaDex port file", ex);
                return 0;
            }
        }

        /// <summary>True if BelvaDex answers on its API.</summary>
        public bool IsRunning()
        {
            // The port file is read on every check, so a BelvaDex restarted on another port is
            // followed; the later requests use the port cached here.
            int port = DiscoverPort();
            if (port == 0)
            {
                return false;
            }

            string body;
            // The health reply is only searched for the quoted text "ok", not parsed, so any body
            // containing it counts as healthy.
            return TryGet(port, "/api/v1/health", out body) && body != null && body.Contains("\"ok\"");
        }

        /// <summary>
        /// True if the BelvaDex program is running, whether or not its API is answering.
        ///
        /// This is what tells a BelvaDex that is sitting at its log-in screen apart from one
        /// that is gone. Both are `BelvaDex.exe`, and only the second needs starting.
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
        /// Makes sure BelvaDex is running, starting it if it is not.
        ///
        /// A BelvaDex that is waiting for its user to sign in does not answer yet. Starting
        /// BelvaDex while one is already up starts a second copy beside it, so the two must
        /// not be conflated: a running-but-unanswering BelvaDex is left alone and the user is
        /// asked to sign in. Only one with no BelvaDex at all is started.
        /// </summary>
        public bool EnsureRunning(out string problem)
        {
            problem = null;

            if (IsRunning())
            {
                AppLog.Info("MosClient: BelvaDex is already running on port " + _cachedPort + ".");
                return true;
            }

            // Reached only when the API did not answer. Starting another copy here would launch a
            // second BelvaDex beside the one already up, so the user is asked to act instead.
            if (IsProcessPresent())
            {
                problem = "BelvaDex is open but is not answering.\r\n\r\n" +
                          "It may be waiting at the log-in screen, or busy with a record that " +
                          "has not been saved.\r\n\r\n" +
                          "Sign in to BelvaDex (or finish the open record), then click CyvoVia again.";
                AppLog.Info("MosClient: BelvaDex is running but its API did not answer. " +
                            "That is usually the log-in screen, but a busy BelvaDex looks " +
                            "identical from here — this check cannot tell which.");
                return false;
            }

            string exe = FindMosExecutable();
            if (string.IsNullOrEmpty(exe))
            {
                problem = "BelvaDex does not appear to be running, and this computer's copy of it " +
                          "could not be found. Start BelvaDex and try again.";
                AppLog.Error("MosClient: BelvaDex is not running and its location is unknown.");
                return false;
            }

            try
            {
                AppLog.Info("MosClient: starting BelvaDex from " + exe);
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                problem = "BelvaDex could not be started: " + ex.Message;
                AppLog.Error("MosClient: starting BelvaDex failed", ex);
                return false;
            }

            // Polls once a second; the first check comes a full second after the start, and a
            // timeout of 0 or less skips polling entirely and falls to the timeout message.
            DateTime deadline = DateTime.UtcNow.AddSeconds(_settings.MosStartTimeoutSeconds);
            while (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(1000);
                if (IsRunning())
                {
                    AppLog.Info("MosClient: BelvaDex is up on port " + _cachedPort + ".");
                    return true;
                }
            }

            // A process still present after the wait is treated as sitting at sign-in; none
            // present means it exited or never stayed up.
            problem = IsProcessPresent()
                ? "BelvaDex has started and is waiting for you to sign in.\r\n\r\n" +
                  "Sign in, then click CyvoVia again."
                : "BelvaDex was started but did not finish loading within " +
                  _settings.MosStartTimeoutSeconds + " seconds.";
            AppLog.Error("MosClient: timed out waiting for BelvaDex; " +
                         "process present = " + IsProcessPresent());
            return false;
        }

        /// <summary>
        /// Where BelvaDex is installed on this computer, or null.
        ///
        /// The configured path is tried first, then the running process is asked; the
        /// default install locations are only a fallback.
        /// </summary>
        public string FindMosExecutable()
        {
            if (!string.IsNullOrWhiteSpace(_settings.MosExecutablePath) &&
                File.Exists(_settings.MosExecutablePath))
            {
                return _settings.MosExecutablePath;
            }

            try
            {
                // Every Process is disposed in the finally, including those after the one whose
                // path is returned.
                Process[] running = Process.GetProcessesByName("BelvaDex");
                try
                {
                    foreach (Process process in running)
                    {
                        try
                        {
                            string path = process.MainModule.FileName;
                            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                            {
                                return path;
                            }
                        }
                        catch
                        {
                            // Access to another process's module is not always allowed.
                        }
                    }
                }
                finally
                {
                    foreach (Process process in running)
                    {
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("MosClient: could not inspect running BelvaDex processes", ex);
            }

            // Fixed install paths are checked only after the configured path and any running
            // process gave nothing.
            string[] known =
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
        /// Returns the record BelvaDex holds for the patient, choosing among the candidates
        /// in order, or null if none exists before the timeout.
        ///
        /// The first candidate is the record id in its current form; a further candidate is
        /// the same record in the older form. Each is only asked about, never opened, and a
        /// question naming a record that does not exist returns {"exists":false}.
        /// </summary>
        public string WaitForPatientRecord(string[] candidateRecordIds, int timeoutSeconds)
        {
            if (candidateRecordIds == null || candidateRecordIds.Length == 0)
            {
                return null;
            }

            // A non-zero port only means the port file was readable; whether BelvaDex answers is
            // decided per question, with unanswered questions retried until the timeout.
            int port = _cachedPort > 0 ? _cachedPort : DiscoverPort();
            if (port == 0)
            {
                AppLog.Error("MosClient: cannot wait for record " + candidateRecordIds[0] +
                             " - BelvaDex is not answering.");
                return null;
            }

            return ChoosePatientRecord(
                candidateRecordIds,
                recordId =>
                {
                    bool exists;
                    return TryAskWhetherRecordExists(port, recordId, out exists)
                        ? (bool?)exists
                        : null;
                },
                TimeSpan.FromSeconds(Math.Max(0, timeoutSeconds)),
                () => Thread.Sleep(250));
        }

        /// <summary>
        /// The decision WaitForPatientRecord makes, with nothing about it that needs BelvaDex
        /// installed on the host — which is the point of giving it these seams.
        ///
        /// <paramref name="askWhetherRecordExists"/> tells whether one record already exists:
        /// true/false for an answer, null for "the question could not be asked".
        /// </summary>
        internal static string ChoosePatientRecord(
            string[] candidateRecordIds,
            Func<string, bool?> askWhetherRecordExists,
            TimeSpan timeout,
            Action pauseBetweenPasses)
        {
            if (candidateRecordIds == null || candidateRecordIds.Length == 0)
            {
                return null;
            }

            DateTime deadline = DateTime.UtcNow + timeout;
            int attempts = 0;
            int unanswered = 0;

            // At least one full pass always runs, even with a zero timeout, and the deadline is
            // only checked after a pass. With two candidates and a 250 ms pause, each pass costs
            // two requests of up to 3 s each before the next pause.
            while (true)
            {
                attempts++;

                for (int i = 0; i < candidateRecordIds.Length; i++)
                {
                    // A null answer ends this pass at once, so a later candidate is never asked
                    // when an earlier one could not be checked; an older-form record is chosen
                    // only after every earlier form was answered "does not exist".
                    bool? exists = askWhetherRecordExists(candidateRecordIds[i]);
                    if (exists == null)
                    {
                        // Counts passes cut short by an unanswered question, not individual
                        // questions; it only feeds the final log line.
                        unanswered++;
                        break;
                    }

                    // Candidates are tried in order, so when both forms exist the first
                    // (current-form) id wins.
                    if (exists == true)
                    {
                        AppLog.Info(i == 0
                            ? string.Format("MosClient: BelvaDex has record {0} after {1} check(s).",
                                            candidateRecordIds[0], attempts)
                            : string.Format(
                                "MosClient: the patient's record is {0}, made under the form used " +
                                "before 2026-09-26 (not {1}); BelvaDex files them into it, so that is " +
                                "the record to open ({2} check(s)).",
                                candidateRecordIds[i], candidateRecordIds[0], attempts));
                        return candidateRecordIds[i];
                    }
                }

                // A pass that ends at the deadline is not followed by a pause, so no time is spent
                // sleeping after the last check.
                if (DateTime.UtcNow >= deadline)
                {
                    break;
                }

                if (pauseBetweenPasses != null)
                {
                    pauseBetweenPasses();
                }
            }

            AppLog.Error(string.Format(
                "MosClient: BelvaDex had not created record {0}{4} within {1}s ({2} checks, " +
                "{3} question(s) not answered).",
                candidateRecordIds[0],
                (int)timeout.TotalSeconds,
                attempts,
                unanswered,
                candidateRecordIds.Length > 1
                    ? " (nor holds the older-form record " + candidateRecordIds[1] + ")"
                    : string.Empty));
            return null;
        }

        /// <summary>
        /// Asks BelvaDex whether a record already exists, over its external API.
        ///
        /// Returns false when the question could not be asked or the answer was not
        /// recognised; otherwise true, with <paramref name="exists"/> holding the answer.
        /// </summary>
        private bool TryAskWhetherRecordExists(int port, string recordId, out bool exists)
        {
            exists = false;

            string body;
            if (!TryGet(port,
                        "/api/v1/external/record?id=" + Uri.EscapeDataString(recordId),
                        out body) || body == null)
            {
                return false;
            }

            // Spaces are stripped so that both "exists": true and "exists":true match; other
            // whitespace such as tabs or newlines is not removed.
            string normalised = body.Replace(" ", string.Empty);
            if (normalised.IndexOf("\"exists\":true", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                exists = true;
                return true;
            }

            // A body naming neither true nor false is treated as "could not ask", so it causes a
            // retry rather than a "does not exist" answer.
            return normalised.IndexOf("\"exists\":false", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Asks BelvaDex to open a record, and — when <paramref name="testPluginFolder"/>
        /// is given — to start the plugin in that folder as well.
        ///
        /// If BelvaDex refuses or cannot be reached, the record is still opened through the
        /// gato: link.
        /// </summary>
        public bool OpenRecord(string recordId, string testPluginFolder)
        {
            if (string.IsNullOrWhiteSpace(recordId))
            {
                return false;
            }

            int port = _cachedPort > 0 ? _cachedPort : DiscoverPort();
            if (port > 0)
            {
                string path = "/api/v1/external/open?id=" + Uri.EscapeDataString(recordId);
                if (!string.IsNullOrWhiteSpace(testPluginFolder))
                {
                    // The folder is trimmed before escaping, so surrounding spaces never reach
                    // BelvaDex.
                    path += "&test=" + Uri.EscapeDataString(testPluginFolder.Trim());
                }

                string body;
                // Any 200 reply counts as accepted; the body is not inspected.
                if (TryGet(port, path, out body))
                {
                    AppLog.Info("MosClient: asked BelvaDex to open record " + recordId +
                                (string.IsNullOrWhiteSpace(testPluginFolder)
                                    ? "." : " and start " + testPluginFolder + "."));
                    return true;
                }

                AppLog.Error("MosClient: BelvaDex did not accept the open " +
                             "request; falling back to the gato: link.");
            }

            // Reached both when no port is known and when the API refused, so the link is the
            // single fallback path.
            return OpenRecordViaLink(recordId);
        }

        /// <summary>
        /// Asks BelvaDex to open a record and then one of its notes.
        ///
        /// There is no fallback: if BelvaDex cannot be reached or refuses, false is returned.
        /// </summary>
        public bool OpenNote(string recordId, string noteId)
        {
            if (string.IsNullOrWhiteSpace(recordId) || string.IsNullOrWhiteSpace(noteId))
            {
                return false;
            }

            int port = _cachedPort > 0 ? _cachedPort : DiscoverPort();
            if (port == 0)
            {
                AppLog.Error("MosClient: cannot open note " + noteId +
                             " - BelvaDex is not answering.");
                return false;
            }

            string path = "/api/v1/external/open?id=" + Uri.EscapeDataString(recordId) +
                          "&note=" + Uri.EscapeDataString(noteId);
            string body;
            if (TryGet(port, path, out body))
            {
                AppLog.Info("MosClient: asked BelvaDex to open note " + noteId +
                            " on record " + recordId + ".");
                return true;
            }

            AppLog.Error("MosClient: BelvaDex did not accept the request to open note " +
                         noteId + ".");
            return false;
        }

        /// <summary>
        /// Opens a record through BelvaDex's gato: scheme.
        /// </summary>
        public bool OpenRecordViaLink(string recordId)
        {
            if (string.IsNullOrWhiteSpace(recordId))
            {
                return false;
            }

            try
            {
                // The id is appended as is, unescaped; UseShellExecute hands it to whatever
                // handler is registered for gato:.
                Process.Start(new ProcessStartInfo("gato:" + recordId) { UseShellExecute = true });
                AppLog.Info("MosClient: asked BelvaDex to open record " + recordId + " via the gato: link.");
                return true;
            }
            catch (Exception ex)
            {
                AppLog.Error("MosClient: could not ask BelvaDex to open record " + recordId, ex);
                return false;
            }
        }

        private bool TryGet(int port, string path, out string body)
        {
            body = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + path);
                // Three seconds for connecting and three for reading keep each poll bounded, which
                // the wait loops above rely on.
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.Method = "GET";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return false;
                    }
                    // The response is read with StreamReader's default UTF-8 decoding.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        body = reader.ReadToEnd();
                    }
                    // Non-200 replies that do not throw still fill body, but the call reports
                    // failure.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (WebException)
            {
                // Connection refused while BelvaDex is shutting down, or not yet started — expected.
                return false;
            }
            catch (Exception ex)
            {
                AppLog.Error("MosClient: request to BelvaDex failed (" + path + ")", ex);
                return false;
            }
        }
    }
}
