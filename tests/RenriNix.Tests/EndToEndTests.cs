/*
 * Drives one patient through three requests to RenriNix.exe, with the BelvaDex that AdapterRig
 * starts playing the operator. The first request is returned with saved pure-tone, speech and
 * tympanometry results, the second is cancelled and the third is refused. Each step runs an
 * executable to completion and then checks the files it left: status.json and result.json in the
 * exchange folder, and OpenRequest.json and the per-request answer files in the adapter folder.
 * The steps share one AdapterRig and must run in this order, because each request is settled
 * before the next one is filed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace RenriNix.Tests
{
    /// <summary>A request from the launcher to the results, with the BelvaDex stand-in playing the operator.</summary>
    public class EndToEndTests : IDisposable
    {
        /// <summary>
        /// Five folders above the test binaries, then examples/saved-tests; the JSON files passed
        /// to BelvaDex's /return come from here.
        /// </summary>
        static readonly string SavedTests = Path.GetFullPath(Path.Combine(AdapterRig.Bin, "../../../../../examples/saved-tests"));
        readonly AdapterRig _rig = new AdapterRig();

        public void Dispose() => _rig.Dispose();

        [Fact]
        public void RequestIsFiledReturnedCancelledAndAMismatchRefused()
        {
            _rig.StartBelvaDex();
            // A new patient id for each run, "P." plus the first 8 hex digits of a new GUID, so
            // records from earlier runs can't match it.
            string patient = "P." + Guid.NewGuid().ToString("N").Substring(0, 8);

            string first = _rig.NewExchangeFolder(AdapterRig.Request("REQ-e2e-1", patient));
            // The exchange folder is quoted so a path with spaces stays one argument; exit code 0
            // means RenriNix accepted the request.
            Assert.Equal(0, AdapterRig.Run("RenriNix.exe", "\"" + first + "\""));
            Assert.Equal("received", AdapterRig.State(first));
            var open = AdapterRig.Json(Path.Combine(AdapterRig.AdapterFolder, "OpenRequest.json"));
            Assert.Equal("REQ-e2e-1", open["request_id"]);
            Assert.StartsWith("testrequest-REQ-e2e-1-", (string)open["patient_drop_file"]);
            // WaitForState stops at either state, so a refused request ends the wait early instead
            // of timing out; here the state must reach in_progress.
            Assert.Equal("in_progress", AdapterRig.WaitForState(first, "in_progress", "failed"));

            Assert.Equal(0, AdapterRig.Run("BelvaDex.exe", "/return pt=\"" + Path.Combine(SavedTests, "PureTone.json")
                + "\" speech=\"" + Path.Combine(SavedTests, "Speech.json") + "\" tymp=\"" + Path.Combine(SavedTests, "Tympanometry.json") + "\""));

            var status = AdapterRig.Json(Path.Combine(first, "status.json"));
            Assert.Equal("completed", status["state"]);
            // The file list must hold exactly these two names, in this order.
            Assert.Equal(new object[] { "report.pdf", "result.json" }, ((IEnumerable)status["files"]).Cast<object>());
            var result = AdapterRig.Json(Path.Combine(first, "result.json"));
            var tests = ((IEnumerable)result["tests"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "pure_tone", "speech", "tympanometry" }, tests.Select(t => (string)t["type"]).OrderBy(t => t));
            var pureTone = tests.Single(t => (string)t["type"] == "pure_tone");
            // The saved PureTone.json must yield 10 threshold points in total.
            Assert.Equal(10, ((IEnumerable)pureTone["thresholds"]).Cast<object>().Count());
            var speech = tests.Single(t => (string)t["type"] == "speech");
            Assert.Equal(new[] { "left", "right" }, ((IEnumerable)speech["word_recognition"]).Cast<Dictionary<string, object>>().Select(w => (string)w["ear"]).OrderBy(e => e));
            byte[] pdf = File.ReadAllBytes(Path.Combine(first, "report.pdf"));
            using (var sha = SHA256.Create())
                Assert.Equal(string.Concat(sha.ComputeHash(pdf).Select(b => b.ToString("x2"))), result["report_pdf_sha256"]);
            // Reads the PDF bytes as ASCII text to find every "/MediaBox [0 0 width height]"
            // entry; each page width must then lie within 2 points of 595.28.
            var boxes = Regex.Matches(System.Text.Encoding.ASCII.GetString(pdf), @"/MediaBox\s*\[\s*0 0 ([\d.]+) ([\d.]+)\s*\]").Cast<Match>().ToList();
            Assert.NotEmpty(boxes);
            // InvariantCulture parses the dot as the decimal point whatever the machine's culture
            // is.
            Assert.All(boxes, m => Assert.InRange(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 593.28, 597.28));
            // An answer file is also written for each request id under ReturnAnswers, and its
            // outcome follows the final state.
            Assert.Equal("completed", AdapterRig.Json(Path.Combine(AdapterRig.AdapterFolder, "ReturnAnswers", "REQ-e2e-1.answer.json"))["outcome"]);

            string second = _rig.NewExchangeFolder(AdapterRig.Request("REQ-e2e-2", patient));
            Assert.Equal(0, AdapterRig.Run("RenriNix.exe", "\"" + second + "\""));
            Assert.Equal("in_progress", AdapterRig.WaitForState(second, "in_progress", "failed"));
            Assert.Equal(0, AdapterRig.Run("BelvaDex.exe", "/cancel"));
            // No wait is needed here: the state already reads cancelled when /cancel exits.
            Assert.Equal("cancelled", AdapterRig.State(second));
            Assert.Equal("cancelled", AdapterRig.Json(Path.Combine(AdapterRig.AdapterFolder, "ReturnAnswers", "REQ-e2e-2.answer.json"))["outcome"]);

            // Same patient id but a date of birth of 1990-01-01, which must end in a failed state
            // with a patient mismatch message.
            string third = _rig.NewExchangeFolder(AdapterRig.Request("REQ-e2e-3", patient, "1990-01-01"));
            Assert.Equal(0, AdapterRig.Run("RenriNix.exe", "\"" + third + "\""));
            Assert.Equal("failed", AdapterRig.WaitForState(third, "in_progress", "failed"));
            Assert.StartsWith("Patient mismatch", (string)AdapterRig.Json(Path.Combine(third, "status.json"))["message"]);
        }
    }
}
