/*
 * Reads BelvaDex's send.ini, checks that NOAH is open with the matching patient selected, then
 * converts each listed test and stores it as NOAH measurements. Run makes the checks and opens the
 * session. Send walks the notes against the parts NOAH already holds, Convert chooses the
 * converter for each test kind and gathers its byte parts, and TryRead parses the ini. The outcome
 * of every note goes into one report that Program shows when the job ends, and once connected the
 * session is disconnected in a finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalneLor
{
    /// <summary>
    /// BelvaDex's hand-over of one record's tests into NOAH (/send &lt;send.ini&gt;). The file holds
    /// RecordId= and one [NoteN] section per test: NoteId, Kind (a TestKind name), Caption,
    /// CreatedUtc, DataFile (the saved test's JSON) and an optional PreviewFile (JPEG); file names
    /// are taken beside send.ini unless they are full paths. Each test is converted and stored as
    /// NOAH actions whose private data links them to the test; what NOAH already holds completely
    /// is not sent again, and a test held in part gets only its missing parts.
    /// </summary>
    internal static class SendToNoah
    {
        /// <summary>
        /// Passed to ConnectWaitingForOtherCopy as its waiting limit.
        /// </summary>
        private static readonly TimeSpan OtherCopyWait = TimeSpan.FromSeconds(15);

        private sealed class Note
        {
            public string NoteId, Caption, DataFile, PreviewFile;
            public TestKind Kind;
            public DateTime CreatedUtc;
        }

        /// <summary>One test converted: its NOAH parts by data type code, all of one format.</summary>
        private sealed class Converted
        {
            public short Format;
            /// <summary>
            /// Sorted by data type code, so parts are stored, and listed in the link, in ascending
            /// code order.
            /// </summary>
            public readonly SortedDictionary<short, byte[]> Parts = new SortedDictionary<short, byte[]>();
            /// <summary>
            /// Reason carries the converter's refusal or partial-loss text; Caveat is a real-ear
            /// note added to the report after a send.
            /// </summary>
            public string Reason;
            public string Caveat;
        }

        /// <returns>0 when everything that could be converted was stored, else 1.</returns>
        public static int Run(string sendPath)
        {
            string recordId;
            List<Note> notes;
            // A missing or unreadable file, or one without a RecordId, stops here before NOAH is
            // touched.
            if (!TryRead(sendPath, out recordId, out notes) || string.IsNullOrWhiteSpace(recordId))
            {
                AppLog.Error("SendToNoah: no readable hand-over with a record id at '" + sendPath + "'.");
                Program.ShowMessage("BelvaDex's results could not be read, so nothing was sent to NOAH.");
                return 1;
            }
            // This is checked before connecting, so a closed NOAH gets its own message instead of
            // a connection failure.
            if (!NoahUserInterface.IsNoahRunning())
            {
                AppLog.Error("SendToNoah: NOAH is not open; nothing was sent.");
                Program.ShowMessage("NOAH is not open, so the results were not sent. Open NOAH on this patient, then send them again.");
                return 1;
            }

            string refusal;
            NoahSession connection = NoahSession.ConnectWaitingForOtherCopy(OtherCopyWait, out refusal);
            if (connection == null)
            {
                AppLog.Error("SendToNoah: could not connect to NOAH - " + refusal);
                Program.ShowMessage("The results were not sent to NOAH: " + refusal);
                return 1;
            }
            using (NoahSession noah = connection)
            {
                try
                {
                    NoahPatient patient = noah.GetCurrentPatient();
                    // The record id must belong to the patient NOAH has selected; otherwise the
                    // tests would be filed under a different patient, so nothing is sent.
                    if (patient == null || !PatientSync.RecordMatchesPatient(recordId, patient.Guid))
                    {
                        AppLog.Error("SendToNoah: NOAH does not have record " + recordId + "'s patient selected; nothing was sent.");
                        Program.ShowMessage("NOAH does not have this patient selected, so the results were not sent.\r\n\r\n" +
                                            "Select the patient in NOAH, then send the results again.");
                        return 1;
                    }
                    Dictionary<string, NotePartsInNoah> held = noah.GetPartsAlreadyInNoah();
                    // A null answer leaves the held parts unknown; sending anyway could store
                    // actions twice, so the whole hand-over stops.
                    if (held == null)
                    {
                        Program.ShowMessage("NOAH could not say which results it already holds, so nothing was sent. Try again.");
                        return 1;
                    }
                    return Send(noah, notes, held);
                }
                finally
                {
                    // Disconnect runs on every path after connecting, including the early returns,
                    // before the using block disposes the session.
                    noah.Disconnect();
                }
            }
        }

        private static int Send(NoahSession noah, List<Note> notes, Dictionary<string, NotePartsInNoah> held)
        {
            var report = new StringBuilder();
            bool everythingStored = true;
            foreach (Note note in notes)
            {
                NotePartsInNoah inNoah;
                // A note NOAH holds completely is only reported. When TryGetValue fails, inNoah is
                // null, and that later marks the note as a fresh send rather than a top-up.
                if (held.TryGetValue(note.NoteId, out inNoah) && inNoah.IsComplete)
                {
                    report.Append("Already in NOAH: ").Append(note.Caption).Append("\r\n");
                    continue;
                }
                Converted converted = Convert(note);
                // A test that converts to nothing is reported with its reason but does not make
                // the run return 1; only failed writes do.
                if (converted.Parts.Count == 0)
                {
                    report.Append("Not sent: ").Append(note.Caption).Append(" - ").Append(converted.Reason).Append("\r\n");
                    continue;
                }
                // The same link goes on every part of the note and names the note id and all the
                // part codes planned for it, comma-separated.
                byte[] link = Encoding.UTF8.GetBytes("{\"belvadex-noah-link\":1,\"noteId\":\"" + note.NoteId + "\",\"plannedParts\":\""
                    + string.Join(",", converted.Parts.Keys.Select(k => k.ToString(CultureInfo.InvariantCulture))) + "\"}");
                byte[] preview = ReadPreview(note);
                var failures = new List<string>();
                int stored = 0;
                foreach (KeyValuePair<short, byte[]> part in converted.Parts)
                {
                    // Parts NOAH already holds for a partly stored note are skipped, so only the
                    // missing ones are added.
                    if (inNoah != null && inNoah.StoredDataTypes.Contains(part.Key)) continue;
                    NoahWriteResult result = noah.AddMeasurement(part.Value, part.Key, converted.Format, note.Caption, preview, link, note.CreatedUtc);
                    if (result.Success) stored++;
                    else failures.Add(result.Reason);
                }
                // One failed part marks the whole note as not sent in the report, even if its
                // other parts were stored, and makes the run return 1.
                if (failures.Count > 0)
                {
                    everythingStored = false;
                    report.Append("Not sent: ").Append(note.Caption).Append(" - ").Append(string.Join(" ", failures)).Append("\r\n");
                    continue;
                }
                // For example, a note with two planned parts, one of them already held, reads
                // "Sent the missing part(s) of: caption (1 NOAH action(s))".
                report.Append(inNoah != null ? "Sent the missing part(s) of: " : "Sent: ").Append(note.Caption)
                      .Append(" (").Append(stored).Append(" NOAH action(s))");
                if (!string.IsNullOrEmpty(converted.Reason)) report.Append(" - ").Append(converted.Reason);
                if (!string.IsNullOrEmpty(converted.Caveat)) report.Append(" - ").Append(converted.Caveat);
                report.Append("\r\n");
            }
            // The log gets the report on one line, with its line breaks replaced by separators.
            AppLog.Info("SendToNoah: " + report.ToString().Replace("\r\n", " | "));
            Program.ShowMessage(report.ToString());
            return everythingStored ? 0 : 1;
        }

        private static Converted Convert(Note note)
        {
            var converted = new Converted();
            string json;
            try
            {
                json = File.ReadAllText(note.DataFile, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                AppLog.Error("SendToNoah: the saved test " + note.NoteId + " could not be read", ex);
                converted.Reason = "its saved data could not be read.";
                return converted;
            }
            // Pure-tone and speech tests give one audiogram part, tympanometry gives one part per
            // ear, and real ear gives up to one part per side. A test that cannot be sent leaves
            // Parts empty, and Send then reports its Reason.
            switch (note.Kind)
            {
                case TestKind.PureTone:
                case TestKind.Speech:
                    ConversionResult tone = null;
                    SpeechConverter.Conversion speech = null;
                    if (note.Kind == TestKind.PureTone) tone = PureToneConverter.Convert(json, note.Caption);
                    else speech = SpeechConverter.Convert(json, note.Caption);
                    // Exactly one of tone and speech is set, so the converter that ran supplies
                    // both the export and the reason.
                    AudiogramExport export = tone != null ? (tone.CanSend ? tone.Export : null) : (speech.CanSend ? speech.Export : null);
                    converted.Reason = tone != null ? tone.Reason : speech.Reason;
                    converted.Format = Audiogram502.DataFormat;
                    if (export != null) converted.Parts.Add(Audiogram502.DataTypeCode, Audiogram502.Build(export));
                    break;
                case TestKind.Tympanometry:
                    TympanometryConverter.Conversion tympanometry = TympanometryConverter.Convert(json, note.Caption);
                    converted.Reason = tympanometry.Reason;
                    converted.Format = Admittance501.DataFormat;
                    foreach (TympanogramExport ear in tympanometry.Ears)
                        converted.Parts[Admittance501.DataTypeCodeFor(ear.Ear)] = Admittance501.Build(ear);
                    break;
                case TestKind.RealEar:
                    RealEarConverter.RealEarConversion realEar = RealEarConverter.Convert(json);
                    converted.Reason = realEar.Refusal;
                    converted.Caveat = realEar.Caveat;
                    converted.Format = RealEar500.DataFormat;
                    // CanSend gates both sides; a side that is null is not added.
                    if (realEar.CanSend && realEar.Left != null) converted.Parts.Add(RealEar500.LeftDataTypeCode, RealEar500.Build(realEar.Left));
                    if (realEar.CanSend && realEar.Right != null) converted.Parts.Add(RealEar500.RightDataTypeCode, RealEar500.Build(realEar.Right));
                    break;
                default:
                    converted.Reason = "NOAH has no place for this kind of test.";
                    break;
            }
            return converted;
        }

        private static byte[] ReadPreview(Note note)
        {
            try
            {
                // A missing or unreadable preview does not stop the send: the test goes to NOAH
                // without one.
                return string.IsNullOrEmpty(note.PreviewFile) ? null : File.ReadAllBytes(note.PreviewFile);
            }
            catch (Exception ex)
            {
                AppLog.Error("SendToNoah: the preview of " + note.NoteId + " could not be read; sending without it", ex);
                return null;
            }
        }

        /// <summary>Reads send.ini: RecordId= outside the note sections, and the [NoteN] sections.</summary>
        private static bool TryRead(string sendPath, out string recordId, out List<Note> notes)
        {
            recordId = null;
            notes = new List<Note>();
            // A blank path or a file that does not exist makes the hand-over unreadable.
            if (string.IsNullOrWhiteSpace(sendPath) || !File.Exists(sendPath)) return false;
            string folder = Path.GetDirectoryName(Path.GetFullPath(sendPath));
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys that come before the first section header land in the unnamed section.
            sections[string.Empty] = current;
            foreach (string raw in File.ReadAllLines(sendPath, Encoding.UTF8))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with ; or # are skipped.
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]", StringComparison.Ordinal))
                {
                    // A repeated section name replaces the earlier section, so only its last
                    // occurrence counts.
                    sections[line.Substring(1, line.Length - 2).Trim()] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // The line is split at the first '=', so a value may itself contain '='; a line
                // with no '=' or one starting with '=' is ignored. A repeated key keeps its last
                // value.
                if (eq > 0) current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // RecordId is taken from whichever section holds it; if none does, recordId stays null
            // and Run refuses the file.
            sections.Values.FirstOrDefault(s => s.ContainsKey("RecordId"))?.TryGetValue("RecordId", out recordId);
            // Only sections whose names start with "Note", in any letter case, become notes, for
            // example [Note1] or [note12].
            foreach (KeyValuePair<string, Dictionary<string, string>> section in sections.Where(s => s.Key.StartsWith("Note", StringComparison.OrdinalIgnoreCase)))
            {
                Dictionary<string, string> values = section.Value;
                TestKind kind;
                DateTime created;
                // A Kind that cannot be parsed leaves default(TestKind); a CreatedUtc that cannot
                // be parsed leaves DateTime.MinValue. A time with no zone is read as UTC.
                Enum.TryParse(Value(values, "Kind"), true, out kind);
                DateTime.TryParse(Value(values, "CreatedUtc"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out created);
                notes.Add(new Note
                {
                    NoteId = Value(values, "NoteId"),
                    Kind = kind,
                    Caption = Value(values, "Caption"),
                    CreatedUtc = created,
                    DataFile = InFolder(folder, Value(values, "DataFile")),
                    PreviewFile = InFolder(folder, Value(values, "PreviewFile"))
                });
            }
            // Notes without a NoteId are dropped, because both the link and the lookup of held
            // parts are keyed on it.
            notes.RemoveAll(n => string.IsNullOrEmpty(n.NoteId));
            return true;
        }

        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            // A missing key gives an empty string rather than null, which InFolder and the NoteId
            // filter treat as absent.
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static string InFolder(string folder, string file)
        {
            // Path.Combine returns file unchanged when it is rooted, which is how full paths are
            // kept; an empty name gives null, meaning no file.
            return string.IsNullOrEmpty(file) ? null : Path.Combine(folder, file);
        }
    }
}
