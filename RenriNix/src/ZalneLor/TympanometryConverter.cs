using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ZalneLor
{
    /// <summary>
    /// Turns a saved BelvaDex test, which is stored as JSON, into the common
    /// tympanogram model that <see cref="Type207Builder"/> writes.
    ///
    /// Kept apart from the builder on purpose: the builder knows the NOAH wire
    /// format and nothing about BelvaDex, so it stays testable and nothing about
    /// BelvaDex leaks into it. This class is the only thing that understands what
    /// a BelvaDex measurement looks like.
    ///
    /// The fields it reads:
    ///
    ///   gauge_pressure_dapa              pressure at each point
    ///   admittance_mmho                  uncompensated admittance
    ///   admittance_mmho_meatus_compensated
    ///                                    ear-canal volume removed where available
    ///   metrics.classification           "A" | "Ad" | "As" | "B" | "C"
    ///   metrics.sa_mmho                  static admittance
    ///   metrics.ecv_cm3                  ear-canal volume
    ///   metrics.tw_dapa, metrics.tpp_dapa width and peak pressure
    ///   probe_hz, calibration_date, device_model, serial
    /// </summary>
    internal static class TympanometryConverter
    {
        /// <summary>Outcome of converting one test. Written so the caller can
        /// tell "nothing to send" apart from "there is something to send".</summary>
        public sealed class Conversion
        {
            /// <summary>
            /// Ears is created here and has no public setter, so it is never null and callers can
            /// only add to it; CanSend relies on that.
            /// </summary>
            public Conversion() { Ears = new List<TympanogramExport>(); }

            /// <summary>One entry per ear that carries a usable tympanogram.</summary>
            public List<TympanogramExport> Ears { get; private set; }

            /// <summary>
            /// CanSend looks only at Ears. Reason can still be set when this is true: one ear was
            /// converted and the other was refused.
            /// </summary>
            public bool CanSend { get { return Ears.Count > 0; } }

            /// <summary>Why the test, or some of its ears, cannot be sent.</summary>
            public string Reason { get; set; }
        }

        /// <summary>
        /// Empty or unreadable data is reported through Reason rather than thrown. The caption is
        /// used only in the log line.
        /// </summary>
        public static Conversion Convert(string dataJson, string caption)
        {
            Conversion result = new Conversion();

            // Whitespace-only text counts as no saved data.
            if (string.IsNullOrWhiteSpace(dataJson))
            {
                result.Reason = "This test has no saved data.";
                return result;
            }

            Dictionary<string, object> root;
            try
            {
                // The serializer's default limit is 2,097,152 characters. Raising it keeps a long
                // saved test from failing to deserialize.
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                root = js.Deserialize<Dictionary<string, object>>(dataJson);
            }
            catch (Exception ex)
            {
                AppLog.Error("TympanometryConverter: the saved test could not be read", ex);
                result.Reason = "BelvaDex's saved data for this test could not be read.";
                return result;
            }

            // The JSON text "null" deserializes to null without throwing, so it needs its own
            // check.
            if (root == null)
            {
                result.Reason = "BelvaDex's saved data for this test could not be read.";
                return result;
            }

            List<string> missing = new List<string>();
            // Left is always converted before right, which fixes the order of Ears and of the
            // joined reasons.
            foreach (string side in new[] { "left", "right" })
            {
                Dictionary<string, object> ear = Branch(root, side);
                // An ear that is absent, or is not a JSON object, is skipped quietly and adds no
                // reason.
                if (ear == null) continue;

                string refusal;
                TympanogramExport export = ConvertOneEar(ear, side, root, out refusal);
                // An ear refused with an empty refusal is dropped without a reason; ConvertOneEar
                // always sets one when it returns null.
                if (export != null) result.Ears.Add(export);
                else if (!string.IsNullOrEmpty(refusal)) missing.Add(refusal);
            }

            // With no ears converted and no refusals, neither side was present at all, hence the
            // generic message.
            if (result.Ears.Count == 0)
            {
                result.Reason = missing.Count > 0
                    ? string.Join(" ", missing.ToArray())
                    : "This test has no tympanogram for either ear.";
            }
            else if (missing.Count > 0)
            {
                // Some ears published, some did not. Keep what can be sent and
                // say what was left out rather than failing the whole test.
                result.Reason = string.Join(" ", missing.ToArray());
            }

            AppLog.Info(string.Format("TympanometryConverter: '{0}' produced {1} ear(s) for NOAH.",
                caption, result.Ears.Count));
            return result;
        }

        private static TympanogramExport ConvertOneEar(Dictionary<string, object> side, string sideName,
                                                       Dictionary<string, object> root, out string refusal)
        {
            refusal = null;

            // Numbers never returns null. An absent or discarded series comes back as an empty
            // list, so the Count checks below cover all three cases.
            List<double> pressures = Numbers(side, "gauge_pressure_dapa");
            List<double> compensated = Numbers(side, "admittance_mmho_meatus_compensated");
            List<double> uncompensated = Numbers(side, "admittance_mmho");

            // Prefer the canal-compensated curve. Fall back to the raw one
            // rather than drop the ear, but only when it actually lines up: a
            // series a point short of the pressures must not be published, it
            // would be the wrong pressure with the wrong compliance.
            List<double> chosen;
            bool curveIsCompensated;
            // An empty compensated series means it was absent or held a non-number. Either way the
            // raw curve is used without logging anything.
            if (compensated.Count > 0 && compensated.Count == pressures.Count)
            {
                chosen = compensated;
                curveIsCompensated = true;
            }
            else
            {
                chosen = uncompensated;
                curveIsCompensated = false;
                // The log is written only when a compensated series existed but had a different
                // length from the pressures.
                if (compensated.Count > 0 && compensated.Count != pressures.Count)
                {
                    AppLog.Error(string.Format(
                        "TympanometryConverter: the {0} ear has {1} compensated points against {2} pressures, so the uncompensated curve was published instead.",
                        sideName, compensated.Count, pressures.Count));
                }
            }

            if (pressures.Count == 0 || chosen.Count == 0)
            {
                refusal = "The " + sideName + " ear has no tympanogram trace.";
                return null;
            }

            // The raw curve must line up with the pressures too, or it is refused.
            if (chosen.Count != pressures.Count)
            {
                refusal = "The " + sideName + " ear's tympanogram has " + chosen.Count + " admittance values against "
                    + pressures.Count + " pressures.";
                return null;
            }

            // With no recorded probe tone, 226 Hz is written and ProbeFrequencyWasRecorded is
            // false, so the two cases stay distinguishable. A value of 226.4 rounds to 226.
            double? probeHz = NullableNumber(side, "probe_hz");

            TympanogramExport export = new TympanogramExport
            {
                Ear = (sideName == "left" ? Ear.Left : Ear.Right),
                ProbeFrequencyHz = probeHz.HasValue ? (int)Math.Round(probeHz.Value) : 226,
                ProbeFrequencyWasRecorded = probeHz.HasValue,
                CurveIsCompensated = curveIsCompensated
            };

            // Points pair by index; both lists have the same length here.
            int shared = Math.Min(pressures.Count, chosen.Count);
            for (int i = 0; i < shared; i++)
            {
                export.Points.Add(new TympanogramPoint { PressureDaPa = pressures[i], AdmittanceMmho = chosen[i] });
            }

            // BelvaDex's own figures. Peak admittance is the highest point on
            // whichever curve is being published.
            Dictionary<string, object> metrics = Branch(side, "metrics");
            // Without a metrics object, every figure stays null apart from the peak admittance,
            // which is set below.
            if (metrics != null)
            {
                export.StaticAdmittanceMmho = NullableNumber(metrics, "sa_mmho");
                export.CanalVolumeCm3 = NullableNumber(metrics, "ecv_cm3");
                export.WidthDaPa = NullableNumber(metrics, "tw_dapa");
                export.PeakPressureDaPa = NullableNumber(metrics, "tpp_dapa");
                // The classification is kept twice: JergerResult is the mapped Jerger type, or
                // null if unmapped, and BelvaDexClassification is the raw text.
                export.JergerResult = JergerFor(Text(metrics, "classification"));
                export.BelvaDexClassification = Text(metrics, "classification");
            }
            // This is computed from the published curve even when metrics is absent. It is null
            // only for an empty curve, which cannot reach this point.
            export.PeakAdmittanceMmho = HighestOf(chosen);

            // Apparatus details. Taken from the test first and from the ear
            // second, whichever is present.
            export.TympanometerMakeModel = FirstNonEmpty(Text(root, "device_model"), Text(side, "device_model"));
            export.TympanometerSerialNumber = FirstNonEmpty(Text(root, "serial"), Text(side, "serial"));
            // An unparseable date is logged and left null; it does not refuse the ear.
            export.LastCalibration = ParseDate(FirstNonEmpty(Text(root, "calibration_date"), Text(side, "calibration_date")));

            return export;
        }

        // ---- reading BelvaDex's JSON without assuming it is complete ----------

        private static Dictionary<string, object> Branch(Dictionary<string, object> root, string key)
        {
            object value;
            // Returns null for a missing key, a JSON null, or a value that is not an object, such
            // as an array or a number.
            if (root == null || !root.TryGetValue(key, out value)) return null;
            return value as Dictionary<string, object>;
        }

        private static string Text(Dictionary<string, object> root, string key)
        {
            object value;
            // Non-string values are turned into text with ToString, so the number 1234 becomes
            // "1234".
            if (root == null || !root.TryGetValue(key, out value) || value == null) return null;
            return value.ToString();
        }

        private static double? NullableNumber(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null) return null;

            // JavaScriptSerializer gives numbers as int, decimal or other numeric types. The
            // common ones are unboxed directly, because a plain cast from object would throw.
            if (value is double) return (double)value;
            if (value is int) return (int)value;
            if (value is decimal) return (double)(decimal)value;

            double number;
            // Everything else, such as long or a quoted "226.5", is parsed with the invariant
            // culture, so a decimal point reads the same on any machine locale.
            if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number;

            AppLog.Error("TympanometryConverter: '" + key + "' could not be read as a number; omitting it.");
            return null;
        }

        private static List<double> Numbers(Dictionary<string, object> root, string key)
        {
            List<double> values = new List<double>();

            object value;
            // An absent key or a JSON null gives an empty series rather than null.
            if (root == null || !root.TryGetValue(key, out value) || value == null) return values;

            IEnumerable series = value as IEnumerable;
            // A scalar value, which is not enumerable, is treated as no series at all.
            if (series == null) return values;

            // JavaScriptSerializer reports numbers as object, so each element
            // has to be checked rather than cast. An element that is not a
            // number empties the series rather than shortening it: a
            // pressure with no admittance beside it is not a point.
            foreach (object item in series)
            {
                if (item is double) values.Add((double)item);
                else if (item is int) values.Add((int)item);
                else if (item is decimal) values.Add((double)(decimal)item);
                else
                {
                    double number;
                    if (item != null && double.TryParse(item.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        values.Add(number);
                    else
                    {
                        AppLog.Error(string.Format(
                            "TympanometryConverter: '{0}' holds a value that is not a number, so the whole series was discarded rather than published with a gap.", key));
                        // The list is cleared, not just left short, so the caller sees an empty
                        // series and treats it as missing.
                        values.Clear();
                        return values;
                    }
                }
            }

            return values;
        }

        // Maps BelvaDex's classification onto the Jerger types NOAH uses.
        // Perforation and blockage are not classifications NOAH knows, so
        // they are published as B: a blocked meatus gives a flat curve that
        // reads as Jerger B.
        private static string JergerFor(string classification)
        {
            // Null or empty maps to null, so JergerResult stays null.
            if (string.IsNullOrEmpty(classification)) return null;

            // Matching ignores case and surrounding spaces, so " as " maps to "AS". Any other text
            // maps to null.
            switch (classification.Trim().ToLowerInvariant())
            {
                case "a": return "A";
                case "as": return "AS";
                case "ad": return "AD";
                case "b": return "B";
                case "c": return "C";
                case "perforation":
                case "blockage": return "B";
                default: return null;
            }
        }

        private static double? HighestOf(List<double> values)
        {
            // An empty or null list has no peak and gives null, not zero.
            if (values == null || values.Count == 0) return null;
            double highest = values[0];
            foreach (double value in values)
            {
                if (value > highest) highest = value;
            }
            return highest;
        }

        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate.Trim();
            }
            return null;
        }

        private static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime parsed;
            // A date carrying an offset is converted to UTC, so "…+02:00" at 12:00 gives 10:00. A
            // date without an offset is kept as written.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                                  DateTimeStyles.AdjustToUniversal, out parsed))
            {
                return parsed;
            }

            AppLog.Error("TympanometryConverter: the date '" + text + "' could not be read; omitting it.");
            return null;
        }
    }
}
