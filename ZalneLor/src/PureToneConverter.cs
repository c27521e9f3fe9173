/*
 * Converts the JSON of one saved CyvoVia pure-tone test into an AudiogramExport, wrapped in a
 * ConversionResult that carries either the export or the reason nothing can be sent. Convert
 * parses the root object, copies the device details onto the export, and passes each entry of
 * "curves" to MakeCurve. MakeCurve checks the ear, chooses a signal output through OutputFor and
 * builds points whose response text goes through StatusFor. Every problem found along the way is
 * collected as a plain sentence and ends up in Reason, even when the export itself is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZalneLor
{
    /// <summary>
    /// The outcome of converting a saved test: an export that can be sent, or the reason it cannot.
    /// </summary>
    internal sealed class ConversionResult
    {
        public AudiogramExport Export { get; set; }
        /// <summary>
        /// Sendable only when there is an export holding something; an export that also has a
        /// Reason means some results were left out.
        /// </summary>
        public bool CanSend => Export != null && !Export.IsEmpty;
        public string Reason { get; set; }
    }

    // Turns a saved CyvoVia pure-tone test into the tone, uncomfortable-level and most-comfortable
    // curves of an audiogram export. The saved data is one JSON object:
    //
    //   { "device_model": "...", "serial": "...", "calibration_date": "2026-01-15",
    //     "curves": [ { "kind": "threshold" | "ucl" | "mcl",            (default threshold)
    //                   "side": 0 left | 1 right | 2 both,
    //                   "conduction": "air" | "bone" | "soundfield",    (default air)
    //                   "transducer": "SupraAural" | "Circumaural" | "Insert" | "BoneMastoid"
    //                                 | "BoneForehead" | "SoundField" | ...,
    //                   "points": [ { "frequency_hz": 1000, "level_db_hl": 25,
    //                                 "response": "normal" | "no_response" | "always_response",
    //                                 "masked": true, "masking_level_db_hl": 45 } ] } ] }
    //
    // "response" defaults to normal; "masked" and "masking_level_db_hl" are what the test was set
    // to and may be absent. Results that cannot be carried are listed in Reason.
    internal static class PureToneConverter
    {
        /// <summary>
        /// Never throws on bad input: every failure comes back with a null Export and a Reason.
        /// </summary>
        public static ConversionResult Convert(string dataJson, string caption)
        {
            var outcome = new ConversionResult();
            // Null, empty and whitespace-only data all stop here, before any parsing.
            if (string.IsNullOrWhiteSpace(dataJson))
            {
                outcome.Reason = "This test has no saved data.";
                return outcome;
            }

            Dictionary<string, object> root;
            try
            {
                // MaxJsonLength is raised to its limit so that a large saved test is not rejected
                // for size.
                root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(dataJson);
            }
            catch (Exception ex)
            {
                AppLog.Error("PureToneConverter: the saved test could not be read", ex);
                outcome.Reason = "BelvaDex's saved data for this test could not be read.";
                return outcome;
            }
            object raw = null;
            // JSON null gives a null root. A string is itself IEnumerable, so "curves": "abc"
            // would pass the cast; the check on raw that follows gives it the same reason as a
            // missing list.
            var curves = root != null && root.TryGetValue("curves", out raw) ? raw as IEnumerable : null;
            if (curves == null || raw is string)
            {
                outcome.Reason = "This test has no pure-tone results saved.";
                return outcome;
            }

            // A blank caption leaves TestMethod null; a calibration date that cannot be read is
            // logged and left out rather than failing the conversion.
            var export = new AudiogramExport
            {
                TestMethod = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim(),
                AudiometerMakeModel = SpeechConverter.Text(root, "device_model"),
                AudiometerSerialNumber = SpeechConverter.Text(root, "serial"),
                LastCalibration = ParseDate(SpeechConverter.Text(root, "calibration_date"))
            };
            var refusals = new List<string>();
            foreach (var entry in curves)
            {
                var saved = entry as Dictionary<string, object>;
                // Entries that are not JSON objects are skipped without adding a refusal.
                if (saved == null) continue;
                var curve = MakeCurve(saved, refusals);
                // A curve refused for its ear, or whose points were all refused, is dropped here;
                // its refusals still reach Reason.
                if (curve == null || curve.Points.Count == 0) continue;
                // Any kind other than ucl or mcl, including a misspelt one, is filed as a
                // threshold curve; letter case and surrounding spaces are ignored.
                switch ((SpeechConverter.Text(saved, "kind") ?? "threshold").Trim().ToLowerInvariant())
                {
                    case "ucl": export.UncomfortableLevelCurves.Add(curve); break;
                    case "mcl": export.MostComfortableLevelCurves.Add(curve); break;
                    default: export.ToneCurves.Add(curve); break;
                }
            }

            if (export.IsEmpty)
            {
                // When nothing can be sent, the collected refusals explain why; the generic
                // sentence is used only when nothing was refused.
                outcome.Reason = refusals.Count > 0
                    ? string.Join(" ", refusals.ToArray())
                    : "This test has no pure-tone results that can be sent.";
                return outcome;
            }
            outcome.Export = export;
            // When something is sent, the refusals still travel in Reason so the caller can report
            // what was left out.
            if (refusals.Count > 0) outcome.Reason = string.Join(" ", refusals.ToArray());
            AppLog.Info(string.Format("PureToneConverter: '{0}' produced {1} tone, {2} UCL and {3} MCL curve(s).",
                caption, export.ToneCurves.Count, export.UncomfortableLevelCurves.Count, export.MostComfortableLevelCurves.Count));
            return outcome;
        }

        private static AudiogramCurve MakeCurve(Dictionary<string, object> saved, List<string> refusals)
        {
            // side must equal 0, 1 or 2; a missing side, or one such as 1.5, fails these
            // comparisons and the whole curve is refused.
            var side = SpeechConverter.Number(saved, "side");
            if (side != 0 && side != 1 && side != 2)
            {
                refusals.Add("One pure-tone curve has no valid ear recorded and was not sent.");
                return null;
            }
            var ear = (Ear)(int)side.Value;
            var transducer = SpeechConverter.Text(saved, "transducer");
            // Conduction defaults to air when it is absent; the transducer text is kept exactly as
            // recorded for both the code and the description.
            var conduction = (SpeechConverter.Text(saved, "conduction") ?? "air").Trim().ToLowerInvariant();
            var curve = new AudiogramCurve
            {
                SignalOutput = OutputFor(ear, conduction, transducer),
                TransducerCode = transducer,
                TransducerDescription = transducer
            };

            object raw;
            // A missing points entry gives a curve with no points, which Convert then drops.
            var points = saved.TryGetValue("points", out raw) ? raw as IEnumerable : null;
            foreach (var item in points ?? new object[0])
            {
                var point = item as Dictionary<string, object>;
                var frequency = SpeechConverter.Number(point, "frequency_hz");
                var level = SpeechConverter.Number(point, "level_db_hl");
                if (!frequency.HasValue || !level.HasValue)
                {
                    refusals.Add("One pure-tone point has no frequency or level recorded and was not sent.");
                    continue;
                }
                // masked counts only when it is a JSON boolean. Masked is true only when masked is
                // true and a masking level exists: masked true with no level gives Masked false
                // and level 0, while the AsRecorded fields keep true and null.
                var masked = point.TryGetValue("masked", out raw) && raw is bool ? (bool?)raw : null;
                var maskingLevel = SpeechConverter.Number(point, "masking_level_db_hl");
                // Frequencies are rounded to whole hertz, so 1000.4 becomes 1000; the level keeps
                // its fraction.
                curve.Points.Add(new AudiogramPoint
                {
                    FrequencyHz = (int)Math.Round(frequency.Value),
                    LevelDbHl = level.Value,
                    Status = StatusFor(SpeechConverter.Text(point, "response")),
                    Masked = masked == true && maskingLevel.HasValue,
                    MaskingLevelDbHl = maskingLevel ?? 0,
                    MaskedAsRecorded = masked,
                    MaskingLevelAsRecordedDbHl = maskingLevel
                });
            }
            return curve;
        }

        /// <summary>
        /// The tests run in the order bone, sound field, insert, then air, so conduction "bone"
        /// wins over any transducer. A transducer "BoneForehead" chooses a bone output whatever the
        /// conduction says, and an ear that is neither Left nor Right gets the binaural output.
        /// </summary>
        private static SignalOutput OutputFor(Ear ear, string conduction, string transducer)
        {
            var kind = (transducer ?? string.Empty).Trim().ToLowerInvariant();
            if (conduction == "bone" || kind.StartsWith("bone"))
                return ear == Ear.Left ? SignalOutput.BoneConductorLeft : ear == Ear.Right ? SignalOutput.BoneConductorRight : SignalOutput.BoneConductorBinaural;
            if (conduction == "soundfield" || kind == "soundfield")
                return ear == Ear.Left ? SignalOutput.FreeFieldLeft : ear == Ear.Right ? SignalOutput.FreeFieldRight : SignalOutput.FreeFieldBinaural;
            if (kind.Contains("insert"))
                return ear == Ear.Left ? SignalOutput.InsertPhoneLeft : ear == Ear.Right ? SignalOutput.InsertPhoneRight : SignalOutput.InsertPhoneBinaural;
            return ear == Ear.Left ? SignalOutput.AirConductorLeft : ear == Ear.Right ? SignalOutput.AirConductorRight : SignalOutput.AirConductorBinaural;
        }

        /// <summary>
        /// A missing response counts as normal, but unrecognised text becomes Unknown and the point
        /// is still kept.
        /// </summary>
        private static PointStatus StatusFor(string response)
        {
            switch ((response ?? "normal").Trim().ToLowerInvariant())
            {
                case "normal": return PointStatus.Normal;
                case "no_response": return PointStatus.NoResponse;
                case "always_response": return PointStatus.AlwaysResponse;
                default: return PointStatus.Unknown;
            }
        }

        /// <summary>
        /// A date that cannot be read is logged and omitted, so one bad field does not cost the
        /// whole test.
        /// </summary>
        private static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime parsed))
                return parsed;
            AppLog.Error("PureToneConverter: the date '" + text + "' could not be read; omitting it.");
            return null;
        }
    }
}
