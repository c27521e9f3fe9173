/*
 * Reads and writes the status.json of a request's exchange folder. StateName maps RequestState
 * values to their names in the file. ReadState returns the state on file only when its request_id
 * matches. Write calls ReadState first and declines to write over a final state for the same
 * request. Otherwise it builds the ordered JSON and moves it into place through a staging file,
 * reporting success as a bool instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace RenriNix
{
    /// <summary>
    /// status.json tells the requesting system whether a request was received,
    /// is in progress, completed, cancelled or failed. A final state is never
    /// overwritten.
    /// </summary>
    internal static class StatusFile
    {
        public const string FileName = "status.json";

        public static string StateName(RequestState state)
        {
            switch (state)
            {
                case RequestState.Received:
                    return "received";

                case RequestState.InProgress:
                    return "in_progress";

                case RequestState.Completed:
                    return "completed";

                case RequestState.Cancelled:
                    return "cancelled";

                // Any other value, including one not listed here, is written as "failed".
                default:
                    return "failed";
            }
        }

        /// <summary>
        /// "received" and "in_progress" are the non-final states. Any unknown name also counts as
        /// non-final.
        /// </summary>
        public static bool IsFinal(string stateName)
        {
            return stateName == "completed" || stateName == "cancelled" || stateName == "failed";
        }

        /// <summary>The state currently on file for this request, or null when there is no readable status.json for it.</summary>
        public static string ReadState(string exchangeFolder, string requestId)
        {
            try
            {
                string path = Path.Combine(exchangeFolder, FileName);
                if (!File.Exists(path))
                {
                    return null;
                }

                object root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path));
                if (!(root is Dictionary<string, object> values))
                {
                    return null;
                }

                // A file left by a different request counts as no status, so a new request may
                // overwrite it even if its state is final.
                if (!values.TryGetValue("request_id", out object onFile) || !string.Equals(onFile as string, requestId, StringComparison.Ordinal))
                {
                    return null;
                }

                // A non-string state reads as null, which Write treats as not final.
                return values.TryGetValue("state", out object state) ? state as string : null;
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("StatusFile: the existing status.json could not be read", exception);
                // An unreadable file is treated as absent, so Write goes on to replace it.
                return null;
            }
        }

        public static bool Write(string exchangeFolder, string requestId, RequestState state, string message, IList<string> files = null)
        {
            string onFile = ReadState(exchangeFolder, requestId);
            // With "completed" on file, writing Failed or even Completed again is refused and
            // returns false. Moving from "received" to "in_progress" is allowed.
            if (onFile != null && IsFinal(onFile))
            {
                TestRequestLog.Error("StatusFile: request " + requestId + " is already " + onFile + "; refusing to write " + StateName(state) + " over it.");
                return false;
            }

            try
            {
                // A null id or message is written as an empty string, and null files as [], so
                // every key is always present.
                var root = new JsonObject()
                    .Add("schema", "cyvovia-test-status")
                    .Add("version", TestRequestFile.ExpectedVersion)
                    .Add("request_id", requestId ?? string.Empty)
                    .Add("state", StateName(state))
                    .Add("updated_utc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                    .Add("message", message ?? string.Empty)
                    .Add("files", files ?? new List<string>());

                // The folder is not created: if the exchange folder is gone, the write throws, and
                // the catch below logs it and returns false.
                AtomicFile.WriteAllText(Path.Combine(exchangeFolder, FileName), OrderedJsonWriter.Write(root), false);
                TestRequestLog.Info("StatusFile: request " + (requestId ?? "(unreadable)") + " -> " + StateName(state) + (string.IsNullOrEmpty(message) ? "" : " (" + message + ")"));
                return true;
            }
            catch (Exception exception)
            {
                TestRequestLog.Error("StatusFile: could not write status.json for request " + (requestId ?? "(unreadable)") + " (" + StateName(state) + ")", exception);
                return false;
            }
        }
    }
}
