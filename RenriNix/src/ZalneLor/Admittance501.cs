/*
 * Builds a tympanogram as a UTF-8 XML document in the admittance (501) namespace and returns its
 * bytes. Build opens the root element with a Version attribute, then writes the tympanogram test
 * and, if any instrument details exist, the notes. Each helper writes child elements in a fixed
 * order. Optional values that are null, or strings that are empty, leave their element out. Every
 * number is formatted with the invariant culture: pressures are rounded to whole numbers, and
 * admittance-style values keep at most four decimals. DataTypeCodeFor turns an ear into code 15 or
 * 16.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZalneLor
{
    // A tympanogram written as a NOAH admittance (501) document.
    internal static class Admittance501
    {
        /// <summary>
        /// The same value is written as the root's Version attribute, so changing it changes both
        /// the format code and the document's declared version.
        /// </summary>
        public const short DataFormat = 501;
        public const short LeftDataTypeCode = 15;
        public const short RightDataTypeCode = 16;

        /// <summary>
        /// The root element is written in this namespace. All other elements are started without a
        /// namespace argument.
        /// </summary>
        private const string Namespace = "http://www.himsa.com/Measurement/Admittance/501";

        /// <summary>
        /// Left gives 15 and Right gives 16. Binaural, or any other value cast to Ear, throws, so a
        /// tympanogram can't be built for both ears at once.
        /// </summary>
        public static short DataTypeCodeFor(Ear ear)
        {
            switch (ear)
            {
                case Ear.Left: return LeftDataTypeCode;
                case Ear.Right: return RightDataTypeCode;
                default: throw new InvalidOperationException("A tympanogram must be for the left or the right ear.");
            }
        }

        /// <summary>
        /// The returned array is read only after the inner using block has disposed the writer.
        /// Disposing flushes its buffered output into the stream, so returning inside that block
        /// could yield a truncated document.
        /// </summary>
        public static byte[] Build(TympanogramExport export)
        {
            if (export == null) throw new ArgumentNullException("export");

            XmlWriterSettings settings = new XmlWriterSettings();
            // Passing false suppresses the byte-order mark. The XML declaration is still written
            // and names the encoding.
            settings.Encoding = new UTF8Encoding(false);
            settings.Indent = false;
            settings.OmitXmlDeclaration = false;

            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("AcousticImmittanceAssessment", Namespace);
                    writer.WriteAttributeString("Version", DataFormat.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    WriteTympanogramTest(writer, export);
                    WriteNotes(writer, export);

                    writer.WriteEndElement();
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The children are always written as: curve, maximum admittance, canal volume, gradient,
        /// pressure, result, measurement condition, static admittance. MeasurementCondition is
        /// always present, even when every optional value is null.
        /// </summary>
        private static void WriteTympanogramTest(XmlWriter writer, TympanogramExport export)
        {
            writer.WriteStartElement("TympanogramTest");

            WriteCurve(writer, export);

            if (export.PeakAdmittanceMmho.HasValue)
            {
                WriteAdmittanceValue(writer, "MaximumAdmittance", export.PeakAdmittanceMmho.Value, "MilliMho");
            }

            if (export.CanalVolumeCm3.HasValue)
            {
                WriteAdmittanceValue(writer, "CanalVolume", export.CanalVolumeCm3.Value, "CubicCentimeter");
            }

            // The tympanogram width is written inside a Gradient element, and its unit is given as
            // DekaPascal under AdmittanceUnitCalculated.
            if (export.WidthDaPa.HasValue)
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

            if (export.PeakPressureDaPa.HasValue)
            {
                // The peak pressure is rounded away from zero before writing. For example, -12.5
                // becomes -13 and 7.5 becomes 8.
                writer.WriteElementString("Pressure", Round(export.PeakPressureDaPa.Value).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrEmpty(export.JergerResult))
            {
                writer.WriteElementString("Result", export.JergerResult);
            }

            WriteMeasurementCondition(writer, export);

            if (export.StaticAdmittanceMmho.HasValue)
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
        /// Writes nothing when there are no points, so an empty list produces no AdmittanceCurve
        /// element. Points are written in list order. A point at -200.4 daPa and 0.56789 mmho
        /// becomes Pressure -200 and Y 0.5679.
        /// </summary>
        private static void WriteCurve(XmlWriter writer, TympanogramExport export)
        {
            // Points is created by the export's constructor and its setter is private, so it is
            // not null unless reflection replaces it.
            if (export.Points.Count == 0) return;

            writer.WriteStartElement("AdmittanceCurve");
            writer.WriteStartElement("Calculated");
            writer.WriteStartElement("CalculatedAdmittancePoints");
            foreach (TympanogramPoint point in export.Points)
            {
                writer.WriteStartElement("Pt");
                writer.WriteElementString("Pressure", Round(point.PressureDaPa).ToString(System.Globalization.CultureInfo.InvariantCulture));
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

        private static void WriteMeasurementCondition(XmlWriter writer, TympanogramExport export)
        {
            writer.WriteStartElement("MeasurementCondition");

            // The sweep speed is an integer and is written unrounded.
            if (export.SweepSpeedDaPaPerSecond.HasValue)
            {
                writer.WriteElementString("SweepSpeed", export.SweepSpeedDaPaPerSecond.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // RecordMode is always written, as either Compensated or NonCompensated.
            writer.WriteElementString("RecordMode", export.CurveIsCompensated ? "Compensated" : "NonCompensated");

            writer.WriteStartElement("ProbeFrequency");
            // The probe frequency is always written as a whole number of hertz, whatever its
            // value.
            writer.WriteElementString("Frequency", export.ProbeFrequencyHz.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        // The tympanometer's own identity, so the record later shows which instrument it
        // came from and when it was last calibrated. NOAH holds these in freetext fields
        // limited to 41 characters; an over-long value is shortened here with an error
        // logged rather than rejected.
        private static readonly Dictionary<string, int> MaximumLengths = new Dictionary<string, int> {
            { "TympanometerMakeModel", 41 },
            { "TympanometerSerialNumber", 41 }
        };

        /// <summary>
        /// The Notes element is written only if at least one of make/model, serial number or
        /// calibration time is present. Inside it, only the present values appear, in that order.
        /// </summary>
        private static void WriteNotes(XmlWriter writer, TympanogramExport export)
        {
            bool hasMakeModel = !string.IsNullOrEmpty(export.TympanometerMakeModel);
            bool hasSerial = !string.IsNullOrEmpty(export.TympanometerSerialNumber);
            bool hasCalibration = export.LastCalibration.HasValue;
            if (!hasMakeModel && !hasSerial && !hasCalibration) return;

            writer.WriteStartElement("Notes");
            if (hasMakeModel) WriteValue(writer, "TympanometerMakeModel", export.TympanometerMakeModel);
            if (hasSerial) WriteValue(writer, "TympanometerSerialNumber", export.TympanometerSerialNumber);
            if (hasCalibration) writer.WriteElementString("TympanometerLastCalibration",
                export.LastCalibration.Value.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns without writing anything for a null or empty value. Only element names found in
        /// MaximumLengths are length-checked. For example, a 50-character serial number logs an
        /// error and keeps its first 41 characters.
        /// </summary>
        private static void WriteValue(XmlWriter writer, string element, string value)
        {
            if (string.IsNullOrEmpty(value)) return;

            int maximumLength;
            if (MaximumLengths.TryGetValue(element, out maximumLength) && value.Length > maximumLength)
            {
                AppLog.Error(string.Format("Admittance501: '{0}' is {1} characters but NOAH allows {2}; it was shortened.", element, value.Length, maximumLength));
                value = value.Substring(0, maximumLength);
            }

            writer.WriteElementString(element, value);
        }

        /// <summary>
        /// Nests the value as element/Calculated/AdmittanceValueCalculated/Y, followed by a sibling
        /// CalculatedAdmittanceUnit holding the given unit name.
        /// </summary>
        private static void WriteAdmittanceValue(XmlWriter writer, string element, double value, string unit)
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
        /// The "0.####" format keeps up to four decimals and drops trailing zeros. For example, 2.0
        /// becomes "2", 1.50 becomes "1.5", and 0.00004 becomes "0".
        /// </summary>
        private static void WriteDecimal(XmlWriter writer, string element, double value)
        {
            writer.WriteElementString(element, value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Rounds midpoints away from zero, so 2.5 becomes 3 and -2.5 becomes -3. The default
        /// banker's rounding would give 2 and -2.
        /// </summary>
        private static int Round(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }
    }
}
