/*
 * Converts a JSON speech-test record into an AudiogramExport of speech curves, and gathers
 * plain-language reasons for the results it leaves out. Convert decodes the JSON into dictionaries
 * and takes device details from the root. It then walks TestResults, where each entry is a
 * dictionary whose keys name a test kind: SRT and SR go to AddThresholdAndComfort, and every other
 * kind goes to AddDiscrimination. Both helpers build curves through MakeCurve and read values
 * through Text and Number. AddDiscrimination appends refusals to a shared list, which Convert
 * joins into Reason. Export is set only when the built export is not empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZalneLor
{
    // Turns a saved CyvoVia speech test into the speech curves of an audiogram export
    // that NOAH can store. Results that cannot be carried are listed as refusals.
    internal static class SpeechConverter
    {
        /// <summary>
        /// Export and Reason can both be set at once, when some results converted and others were
        /// refused. CanSend is false whenever Export is null or empty.
        /// </summary>
        public sealed class Conversion
        {
            public AudiogramExport Export { get; set; }
            public bool CanSend => Export != null && !Export.IsEmpty;
            public string Reason { get; set; }
        }

        public static Conversion Convert(string dataJson, string caption)
        {
            var outcome = new Conversion();
            // Blank JSON returns at once with Reason set and Export null, so CanSend is false.
            if (string.IsNullOrWhiteSpace(dataJson))
            {
                outcome.Reason = "This test has no saved data.";
                return outcome;
            }

            object decoded;
            try
            {
                // The limit is raised because JavaScriptSerializer's default maximum length would
                // throw on a large saved test.
                decoded = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .Deserialize<System.Collections.Generic.Dictionary<string, object>>(dataJson);
            }
            catch (Exception ex)
            { AppLog.Error("SpeechConverter: the saved test could not be read", ex);
                outcome.Reason = "BelvaDex's saved data for this test could not be read.";
                return outcome;
            }
            // The cast also catches a null result, for example when the JSON text is the literal
            // null.
            var root = decoded as System.Collections.Generic.Dictionary<string, object>;
            if (root == null || !root.TryGetValue("TestResults", out object testResults))
            { outcome.Reason = "This test has no speech results saved."; return outcome; }

            // A JSON array arrives as an object array. A string would also pass as IEnumerable,
            // but its characters are then skipped below because they are not dictionaries.
            var results = testResults as IEnumerable;
            if (results == null) { outcome.Reason = "This test has no speech results saved."; return outcome; }

            // TestMethod takes the trimmed caption, or null for a blank one. A calibration date
            // that fails to parse is logged and left null rather than failing the conversion.
            var exportData = new AudiogramExport
            {
                TestMethod = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim(),
                AudiometerMakeModel = Text(root, "device_model"),
                AudiometerSerialNumber = Text(root, "serial"),
                LastCalibration = ParseDate(Text(root, "calibration_date"))
            };
            var refusals = new List<string>();

            foreach (var entry in results)
            {
                var section = entry as System.Collections.Generic.Dictionary<string, object>;
                if (section == null) continue;
                foreach (var pair in section)
                {
                    var test = pair.Value as System.Collections.Generic.Dictionary<string, object>;
                    if (test == null) continue;
                    // Keys are trimmed and upper-cased, so " srt " and "Srt" both take the
                    // threshold path. The upper-cased kind is also what AddDiscrimination compares
                    // with "SN" and what Describe maps to a label.
                    var kind = (pair.Key ?? string.Empty).Trim().ToUpperInvariant();
                    // SR reads the same srtLeft, srtRight and srtBilateral keys as SRT, so it
                    // yields the same kind of single-point reception curves.
                    if (kind == "SRT" || kind == "SR") AddThresholdAndComfort(exportData, test);
                    else AddDiscrimination(exportData, test, kind, refusals);
                }
            }

            // When nothing converted, the refusals become the Reason; if there were none, a
            // generic message is used instead.
            if (exportData.IsEmpty)
            {
                outcome.Reason = refusals.Count > 0
                    ? string.Join(" ", refusals.ToArray())
                    : "This test has no speech results that NOAH can store.";
                return outcome;
            }

            outcome.Export = exportData;
            // A partial conversion keeps its refusals as Reason next to the export, so the caller
            // can show what was left out.
            if (refusals.Count > 0) outcome.Reason = string.Join(" ", refusals.ToArray());

            // Only discrimination curves are counted by points; reception curves are counted by
            // curve because each holds one point.
            var pointCount = 0;
            foreach (var curve in exportData.SpeechDiscriminationCurves) pointCount += curve.Points.Count;
            AppLog.Info(string.Format(
                "SpeechConverter: '{0}' produced {1} reception threshold(s) and {2} discrimination curve(s) holding {3} point(s).",
                caption, exportData.SpeechReceptionCurves.Count, exportData.SpeechDiscriminationCurves.Count, pointCount));
            return outcome;
        }

        // SRT values are dB HL and may carry fractions, so they stay doubles.
        // Each ear with a value becomes a single-point reception curve at 50 %.
        private static void AddThresholdAndComfort(AudiogramExport export, System.Collections.Generic.Dictionary<string, object> section)
        {
            // Read once per section and shared by every ear's curve.
            var listName = Text(section, "listName");
            var transducer = Text(section, "transducer");

            foreach (var ear in new[] { Ear.Left, Ear.Right, Ear.Binaural })
            {
                // Maps each ear to its key suffix: Ear.Left reads srtLeft and Ear.Binaural reads
                // srtBilateral. An ear whose value is missing or unparsable produces no curve.
                var key = ear == Ear.Right ? "Right" : ear == Ear.Left ? "Left" : "Bilateral";
                var srt = Number(section, "srt" + key);
                if (!srt.HasValue) continue;

                // The score is fixed at 50 %, the material at spondaic words and the type at "SRT"
                // with singlePointOnly set, whatever list name the test recorded.
                export.SpeechReceptionCurves.Add(MakeCurve(ear, listName, transducer,
                    new SpeechPoint
                    {
                        LevelDbHl = srt.Value,    ScorePercent = 50,
                        Status = PointStatus.AlwaysResponse
                    },
                    AuxiliaryMaterial.SpondaicWords, "SRT", true));
            }
        }

        // Word recognition, speech in noise and the other scored tests become one
        // discrimination curve per ear.
        private static void AddDiscrimination(AudiogramExport export, System.Collections.Generic.Dictionary<string, object> section, string kind, List<string> refusals)
        {
            var listName = Text(section, "listName");
            var transducer = Text(section, "transducer");

            // Points are a list rather than a dictionary keyed by level, so several
            // points may share the same presentation level.
            if (!section.TryGetValue("points", out object raw) || raw == null)
            { refusals.Add("The " + Describe(kind) + " results were recorded before BelvaDex saved the word scores as data, so they cannot be sent. Re-testing produces a test that can be sent."); return; }

            // A points value that is present but not a list is dropped without a refusal, unlike a
            // missing one.
            var points = raw as IEnumerable;
            if (points == null) return;

            // Holds one curve per ear, created by that ear's first point with a valid side, so an
            // ear with no such point adds no curve.
            var curves = new Dictionary<Ear, SpeechCurve>();
            foreach (var set in points)
            {
                var point = set as System.Collections.Generic.Dictionary<string, object>;
                if (point == null) continue;

                var sideValue = Number(point, "side");
                if (!sideValue.HasValue) { refusals.Add("One " + Describe(kind) + " score has no ear recorded and was not sent."); continue; }
                // Only sides 0, 1 and 2 are accepted; a side of 1.5 or 3 is refused and skipped.
                if (sideValue != 0 && sideValue != 1 && sideValue != 2)
                { refusals.Add("One " + Describe(kind) + " score has no valid ear recorded and was not sent."); continue; }
                // The accepted side codes are cast onto Ear by their numeric value.
                var ear = (Ear)(sideValue == 0 ? 0 : sideValue == 1 ? 1 : 2);

                if (!curves.TryGetValue(ear, out SpeechCurve curve))
                {
                    // The curve is added to the export as soon as it is created, before its score
                    // is checked, so an ear whose points all score zero still leaves an empty
                    // curve. Material comes from MaterialFor, and several points are allowed.
                    curve = MakeCurve(ear, listName, transducer, null, MaterialFor(kind, listName), "SDT", false);
                    curves[ear] = curve;
                    export.SpeechDiscriminationCurves.Add(curve);
                }
                // For speech in noise, masking is set to speech noise on the same output as the
                // signal. This repeats for every point with the same result.
                if (kind == "SN")
                {
                    curve.MaskingSignal = Signal.SpeechNoise;
                    curve.MaskingOutput = curve.Output;
                }

                var words = Number(point, "wordsCorrect");
                // A missing score counts as 0, so it is tallied in SpeechScoresNotConverted
                // together with real zero scores.
                var score = Number(point, "scorePercent") ?? 0;
                // A score above zero is carried even when its level is missing; the point
                // then records that no level was stored.
                if (score > 0)
                {
                    var level = Number(point, "levelDbHl");
                    // LevelDbHl falls back to 0 when no level was stored, and LevelWasRecorded
                    // lets readers tell that 0 from a measured 0 dB HL. WordsCorrect uses
                    // Math.Round's default to-even rounding, so 12.5 becomes 12. The sound-field
                    // flag is kept only when the JSON holds a real boolean.
                    curve.Points.Add(new SpeechPoint
                    {
                        LevelDbHl = level ?? 0,   ScorePercent = score,
                        WordsCorrect = words == null ? (int?)null : (int)Math.Round(words.Value),
                        Status = PointStatus.AlwaysResponse,
                        TransducerCode = Text(point, "transducer"),
                        SoundFieldReferenceVerified = point.TryGetValue("soundFieldRetsplVerified", out object verified) && verified is bool ? (bool)verified : (bool?)null,
                        LevelWasRecorded = level.HasValue
                    });
                }
                else
                {
                    // A missing or zero score is not sent, only counted.
                    export.SpeechScoresNotConverted++;
                }
            }
        }

        // The material the list name declares; a name that does not say what the
        // material is gets AuxiliaryMaterial.Unknown rather than being guessed at.
        private static AuxiliaryMaterial MaterialFor(string kind, string listName)
        {
            // Matching is a case-insensitive substring search, checked in order, so sentence
            // material wins over any later match. For example, a list named "NU-6 List 1A"
            // contains "nu-6" and gives monosyllabic words.
            var name = (listName ?? string.Empty).ToLowerInvariant();
            if (kind == "SN" || name.Contains("quicksin") || name.Contains("sentence")) return AuxiliaryMaterial.SentenceMaterial;
            if (name.Contains("spondee") || name.Contains("spondaic")) return AuxiliaryMaterial.SpondaicWords;
            if (name.Contains("cnc") || name.Contains("nu6") || name.Contains("nu-6")
                || name.Contains("maryland") || name.Contains("monosyllab")) return AuxiliaryMaterial.MonoSyllabicWords;
            return AuxiliaryMaterial.Unknown;
        }

        private static SpeechCurve MakeCurve(Ear ear, string listName, string transducer, SpeechPoint single, AuxiliaryMaterial material, string thresholdType, bool singlePointOnly)
        {
            // A transducer description containing "insert", in any case, selects insert phones.
            // Anything else, including a missing description, maps to air-conduction outputs for
            // the same ear.
            var insert = !string.IsNullOrEmpty(transducer) && transducer.IndexOf("insert", StringComparison.OrdinalIgnoreCase) >= 0;
            var output = insert
                ? (ear == Ear.Right ? SignalOutput.InsertPhoneRight : ear == Ear.Left ? SignalOutput.InsertPhoneLeft : SignalOutput.InsertPhoneBinaural)
                : (ear == Ear.Right ? SignalOutput.AirConductorRight : ear == Ear.Left ? SignalOutput.AirConductorLeft : SignalOutput.AirConductorBinaural);
            var curve = new SpeechCurve { Output = output, StimulusMaterial = material, SpeechThresholdType = thresholdType, SinglePointOnly = singlePointOnly, WordListName = listName, TransducerDescription = transducer };
            // Reception curves pass their one point here; discrimination curves pass null and
            // collect points later.
            if (single != null) curve.Points.Add(single);
            return curve;
        }

        private static string Describe(string kind)
        {
            // These labels appear only in refusal messages; any other kind, including an unknown
            // one, reads as plain "speech".
            switch (kind) { case "WR": return "word recognition"; case "SN": return "speech in noise"; case "BS": return "binaural speech"; default: return "speech"; }
        }

        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (var candidate in candidates)
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate.Trim();
            return null;
        }

        private static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // AdjustToUniversal converts text that carries a zone or offset to UTC. Text without
            // one is left as written, with an unspecified kind.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
                return parsed;
            AppLog.Error("SpeechConverter: the date '" + text + "' could not be read; omitting it.");
            return null;
        }

        /// <summary>
        /// Returns the value's ToString, so a number comes back as text; a missing key or a null
        /// value gives null.
        /// </summary>
        internal static string Text(System.Collections.Generic.Dictionary<string, object> root, string key)
            => root != null && root.TryGetValue(key, out object value) && value != null ? value.ToString() : null;

        // JSON numbers may arrive as double, int or decimal, or as text, so every
        // numeric read goes through the real type rather than a cast.
        internal static double? Number(System.Collections.Generic.Dictionary<string, object> root, string key)
        {
            // A missing key, a null value or text that does not parse all give null, which callers
            // treat as not recorded.
            if (root == null || !root.TryGetValue(key, out object value) || value == null) return null;
            if (value is double d) return d;
            if (value is int i) return i;
            if (value is decimal m) return (double)m;
            // Other numeric types, such as long, fall through to here and parse from their text.
            // The invariant culture reads "42.5" as 42.5 on any machine, while "42,5" fails and
            // gives null.
            return double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? (double?)parsed : null;
        }
    }
}
