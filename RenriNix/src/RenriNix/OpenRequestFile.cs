/*
 * Saves and restores the single request the adapter is working on, held in one JSON file at a
 * fixed path. Read maps the file's keys onto OpenRequest's fields and returns null when there is
 * no file. Write stores the same keys, plus a schema and a version, through a staging file and one
 * move, and Clear deletes the file. Any failure while reading is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RenriNix
{
    /// <summary>
    /// The request the adapter is working on, kept in OpenRequest.json:
    ///   request_id        — the request's id.
    ///   exchange_folder   — the folder the request is exchanged through.
    ///   source_system, record_id, opened_utc, state — the live record.
    ///   patient_drop_file, patient_index, drop_withdrawn — the drop the
    ///                       request came in.
    ///   tests_to_return   — what the answer carries; this_visit when the
    ///                       field is absent.
    /// </summary>
    internal sealed class OpenRequest
    {
        public string RequestId;
        public string ExchangeFolder;
        public string SourceSystem;
        public string RecordId;
        /// <summary>
        /// Stays at DateTime.MinValue when opened_utc is missing or cannot be parsed, because Read
        /// ignores the TryParse result.
        /// </summary>
        public DateTime OpenedUtc;
        public string State;
        public string PatientDropFileName;
        public string PatientIndex;
        public bool DropWithdrawn;
        public string TestsToReturn;
    }

    internal static class OpenRequestRegistry
    {
        public static OpenRequest Read()
        {
            try
            {
                // A missing file means no request is open. It is not an error.
                if (!System.IO.File.Exists(AdapterPaths.OpenRequestFile))
                {
                    return null;
                }

                object root = new JavaScriptSerializer().DeserializeObject(System.IO.File.ReadAllText(AdapterPaths.OpenRequestFile));
                // Valid JSON that is not an object, such as an array, is also treated as no open
                // request.
                if (!(root is Dictionary<string, object> values))
                {
                    return null;
                }

                // A time with no zone is taken as UTC, and the result is kept in UTC, matching the
                // "yyyy-MM-ddTHH:mm:ssZ" text that Write produces.
                DateTime.TryParse(Text(values, "opened_utc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime openedUtc);

                // Text calls ToString on any value. The JSON true that Write stores for
                // drop_withdrawn comes back as the Boolean True, whose text "True" the comparison
                // below accepts.
                return new OpenRequest
                {
                    RequestId = Text(values, "request_id"),
                    ExchangeFolder = Text(values, "exchange_folder"),
                    SourceSystem = Text(values, "source_system"),
                    RecordId = Text(values, "record_id"),
                    OpenedUtc = openedUtc,
                    State = Text(values, "state"),
                    PatientDropFileName = Text(values, "patient_drop_file"),
                    PatientIndex = Text(values, "patient_index"),
                    DropWithdrawn = string.Equals(Text(values, "drop_withdrawn"), "True", StringComparison.OrdinalIgnoreCase),
                    TestsToReturn = Text(values, "tests_to_return") ?? "this_visit"
                };
            }
            catch (Exception exception)
            {
                // Rethrown so callers can tell an unreadable file apart from the null that means
                // no open request.
                TestRequestLog.Error("OpenRequestRegistry: OpenRequest.json could not be read", exception);
                throw;
            }
        }

        public static void Write(OpenRequest request)
        {
            // Read does not check schema or version.
            var root = new JsonObject()
                .Add("schema", "belvadex-test-request-open")
                .Add("version", TestRequestFile.ExpectedVersion)
                .Add("request_id", request.RequestId)
                .Add("exchange_folder", request.ExchangeFolder)
                .Add("source_system", request.SourceSystem)
                .Add("record_id", request.RecordId)
                .Add("opened_utc", request.OpenedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                .Add("state", request.State)
                .Add("patient_drop_file", request.PatientDropFileName)
                .Add("patient_index", request.PatientIndex)
                .Add("drop_withdrawn", request.DropWithdrawn)
                .Add("tests_to_return", request.TestsToReturn ?? "this_visit");

            // The staging file and single move mean a reader sees either the old file or the new
            // one, never a partial write.
            AtomicFile.WriteAllText(AdapterPaths.OpenRequestFile, OrderedJsonWriter.Write(root));
            TestRequestLog.Info("OpenRequestRegistry: request " + request.RequestId + " is " + request.State + " on record " + (request.RecordId ?? "(not yet known)") + ".");
        }

        public static void Clear(string requestId)
        {
            // TryDelete also returns true when the file is already gone, so closing twice logs
            // twice. A locked file returns false, stays in place and logs nothing here.
            if (AtomicFile.TryDelete(AdapterPaths.OpenRequestFile))
            {
                TestRequestLog.Info("OpenRequestRegistry: request " + requestId + " is closed.");
            }
        }

        private static string Text(Dictionary<string, object> values, string key)
        {
            // Unlike the request parser's Text, this one does not trim and turns non-string values
            // into their text.
            return values.TryGetValue(key, out object value) && value != null ? value.ToString() : null;
        }
    }
}
