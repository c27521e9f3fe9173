using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ZalneLor
{
    /// <summary>
    /// Shapes a parked real-ear session into the <see cref="RealEar500.RealEarExport"/>
    /// transaction the wire protocol can send.
    ///
    /// This class never touches the wire and never logs ear levels.
    ///
    /// It does not send the aided curves or the prescription targets on a
    /// session whose levels were not SPL-calibrated: NOAH would read the
    /// instrument's display scale as dB SPL.
    /// When the honest answer is "none", <see cref="Convert"/> says so
    /// and names it.
    /// </summary>
    internal static class RealEarConverter
    {
        /// <summary>
        /// One conversion's result: each ear's transaction, or the reason
        /// nothing (or not everything) could be sent.
        /// </summary>
        internal sealed class RealEarConversion
        {
            public RealEar500.RealEarExport Left { get; set; }
            public RealEar500.RealEarExport Right { get; set; }

            /// <summary>
            /// Set when NOTHING could be sent - the data could not be read,
            /// or there was no measured curve at all.
            /// </summary>
            public string Refusal { get; set; }

            /// <summary>
            /// Set when something WAS sent, but not the whole session:
            /// an uncalibrated session, or prescription targets that
            /// were drawn by a stand-in rule rather than the named one.
            /// Shown beside the "sent" notice, so a measurement is never
            /// claimed to be more than it is. Null when the whole
            /// session went.
            /// </summary>
            public string Caveat { get; set; }

            public bool CanSend
            {
                get { return Refusal == null && (Left != null || Right != null); }
            }
        }

        /// <summary>
        /// The newest session schema this module was built to read.
        /// </summary>
        internal const int NewestRemSessionSchemaThisModuleKnows = 9;

        /// <summary>
        /// Whether a session's declared schema is newer than every one
        /// this module was built to read. A session with no stamp is not
        /// newer.
        /// </summary>
        internal static bool RemSessionSchemaIsNewerThanThisModuleKnows(double? schemaVersion)
        {
            return schemaVersion.HasValue
                && schemaVersion.Value > NewestRemSessionSchemaThisModuleKnows;
        }

        public static RealEarConversion Convert(string dataJson)
        {
            var conversion = new RealEarConversion();

            if (string.IsNullOrWhiteSpace(dataJson))
            {
                conversion.Refusal = "This real-ear test has no saved data.";
                return conversion;
            }

            Dictionary<string, object> root;
            try
            {
                // MaxJsonLength is raised because the serializer's default limit can reject a
                // large session.
                root = new JavaScriptSerializer
                {
                    MaxJsonLength = int.MaxValue
                }.Deserialize<Dictionary<string, object>>(dataJson);
            }
            catch (Exception ex)
            {
                AppLog.Error("RealEarConverter: the saved real-ear data could not be read", ex);
                // The parser's message goes into the refusal shown to the user, and the full
                // exception goes to the log.
                conversion.Refusal = "The saved real-ear data could not be read: " + ex.Message;
                return conversion;
            }

            if (root == null)
            {
                conversion.Refusal = "The saved real-ear data is empty.";
                return conversion;
            }

            int[] bandFrequencies = ReadBandFrequencies(root);
            bool levelsAreDbSpl = Flag(root, "levels_are_db_spl");
            bool speakerLevelled = Flag(root, "speaker_levelled");
            string formula = Text(root, "prescription_formula");
            double? customLevel = NullableNumber(root, "custom_stimulus_level_db");
            double? schemaVersion = NullableNumber(root, "schema_version");

            // A newer schema is only logged and never refused. The export goes ahead with whatever
            // keys this module can read.
            if (RemSessionSchemaIsNewerThanThisModuleKnows(schemaVersion))
            {
                AppLog.Error("RealEarConverter: WARNING - the session's schema_version " + schemaVersion.Value
                    + " is newer than this module knows (" + NewestRemSessionSchemaThisModuleKnows
                    + "); the export may be incomplete.");
            }

            // Each ear carries the session's schema, so its targets can be
            // judged by the rules of that schema.
            foreach (string side in new[] { "left", "right" })
            {
                Dictionary<string, object> ear = Branch(root, side);
                // Each ear is stamped here before ConvertEar runs, so that AddTarget can apply the
                // schema-3 rule through SchemaVersionOf. Without a declared schema no stamp is
                // written and the ear reads as schema 0.
                if (ear != null && schemaVersion.HasValue)
                {
                    // This writes into the parsed tree itself, not into a copy. Branch later
                    // returns the same dictionary, which is how the stamp reaches ConvertEar.
                    ear["__schema_version"] = schemaVersion.Value;
                }
            }

            string provenance = Text(root, "prescription_provenance");
            // Each side is judged on its own provenance, so one ear's targets can be held back
            // while the other's are sent.
            bool leftWasDrawnByAnotherRuleThanTheOneNamed =
                TargetsWereDrawnByAnotherRuleThanTheOneNamed(provenance, "left");
            bool rightWasDrawnByAnotherRuleThanTheOneNamed =
                TargetsWereDrawnByAnotherRuleThanTheOneNamed(provenance, "right");

            if (leftWasDrawnByAnotherRuleThanTheOneNamed
                || rightWasDrawnByAnotherRuleThanTheOneNamed)
            {
                string sides = leftWasDrawnByAnotherRuleThanTheOneNamed && rightWasDrawnByAnotherRuleThanTheOneNamed
                    ? "left and right ears" : leftWasDrawnByAnotherRuleThanTheOneNamed ? "left ear" : "right ear";
                AppLog.Info("RealEarConverter: the targets of the " + sides + " were drawn by another rule than '" + formula + "' - they are not sent.");
            }

            conversion.Left = ConvertEar(
                Branch(root, "left"), bandFrequencies, root, levelsAreDbSpl, speakerLevelled, formula, customLevel, dataJson, !leftWasDrawnByAnotherRuleThanTheOneNamed);
            conversion.Right = ConvertEar(
                Branch(root, "right"), bandFrequencies, root, levelsAreDbSpl, speakerLevelled, formula, customLevel, dataJson, !rightWasDrawnByAnotherRuleThanTheOneNamed);

            if (conversion.Left == null && conversion.Right == null)
            {
                // Both ears came back null. With levels in dB SPL that means no curve of any kind
                // was found. Without them only the gain curves could have counted, so the refusal
                // says which case this is.
                conversion.Refusal = levelsAreDbSpl
                    ? "This real-ear session holds no measured curves, so there is nothing to send."
                    : "This real-ear session holds no unaided or occluded curve. The aided responses cannot be sent on their own because the reference microphones were not SPL-calibrated for this session, so their levels are on the instrument's display scale and NOAH would read them as dB SPL.";
                return conversion;
            }

            if (!levelsAreDbSpl)
            {
                conversion.Caveat =
                    "The unaided and occluded gain curves were sent. The aided responses and the prescription targets were NOT: the reference microphones were not SPL-calibrated for this session, so those levels are on the instrument's display scale and NOAH would read them as dB SPL. The complete session travels with the measurement and can be read back in BelvaDex.";
            }
            else if (leftWasDrawnByAnotherRuleThanTheOneNamed
                || rightWasDrawnByAnotherRuleThanTheOneNamed)
            {
                string sides = leftWasDrawnByAnotherRuleThanTheOneNamed && rightWasDrawnByAnotherRuleThanTheOneNamed
                    ? "left and right ears" : leftWasDrawnByAnotherRuleThanTheOneNamed ? "left ear" : "right ear";
                conversion.Caveat =
                    "The prescription targets of the " + sides + " were NOT sent: they were drawn by a stand-in rule, not by "
                    + (string.IsNullOrWhiteSpace(formula) ? "the rule named in the session" : formula)
                    + ", so the rule name NOAH would show is not the rule that drew them. The curves were sent. The complete session travels with the measurement and can be read back in BelvaDex.";
            }

            return conversion;
        }

        /// <summary>
        /// Whether the provenance text says this side's targets were drawn
        /// by a stand-in ("(asked for ..."). No such marker anywhere means
        /// no. When the marker is present but the text is not in the
        /// "LEFT ear: ... |   RIGHT ear: ..." shape, the side cannot be told
        /// apart and both sides answer yes.
        /// </summary>
        internal static bool TargetsWereDrawnByAnotherRuleThanTheOneNamed(string provenance, string side)
        {
            const string askedFor = "(asked for ";
            const string rightMarker = "|   RIGHT ear: ";

            // With no "(asked for " anywhere in the text, the answer is no for both sides,
            // including when the provenance is null or empty.
            if (string.IsNullOrEmpty(provenance)
                || provenance.IndexOf(askedFor, StringComparison.Ordinal) < 0)
            {
                return false;
            }

            int rightStart = provenance.IndexOf(rightMarker, StringComparison.Ordinal);
            if (!provenance.StartsWith("LEFT ear: ", StringComparison.Ordinal) || rightStart < 0)
            {
                return true;
            }

            // leftPart runs from the start up to the right marker, and rightPart is everything
            // after it. For example, "LEFT ear: NAL |   RIGHT ear: DSL (asked for X)" gives yes
            // for right only.
            string leftPart = provenance.Substring(0, rightStart);
            string rightPart = provenance.Substring(rightStart + rightMarker.Length);
            return (side == "left" ? leftPart : rightPart).IndexOf(askedFor, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Builds one ear's transaction. <c>targetsMayBeSent</c> is false
        /// when the session's provenance marks this ear's targets as drawn
        /// by a stand-in rule. Returns null when there is nothing the ear
        /// may honestly claim - no measured curve at all - which is what
        /// keeps a failed session from looking identical to the last
        /// successful one.
        /// </summary>
        private static RealEar500.RealEarExport ConvertEar(
            Dictionary<string, object> ear,
            int[] bandFrequencies,
            Dictionary<string, object> root,
            bool levelsAreDbSpl,
            bool speakerLevelled,
            string formula,
            double? customLevel,
            string wholeSessionJson,
            bool targetsMayBeSent)
        {
            if (ear == null)
            {
                return null;
            }

            var export = new RealEar500.RealEarExport();

            // Gain curves always travel.
            export.Unaided = GainCurve(ear, "reug", bandFrequencies, "UnaidedResponse");
            export.Occluded = GainCurve(ear, "reog", bandFrequencies, "OccludedResponse");

            // Aided responses and targets are only built on an SPL-calibrated session. Gain curves
            // are differences between levels, so they are sent either way.
            if (levelsAreDbSpl)
            {
                AddAided(export, ear, "rear50", bandFrequencies, new decimal(50), speakerLevelled);
                AddAided(export, ear, "rear65", bandFrequencies, new decimal(65), speakerLevelled);
                AddAided(export, ear, "rear85", bandFrequencies, new decimal(85), speakerLevelled);
                AddAided(export, ear, "rear_custom", bandFrequencies,
                    customLevel.HasValue ? (decimal)customLevel.Value : default(decimal?), speakerLevelled);

                if (targetsMayBeSent)
                {
                    // Targets are placed at the audiogram's frequencies, not at the band
                    // frequencies. When the ear has no audiogram this is empty, so no target
                    // points are made.
                    int[] targetFrequencies = AudiogramFrequencies(ear);

                    AddTarget(export, ear, "target50", targetFrequencies, formula, new decimal(50));
                    AddTarget(export, ear, "target65", targetFrequencies, formula, new decimal(65));
                    AddTarget(export, ear, "target85", targetFrequencies, formula, new decimal(85));
                    AddTarget(export, ear, "target_custom", targetFrequencies, formula,
                        customLevel.HasValue ? (decimal)customLevel.Value : default(decimal?));
                }
            }

            // The ear is dropped when nothing at all survived for it, even if its branch exists.
            // This lets Convert refuse rather than send an empty transaction.
            if (!export.HasAnythingToSend)
            {
                return null;
            }

            // Every ear that is sent carries the whole session, including the parts held back.
            // This is what lets the complete session be read back later.
            export.PrivatePayload = wholeSessionJson;
            return export;
        }

        private static RealEar500.Curve GainCurve(
            Dictionary<string, object> ear, string key, int[] bandFrequencies, string identification)
        {
            List<double?> values = NullableNumbers(ear, key);
            if (values == null)
            {
                return null;
            }

            var curve = new RealEar500.Curve
            {
                MeasurementIdentification = identification,
                SignalType = "PinkNoise",
                SignalOutput = "FreeField",
                MeasurementMode = "FastFourierTransform",
                UseRealEarCoupler = false,
                SignalLevel = null
            };
            // Values are matched to frequencies by position, so a null value is skipped rather
            // than removed. Removing it would shift every later point onto the wrong frequency.
            int pointCount = Math.Min(values.Count, bandFrequencies.Length);
            for (int i = 0; i < pointCount; i++)
            {
                if (!values[i].HasValue)
                {
                    continue;
                }
                curve.Points.Add(new RealEar500.CurvePoint
                {
                    FrequencyHz = bandFrequencies[i],
                    // Gain is a ratio: 0 dB reference.
                    InputDb = 0m,
                    OutputDb = (decimal)values[i].Value
                });
            }

            // A curve whose values are all null is treated as not measured, not as a curve with no
            // points.
            return curve.Points.Count > 0 ? curve : null;
        }

        /// <summary>
        /// The schema the session declared, as stamped onto this ear by
        /// <see cref="Convert"/>; 0 when there is none.
        /// </summary>
        private static int SchemaVersionOf(Dictionary<string, object> ear)
        {
            object value;
            if (ear == null || !ear.TryGetValue("__schema_version", out value) || value == null)
            {
                return 0;
            }
            double? version = AsNumber(value, "schema_version");
            if (!version.HasValue)
            {
                return 0;
            }
            // Any fraction in the declared schema is cut off, so 3.9 counts as schema 3.
            return (int)version.Value;
        }

        private static List<double?> TargetInput(Dictionary<string, object> ear, string key)
        {
            object block;
            if (ear == null || !ear.TryGetValue(key, out block) || block == null)
            {
                return null;
            }
            var map = block as Dictionary<string, object>;
            if (map == null)
            {
                return null;
            }
            return NullableNumbers(map, "input_db");
        }

        private static decimal? MeasuredOverall(Dictionary<string, object> ear, string key)
        {
            object block;
            if (ear == null || !ear.TryGetValue(key, out block) || block == null)
            {
                return null;
            }
            var map = block as Dictionary<string, object>;
            if (map == null)
            {
                return null;
            }
            double? overall = NullableNumber(map, "input_overall_db");
            if (!overall.HasValue)
            {
                return null;
            }
            return (decimal)overall.Value;
        }

        private static List<double?> MeasuredInput(Dictionary<string, object> ear, string key)
        {
            object block;
            if (ear == null || !ear.TryGetValue(key, out block) || block == null)
            {
                return null;
            }
            var map = block as Dictionary<string, object>;
            if (map == null)
            {
                return null;
            }
            return NullableNumbers(map, "input_db");
        }

        private static void AddAided(
            RealEar500.RealEarExport export,
            Dictionary<string, object> ear,
            string key,
            int[] bandFrequencies,
            decimal? stimulusLevel,
            bool speakerLevelled)
        {
            List<double?> values = NullableNumbers(ear, key);
            if (values == null)
            {
                return;
            }

            List<double?> measuredInput = MeasuredInput(ear, key);
            decimal? measuredOverall = MeasuredOverall(ear, key);

            // A levelled speaker's measured overall level replaces the
            // nominal one.
            if (measuredOverall.HasValue && speakerLevelled)
            {
                stimulusLevel = measuredOverall;
            }

            var curve = new RealEar500.Curve
            {
                MeasurementIdentification = "AidedResponse",
                SignalType = "SpeechNoise",
                SignalOutput = "FreeField",
                MeasurementMode = "FastFourierTransform",
                UseRealEarCoupler = false,
                // Without a levelled speaker no overall level is claimed.
                SignalLevel = speakerLevelled ? stimulusLevel : null
            };

            // When the curve and the frequency list differ in length, the extra entries are
            // ignored. A null value skips its band but keeps the indices aligned, and so does a
            // band with neither a measured input nor a stimulus level.
            for (int index = 0; index < values.Count && index < bandFrequencies.Length; index++)
            {
                if (!values[index].HasValue || (!stimulusLevel.HasValue
                    && !(measuredInput != null && index < measuredInput.Count && measuredInput[index].HasValue)))
                {
                    continue;
                }
                curve.Points.Add(new RealEar500.CurvePoint
                {
                    FrequencyHz = bandFrequencies[index],
                    // The band's measured input where there is one,
                    // otherwise the stimulus level.
                    InputDb = measuredInput != null && index < measuredInput.Count
                        && measuredInput[index].HasValue
                        ? (decimal)measuredInput[index].Value
                        : (stimulusLevel.HasValue ? stimulusLevel.Value : 0m),
                    OutputDb = (decimal)values[index].Value
                });
            }

            if (curve.Points.Count > 0)
            {
                export.AidedResponses.Add(curve);
            }
        }

        private static void AddTarget(
            RealEar500.RealEarExport export,
            Dictionary<string, object> ear,
            string key,
            int[] targetFrequencies,
            string formula,
            decimal? stimulusLevel)
        {
            List<double?> values = NullableNumbers(ear, key);
            if (values == null)
            {
                return;
            }

            List<double?> inputDb = TargetInput(ear, key);
            // From schema 3 on, a target with no band input is dropped rather than falling back to
            // the stimulus level. An unstamped ear reads as 0 and keeps the fallback.
            if (inputDb == null && SchemaVersionOf(ear) >= 3)
            {
                AppLog.Error("RealEarConverter: schema-3 target '" + key + "' carries no band input; not exported (its gain cannot be stated honestly).");
                return;
            }
            // With neither band inputs nor a stimulus level there is nothing to subtract, so this
            // target is not exported.
            if (inputDb == null && !stimulusLevel.HasValue)
            {
                return;
            }

            var target = new RealEar500.TargetCurve
            {
                FittingRule = FittingRuleFor(formula),
                RuleName = string.IsNullOrWhiteSpace(formula) ? null : formula,
                CouplerType = "RealEar",
                SignalLevel = stimulusLevel
            };

            // Target gain is the target level less the band's input, or
            // less the stimulus level where the band has no input.
            for (int index = 0; index < values.Count && index < targetFrequencies.Length; index++)
            {
                if (!values[index].HasValue)
                {
                    continue;
                }
                decimal? bandInput = inputDb != null && index < inputDb.Count && inputDb[index].HasValue
                    ? (decimal)inputDb[index].Value
                    : default(decimal?);
                // A band with no input of its own uses the stimulus level. For example, a target
                // of 80 dB with a 65 dB stimulus gives a gain of 15 dB.
                if (bandInput.HasValue || stimulusLevel.HasValue)
                {
                    target.Points.Add(new RealEar500.TargetPoint
                    {
                        FrequencyHz = targetFrequencies[index],
                        TargetGainDb = (decimal)values[index].Value
                            - (bandInput.HasValue ? bandInput.Value : stimulusLevel.Value)
                    });
                }
            }

            if (target.Points.Count > 0)
            {
                export.Targets.Add(target);
            }
        }

        /// <summary>
        /// The fitting-rule word NOAH is given for a session's formula:
        /// Undefined when none was named, User1 for a rule NOAH has no
        /// word for.
        /// </summary>
        private static string FittingRuleFor(string formula)
        {
            if (string.IsNullOrWhiteSpace(formula))
            {
                return "Undefined";
            }
            // Case and surrounding spaces are ignored, so " dsl " maps to DSL. Any name not listed
            // here becomes User1, and RuleName still carries the original text.
            switch (formula.Trim().ToUpperInvariant())
            {
                case "DSL":
                    return "DSL";
                case "POGO":
                    return "POGO";
                case "BERGER":
                    return "Berger";
                case "HALFGAIN":
                case "HALF GAIN":
                    return "HalfGain";
                default:
                    return "User1";
            }
        }

        /// <summary>
        /// The standard eleven, used when a session names no band
        /// frequencies of its own.
        /// </summary>
        private static readonly int[] FallbackBandFrequencies =
            { 125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000 };

        /// <summary>
        /// The frequencies of the ear's audiogram, at which its targets
        /// were prescribed. Empty when the ear carries none.
        /// </summary>
        private static int[] AudiogramFrequencies(
            Dictionary<string, object> ear)
        {
            List<double?> values = NullableNumbers(Branch(ear, "audiogram"), "frequencies_hz");
            if (values == null || values.Count == 0)
            {
                return new int[0];
            }

            int[] result = new int[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                // A null frequency becomes 0 rather than being removed, which keeps each value at
                // the same position as its target value.
                result[i] = values[i].HasValue ? (int)System.Math.Round(values[i].Value) : 0;
            }
            return result;
        }

        /// <summary>
        /// The band frequencies a session was recorded at, from the root
        /// block's "bands"; the standard eleven when it names none.
        /// </summary>
        private static int[] ReadBandFrequencies(Dictionary<string, object> root)
        {
            List<double?> values = NullableNumbers(Branch(root, "bands"), "frequencies_hz");
            if (values == null || values.Count == 0)
            {
                AppLog.Info("RealEarConverter: the session did not name its band frequencies; using BelvaDex's standard eleven.");
                // The shared array is returned directly, so callers must never write into the
                // result.
                return FallbackBandFrequencies;
            }

            int[] result = new int[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                // A null frequency becomes 0 here too, for the same reason: removing it would
                // shift every later band out of line with its level values.
                result[i] = values[i].HasValue ? (int)System.Math.Round(values[i].Value) : 0;
            }
            return result;
        }


        // --- helpers over the module's plain Dictionary/List shapes ---

        private static Dictionary<string, object> Branch(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value))
            {
                return null;
            }
            // A value that exists but is not an object gives null, the same as a missing key.
            return value as Dictionary<string, object>;
        }

        private static string Text(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            return value.ToString();
        }

        private static bool Flag(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null)
            {
                return false;
            }
            if (value is bool)
            {
                return (bool)value;
            }
            bool parsed;
            // Anything that is neither a bool nor the text "true" or "false" reads as false. A
            // string "True" reads as true.
            return bool.TryParse(value.ToString(), out parsed) && parsed;
        }

        private static double? NullableNumber(Dictionary<string, object> root, string key)
        {
            object value;
            if (root == null || !root.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            return AsNumber(value, key);
        }

        /// <summary>
        /// A bare array, or one nested block whose numbers sit under
        /// <c>values</c> (or, failing that, <c>levels</c>).
        /// </summary>
        private static List<double?> NullableNumbers(Dictionary<string, object> root, string key)
        {
            object block;
            if (root == null || !root.TryGetValue(key, out block) || block == null)
            {
                return null;
            }

            var map = block as Dictionary<string, object>;
            if (map != null)
            {
                object inner;
                // "levels" is read only when "values" is missing or null. A block with neither is
                // logged and counts as not measured.
                if ((!map.TryGetValue("values", out inner) || inner == null)
                    && (!map.TryGetValue("levels", out inner) || inner == null))
                {
                    AppLog.Error("RealEarConverter: '" + key + "' is an object without 'values'; treating it as not measured.");
                    return null;
                }
                block = inner;
            }

            var enumerable = block as System.Collections.IEnumerable;
            // A string is enumerable in C# but must not be read as an array, because each of its
            // characters would be taken as a separate number.
            if (enumerable == null || block is string)
            {
                AppLog.Error("RealEarConverter: '" + key + "' was not an array; treating it as not measured.");
                return null;
            }

            var result = new List<double?>();
            foreach (object item in enumerable)
            {
                // A null entry is kept in place so that later values stay at their own band
                // positions.
                if (item == null)
                {
                    result.Add(null);
                    continue;
                }
                result.Add(AsNumber(item, key));
            }
            return result;
        }

        private static double? AsNumber(object value, string key)
        {
            if (value is double)
            {
                return (double)value;
            }
            if (value is int)
            {
                // The serializer gives whole JSON numbers as int and fractional ones as decimal,
                // so both are widened to double here.
                return (int)value;
            }
            if (value is decimal)
            {
                return (double)(decimal)value;
            }

            // Always '.' as the decimal separator: the levels cross a
            // wire that is sent as "1.5" in every culture. Parsing under
            // the current culture would misread "1.5" on an lv_LV machine
            // as 15.
            double parsed;
            if (double.TryParse(
                value.ToString(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out parsed))
            {
                return parsed;
            }

            AppLog.Error("RealEarConverter: '" + key + "' held a value that could not be read as a number ("
                + (value != null ? value.ToString() : "") + "); omitting it.");
            return null;
        }
    }
}
