/*
 * Turns a stored NOAH result into a plain-text report, from its raw bytes, type code, format,
 * creation time and description. Describe writes a fixed header, decodes the bytes as UTF-8 XML,
 * and sends the root element to the audiogram or tympanogram writer according to its namespace. A
 * root in any other namespace is named but not described. Every writer appends to the same
 * StringBuilder and reads elements through Value, which turns a missing parent or child into an
 * empty string, so absent fields print blank instead of throwing. Heading, Spaced and Pad shape
 * the layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ZalneLor
{
    // Reads back a result NOAH is holding and describes it as text.
    //
    // Display only: nothing here is written anywhere, and a failure to read is reported as
    // one rather than thrown.
    internal static class StoredResultSummary
    {
        /// <summary>
        /// Compared exactly with the root element's namespace in Describe; a document in any other
        /// namespace falls to the unrecognised branch.
        /// </summary>
        private const string AudiogramNs = "http://www.himsa.com/Measurement/Audiogram/502";
        private const string AdmittanceNs = "http://www.himsa.com/Measurement/Admittance/501";

        public static string Describe(byte[] publicData, short dataTypeCode, short dataFormat, DateTime createdUtc, string description)
        {
            var text = new StringBuilder();
            // A blank description gets a generic title; otherwise the description is trimmed.
            text.AppendLine(string.IsNullOrWhiteSpace(description) ? "Result stored in NOAH" : description.Trim());
            text.AppendLine(new string('=', 72));
            // createdUtc is printed as given, with no zone conversion, so the time shown is
            // whatever the caller passed.
            text.AppendLine("Recorded : " + createdUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            // The type line is written before the payload is checked, so even empty or unreadable
            // results show their code and format.
            text.AppendLine("NOAH type: " + dataTypeCode + ", format " + dataFormat + "   (" + DescribeType(dataTypeCode, dataFormat) + ")");
            text.AppendLine();

            if (publicData == null || publicData.Length == 0)
            { text.AppendLine("NOAH is holding no data for this result."); return text.ToString(); }

            XDocument document;
            // The bytes are always decoded as UTF-8. A parse failure is logged and reported in the
            // text using the parser's own message.
            try { document = XDocument.Parse(Encoding.UTF8.GetString(publicData)); }
            catch (Exception ex)
            { AppLog.Error("StoredResultSummary: the stored document could not be read", ex);
                text.AppendLine("This result could not be read back: " + ex.Message); return text.ToString(); }
            var root = document.Root;
            if (root == null) { text.AppendLine("This result is empty."); return text.ToString(); }

            // Only the namespace is tested, not the root element's local name.
            if (root.Name.NamespaceName == AdmittanceNs) DescribeTympanogram(text, root);
            else if (root.Name.NamespaceName == AudiogramNs) DescribeAudiogram(text, root);
            else
            {
                text.AppendLine("This result was written in a format this module does not read:");
                text.AppendLine("  " + root.Name);
            }
            return text.ToString();
        }

        /// <summary>
        /// Only the type code chooses the label; a code matching none of the three gives
        /// "unrecognised".
        /// </summary>
        private static string DescribeType(short code, short format)
        {
            if (code == Admittance501.LeftDataTypeCode) return "tympanometry, LEFT ear";
            if (code == Admittance501.RightDataTypeCode) return "tympanometry, RIGHT ear";
            if (code == Audiogram502.DataTypeCode) return "audiogram - tone and speech share this type";
            return "unrecognised";
        }

        private static void DescribeAudiogram(StringBuilder text, XElement root)
        {
            XNamespace ns = AudiogramNs;
            // Set by any tone or speech block, so an audiogram that holds only notes still reports
            // that it has no measurements.
            var wroteAnything = false;

            // Tone blocks are written in this fixed order: thresholds, then uncomfortable levels,
            // then most comfortable levels. Each block's element name also serves as its heading.
            foreach (var block in new[] { "ToneThresholdAudiogram", "UncomfortableLevel", "MostComfortableLevel" })
                foreach (var curve in root.Elements(ns + block))
                { DescribeToneCurve(text, ns, curve, block); wroteAnything = true; }

            foreach (var curve in root.Elements(ns + "SpeechReceptionThresholdAudiogram"))
            { DescribeSpeechCurve(text, ns, curve, "Speech reception threshold", "SpeechReceptionPoints"); wroteAnything = true; }

            foreach (var curve in root.Elements(ns + "SpeechDiscriminationAudiogram"))
            { DescribeSpeechCurve(text, ns, curve, "Word recognition", "SpeechDiscriminationPoints"); wroteAnything = true; }

            if (!wroteAnything) text.AppendLine("NOAH is holding this result, but it contains no measurements.");

            // Notes come after all curves, and each notes block is skipped when its element is
            // absent.
            DescribeNotes(text, ns, root.Element(ns + "ToneNotes"), "Tone equipment");
            DescribeNotes(text, ns, root.Element(ns + "SpeechNotes"), "Speech equipment");
        }

        private static void DescribeToneCurve(StringBuilder text, XNamespace ns, XElement curve, string block)
        {
            var conditions = curve.Element(ns + "AudMeasurementConditions");
            // EarOf returns an empty string when the conditions or their output element is
            // missing, leaving only the heading.
            text.AppendLine(Heading(block) + "   " + EarOf(ns, conditions));
            foreach (var point in curve.Elements(ns + "TonePoints"))
            {
                var frequencyHz = Value(ns, point, "StimulusFrequency");
                var levelDbHl = Value(ns, point, "StimulusLevel");
                var status = Value(ns, point, "TonePointStatus");
                var masking = Value(ns, point, "MaskingLevel");
                // Columns are padded to 12, 12 and 34 characters. A longer value gets one trailing
                // space instead, so rows can lose alignment but never run together.
                text.Append("   ").Append(Pad(frequencyHz + " Hz", 12))
                    .Append(Pad(levelDbHl + " dB", 12))
                    .Append(Pad(MeaningOf(status), 34));
                // Masking is added only when a masking level was stored.
                if (!string.IsNullOrEmpty(masking)) text.Append("masked at ").Append(masking).Append(" dB");
                text.AppendLine();
            }
            text.AppendLine();
        }

        private static void DescribeSpeechCurve(StringBuilder text, XNamespace ns, XElement curve, string title, string pointElement)
        {
            var conditions = curve.Element(ns + "AudMeasurementConditions");
            text.AppendLine(Heading(title) + "   " + EarOf(ns, conditions));

            // "NoAuxiliaryParameter" means no material was recorded, so it is not printed.
            var material = Value(ns, conditions, "StimulusAuxiliary");
            // Any other material value is printed with spaces added, for example "SpondaicWords"
            // as "Spondaic Words".
            if (!string.IsNullOrEmpty(material) && material != "NoAuxiliaryParameter")
                text.AppendLine("   Material : " + Spaced(material));

            foreach (var point in curve.Elements(ns + pointElement))
            {
                var level = Value(ns, point, "StimulusLevel");
                var score = Value(ns, point, "ScorePercent");
                var words = Value(ns, point, "NumberOfWords");
                // Level and score are printed even when empty, for example as " dB", while the
                // word count appears only when present.
                text.Append("   ").Append(Pad(level + " dB", 12)).Append(Pad(score + " % correct", 18));
                if (!string.IsNullOrEmpty(words)) text.Append(words).Append(" words right");
                text.AppendLine();
            }
            text.AppendLine();
        }

        private static void DescribeTympanogram(StringBuilder text, XElement root)
        {
            XNamespace ns = AdmittanceNs;
            bool any = false;
            foreach (var test in root.Elements(ns + "TympanogramTest"))
            {
                any = true;
                var conditions = test.Element(ns + "MeasurementCondition");
                text.AppendLine(Heading("Tympanogram"));
                // The probe frequency sits one element deeper than the other conditions. The
                // null-conditional keeps a missing conditions block from throwing, because Value
                // treats a null parent as empty.
                text.AppendLine("   Probe tone   : " + Value(ns, conditions?.Element(ns + "ProbeFrequency"), "Frequency") + " Hz");
                text.AppendLine("   Record mode  : " + Spaced(Value(ns, conditions, "RecordMode")));

                var tymType = Value(ns, test, "Result");
                if (!string.IsNullOrEmpty(tymType)) text.AppendLine("   Type         : " + tymType);

                var peakPressure = Value(ns, test, "Pressure");
                if (!string.IsNullOrEmpty(peakPressure)) text.AppendLine("   Peak pressure: " + peakPressure + " daPa");

                text.AppendLine("   Canal volume : " + NestedValue(ns, test, "CanalVolume"));
                text.AppendLine("   Static adm.  : " + NestedValue(ns, test, "StaticAdmittance"));
                text.AppendLine("   Gradient     : " + NestedValue(ns, test, "Gradient"));
                // Counts every Pt element beneath the test at any depth as a trace point.
                var traces = test.Descendants(ns + "Pt").Count();
                // One point prints "1 point"; none prints "0 points" followed by the warning.
                text.AppendLine("   Trace        : " + traces + " point" + (traces == 1 ? "" : "s") + (traces == 0 ? "  <-- no curve was stored" : ""));
                text.AppendLine();
            }
            if (!any) text.AppendLine("NOAH is holding this result, but it contains no tympanogram.");

            // Reflex tests are only counted, and only as direct children of the root.
            var reflexes = root.Elements(ns + "ReflexTest").Count();
            if (reflexes > 0) text.AppendLine("Acoustic reflex segments: " + reflexes);
        }

        private static string NestedValue(XNamespace ns, XElement test, string blockName)
        {
            var block = test.Element(ns + blockName);
            if (block == null) return "not recorded";
            // The first Y and the first YUnit found anywhere in the block are used, so only one
            // value is shown. A unit without a number still reads "not recorded".
            var number = block.Descendants(ns + "Y").FirstOrDefault();
            var unit = block.Descendants(ns + "YUnit").FirstOrDefault();
            return number == null ? "not recorded" : number.Value + " " + (unit == null ? "" : Spaced(unit.Value));
        }

        private static void DescribeNotes(StringBuilder text, XNamespace ns, XElement notes, string title)
        {
            if (notes == null) return;
            var lines = new System.Collections.Generic.List<string>();
            // Each pair maps an XML element name to its printed label; only non-empty values
            // produce lines.
            foreach (var pair in new[] { new[] { "AudiometerMakeModel", "Instrument" }, new[] { "AudiometerSerialNumber", "Serial" },
                                         new[] { "AudiometerLastCalibration", "Last calibrated" }, new[] { "TestMethod", "Test" } })
            {
                var value = Value(ns, notes, pair[0]);
                if (!string.IsNullOrEmpty(value)) lines.Add("   " + Pad(pair[1], 17) + value);
            }
            // When other notes are present, a missing calibration date is shown as such.
            if (lines.Count > 0)
                foreach (var pair in new[] { new[] { "AudiometerLastCalibration", "Last calibrated" }, new[] { "TympanometerLastCalibration", "Last calibrated" } })
                    if (string.IsNullOrEmpty(Value(ns, notes, pair[0])) && !lines.Exists(l => l.Contains(pair[1])))
                    { lines.Add("   " + Pad(pair[1], 17) + "not recorded"); break; }
            // After the fill-in above, the list is empty only when no note had a value, and then
            // no heading is written. For example, notes holding just TestMethod give a Test line
            // plus a "Last calibrated" line reading "not recorded".
            if (lines.Count == 0) return;
            text.AppendLine(Heading(title));
            foreach (var line in lines) text.AppendLine(line);
            text.AppendLine();
        }

        private static string MeaningOf(string status)
        {
            // Null becomes empty before trimming, so a missing or whitespace status leaves the
            // column blank; an unlisted status is shown as stored.
            switch ((status ?? string.Empty).Trim())
            {
                case "Normal": return "threshold";
                case "NoResponse": return "NO RESPONSE - worse than shown";
                case "AlwaysResponse": return "may hear better than shown";
                case "NotMeasurable": return "could not be measured reliably";
                case "DidNotTest": return "not tested";
                case "CouldNotTest": return "could not be tested";
                case "Unknown": return "outcome not recorded";
                case "": return "";
                default: return status;
            }
        }

        // The ear is read from the signal output; an output naming neither side is
        // shown as both ears.
        private static string EarOf(XNamespace ns, XElement conditions)
        {
            // "Left" is tested before "Right", so an output name containing both words reads as
            // the left ear.
            var output = Value(ns, conditions, "StimulusSignalOutput");
            if (string.IsNullOrEmpty(output)) return string.Empty;
            var side = output.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0 ? "LEFT ear"
                     : output.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0 ? "RIGHT ear" : "both ears";
            var transducer = Value(ns, conditions, "TransducerDescription");
            return side + (string.IsNullOrEmpty(transducer) ? "" : "  (" + transducer + ")");
        }

        private static string Value(XNamespace ns, XElement parent, string name)
        {
            if (parent == null) return string.Empty;
            var element = parent.Element(ns + name);
            // Values are trimmed, and any missing link gives an empty string, never null.
            return element == null ? string.Empty : element.Value.Trim();
        }

        /// <summary>
        /// The dash run is 60 minus the raw text length, with at least 4. For example,
        /// "ToneThresholdAudiogram" (22 characters) gets 38 dashes, measured before Spaced turns it
        /// into "Tone Threshold Audiogram".
        /// </summary>
        private static string Heading(string text) => "-- " + Spaced(text) + " " + new string('-', Math.Max(4, 60 - text.Length));

        // "SpondaicWords" -> "Spondaic Words"
        private static string Spaced(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var text = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                // A space goes only before a capital that follows a character that is not a
                // capital, so a run of capitals stays together. "InsertPhoneLeft" becomes "Insert
                // Phone Left", while "NOAHData" is unchanged.
                if (i > 0 && char.IsUpper(value[i]) && !char.IsUpper(value[i - 1])) text.Append(' ');
                text.Append(value[i]);
            }
            return text.ToString();
        }

        private static string Pad(string value, int width)
            => (value ?? string.Empty).Length >= width ? (value ?? string.Empty) + " " : (value ?? string.Empty).PadRight(width);
    }
}
