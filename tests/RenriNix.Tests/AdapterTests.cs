/*
 * Tests the RenriNix adapter both by running RenriNix.exe through AdapterRig and by calling its
 * StatusFile, TestRequestFile, OpenRequestRegistry and PatientDrop classes in process. xUnit makes
 * a new instance, and so a new rig, for each test and disposes it afterwards, which clears the
 * open request and the exchange folders. Tests of the /return and /await halves first write an
 * open request into the registry so the run has one to match; parallel runs are off because all
 * tests share the adapter's folder under common application data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenriNix.Tests
{
    public class AdapterTests : IDisposable
    {
        readonly AdapterRig _rig = new AdapterRig();

        public void Dispose() => _rig.Dispose();

        [Fact]
        public void LauncherRefusesMissingInvalidAndFinishedRequests()
        {
            // Exit code 10 covers both a folder that does not exist and one without request.json;
            // only the second can receive a "failed" status.
            Assert.Equal(10, AdapterRig.Run("RenriNix.exe", "\"" + Path.Combine(Path.GetTempPath(), "no-such-exchange-folder") + "\""));

            string empty = _rig.NewExchangeFolder(null);
            Assert.Equal(10, AdapterRig.Run("RenriNix.exe", "\"" + empty + "\""));
            Assert.Equal("failed", AdapterRig.State(empty));

            // A string version and the source system "NOAH" each add a problem, and both appear in
            // one message with exit code 11.
            string invalid = _rig.NewExchangeFolder(AdapterRig.Request("REQ-bad", "P.1").Replace("\"version\":1", "\"version\":\"1\"").Replace("clinic-a", "NOAH"));
            Assert.Equal(11, AdapterRig.Run("RenriNix.exe", "\"" + invalid + "\""));
            string message = (string)AdapterRig.Json(Path.Combine(invalid, "status.json"))["message"];
            Assert.Equal("failed", AdapterRig.State(invalid));
            Assert.Contains("version must be 1", message);
            Assert.Contains("reserved", message);

            string finished = _rig.NewExchangeFolder(AdapterRig.Request("REQ-done", "P.1"));
            StatusFile.Write(finished, "REQ-done", RequestState.Completed, "");
            // A request already completed gives exit code 16, and its status stays completed.
            Assert.Equal(16, AdapterRig.Run("RenriNix.exe", "\"" + finished + "\""));
            Assert.Equal("completed", AdapterRig.State(finished));
        }

        [Fact]
        public void AFinalStatusIsNeverOverwrittenButAnotherRequestMayReplaceIt()
        {
            string folder = _rig.NewExchangeFolder(null);
            Assert.True(StatusFile.Write(folder, "REQ-1", RequestState.Cancelled, "Cancelled by the operator."));
            // A final state refuses a later write for the same request, and Write reports this by
            // returning false; the file is replaced only for a different request id.
            Assert.False(StatusFile.Write(folder, "REQ-1", RequestState.InProgress, ""));
            Assert.Equal("cancelled", StatusFile.ReadState(folder, "REQ-1"));
            Assert.True(StatusFile.Write(folder, "REQ-2", RequestState.Received, ""));
            Assert.Equal("received", StatusFile.ReadState(folder, "REQ-2"));
        }

        [Fact]
        public void RequestValidationCollectsEveryProblem()
        {
            var problems = new List<string>();
            string requestId;
            var good = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                AdapterRig.Request("REQ-7", "P.7").Replace("\"source_system\"", "\"requested_tests\":[\"speech\",\"speech\"],\"source_system\""));
            var request = TestRequestFile.Parse(good, problems, out requestId);
            Assert.Empty(problems);
            Assert.Equal("REQ-7", requestId);

            var patient = (Dictionary<string, object>)good["patient"];
            // Five faults: a birth date tomorrow, gender X, a newline in the first name,
            // requested_tests as a string rather than a list, and a space in request_id. The
            // problems list is not cleared, so the count of five holds only because the first
            // parse added nothing.
            patient["date_of_birth"] = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            patient["gender"] = "X";
            patient["first_name"] = "Two\nLines";
            good["requested_tests"] = "speech";
            good["request_id"] = "has space";
            TestRequestFile.Parse(good, problems, out requestId);
            Assert.Equal(5, problems.Count);
        }

        [Fact]
        public void ReturnRefusesAParcelForAnotherRequest()
        {
            string folder = OpenRequestInProgress("REQ-open");
            string parcel = Parcel("REQ-other", "return");

            // The answer is filed under the parcel's request id, the open request's status is
            // untouched, and the parcel is removed even though it was refused.
            Assert.Equal(1, AdapterRig.Run("RenriNix.exe", "/return \"" + parcel + "\""));

            var answer = AdapterRig.Json(Path.Combine(AdapterRig.AdapterFolder, "ReturnAnswers", "REQ-other.answer.json"));
            Assert.Equal("failed", answer["outcome"]);
            Assert.Equal("These tests do not belong to the open request; nothing was sent.", answer["message"]);
            Assert.Equal("in_progress", AdapterRig.State(folder));
            Assert.False(File.Exists(parcel));
        }

        [Fact]
        public void ReturnWithoutAPdfRuntimeKeepsTheRequestOpenForAnotherTry()
        {
            string folder = OpenRequestInProgress("REQ-noruntime");
            string parcel = Parcel("REQ-noruntime", "return",
                "{\"curves\":[{\"side\":1,\"points\":[{\"frequency_hz\":1000,\"level_db_hl\":20}]}]}");
            string noRuntime = _rig.NewExchangeFolder(null);

            // An empty folder as the runtime folder makes WebView2 unavailable; the request stays
            // in progress and registered, with a status message about the failed attempt, and no
            // result.json is written.
            Assert.Equal(1, AdapterRig.Run("RenriNix.exe", "/return \"" + parcel + "\"", noRuntime));

            var answer = AdapterRig.Json(Path.Combine(AdapterRig.AdapterFolder, "ReturnAnswers", "REQ-noruntime.answer.json"));
            Assert.Equal("failed", answer["outcome"]);
            Assert.Contains("WebView2 Runtime is not installed", (string)answer["message"]);
            var status = AdapterRig.Json(Path.Combine(folder, "status.json"));
            Assert.Equal("in_progress", status["state"]);
            Assert.StartsWith("The last attempt to return the results failed:", (string)status["message"]);
            Assert.Equal("REQ-noruntime", OpenRequestRegistry.Read().RequestId);
            Assert.False(File.Exists(Path.Combine(folder, "result.json")));
        }

        [Fact]
        public void AWaitWhoseCallerIsGoneWithdrawsTheHandOff()
        {
            string gone = _rig.NewExchangeFolder(null);
            // Deleting the exchange folder leaves the open request with no caller.
            Directory.Delete(gone);
            Directory.CreateDirectory(AdapterPaths.FiledDocumentsOutbox);
            string drop = Path.Combine(AdapterPaths.FiledDocumentsOutbox, "testrequest-REQ-gone-1.geodrop");
            File.WriteAllText(drop, "");
            OpenRequestRegistry.Write(new OpenRequest
            {
                RequestId = "REQ-gone", ExchangeFolder = gone, SourceSystem = "clinic-a", RecordId = "ABCDEF0123456789ABCDEF0123456789",
                OpenedUtc = DateTime.UtcNow, State = "received", PatientDropFileName = Path.GetFileName(drop), PatientIndex = "P.9"
            });
            // A copy with no BelvaDex beside it or running: nobody can sign in.
            string alone = Path.Combine(_rig.NewExchangeFolder(null), "RenriNix.exe");
            File.Copy(Path.Combine(AdapterRig.Bin, "RenriNix.exe"), alone);

            // Exit code 1, with the patient drop removed and the registry emptied.
            Assert.Equal(1, AdapterRig.Run(alone, "/await REQ-gone"));
            Assert.False(File.Exists(drop));
            Assert.Null(OpenRequestRegistry.Read());
        }

        [Fact]
        public void ADropStaysRefusedWhileItsReasonFileIsHeld()
        {
            string refused = Path.Combine(AdapterPaths.FiledDocumentsOutbox, "CouldNotImport", "testrequest-REQ-held-1.geodrop");
            Directory.CreateDirectory(Path.GetDirectoryName(refused));
            File.WriteAllText(refused, "");
            // FileShare.None keeps anyone else from opening the reason file, yet WasRefused still
            // counts the drop as refused and gives its opening message.
            using (new FileStream(refused + ".reason.txt", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Assert.True(PatientDrop.WasRefused(Path.Combine(AdapterPaths.FiledDocumentsOutbox, Path.GetFileName(refused)), out string message));
                Assert.StartsWith("BelvaDex refused the patient.", message);
            }
            AdapterRig.DeleteIfThere(refused + ".reason.txt");
        }

        /// <summary>
        /// Puts a request in the state a /return run expects: request.json written, status
        /// in_progress, and a registry entry with the same id and folder.
        /// </summary>
        string OpenRequestInProgress(string requestId)
        {
            string folder = _rig.NewExchangeFolder(AdapterRig.Request(requestId, "P.9"));
            StatusFile.Write(folder, requestId, RequestState.InProgress, "");
            Directory.CreateDirectory(AdapterRig.AdapterFolder);
            OpenRequestRegistry.Write(new OpenRequest
            {
                RequestId = requestId, ExchangeFolder = folder, SourceSystem = "clinic-a", RecordId = "ABCDEF0123456789ABCDEF0123456789",
                OpenedUtc = DateTime.UtcNow, State = "in_progress", PatientIndex = "P.9", TestsToReturn = "this_visit"
            });
            return folder;
        }

        /// <summary>A return parcel as BelvaDex writes it: a protected zip of manifest.ini and the test's data.</summary>
        static string Parcel(string requestId, string outcome, string pureToneJson = null)
        {
            // NoteCount is 1 only when pure-tone data is given, and then a [Note1] section naming
            // pt.json follows.
            var manifest = new StringBuilder("[Return]\nRequestId=" + requestId + "\nRecordId=abcdef0123456789abcdef0123456789\n"
                + "ExternalKey=Clinic-A:P.9\nOutcome=" + outcome + "\nMosVersion=9.1\nNoteCount=" + (pureToneJson == null ? 0 : 1) + "\n");
            if (pureToneJson != null)
                manifest.Append("[Note1]\nNoteId=N1\nEditor=BelvaDexAudiometryPT\nCaption=Pure tone\nCreatedUtc=2026-12-01T10:00:00Z\nDataFile=pt.json\n");
            var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and the
            // dispose must come first because it writes the zip's directory.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // pt.json is always packed, empty when there is no data, and written as UTF-8
                // without a byte-order mark.
                foreach (var entry in new Dictionary<string, string> { { "manifest.ini", manifest.ToString() }, { "pt.json", pureToneJson ?? "" } })
                    using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open(), new UTF8Encoding(false)))
                        writer.Write(entry.Value);
            }
            string folder = Path.Combine(AdapterRig.AdapterFolder, "ReturnParcels");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, requestId + "-" + Guid.NewGuid().ToString("N") + ".parcel");
            // LocalMachine scope lets another process on this machine, such as the RenriNix.exe
            // the test runs, unprotect the bytes.
            File.WriteAllBytes(path, ProtectedData.Protect(zip.ToArray(), null, DataProtectionScope.LocalMachine));
            return path;
        }
    }
}
