/*
 * Serializes a RealEarExport into UTF-8 XML bytes in the real-ear format at level 500. The nested
 * types hold the caller's curves and targets. Build writes, inside RealEarData, at most three
 * targets, then the unaided and occluded responses if set, then at most five aided responses. An
 * optional base64 private block follows RealEarData. Every element goes through WriteValue or an
 * explicit start call with the one namespace. A curve or target with no points throws instead of
 * being written, so callers must drop empty ones first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ZalneLor
{
    // NOAH's real-ear standard, level 500.
    internal static class RealEar500
    {
        /// <summary>
        /// This namespace is passed to every element this class writes, so the whole document sits
        /// in it.
        /// </summary>
        public const string Namespace = "http://www.himsa.com/Measurement/RealEar";

        /// <summary>
        /// These codes are handed to callers; Build does not write them into the XML.
        /// </summary>
        public const short LeftDataTypeCode = 3;
        public const short RightDataTypeCode = 4;
        public const short DataFormat = 500;

        /// <summary>
        /// These two constants are written into every curve's measurement conditions and into every
        /// target block.
        /// </summary>
        public const int ManufacturerCode = 213;
        public const int DeviceTypeCode = 0;

        // The document's caps: points per measured curve and points per target.
        public const int MaximumPointsPerCurve = 169;
        /// <summary>
        /// Points past either cap are skipped in list order; for example, a curve with 200 points
        /// sends only its first 169.
        /// </summary>
        public const int MaximumTargetPoints = 24;

        /// <summary>
        /// Input and Output are decimals, and each is rounded to one place by OneDecimal when
        /// written.
        /// </summary>
        internal struct CurvePoint
        {
            public int FrequencyHz;
            public decimal InputDb;
            public decimal OutputDb;
        }

        internal struct TargetPoint
        {
            public int FrequencyHz;
            public decimal TargetGainDb;
        }

        /// <summary>
        /// SignalType, SignalOutput, MeasurementIdentification and UseRealEarCoupler are written
        /// for every curve, while SignalLevel and MeasurementMode are written only when set.
        /// </summary>
        internal sealed class Curve
        {
            public string MeasurementIdentification { get; set; }
            public string SignalType { get; set; }
            public string SignalOutput { get; set; }
            public string MeasurementMode { get; set; }
            public bool UseRealEarCoupler { get; set; }
            public decimal? SignalLevel { get; set; }
            public List<CurvePoint> Points { get; private set; }
            /// <summary>
            /// The constructor creates Points and its setter is private, so the list is never null
            /// and callers only fill it.
            /// </summary>
            public Curve() { this.Points = new List<CurvePoint>(); }
        }

        internal sealed class TargetCurve
        {
            public string FittingRule { get; set; }
            public string RuleName { get; set; }
            public List<TargetPoint> Points { get; private set; }
            public string CouplerType { get; set; }
            public decimal? SignalLevel { get; set; }
            public TargetCurve() { this.Points = new List<TargetPoint>(); }
        }

        /// <summary>
        /// A null Unaided or Occluded curve is left out of the document, and Build caps the
        /// AidedResponses and Targets lists rather than rejecting extra entries.
        /// </summary>
        internal sealed class RealEarExport
        {
            public RealEarExport()
            {
                this.AidedResponses = new List<Curve>();
                this.Targets = new List<TargetCurve>();
            }

            public Curve Unaided { get; set; }
            public Curve Occluded { get; set; }
            public List<Curve> AidedResponses { get; private set; }
            public List<TargetCurve> Targets { get; private set; }
            /// <summary>
            /// A non-empty payload is encoded to UTF-8 and written as base64 in a PrivateREM
            /// element; a null or empty payload leaves the element out.
            /// </summary>
            public string PrivatePayload { get; set; }

            /// <summary>
            /// PrivatePayload is not counted here, so an export that carries only a payload reports
            /// false.
            /// </summary>
            public bool HasAnythingToSend
            {
                get { return this.Unaided != null || this.Occluded != null || this.AidedResponses.Count > 0 || this.Targets.Count > 0; }
            }
        }

        // ---------------------------------------------------------------

        public static byte[] Build(RealEarExport export)
        {
            if (export == null)
                throw new ArgumentNullException("export");

            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                OmitXmlDeclaration = false
            };

            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartElement("HIMSARemStandard", Namespace);
                    writer.WriteAttributeString("Version", "500");

                    writer.WriteStartElement("RealEarData", Namespace);

                    // Targets are written first inside RealEarData, and only the first three in
                    // list order are written.
                    int targets = 0;
                    foreach (var target in export.Targets)
                    {
                        if (targets >= 3) break;
                        WriteTargetCurve(writer, target);
                        targets++;
                    }

                    // Unaided comes before occluded, and each is written at most once.
                    if (export.Unaided != null) WriteCurve(writer, "RealEarUnaidedResponse", export.Unaided);
                    if (export.Occluded != null) WriteCurve(writer, "RealEarOccludedResponse", export.Occluded);

                    // Only the first five aided responses are written; later ones are ignored.
                    int aided = 0;
                    foreach (var curve in export.AidedResponses)
                    {
                        if (aided >= 5) break;
                        WriteCurve(writer, "RealEarAidedResponse", curve);
                        aided++;
                    }

                    writer.WriteEndElement(); // RealEarData

                    // The private block is written after RealEarData closes, so it sits beside
                    // RealEarData under the root rather than inside it.
                    if (!string.IsNullOrEmpty(export.PrivatePayload))
                    {
                        // Base64 lets any text, including markup characters, travel as plain
                        // element content.
                        var payload = Encoding.UTF8.GetBytes(export.PrivatePayload);
                        writer.WriteStartElement("PrivateREM", Namespace);
                        writer.WriteBase64(payload, 0, payload.Length);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement(); // HIMSARemStandard
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Measurement conditions precede the points. The point check runs after the element has
        /// been opened, so a throw here abandons a partly written document and Build returns
        /// nothing.
        /// </summary>
        private static void WriteCurve(XmlWriter writer, string elementName, Curve curve)
        {
            writer.WriteStartElement(elementName, Namespace);

            WriteMeasurementConditions(writer, curve);

            if (curve.Points.Count == 0)
                throw new InvalidOperationException(
                    "A real-ear curve was built with no measurable points. " +
                    "A curve with nothing in it must be left out of the document, not written empty.");

            int written = 0;
            foreach (var point in curve.Points)
            {
                if (written >= MaximumPointsPerCurve) break;
                writer.WriteStartElement("Point", Namespace);
                WriteValue(writer, "Frequency", point.FrequencyHz.ToString(CultureInfo.InvariantCulture));
                // For example, an input of 65.25 dB is written as "65.2", and an output of 80 dB
                // as "80.0".
                WriteValue(writer, "Input", OneDecimal(point.InputDb));
                WriteValue(writer, "Output", OneDecimal(point.OutputDb));
                writer.WriteEndElement();
                written++;
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// The children follow a fixed order: manufacturer, device type, signal type, signal
        /// output, optional level, coupler flag, optional mode, then identification.
        /// </summary>
        private static void WriteMeasurementConditions(XmlWriter writer, Curve curve)
        {
            writer.WriteStartElement("MeasurementConditions", Namespace);

            WriteValue(writer, "ManufacturerCode", ManufacturerCode.ToString(CultureInfo.InvariantCulture));
            WriteValue(writer, "DevTypeCode", DeviceTypeCode.ToString(CultureInfo.InvariantCulture));
            // A null SignalType or SignalOutput still produces its element, with no text, because
            // WriteValue writes whatever string it receives.
            WriteValue(writer, "SignalType", curve.SignalType);
            WriteValue(writer, "SignalOutput", curve.SignalOutput);

            if (curve.SignalLevel.HasValue)
                WriteValue(writer, "SignalLevel", OneDecimal(curve.SignalLevel.Value));

            WriteValue(writer, "UseRealEarCoupler", curve.UseRealEarCoupler ? "true" : "false");

            if (!string.IsNullOrEmpty(curve.MeasurementMode))
                WriteValue(writer, "MeasurementMode", curve.MeasurementMode);

            WriteValue(writer, "MeasurementIdentification", curve.MeasurementIdentification);

            writer.WriteEndElement();
        }

        /// <summary>
        /// This method checks for points before opening any element, so an empty target throws
        /// without writing part of a Targets block.
        /// </summary>
        private static void WriteTargetCurve(XmlWriter writer, TargetCurve target)
        {
            if (target.Points.Count == 0)
                throw new InvalidOperationException(
                    "A target curve was built with no points. " +
                    "An empty target must be left out of the document, not written empty.");

            writer.WriteStartElement("Targets", Namespace);

            WriteValue(writer, "ManufacturersCode", ManufacturerCode.ToString(CultureInfo.InvariantCulture));
            WriteValue(writer, "DeviceTypeCode", DeviceTypeCode.ToString(CultureInfo.InvariantCulture));
            WriteValue(writer, "FittingRule", target.FittingRule);
            WriteValue(writer, "CouplerType", target.CouplerType);

            if (target.SignalLevel.HasValue)
                WriteValue(writer, "SignalLevel", OneDecimal(target.SignalLevel.Value));

            int written = 0;
            foreach (var point in target.Points)
            {
                // At most 24 target points are written, in list order.
                if (written >= MaximumTargetPoints) break;
                writer.WriteStartElement("Target", Namespace);
                WriteValue(writer, "TargetFrequency", point.FrequencyHz.ToString(CultureInfo.InvariantCulture));
                WriteValue(writer, "TargetGain", OneDecimal(point.TargetGainDb));
                writer.WriteEndElement();
                written++;
            }

            // RuleName follows the points and is written only when set, whereas FittingRule and
            // CouplerType are always written.
            if (!string.IsNullOrEmpty(target.RuleName))
                WriteValue(writer, "RuleName", target.RuleName);

            writer.WriteEndElement();
        }

        /// <summary>
        /// This helper puts every value element in the namespace; WriteString escapes markup
        /// characters in the text.
        /// </summary>
        private static void WriteValue(XmlWriter writer, string name, string value)
        {
            writer.WriteStartElement(name, Namespace);
            writer.WriteString(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Math.Round on a decimal rounds midpoints to even, so 2.25 becomes "2.2", 2.35 becomes
        /// "2.4" and 3 becomes "3.0". This differs from the away-from-zero rounding in
        /// Admittance501.
        /// </summary>
        private static string OneDecimal(decimal value)
        {
            return Math.Round(value, 1).ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
