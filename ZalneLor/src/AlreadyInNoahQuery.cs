using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalneLor
{
    /// <summary>
    /// Reports which notes NOAH already holds for a BelvaDex record, so BelvaDex can tell which
    /// requested tests are already there.
    ///
    /// Only the patient NOAH has open may be answered about; for any other patient, or when NOAH
    /// cannot be asked, "unknown" is the answer and every test is offered.
    /// </summary>
    static class AlreadyInNoahQuery
    {
        public static int Run(string queryPath)
        {
            // No result file is written here, because there is no query path to put it beside.
            if (string.IsNullOrWhiteSpace(queryPath) || !File.Exists(queryPath))
            {
                AppLog.Error("AlreadyInNoahQuery: no query file at '" + queryPath + "'.");
                return 1;
            }
            // An answer such as q.ini gives q.result.json in the same folder, which is where
            // BelvaDex looks for it.
            string resultPath = Path.ChangeExtension(queryPath, ".result.json");

            string recordId;
            ReadQuery(queryPath, out recordId);
            if (string.IsNullOrWhiteSpace(recordId))
            {
                AppLog.Error("AlreadyInNoahQuery: the query named no BelvaDex record.");
                // A query with no record id is an error (1). NOAH being closed or unreachable
                // returns 0 with known=false.
                WriteAnswer(resultPath, false, null, "The query named no record.");
                return 1;
            }

            if (!NoahUserInterface.IsNoahRunning())
            {
                AppLog.Info("AlreadyInNoahQuery: NOAH is not open, so what it already holds is unknown. Every test will be offered.");
                return WriteAnswer(resultPath, false, null, "NOAH is not open.") ? 0 : 1;
            }

            try
            {
                using (NoahSession noah = new NoahSession())
                {
                    string stage;
                    if (!noah.Connect(out stage))
                    {
                        AppLog.Info("AlreadyInNoahQuery: could not ask NOAH (" + stage + "). Every test will be offered.");
                        return WriteAnswer(resultPath, false, null, stage) ? 0 : 1;
                    }
                    try
                    {
                        NoahPatient current = noah.GetCurrentPatient();
                        // Only the patient NOAH has open, and only when it is the patient behind the
                        // record being asked about, can be answered for.
                        if (current == null || !PatientSync.RecordMatchesPatient(recordId, current.Guid))
                        {
                            AppLog.Info("AlreadyInNoahQuery: NOAH has a different patient open, so what it holds" +
                                        " for this record cannot be read. Every test will be offered rather than" +
                                        " risk hiding one.");
                            return WriteAnswer(resultPath, false, null, "NOAH has a different patient open.") ? 0 : 1;
                        }

                        HashSet<string> noteIds = noah.GetNoteIdsAlreadyInNoah();
                        // Notes that could not be read are not "nothing in NOAH", so the answer is
                        // unknown rather than an empty list.
                        if (noteIds == null)
                        {
                            AppLog.Info("AlreadyInNoahQuery: what NOAH holds could not be read, so it is" +
                                        " answered as unknown and nothing is sent by itself.");
                            return WriteAnswer(resultPath, false, null, "What NOAH holds could not be read.") ? 0 : 1;
                        }
                        // known=true with an empty set is a real answer: NOAH holds no notes for
                        // this patient.
                        return WriteAnswer(resultPath, true, noteIds, null) ? 0 : 1;
                    }
                    finally
                    {
                        noah.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("AlreadyInNoahQuery: failed", ex);
                WriteAnswer(resultPath, false, null, ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Parsing matches TryTakeEditQuery, and the last RecordId wins. The query file is not
        /// deleted here.
        /// </summary>
        static void ReadQuery(string queryPath, out string recordId)
        {
            recordId = string.Empty;
            foreach (string raw in File.ReadAllLines(queryPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '[')
                {
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim();
                if (key.Equals("RecordId", StringComparison.OrdinalIgnoreCase))
                {
                    recordId = line.Substring(eq + 1).Trim();
                }
            }
        }

        // Writes the answer through a temporary file; known=false is written with no note ids.
        // Returns false when no answer file could be written.
        static bool WriteAnswer(string resultPath, bool known, IEnumerable<string> noteIds, string reason)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("{\"schema\":\"belvadex-noah-alreadysent/1\"");
                // known is always written, and noteIds is always present, even when empty, so
                // readers get a fixed shape.
                sb.Append(",\"known\":").Append(known ? "true" : "false");
                if (!string.IsNullOrEmpty(reason))
                {
                    sb.Append(",\"reason\":\"").Append(Escape(reason)).Append('"');
                }
                sb.Append(",\"noteIds\":[");
                if (noteIds != null)
                {
                    bool first = true;
                    foreach (string id in noteIds)
                    {
                        // Blank ids are dropped. first only changes when an id is written, so no
                        // leading comma is left behind.
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            continue;
                        }
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        sb.Append('"').Append(Escape(id)).Append('"');
                        first = false;
                    }
                }
                sb.Append("]}");
                // Writing to .tmp and then moving it means a reader sees either the old answer or
                // the whole new one, never a half-written file.
                string tmp = resultPath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(resultPath))
                {
                    File.Delete(resultPath);
                }
                // File.Move on this framework will not overwrite, so the old result is deleted
                // first. Between the two steps, no result file exists.
                File.Move(tmp, resultPath);
                AppLog.Info(string.Format(CultureInfo.InvariantCulture, "AlreadyInNoahQuery: answered - known={0}.", known));
                return true;
            }
            catch (Exception ex)
            {
                // A failed write is logged and returned, so the caller's return code reflects it.
                AppLog.Error("AlreadyInNoahQuery: the answer could not be written", ex);
                return false;
            }
        }

        static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Only backslash and quote are escaped, and CR and LF become spaces. Other control
            // characters are written as they are.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
