/*
 * Serializes one ear's TympanogramExport into UTF-8 XML bytes in the admittance format numbered
 * 501. Build owns the in-memory stream and the writer. It opens the root element, calls
 * WriteTympanogramTest and then WriteNotes to append their sections in that fixed order, and
 * closes the root before copying the stream out. Each section writer closes every element it opens
 * before returning. Nullable measures are written only when they have a value; an absent one
 * leaves its whole element out rather than writing it empty.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ZalneLor
{
    // NOAH's admittance module-level standard, DataFormat 501.
    internal static class Admittance501
    {
        /// <summary>
        /// Build also writes this number as the root's Version attribute, so the format code and
        /// the document's version stay in step.
        /// </summary>
        public const short DataFormat = 501;

        /// <summary>
        /// These codes are handed out per ear through DataTypeCodeFor; nothing in this class writes
        /// them into the XML.
        /// </summary>
        public const short LeftDataTypeCode = 15;
        public const short RightDataTypeCode = 16;

        /// <summary>
        /// The namespace is given only on the root element; every other element here is written
        /// unprefixed beneath it.
        /// </summary>
        private const string Namespace = "http://www.himsa.com/Measurement/Admittance/501";

        /// <summary>
        /// Left and Right each map to their own code; any other Ear value throws rather than
        /// defaulting to a side.
        /// </summary>
        public static short DataTypeCodeFor(Ear ear)
        {
            switch (ear)
            {
                case Ear.Left: return LeftDataTypeCode;
                case Ear.Right: return RightDataTypeCode;
                default:
                    throw new InvalidOperationException(
                        "A tympanogram must be for the left or the right ear.");
            }
        }

        public static byte[] Build(TympanogramExport export)
        {
            if (export == null)
                throw new ArgumentNullException("export");

            // UTF8Encoding(false) keeps a byte-order mark out of the bytes, while the XML
            // declaration is still emitted and the output stays unindented.
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                OmitXmlDeclaration = false
            };

            // The writer is disposed before ToArray so its buffered output reaches the stream;
            // reading the stream inside the inner using block could return a truncated document.
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("AcousticImmittanceAssessment", Namespace);
                    writer.WriteAttributeString("Version",
                        Admittance501.DataFormat.ToString(CultureInfo.InvariantCulture));

                    // This call order fixes the section order in the output: the test comes first,
                    // then the optional notes.
                    WriteTympanogramTest(writer, export);
                    WriteNotes(writer, export);

                    writer.WriteEndElement();
                }

                return stream.ToArray();
            }
        }

        // ---------------------------------------------------------------
        // Tympanogram section
        // ---------------------------------------------------------------

        private static void WriteTympanogramTest(XmlWriter writer, TympanogramExport export)
        {
            // The children are written in a fixed order: curve, maximum admittance, canal volume,
            // gradient, pressure, result, measurement condition, static admittance. Moving a block
            // changes the document's element order.
            writer.WriteStartElement("TympanogramTest");

            WriteCurve(writer, export);

            if (export.PeakAdmittanceMmho != null)
                WriteAdmittanceValue(writer, "MaximumAdmittance",
                    export.PeakAdmittanceMmho.Value, "MilliMho");

            if (export.CanalVolumeCm3 != null)
                WriteAdmittanceValue(writer, "CanalVolume",
                    export.CanalVolumeCm3.Value, "CubicCentimeter");

            // The width goes out as a Y value under Gradient, with DekaPascal as its unit, using
            // the same value-then-unit nesting that WriteAdmittanceValue uses for admittance.
            if (export.WidthDaPa != null)
            {
                writer.WriteStartElement("Gradient");
                writer.WriteStartElement("GradientValue");
                writer.WriteStartElement("ValueCalculated");
                WriteDecimal(writer, "Y", export.WidthDaPa.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("GradientUnit");
                writer.WriteStartElement("AdmittanceUnitCalculated");
                writer.WriteElementString("YUnit", "DekaPascal");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            // Peak pressure is written as a whole number through Round; for example, -12.5 becomes
            // -13.
            if (export.PeakPressureDaPa != null)
                writer.WriteElementString("Pressure",
                    Round(export.PeakPressureDaPa.Value).ToString(CultureInfo.InvariantCulture));

            // A null or empty letter omits the Result element entirely.
            if (!string.IsNullOrEmpty(export.JergerResult))
                writer.WriteElementString("Result", export.JergerResult);

            // The measurement condition is written for every test, because RecordMode and the
            // probe frequency inside it are unconditional.
            WriteMeasurementCondition(writer, export);

            if (export.StaticAdmittanceMmho != null)
            {
                writer.WriteStartElement("StaticAdmittance");
                writer.WriteStartElement("StaticAdmittanceValue");
                writer.WriteStartElement("ValueCalculated");
                WriteDecimal(writer, "Y", export.StaticAdmittanceMmho.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteStartElement("StaticAdmittanceUnit");
                writer.WriteStartElement("AdmittanceUnitCalculated");
                writer.WriteElementString("YUnit", "MilliMho");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// With no points the method returns before opening anything, so no empty AdmittanceCurve
        /// appears. Otherwise each point becomes a Pt with an integer pressure and a Y of up to
        /// four decimals, and the unit is stated once after all points.
        /// </summary>
        private static void WriteCurve(XmlWriter writer, TympanogramExport export)
        {
            if (export.Points.Count == 0)
                return;

            writer.WriteStartElement("AdmittanceCurve");
            writer.WriteStartElement("Calculated");
            writer.WriteStartElement("CalculatedAdmittancePoints");
            foreach (var point in export.Points)
            {
                writer.WriteStartElement("Pt");
                writer.WriteElementString("Pressure",
                    Round(point.PressureDaPa).ToString(CultureInfo.InvariantCulture));
                WriteDecimal(writer, "Y", point.AdmittanceMmho);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("CalculatedAdmittanceUnit");
            writer.WriteElementString("YUnit", "MilliMho");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        // ---------------------------------------------------------------
        // Measurement condition
        // ---------------------------------------------------------------

        private static void WriteMeasurementCondition(XmlWriter writer, TympanogramExport export)
        {
            writer.WriteStartElement("MeasurementCondition");

            if (export.SweepSpeedDaPaPerSecond != null)
                writer.WriteElementString("SweepSpeed",
                    export.SweepSpeedDaPaPerSecond.Value.ToString(CultureInfo.InvariantCulture));

            // The compensation flag becomes one of two fixed words, so RecordMode is present even
            // when nothing else is set.
            writer.WriteElementString("RecordMode",
                export.CurveIsCompensated ? "Compensated" : "NonCompensated");

            writer.WriteStartElement("ProbeFrequency");
            // The probe frequency is always written. When the source had none, ConvertOneEar has
            // already stored its fallback here.
            writer.WriteElementString("Frequency",
                export.ProbeFrequencyHz.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Notes is written only if at least one of the three values exists. For example, a
        /// calibration time alone yields a Notes element holding just TympanometerLastCalibration.
        /// </summary>
        private static void WriteNotes(XmlWriter writer, TympanogramExport export)
        {
            bool hasMake = !string.IsNullOrEmpty(export.TympanometerMakeModel);
            bool hasSerial = !string.IsNullOrEmpty(export.TympanometerSerialNumber);
            bool hasCalibration = export.LastCalibration != null;

            if (!hasMake && !hasSerial && !hasCalibration)
                return;

            writer.WriteStartElement("Notes");
            if (hasMake)
                WriteValue(writer, "TympanometerMakeModel", export.TympanometerMakeModel);
            if (hasSerial)
                WriteValue(writer, "TympanometerSerialNumber", export.TympanometerSerialNumber);
            // The format has second precision, with a literal T and no zone suffix, so the
            // DateTime's Kind is not reflected in the text.
            if (hasCalibration)
                writer.WriteElementString("TympanometerLastCalibration",
                    export.LastCalibration.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static void WriteAdmittanceValue(XmlWriter writer, string element,
            double value, string unit)
        {
            writer.WriteStartElement(element);
            writer.WriteStartElement("Calculated");
            writer.WriteStartElement("AdmittanceValueCalculated");
            WriteDecimal(writer, "Y", value);
            writer.WriteEndElement();
            writer.WriteStartElement("CalculatedAdmittanceUnit");
            writer.WriteElementString("YUnit", unit);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// The pattern "0.####" gives at most four decimals and drops trailing zeros, with a dot
        /// under the invariant culture: 0.12345 becomes "0.1235", 1.0 becomes "1" and 0.5 becomes
        /// "0.5".
        /// </summary>
        private static void WriteDecimal(XmlWriter writer, string element, double value)
        {
            writer.WriteElementString(element, value.ToString("0.####", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3, where the default
        /// banker's rounding would give 2 and -2.
        /// </summary>
        private static int Round(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        // Fixed-width fields. A value that is too long is shortened, and the shortening is logged
        // so a clinician can see what NOAH was actually given.
        private static readonly System.Collections.Generic.Dictionary<string, int> MaximumLengths =
            new System.Collections.Generic.Dictionary<string, int>
            {
                { "TympanometerMakeModel", 41 },
                { "TympanometerSerialNumber", 41 }
            };

        /// <summary>
        /// An empty or null value writes nothing. A name missing from MaximumLengths passes through
        /// at any length.
        /// </summary>
        private static void WriteValue(XmlWriter writer, string element, string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            int maximum;
            // Only an overlong value in a listed field is cut. For example, a 50-character make
            // and model is logged with both lengths and then written as its first 41 characters.
            if (MaximumLengths.TryGetValue(element, out maximum) && value.Length > maximum)
            {
                AppLog.Error(string.Format(
                    "Admittance501: '{0}' is {1} characters but NOAH allows {2}; it was shortened.",
                    element, value.Length, maximum));
                value = value.Substring(0, maximum);
            }
            writer.WriteElementString(element, value);
        }
    }
}
