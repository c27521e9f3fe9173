using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace RenriNix.Tests
{
    /// <summary>
    /// Runs the programs as they are run: RenriNix.exe, and the BelvaDex stand-in, under mono,
    /// from the test's own folder, with the stand-in WebView2 runtime there too.
    /// </summary>
    public sealed class AdapterRig : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string AppsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaDex", "Apps");
        public static readonly string AdapterFolder = Path.Combine(AppsFolder, "RenriNix");
        public static readonly string PortFile = Path.Combine(AppsFolder, "BelvaDex", "HostApi.live.port");
        readonly List<string> _folders = new List<string>();
        Process _belvaDex;

        /// <summary>What the BelvaDex stand-in printed.</summary>
        public readonly List<string> BelvaDexOutput = new List<string>();

        public AdapterRig()
        {
            DeleteIfThere(Path.Combine(AdapterFolder, "OpenRequest.json"));
        }

        public static void DeleteIfThere(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>Starts the BelvaDex stand-in and waits until it answers.</summary>
        public void StartBelvaDex()
        {
            DeleteIfThere(PortFile);
            _belvaDex = Start("BelvaDex.exe", "");
            // Lines are added under a lock because output events arrive on another thread.
            _belvaDex.OutputDataReceived += (s, e) => { lock (BelvaDexOutput) if (e.Data != null) BelvaDexOutput.Add(e.Data); };
            var until = DateTime.UtcNow.AddSeconds(20);
            while (!File.Exists(PortFile) && DateTime.UtcNow < until) Thread.Sleep(100);
            Assert(File.Exists(PortFile), "the BelvaDex stand-in did not start");
        }

        public static Process Start(string exe, string arguments, string runtimeFolder = null)
        {
            // The program path goes to mono as one quoted argument; arguments pass on as given, so
            // callers quote their own paths.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Bin
            };
            start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = runtimeFolder ?? Bin;
            // No display: the module's message boxes go to its log instead of waiting for a click.
            start.EnvironmentVariables.Remove("DISPLAY");
            var process = Process.Start(start);
            // Redirected output must be drained or a full pipe can stall the child; this starts
            // reading through background events.
            process.BeginOutputReadLine();
            return process;
        }

        public static int Run(string exe, string arguments, string runtimeFolder = null)
        {
            using (var process = Start(exe, arguments, runtimeFolder))
            {
                // Waits up to three minutes and throws, rather than returning, when the program
                // has not ended.
                Assert(process.WaitForExit(180000), exe + " " + arguments + " did not end");
                return process.ExitCode;
            }
        }

        public string NewExchangeFolder(string requestJson)
        {
            string folder = Path.Combine(Path.GetTempPath(), "exchange-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            _folders.Add(folder);
            // With null no request.json is written, for tests of an empty or missing request.
            if (requestJson != null) File.WriteAllText(Path.Combine(folder, "request.json"), requestJson);
            return folder;
        }

        /// <summary>
        /// Values are pasted into the JSON unescaped, so they must not hold quotes or backslashes.
        /// </summary>
        public static string Request(string requestId, string patientIndex, string dateOfBirth = "1984-05-02") =>
            "{\"schema\":\"cyvovia-test-request\",\"version\":1,\"request_id\":\"" + requestId + "\",\"source_system\":\"clinic-a\","
            + "\"patient\":{\"patient_index\":\"" + patientIndex + "\",\"first_name\":\"Thandi\",\"last_name\":\"Mokoena\","
            + "\"date_of_birth\":\"" + dateOfBirth + "\",\"gender\":\"F\"}}";

        public static Dictionary<string, object> Json(string path) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));

        public static string State(string exchangeFolder) =>
            File.Exists(Path.Combine(exchangeFolder, "status.json")) ? (string)Json(Path.Combine(exchangeFolder, "status.json"))["state"] : null;

        /// <summary>
        /// Polls every 200 ms for up to 60 seconds and returns the last state seen, matched or not,
        /// so the caller must check it.
        /// </summary>
        public static string WaitForState(string exchangeFolder, params string[] states)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            string state;
            while (Array.IndexOf(states, state = State(exchangeFolder)) < 0 && DateTime.UtcNow < until) Thread.Sleep(200);
            return state;
        }

        /// <summary>
        /// Throws InvalidOperationException rather than an xUnit assertion, so the test fails as an
        /// error.
        /// </summary>
        static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        public void Dispose()
        {
            // The /await half ends by itself once its request is no longer the open one.
            DeleteIfThere(Path.Combine(AdapterFolder, "OpenRequest.json"));
            if (_belvaDex != null)
            {
                if (!_belvaDex.HasExited) _belvaDex.Kill();
                _belvaDex.WaitForExit();
                _belvaDex.Dispose();
                DeleteIfThere(PortFile);
            }
            // Deletion failures are ignored, so a folder still held by a program does not fail the
            // test.
            foreach (var folder in _folders)
                try { Directory.Delete(folder, true); } catch (Exception) { }
            // The pause follows the removal of the open request, leaving time for a running /await
            // half to end before the next test.
            Thread.Sleep(2500);
        }
    }
}
