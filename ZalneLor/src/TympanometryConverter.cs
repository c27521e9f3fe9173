/*
 * Reads a test's saved JSON and turns each ear's data into a TympanogramExport for the 501
 * builder. Convert parses the text and passes the left and then the right branch to ConvertOneEar.
 * Each ear yields either an export or a refusal sentence, and the refusals are joined into
 * Conversion.Reason. The reader helpers below accept the loosely typed values the serializer
 * produces, returning null or an empty list when a key is missing or unusable. Parse failures are
 * logged and reported through Reason rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace ZalneLor
{
    // Turns a BelvaDex tympanometry test's saved data into what NOAH's 501 standard carries.
    //
    // The compensated admittance is used when it is present and matches the pressures; the
    // uncompensated trace is the fallback.
    internal static class TympanometryConverter
    {
        /// <summary>
        /// Ears holds zero, one or two exports in left-then-right order. Reason can be set while
        /// CanSend is true, when one ear converted and the other was refused.
        /// </summary>
        public sealed class Conversion
        {
            public Conversion() { this.Ears = new List<TympanogramExport>(); }
            public List<TympanogramExport> Ears { get; private set; }

            // Why the BelvaDex result is not wholly convertible, when that is the case.
            public string Reason { get; set; }

            public bool CanSend { get { return this.Ears.Count > 0; } }
        }

        public static Conversion Convert(string dataJson, string caption)
        {
            var result = new Conversion();

            // Blank input returns at once with a reason and without logging.
            if (string.IsNullOrWhiteSpace(dataJson))
            {
                result.Reason = "This test has no saved data.";
                return result;
            }

            Dictionary<string, object> root;
            List<string> refusals;
            try
            {
                // Tympanometry points can run to a graph's worth of doubles per ear, so the
                // serializer's default length limit is lifted.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                root = serializer.Deserialize<Dictionary<string, object>>(dataJson);
            }
            catch (Exception exception)
            {
                AppLog.Error("TympanometryConverter: the saved test could not be read", exception);
                result.Reason = "BelvaDex's saved data for this test could not be read.";
                return result;
            }
            // JSON text that is just null deserializes to a null dictionary, which this check
            // catches separately from a thrown parse error.
            if (root == null)
            {
                result.Reason = "BelvaDex's saved data for this test could not be read.";
                return result;
            }

            refusals = new List<string>();
            // A missing ear branch, or one that is not a JSON object, is skipped without adding a
            // refusal.
            foreach (var earName in new[] { "left", "right" })
            {
                var side = Branch(root, earName);
                if (side == null)
                    continue;
                string refusal;
                var converted = ConvertOneEar(side, earName, root, out refusal);
                if (converted != null)
                    result.Ears.Add(converted);
                else if (!string.IsNullOrEmpty(refusal))
                    refusals.Add(refusal);
            }

            // With no ears converted, Reason is either the joined refusals or a generic message.
            // For example, left refused and right missing gives only the left refusal; both
            // missing gives the generic line.
            if (result.Ears.Count == 0)
                result.Reason = refusals.Count > 0
                    ? string.Join(" ", refusals.ToArray())
                    : "This test has no tympanogram for either ear.";
            else if (refusals.Count > 0)
                result.Reason = string.Join(" ", refusals.ToArray());

            // This line is logged for every parsed document, including one that produced zero
            // ears.
            AppLog.Info(string.Format(
                "TympanometryConverter: '{0}' produced {1} ear(s) for NOAH.",
                caption, result.Ears.Count));

            return result;
        }

        /// <summary>
        /// On success this returns the export with refusal left null. Otherwise it returns null and
        /// refusal holds one sentence naming the side.
        /// </summary>
        private static TympanogramExport ConvertOneEar(Dictionary<string, object> side, string sideName,
            Dictionary<string, object> root, out string refusal)
        {
            refusal = null;

            var pressures = Numbers(side, "gauge_pressure_dapa");
            // Compensated when available and coherent with the pressures; otherwise the
            // uncompensated trace, labelled as such by isCompensated below.
            var compensated = Numbers(side, "admittance_mmho_meatus_compensated");
            var uncompensated = Numbers(side, "admittance_mmho");

            // The same test chooses the trace and sets the flag. For example, with 80 pressures,
            // 80 compensated values are used as compensated; 79 compensated values are logged and
            // the uncompensated trace is used instead, if it also has 80 values.
            var admittance = compensated.Count > 0 && compensated.Count == pressures.Count
                ? compensated
                : uncompensated;
            var isCompensated = compensated.Count > 0 && compensated.Count == pressures.Count;

            if (compensated.Count > 0 && compensated.Count != pressures.Count)
                AppLog.Error(string.Format(
                    "TympanometryConverter: the {0} ear has {1} compensated points against {2} pressures, so the uncompensated curve was published instead.",
                    sideName, compensated.Count, pressures.Count));

            // A curve with no points under it is refused outright.
            if (pressures.Count == 0 || admittance.Count == 0)
            {
                // This covers a missing pressure series, a missing admittance series, and a series
                // discarded by Numbers because of a non-numeric value.
                refusal = "The " + sideName + " ear has no tympanogram trace.";
                return null;
            }

            // The uncompensated trace must line up with the pressures too, or it is refused.
            if (admittance.Count != pressures.Count)
            {
                // For example, with 79 uncompensated values against 80 pressures, this ear is
                // refused, because there is no way to pair the values by index.
                refusal = "The " + sideName + " ear's tympanogram has " + admittance.Count + " admittance values against "
                    + pressures.Count + " pressures.";
                return null;
            }

            // A missing or unreadable probe_hz falls back to 226, and a recorded value is rounded
            // to an int, so 1000.4 becomes 1000.
            double? probe = NullableNumber(side, "probe_hz");

            // Any side name other than "left" becomes Right; Convert passes only "left" and
            // "right".
            var export = new TympanogramExport
            {
                Ear = sideName == "left" ? Ear.Left : Ear.Right,
                ProbeFrequencyHz = probe.HasValue ? (int)Math.Round(probe.Value) : 226,
                ProbeFrequencyWasRecorded = probe.HasValue,
                CurveIsCompensated = isCompensated
            };

            // Both lists have the same length here.
            int count = Math.Min(pressures.Count, admittance.Count);
            // Points are paired by index, so the i-th pressure goes with the i-th admittance
            // value.
            for (int i = 0; i < count; i++)
            {
                export.Points.Add(new TympanogramPoint
                {
                    PressureDaPa = pressures[i],
                    AdmittanceMmho = admittance[i]
                });
            }

            // Without a metrics branch, all five measures and the classification stay null, and
            // the builder omits their elements.
            var metrics = Branch(side, "metrics");
            if (metrics != null)
            {
                export.StaticAdmittanceMmho = NullableNumber(metrics, "sa_mmho");
                export.CanalVolumeCm3 = NullableNumber(metrics, "ecv_cm3");
                export.WidthDaPa = NullableNumber(metrics, "tw_dapa");
                export.PeakPressureDaPa = NullableNumber(metrics, "tpp_dapa");
                // An unrecognised classification yields no Jerger letter, but the raw text is
                // still kept in the next property.
                export.JergerResult = JergerFor(Text(metrics, "classification"));
                export.BelvaDexClassification = Text(metrics, "classification");
            }

            // Peak admittance is the highest point on the trace itself, taken over the same curve
            // being reported.
            export.PeakAdmittanceMmho = HighestOf(admittance);

            // A root-level value wins over the ear-level one, and a whitespace-only candidate
            // counts as empty; the chosen value is trimmed.
            export.TympanometerMakeModel = FirstNonEmpty(Text(root, "device_model"), Text(side, "device_model"));
            export.TympanometerSerialNumber = FirstNonEmpty(Text(root, "serial"), Text(side, "serial"));
            // An unreadable date is logged and left null, so the builder can still write Notes
            // from make and serial alone.
            export.LastCalibration = ParseDate(FirstNonEmpty(Text(root, "calibration_date"), Text(side, "calibration_date")));

            return export;
        }

        // ---------------------------------------------------------------
        // Reading the JSON
        //
        // The serializer yields Dictionary<string, object>, arrays and the primitive types, so
        // every read below states which type it expects rather than assuming one.
        // ---------------------------------------------------------------

        private static Dictionary<string, object> Branch(Dictionary<string, object> root, string key)
        {
            // This returns null both for a missing key and for a value that is not a JSON object,
            // so callers treat the two cases alike.
            object value;
            if (root == null || !root.TryGetValue(key, out value))
                return null;
            return value as Dictionary<string, object>;
        }

        private static string Text(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null)
                return null;
            // Any non-null value is turned into a string, so a numeric JSON value comes back as
            // its text.
            return value.ToString();
        }

        /// <summary>
        /// Native double, int and decimal values are converted directly. Anything else is parsed
        /// from its text with the invariant culture, so the string "12.5" gives 12.5, while "abc"
        /// is logged and returns null.
        /// </summary>
        private static double? NullableNumber(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null)
                return null;
            if (value is double) return (double)value;
            if (value is int) return (int)value;
            if (value is decimal) return (double)(decimal)value;
            double parsed;
            if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return parsed;
            AppLog.Error("TympanometryConverter: '" + key + "' could not be read as a number; omitting it.");
            return null;
        }

        // An empty list when the key is missing or any value in it is not a number, because a
        // series with a gap is worse than no series.
        private static List<double> Numbers(Dictionary<string, object> root, string key)
        {
            var result = new List<double>();
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null)
                return result;

            // A JSON array comes through as an enumerable; a non-sequence value, such as a single
            // number, yields an empty list.
            var sequence = value as IEnumerable;
            if (sequence == null)
                return result;

            foreach (var item in sequence)
            {
                if (item is double) { result.Add((double)item); continue; }
                if (item is int) { result.Add((int)item); continue; }
                if (item is decimal) { result.Add((double)(decimal)item); continue; }
                double parsed;
                if (item != null && double.TryParse(item.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    result.Add(parsed);
                    continue;
                }
                AppLog.Error(string.Format(
                    "TympanometryConverter: '{0}' holds a value that is not a number, so the whole series was discarded rather than published with a gap.", key));
                // One bad item empties the result. For example, [1, "x", 3] returns an empty list,
                // not [1, 3].
                result.Clear();
                return result;
            }

            return result;
        }

        // ---------------------------------------------------------------
        // Judgements
        // ---------------------------------------------------------------

        // BelvaDex's classification names, onto the letters NOAH transcribes.
        private static string JergerFor(string classification)
        {
            // Matching ignores case and surrounding spaces, so " As " gives "AS", and
            // "perforation" or "blockage" both map to "B". Unknown names give null.
            if (string.IsNullOrEmpty(classification))
                return null;
            switch (classification.Trim().ToLowerInvariant())
            {
                case "a": return "A";
                case "as": return "AS";
                case "ad": return "AD";
                case "b": return "B";
                case "c": return "C";
                case "perforation": return "B";
                case "blockage": return "B";
                default: return null;
            }
        }

        /// <summary>
        /// The scan starts from the first element, so negative traces work too. For example, [0.2,
        /// 0.9, 0.5] gives 0.9, and an empty list gives null.
        /// </summary>
        private static double? HighestOf(List<double> values)
        {
            if (values == null || values.Count == 0)
                return null;
            double highest = values[0];
            foreach (var value in values)
            {
                if (value > highest)
                    highest = value;
            }
            return highest;
        }

        /// <summary>
        /// Candidates are tried in argument order, and the first one that is not null, empty or
        /// whitespace is returned trimmed.
        /// </summary>
        private static string FirstNonEmpty(params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate))
                    return candidate.Trim();
            }
            return null;
        }

        private static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            DateTime value;
            // The text is read under the invariant culture, and AdjustToUniversal converts a time
            // that carries a zone offset to UTC before it is stored.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out value))
                return value;
            AppLog.Error("TympanometryConverter: the date '" + text + "' could not be read; omitting it.");
            return null;
        }
    }
}
