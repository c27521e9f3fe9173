/*
 * Turns one return's parcel and request into the JSON object for result.json. Build writes the
 * header, orders the notes with this visit's tests ahead of earlier ones and each group by
 * creation time, and skips any note whose editor is not one of the three carried types, logging
 * it. BuildTest writes the fields every test shares, then hands off by editor to AddPureTone,
 * AddSpeech or AddTympanometry. Each of these runs its converter first; when the converter cannot
 * send, NotAvailable marks the test and nothing else is added. The remaining helpers map enums and
 * free-text codes to the names result.json uses, with null where a value has no name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalneLor;

namespace RenriNix
{
    /// <summary>
    /// result.json: the return's machine-readable copy. Pure tone, speech and tympanometry tests are
    /// carried; a test whose data the converter cannot send is marked not available, with its reason,
    /// and is left to report.pdf.
    /// </summary>
    internal static class ResultJsonBuilder
    {
        /// <summary>
        /// The editor names are compared case-insensitively wherever they are checked.
        /// IsSupportedEditor, BuildTest and TypeName must all agree on them, so a new test type has
        /// to be added to all three.
        /// </summary>
        public const string PureToneEditor = "BelvaDexAudiometryPT";
        public const string SpeechEditor = "BelvaDexAudiometrySpeech";
        public const string TympanometryEditor = "BelvaDexAudiometryTymp";

        /// <summary>
        /// A null editor matches none of the names and counts as unsupported.
        /// </summary>
        public static bool IsSupportedEditor(string editor)
        {
            return string.Equals(editor, PureToneEditor, StringComparison.OrdinalIgnoreCase)
                || string.Equals(editor, SpeechEditor, StringComparison.OrdinalIgnoreCase)
                || string.Equals(editor, TympanometryEditor, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Request values take precedence over the parcel's: patient_index comes from the parcel
        /// only when the request has none, and tests_to_return defaults to "this_visit" when the
        /// request leaves it null.
        /// </summary>
        public static JsonObject Build(ReturnParcel parcel, OpenRequest request, string adapterVersion)
        {
            JsonObject root = new JsonObject()
                .Add("schema", "cyvovia-test-result")
                .Add("version", 1)
                .Add("request_id", request.RequestId)
                // The patient named in the request; falls back to the parcel's own patient.
                .Add("patient_index", request.PatientIndex ?? parcel.PatientIndex)
                .Add("source_system", request.SourceSystem)
                .Add("tests_to_return", request.TestsToReturn ?? "this_visit")
                .Add("software", new JsonObject()
                    .Add("name", "BelvaDex MOS")
                    .Add("version", parcel.MosVersion)
                    .Add("adapter_version", adapterVersion)
                    .Add("api_version", 1));

            // OrderBy is a stable sort keyed 0 for this visit and 1 for earlier tests. A test
            // already on the record therefore follows every test of this visit, even if it was
            // created later. Tests with equal CreatedUtc keep their order in the parcel.
            List<object> tests = new List<object>();
            // This visit first, then the tests already on the record - matching report.pdf.
            IEnumerable<ReturnNote> ordered = parcel.Notes
                .OrderBy(n => n.IsEarlier ? 1 : 0)
                .ThenBy(n => n.CreatedUtc);
            foreach (ReturnNote note in ordered)
            {
                // A test type that is not carried says so in the log instead of being dropped
                // without a trace; it is still in report.pdf.
                if (!IsSupportedEditor(note.Editor))
                {
                    TestRequestLog.Info("ResultJsonBuilder: note " + note.NoteId + " (" + note.Editor
                        + ") is not a pure tone, speech or tympanometry test; not in result.json.");
                    continue;
                }
                // Only supported editors reach BuildTest, which depends on that filter.
                tests.Add(BuildTest(note));
            }
            root.Add("tests", tests);
            return root;
        }

        /// <summary>
        /// Blank revisions and operator names are written as null rather than as empty strings. Utc
        /// writes null for an unset date.
        /// </summary>
        private static JsonObject BuildTest(ReturnNote note)
        {
            JsonObject test = new JsonObject()
                .Add("test_id", note.NoteId)
                .Add("visit", note.IsEarlier ? "earlier" : "this_visit")
                .Add("test_revision", string.IsNullOrWhiteSpace(note.Revision) ? null : note.Revision)
                .Add("corrected_since_last_return", note.CorrectedSinceLastReturn)
                .Add("type", TypeName(note.Editor))
                .Add("performed_utc", Utc(note.CreatedUtc))
                .Add("last_edited_utc", Utc(note.LastEditedUtc))
                .Add("operator", string.IsNullOrWhiteSpace(note.OperatorName) ? null : note.OperatorName);

            // Anything that is neither pure tone nor speech falls to the tympanometry branch, so
            // this must only be called after IsSupportedEditor has passed.
            if (string.Equals(note.Editor, PureToneEditor, StringComparison.OrdinalIgnoreCase))
            {
                AddPureTone(test, note);
            }
            else if (string.Equals(note.Editor, SpeechEditor, StringComparison.OrdinalIgnoreCase))
            {
                AddSpeech(test, note);
            }
            else
            {
                AddTympanometry(test, note);
            }
            return test;
        }

        private static void AddPureTone(JsonObject test, ReturnNote note)
        {
            // When CanSend is false, the test keeps only its shared header fields plus data and
            // reason, with no device or thresholds.
            ConversionResult conversion = PureToneConverter.Convert(note.DataJson, note.Caption);
            if (!conversion.CanSend)
            {
                NotAvailable(test, conversion.Reason);
                return;
            }
            AudiogramExport export = conversion.Export;
            test.Add("device", Device(export.AudiometerMakeModel, export.AudiometerSerialNumber,
                export.LastCalibration));

            List<object> points = new List<object>();
            // Every curve is flattened into one point list, and each point carries its curve's
            // ear, conduction and transducer. EarOf gives null for an output it does not map, so
            // such a point is still written, with a null ear.
            foreach (AudiogramCurve curve in export.ToneCurves)
            {
                foreach (AudiogramPoint p in curve.Points)
                {
                    // Masking is written only as recorded. A point with no recorded masking flag
                    // gets null, not false.
                    points.Add(new JsonObject()
                        .Add("ear", EarOf(curve.SignalOutput))
                        .Add("conduction", IsBone(curve.SignalOutput) ? "bone" : "air")
                        .Add("transducer", TransducerName(curve.TransducerCode))
                        .Add("frequency_hz", p.FrequencyHz)
                        .Add("level_db_hl", p.LevelDbHl)
                        .Add("response", ResponseName(p.Status))
                        .Add("masked", p.MaskedAsRecorded.HasValue ? (object)p.MaskedAsRecorded.Value : null)
                        .Add("masking_level_db_hl", Nullable(p.MaskingLevelAsRecordedDbHl)));
                }
            }
            test.Add("thresholds", points);
            // Both comfort lists are always present and can be empty arrays when the export has no
            // such curves.
            test.Add("uncomfortable_levels", ComfortPoints(export.UncomfortableLevelCurves));
            test.Add("most_comfortable_levels", ComfortPoints(export.MostComfortableLevelCurves));
        }

        /// <summary>
        /// Writes the same per-point shape as the thresholds, minus response and masking, which
        /// these levels do not carry.
        /// </summary>
        private static List<object> ComfortPoints(IEnumerable<AudiogramCurve> curves)
        {
            List<object> points = new List<object>();
            foreach (AudiogramCurve curve in curves)
            {
                foreach (AudiogramPoint p in curve.Points)
                {
                    points.Add(new JsonObject()
                        .Add("ear", EarOf(curve.SignalOutput))
                        .Add("transducer", TransducerName(curve.TransducerCode))
                        .Add("frequency_hz", p.FrequencyHz)
                        .Add("level_db_hl", p.LevelDbHl));
                }
            }
            return points;
        }

        private static void AddSpeech(JsonObject test, ReturnNote note)
        {
            SpeechConverter.Conversion conversion = SpeechConverter.Convert(note.DataJson, note.Caption);
            if (!conversion.CanSend)
            {
                NotAvailable(test, conversion.Reason);
                return;
            }
            AudiogramExport export = conversion.Export;
            test.Add("device", Device(export.AudiometerMakeModel, export.AudiometerSerialNumber,
                export.LastCalibration));

            List<object> thresholds = new List<object>();
            foreach (SpeechCurve curve in export.SpeechReceptionCurves)
            {
                // Each reception point repeats its curve's ear, word list and transducer, so
                // curves need not appear in the JSON.
                foreach (SpeechPoint p in curve.Points)
                {
                    thresholds.Add(new JsonObject()
                        .Add("ear", EarOf(curve.Output))
                        .Add("level_db_hl", p.LevelDbHl)
                        .Add("list_name", curve.WordListName)
                        .Add("transducer", TransducerName(curve.TransducerDescription)));
                }
            }
            test.Add("reception_thresholds", thresholds);

            // The word-recognition points the converter kept; those it left out are counted in the notes.
            List<object> discrimination = new List<object>();
            foreach (SpeechCurve curve in export.SpeechDiscriminationCurves)
            {
                foreach (SpeechPoint p in curve.Points)
                {
                    // A transducer code on the point itself overrides the curve's transducer
                    // description.
                    string transducer = TransducerName(p.TransducerCode ?? curve.TransducerDescription);
                    JsonObject entry = new JsonObject()
                        .Add("ear", EarOf(curve.Output))
                        .Add("condition", curve.MaskingSignal == Signal.SpeechNoise ? "in_noise" : "in_quiet")
                        .Add("level_db_hl", p.LevelWasRecorded ? (object)p.LevelDbHl : null)
                        .Add("score_percent", p.ScorePercent)
                        .Add("words_correct", p.WordsCorrect.HasValue ? (object)p.WordsCorrect.Value : null)
                        .Add("list_name", curve.WordListName)
                        .Add("transducer", transducer);
                    // A loudspeaker reading says whether its free-field reference was verified.
                    if (transducer == "loudspeaker")
                    {
                        entry.Add("free_field_reference_verified",
                            p.SoundFieldReferenceVerified.HasValue ? (object)p.SoundFieldReferenceVerified.Value : null);
                    }
                    discrimination.Add(entry);
                }
            }
            test.Add("word_recognition", discrimination);

            // The notes array is added only when it holds at least one entry. A converter reason
            // can exist even when CanSend is true, and then it is kept here as a note rather than
            // as a not-available reason.
            List<object> notes = new List<object>();
            if (HasSoundFieldLevels(note.DataJson))
            {
                notes.Add("Loudspeaker (sound-field) SRT / UCL / MCL results are in report.pdf only.");
            }
            if (export.SpeechScoresNotConverted > 0)
            {
                notes.Add(export.SpeechScoresNotConverted.ToString(CultureInfo.InvariantCulture)
                    + " word-recognition result(s) with a score of 0 % or no score are in report.pdf only.");
            }
            if (!string.IsNullOrEmpty(conversion.Reason))
            {
                notes.Add(conversion.Reason);
            }
            if (notes.Count > 0)
            {
                test.Add("notes", notes);
            }
        }

        private static void AddTympanometry(JsonObject test, ReturnNote note)
        {
            TympanometryConverter.Conversion conversion = TympanometryConverter.Convert(note.DataJson, note.Caption);
            if (!conversion.CanSend)
            {
                NotAvailable(test, conversion.Reason);
                return;
            }
            // Device details come from the first ear. This relies on the converter returning at
            // least one ear whenever CanSend is true.
            TympanogramExport first = conversion.Ears[0];
            test.Add("device", Device(first.TympanometerMakeModel, first.TympanometerSerialNumber,
                first.LastCalibration));

            List<object> ears = new List<object>();
            foreach (TympanogramExport ear in conversion.Ears)
            {
                // Each curve point becomes a two-item array of pressure then admittance. It is
                // built before the ear check, so it is simply discarded for a left-out ear.
                List<object> curve = new List<object>();
                foreach (TympanogramPoint p in ear.Points)
                {
                    curve.Add(new List<object> { p.PressureDaPa, p.AdmittanceMmho });
                }
                // A tympanogram that is not for the left or the right ear is logged and left out
                // rather than given a side.
                string earCode = TympanometryEarOf(ear.Ear);
                if (earCode == null)
                {
                    TestRequestLog.Error("ResultJsonBuilder: a tympanogram with ear " + ear.Ear
                        + " was left out.");
                    continue;
                }
                // The probe frequency is null when it was not recorded, rather than whatever
                // default the export holds.
                ears.Add(new JsonObject()
                    .Add("ear", earCode)
                    .Add("probe_hz", ear.ProbeFrequencyWasRecorded ? (object)ear.ProbeFrequencyHz : null)
                    .Add("curve_compensated", ear.CurveIsCompensated)
                    .Add("curve", curve)
                    .Add("static_admittance_mmho", Nullable(ear.StaticAdmittanceMmho))
                    .Add("ear_canal_volume_cm3", Nullable(ear.CanalVolumeCm3))
                    .Add("peak_pressure_dapa", Nullable(ear.PeakPressureDaPa))
                    .Add("width_dapa", Nullable(ear.WidthDaPa))
                    .Add("classification", ClassificationName(ear.BelvaDexClassification)));
            }
            test.Add("ears", ears);

            if (!string.IsNullOrEmpty(conversion.Reason))
            {
                test.Add("notes", new List<object> { conversion.Reason });
            }
        }

        /// <summary>
        /// An empty or null reason gets a fixed text in the JSON. The log line says "no reason
        /// given" only for null, so an empty reason is logged as empty.
        /// </summary>
        private static void NotAvailable(JsonObject test, string reason)
        {
            test.Add("data", "not_available");
            test.Add("reason", string.IsNullOrEmpty(reason)
                ? "BelvaDex could not read this test's data." : reason);
            TestRequestLog.Info("ResultJsonBuilder: a test is in report.pdf only - " + (reason ?? "no reason given"));
        }

        /// <summary>
        /// A blank model or serial is written as null. The calibration date keeps only the calendar
        /// date, formatted as yyyy-MM-dd.
        /// </summary>
        private static JsonObject Device(string model, string serial, DateTime? calibrationDate)
        {
            return new JsonObject()
                .Add("model", string.IsNullOrWhiteSpace(model) ? null : model)
                .Add("serial", string.IsNullOrWhiteSpace(serial) ? null : serial)
                .Add("calibration_date", calibrationDate.HasValue
                    ? calibrationDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
        }

        /// <summary>
        /// Lets an unset double be written as JSON null instead of a number.
        /// </summary>
        private static object Nullable(double? value) { return value.HasValue ? (object)value.Value : null; }

        /// <summary>
        /// DateTime.MinValue stands for an unset time and becomes null. ToUniversalTime treats a
        /// value of Kind Unspecified as local time, and the output drops fractions of a second and
        /// appends a literal Z.
        /// </summary>
        private static string Utc(DateTime value)
        {
            if (value == DateTime.MinValue) return null;
            return value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static string TypeName(string editor)
        {
            // Only supported editors reach here, so anything not pure tone or speech is named
            // tympanometry.
            if (string.Equals(editor, PureToneEditor, StringComparison.OrdinalIgnoreCase)) return "pure_tone";
            if (string.Equals(editor, SpeechEditor, StringComparison.OrdinalIgnoreCase)) return "speech";
            return "tympanometry";
        }

        /// <summary>
        /// Which ear a stimulus output belongs to: "left", "right", "both" for a binaural output,
        /// and null for anything else.
        /// </summary>
        internal static string EarOf(SignalOutput output)
        {
            switch (output)
            {
                case SignalOutput.AirConductorLeft:
                case SignalOutput.BoneConductorLeft:
                case SignalOutput.FreeFieldLeft:
                case SignalOutput.InsertPhoneLeft:
                    return "left";
                case SignalOutput.AirConductorRight:
                case SignalOutput.BoneConductorRight:
                case SignalOutput.FreeFieldRight:
                case SignalOutput.InsertPhoneRight:
                    return "right";
                case SignalOutput.AirConductorBinaural:
                case SignalOutput.BoneConductorBinaural:
                case SignalOutput.FreeFieldBinaural:
                case SignalOutput.InsertPhoneBinaural:
                    return "both";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Whether the speech note's data holds any numeric value in its "soundField" section - for
        /// the result.json note that names the part left to the PDF.
        /// </summary>
        internal static bool HasSoundFieldLevels(string dataJson)
        {
            try
            {
                // MaxJsonLength is raised so a large note does not fail the size limit. A null
                // dataJson is passed as an empty string, and any parse failure is caught below and
                // read as having no levels.
                object parsed = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = int.MaxValue }.DeserializeObject(dataJson ?? string.Empty);
                Dictionary<string, object> data = parsed as Dictionary<string, object>;
                object value;
                Dictionary<string, object> soundField = data != null && data.TryGetValue("soundField", out value)
                    ? value as Dictionary<string, object> : null;
                // Only the direct values of "soundField" are checked, for the numeric types the
                // serializer produces. For example, {"soundField":{"srt":40}} gives true, while
                // {"soundField":{"srt":null}} or a numeric string gives false. Numbers nested
                // deeper do not count.
                return soundField != null && soundField.Values.Any(v => v is int || v is long || v is decimal || v is double);
            }
            catch (Exception ex)
            {
                TestRequestLog.Error("ResultJsonBuilder: the speech note's sound-field section could not be read", ex);
                return false;
            }
        }

        /// <summary>The tympanogram's ear for result.json: left or right; any other ear is null and
        /// the caller logs it and leaves the tympanogram out.</summary>
        internal static string TympanometryEarOf(Ear ear)
        {
            switch (ear)
            {
                case Ear.Left: return "left";
                case Ear.Right: return "right";
                default: return null;
            }
        }

        /// <summary>
        /// Only the three bone-conductor outputs are bone. Free-field and insert outputs are
        /// therefore written as air conduction.
        /// </summary>
        private static bool IsBone(SignalOutput output)
        {
            return output == SignalOutput.BoneConductorLeft
                || output == SignalOutput.BoneConductorRight
                || output == SignalOutput.BoneConductorBinaural;
        }

        /// <summary>
        /// AlwaysResponse is named "limited". An unmapped status still keeps its point, labelled
        /// "unknown".
        /// </summary>
        internal static string ResponseName(PointStatus status)
        {
            switch (status)
            {
                case PointStatus.Normal: return "threshold";
                case PointStatus.NoResponse: return "no_response";
                case PointStatus.AlwaysResponse: return "limited";
                default: return "unknown"; // any other status - say so, keep the point
            }
        }

        /// <summary>
        /// The earphone or loudspeaker as a data name; an unknown code passes through trimmed and
        /// lower-cased.
        /// </summary>
        internal static string TransducerName(string code)
        {
            // The input is trimmed and lower-cased before matching, so "SupraAural " becomes
            // "supra_aural". "Unspecified" becomes null, and an unlisted code such as "Headband"
            // passes through as "headband".
            if (string.IsNullOrWhiteSpace(code)) return null;
            switch (code.Trim().ToLowerInvariant())
            {
                case "circumaural": return "circumaural";
                case "supraaural": return "supra_aural";
                case "insert": return "insert";
                case "boneforehead": return "bone_forehead";
                case "bonemastoid": return "bone_mastoid";
                case "boneposterosuperoaural": return "bone_posterosuperoaural";
                case "soundfield": return "loudspeaker";
                case "unspecified": return null;
                default: return code.Trim().ToLowerInvariant();
            }
        }

        /// <summary>Tympanogram type letters in their usual case; any other value lower-cased with
        /// underscores for spaces and hyphens.</summary>
        internal static string ClassificationName(string classification)
        {
            // Matching ignores case and surrounding spaces, so " AS" gives "As". Other text is
            // lower-cased with spaces and hyphens turned into underscores, so "Normal type"
            // becomes "normal_type".
            if (string.IsNullOrWhiteSpace(classification)) return null;
            switch (classification.Trim().ToLowerInvariant())
            {
                case "a": return "A";
                case "as": return "As";
                case "ad": return "Ad";
                case "b": return "B";
                case "c": return "C";
                default: return classification.Trim().ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
            }
        }
    }
}
