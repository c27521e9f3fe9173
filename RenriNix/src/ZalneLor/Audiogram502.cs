/*
 * Serialises an in-memory audiogram into 502-format XML and returns it as a byte array. The curves
 * are tone thresholds, uncomfortable and most-comfortable levels, and four kinds of speech curve.
 * Callers fill an AudiogramExport with curves and apparatus details, then call Audiogram502.Build
 * once. Build walks the seven lists in a fixed order, writing each curve that has points as a
 * conditions block followed by its points, then appends a tone notes block and a speech notes
 * block. Every leaf value goes through WriteValue, which shortens over-long text for the element
 * names in MaximumLengths and logs the cut; numbers use the invariant culture so the output does
 * not depend on the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace ZalneLor
{
    /// <summary>
    /// One speech-audiometry point.
    /// </summary>
    internal sealed class SpeechPoint
    {
        public double LevelDbHl { get; set; }
        /// <summary>
        /// Null leaves the MaskingLevel element out of the speech point; a value is written with
        /// one decimal, so 40 becomes "40.0".
        /// </summary>
        public double? MaskingLevelDb { get; set; }
        /// <summary>
        /// Written with two decimals, so 80 becomes "80.00".
        /// </summary>
        public double ScorePercent { get; set; }
        /// <summary>
        /// Null leaves NumberOfWords out of the point.
        /// </summary>
        public int? WordsCorrect { get; set; }
        /// <summary>
        /// Written by its enum name as SpeechPointStatus.
        /// </summary>
        public PointStatus Status { get; set; }
        public string TransducerCode { get; set; }
        public bool? SoundFieldReferenceVerified { get; set; }

        /// <summary>Cleared when BelvaDex did not record the level.</summary>
        public bool LevelWasRecorded { get; set; }
    }

    /// <summary>
    /// One speech curve and the conditions it was measured under.
    /// </summary>
    internal sealed class SpeechCurve
    {
        /// <summary>
        /// Sets the defaults the speech conditions writer falls back on: an auxiliary stimulus of
        /// unknown material and no masking signal, so a curve whose masking is never set is written
        /// as unmasked.
        /// </summary>
        public SpeechCurve()
        {
            Points = new List<SpeechPoint>();
            StimulusSignal = Signal.AuxiliarySignal;
            MaskingSignal = Signal.NoSignalApplied;
            StimulusMaterial = AuxiliaryMaterial.Unknown;
            MaskingMaterial = AuxiliaryMaterial.NoAuxiliaryParameter;
        }

        /// <summary>
        /// Only points up to the limit chosen in WriteSpeechCurve are written, and a curve with no
        /// points is skipped entirely.
        /// </summary>
        public List<SpeechPoint> Points { get; private set; }

        public SignalOutput Output { get; set; }
        /// <summary>
        /// Null is written as NoSignalOutput in the conditions block.
        /// </summary>
        public SignalOutput? MaskingOutput { get; set; }

        public Signal StimulusSignal { get; set; }
        public Signal MaskingSignal { get; set; }
        public AuxiliaryMaterial StimulusMaterial { get; set; }
        public AuxiliaryMaterial MaskingMaterial { get; set; }

        public string WordListName { get; set; }
        /// <summary>
        /// When empty, the transducer type and description elements are all left out of the speech
        /// conditions.
        /// </summary>
        public string TransducerDescription { get; set; }
        /// <summary>
        /// Written as SpeechThresholdType only when non-empty.
        /// </summary>
        public string SpeechThresholdType { get; set; }

        /// <summary>When set, only the first point is written.</summary>
        public bool SinglePointOnly { get; set; }
    }

    /// <summary>
    /// One tone point. Masked marks a point that is written with a masking level.
    /// </summary>
    internal sealed class AudiogramPoint
    {
        /// <summary>
        /// Written both as the stimulus frequency and, for a masked point, as the masking
        /// frequency, so masking is always reported at the test frequency.
        /// </summary>
        public int FrequencyHz { get; set; }
        public double LevelDbHl { get; set; }
        public PointStatus Status { get; set; }
        public bool Masked { get; set; }
        /// <summary>
        /// Ignored unless Masked is set; written with one decimal.
        /// </summary>
        public double MaskingLevelDbHl { get; set; }

        /// <summary>
        /// What the test was actually set to, kept beside the values above.
        /// Empty when nothing was recorded. Not written to the 502 file.
        /// </summary>
        public bool? MaskedAsRecorded { get; set; }
        public double? MaskingLevelAsRecordedDbHl { get; set; }
    }

    /// <summary>
    /// A tone-type curve for one output. The same shape serves threshold, uncomfortable-level and
    /// most-comfortable-level curves, and which export list holds it decides the element it is
    /// written as.
    /// </summary>
    internal sealed class AudiogramCurve
    {
        public SignalOutput SignalOutput { get; set; }
        public Signal ToneType { get; set; }

        public string TransducerDescription { get; set; }
        public string TransducerCode { get; set; }

        public List<AudiogramPoint> Points { get; private set; }

        public AudiogramCurve()
        {
            Points = new List<AudiogramPoint>();
            // Written as StimulusSignalType in the conditions block.
            ToneType = Signal.PureTone;
        }

        /// <summary>
        /// True if even one point is masked; WriteMeasurementConditions then describes the whole
        /// curve as masked with narrow-band noise in the opposite ear.
        /// </summary>
        public bool HasAnyMaskedPoint
        {
            get { return Points.Exists(delegate(AudiogramPoint p) { return p.Masked; }); }
        }
    }

    /// <summary>
    /// Everything written into one 502 audiogram. Empty curves are left out.
    /// </summary>
    internal sealed class AudiogramExport
    {
        /// <summary>
        /// The lists are created once and exposed only for adding; Build writes them in declaration
        /// order, tone lists first and then speech lists.
        /// </summary>
        public List<AudiogramCurve> ToneCurves { get; private set; }
        public List<AudiogramCurve> UncomfortableLevelCurves { get; private set; }
        public List<AudiogramCurve> MostComfortableLevelCurves { get; private set; }
        public List<SpeechCurve> SpeechDiscriminationCurves { get; private set; }
        public List<SpeechCurve> SpeechReceptionCurves { get; private set; }
        public List<SpeechCurve> SpeechMostComfortableCurves { get; private set; }
        public List<SpeechCurve> SpeechUncomfortableCurves { get; private set; }

        public string AudiometerMakeModel { get; set; }
        public string AudiometerSerialNumber { get; set; }
        /// <summary>
        /// Written to seconds precision and with no time-zone offset in both notes blocks.
        /// </summary>
        public DateTime? LastCalibration { get; set; }

        /// <summary>Written as the tone curves' calibration standard when set.</summary>
        public string CalibrationStandard { get; set; }
        /// <summary>
        /// Shortened to 41 characters when written.
        /// </summary>
        public string TestMethod { get; set; }

        public int SpeechScoresNotConverted { get; set; }

        public AudiogramExport()
        {
            ToneCurves = new List<AudiogramCurve>();
            UncomfortableLevelCurves = new List<AudiogramCurve>();
            MostComfortableLevelCurves = new List<AudiogramCurve>();
            SpeechDiscriminationCurves = new List<SpeechCurve>();
            SpeechReceptionCurves = new List<SpeechCurve>();
            SpeechMostComfortableCurves = new List<SpeechCurve>();
            SpeechUncomfortableCurves = new List<SpeechCurve>();
        }

        /// <summary>
        /// Counts lists, not points: an export holding one curve with no points is not empty here,
        /// although Build skips that curve.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return ToneCurves.Count == 0 && UncomfortableLevelCurves.Count == 0 && MostComfortableLevelCurves.Count == 0
                    && SpeechDiscriminationCurves.Count == 0 && SpeechReceptionCurves.Count == 0
                    && SpeechMostComfortableCurves.Count == 0 && SpeechUncomfortableCurves.Count == 0;
            }
        }
    }

    /// <summary>
    /// Writes HIMSA 502 audiogram XML. Fields with a length limit are
    /// shortened to it before they are written.
    /// </summary>
    internal static class Audiogram502
    {
        public const string Namespace = "http://www.himsa.com/Measurement/Audiogram/502";
        public const string VersionAttribute = "502";
        public const short DataTypeCode = 1; // Audiogram
        public const short DataFormat = 502;

        /// <summary>
        /// The most points written in one speech curve; the rest are left out.
        /// </summary>
        public const int MaximumPointsPerCurve = 24;

        /// <summary>
        /// Keyed by the element name passed to WriteValue, and a value under any other name is
        /// written at full length. Example: a 20-character TransducerDescription is cut to its
        /// first 16 characters.
        /// </summary>
        private static readonly Dictionary<string, int> MaximumLengths = new Dictionary<string, int>
        {
            { "TransducerDescription", 16 },
            { "HearingInstrumentDescription", 16 },
            { "WordListName", 16 },
            { "AuxiliaryParameterDescription", 16 },
            { "AudiometerMakeModel", 41 },
            { "AudiometerSerialNumber", 41 },
            { "TestMethod", 41 },
            { "TestReliability", 41 }
        };

        /// <summary>
        /// Throws ArgumentNullException for a null export. An export with no curves still produces
        /// a document holding just the root element with its Version attribute.
        /// </summary>
        public static byte[] Build(AudiogramExport export)
        {
            if (export == null) throw new ArgumentNullException("export");

            // UTF-8 without a byte-order mark, two-space indentation and an XML declaration.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = false
            };

            using (MemoryStream stream = new MemoryStream())
            {
                // The writer must be disposed before stream.ToArray below, since disposing flushes
                // its buffered output into the stream; reading earlier could return a truncated
                // document.
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("HIMSAAudiometricStandard", Namespace);
                    writer.WriteAttributeString("Version", VersionAttribute);

                    // Element order follows this sequence: every tone-type curve, then every
                    // speech curve, then the two notes blocks.
                    foreach (AudiogramCurve curve in export.ToneCurves)
                    {
                        WriteToneCurve(writer, "ToneThresholdAudiogram", curve, export);
                    }

                    foreach (AudiogramCurve curve in export.UncomfortableLevelCurves)
                    {
                        WriteToneCurve(writer, "UncomfortableLevel", curve, export);
                    }

                    foreach (AudiogramCurve curve in export.MostComfortableLevelCurves)
                    {
                        WriteToneCurve(writer, "MostComfortableLevel", curve, export);
                    }

                    foreach (SpeechCurve curve in export.SpeechDiscriminationCurves)
                    {
                        WriteSpeechCurve(writer, "SpeechDiscriminationAudiogram", "SpeechDiscriminationPoints", curve, export);
                    }

                    foreach (SpeechCurve curve in export.SpeechReceptionCurves)
                    {
                        WriteSpeechCurve(writer, "SpeechReceptionThresholdAudiogram", "SpeechReceptionPoints", curve, export);
                    }

                    foreach (SpeechCurve curve in export.SpeechMostComfortableCurves)
                    {
                        WriteSpeechCurve(writer, "SpeechMostComfortableLevel", "SpeechMostComfortablePoint", curve, export);
                    }

                    foreach (SpeechCurve curve in export.SpeechUncomfortableCurves)
                    {
                        WriteSpeechCurve(writer, "SpeechUncomfortableLevel", "SpeechUncomfortablePoint", curve, export);
                    }

                    // Both notes blocks come after every curve, each appears at most once, and
                    // they share the same make, serial, calibration and method values.
                    WriteToneNotes(writer, export);
                    WriteSpeechNotes(writer, export);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Skips a null curve or one with no points; otherwise writes a conditions block, then one
        /// TonePoints element per point in list order.
        /// </summary>
        private static void WriteToneCurve(XmlWriter writer, string elementName, AudiogramCurve curve, AudiogramExport export)
        {
            if (curve == null || curve.Points.Count == 0) return;

            writer.WriteStartElement(elementName, Namespace);

            // The conditions are written before the points.
            WriteMeasurementConditions(writer, curve, export);

            foreach (AudiogramPoint point in curve.Points)
            {
                writer.WriteStartElement("TonePoints", Namespace);

                WriteValue(writer, "StimulusFrequency",
                    point.FrequencyHz.ToString(CultureInfo.InvariantCulture));
                // One decimal place, so 35 becomes "35.0".
                WriteValue(writer, "StimulusLevel", Decimal(point.LevelDbHl));

                // Only a masked point carries a masking frequency and level;
                // the as-recorded masking values are not written.
                if (point.Masked)
                {
                    WriteValue(writer, "MaskingFrequency",
                        point.FrequencyHz.ToString(CultureInfo.InvariantCulture));
                    WriteValue(writer, "MaskingLevel", Decimal(point.MaskingLevelDbHl));
                }

                // The status is written by its enum name.
                WriteValue(writer, "TonePointStatus", point.Status.ToString());

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Derives the conditions from the curve as a whole rather than point by point.
        /// </summary>
        private static void WriteMeasurementConditions(XmlWriter writer, AudiogramCurve curve, AudiogramExport export)
        {
            writer.WriteStartElement("AudMeasurementConditions", Namespace);

            WriteValue(writer, "StimulusSignalType", curve.ToneType.ToString());
            bool masked = curve.HasAnyMaskedPoint;
            // Example: a curve with one masked point among unmasked ones is written with
            // NarrowBandNoise masking, HL masking weighting and the opposite-ear output, even
            // though only that point carries a masking level.
            WriteValue(writer, "MaskingSignalType",
                masked ? Signal.NarrowBandNoise.ToString() : Signal.NoSignalApplied.ToString());

            WriteValue(writer, "StimulusSignalOutput", curve.SignalOutput.ToString());
            // For an AirConductorLeft stimulus the masking output is AirConductorRight.
            WriteValue(writer, "MaskingSignalOutput",
                masked ? OppositeEarOutput(curve.SignalOutput) : SignalOutput.NoSignalOutput.ToString());

            WriteValue(writer, "StimulusdBWeighting", "HL");
            WriteValue(writer, "MaskingdBWeighting", masked ? "HL" : "NodBWeighting");

            WriteValue(writer, "StimulusPresentationType", "Continuous");

            // The transducer type stays Unknown; the description names it.
            if (!string.IsNullOrEmpty(curve.TransducerDescription))
            {
                WriteValue(writer, "StimulusTransducerType", "Unknown");
                WriteValue(writer, "TransducerDescription", curve.TransducerDescription);
            }

            // Left out when no standard is set, unlike the speech conditions, which always write
            // one.
            if (!string.IsNullOrEmpty(export.CalibrationStandard))
            {
                WriteValue(writer, "StimulusTransducerCalibrationStandard", export.CalibrationStandard);
            }

            // Every curve is written as measured unaided.
            WriteValue(writer, "HearingInstrument_1_Condition", "UnAided");

            writer.WriteEndElement();
        }

        /// <summary>
        /// Unlike the tone writer, it takes the curve and point element names as arguments, since
        /// each speech kind uses its own point element.
        /// </summary>
        private static void WriteSpeechCurve(XmlWriter writer, string element, string pointElement, SpeechCurve curve, AudiogramExport export)
        {
            if (curve == null || curve.Points.Count == 0) return;

            writer.WriteStartElement(element);

            // The conditions are written before the points.
            WriteSpeechMeasurementConditions(writer, curve, export);

            // Example: with 30 points and SinglePointOnly clear, points 1 to 24 are written, the
            // check fires on the 25th, one error is logged and the loop stops. With exactly 24
            // points the loop ends normally and nothing is logged.
            int limit = curve.SinglePointOnly ? 1 : MaximumPointsPerCurve;
            int written = 0;
            foreach (SpeechPoint point in curve.Points)
            {
                if (written >= limit)
                {
                    AppLog.Error(string.Format("Audiogram502: '{0}' had more points than NOAH accepts ({1}); the rest were not sent.", element, limit));
                    break;
                }

                writer.WriteStartElement(pointElement);

                // One decimal place, so 45 becomes "45.0".
                WriteValue(writer, "StimulusLevel", point.LevelDbHl.ToString("0.0", CultureInfo.InvariantCulture));
                if (point.MaskingLevelDb.HasValue)
                {
                    WriteValue(writer, "MaskingLevel", point.MaskingLevelDb.Value.ToString("0.0", CultureInfo.InvariantCulture));
                }
                WriteValue(writer, "ScorePercent", point.ScorePercent.ToString("0.00", CultureInfo.InvariantCulture));

                if (point.WordsCorrect.HasValue)
                {
                    WriteValue(writer, "NumberOfWords", point.WordsCorrect.Value.ToString(CultureInfo.InvariantCulture));
                }

                WriteValue(writer, "SpeechPointStatus", point.Status.ToString());

                writer.WriteEndElement();
                // Counted after the point is closed, so the check above compares against the
                // number already written.
                written++;
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Speech conditions come from the curve's own settings rather than from its points.
        /// </summary>
        private static void WriteSpeechMeasurementConditions(XmlWriter writer, SpeechCurve curve, AudiogramExport export)
        {
            writer.WriteStartElement("AudMeasurementConditions");

            WriteValue(writer, "StimulusSignalType", curve.StimulusSignal.ToString());
            WriteValue(writer, "MaskingSignalType", curve.MaskingSignal.ToString());

            WriteValue(writer, "StimulusSignalOutput", curve.Output.ToString());
            WriteValue(writer, "MaskingSignalOutput",
                curve.MaskingOutput.HasValue ? curve.MaskingOutput.Value.ToString() : SignalOutput.NoSignalOutput.ToString());

            WriteValue(writer, "StimulusdBWeighting", "HL");
            // Masking is judged by the masking signal alone, not by MaskingOutput or by any
            // point's masking level.
            bool masked = curve.MaskingSignal != Signal.NoSignalApplied;
            // When unmasked, the weighting is written as Unknown and the presentation type below
            // as NoPresentationType.
            WriteValue(writer, "MaskingdBWeighting", masked ? "HL" : "Unknown");

            WriteValue(writer, "StimulusPresentationType", "Continuous");
            WriteValue(writer, "MaskingPresentationType", masked ? "Continuous" : "NoPresentationType");

            // The transducer types stay Unknown; the description names it.
            if (!string.IsNullOrEmpty(curve.TransducerDescription))
            {
                WriteValue(writer, "StimulusTransducerType", "Unknown");
                WriteValue(writer, "MaskingTransducerType", "Unknown");
                WriteValue(writer, "TransducerDescription", curve.TransducerDescription);
            }

            // The standard is fixed here, and export.CalibrationStandard is not consulted for
            // speech curves.
            WriteValue(writer, "StimulusTransducerCalibrationStandard", "ANSIS36");

            WriteValue(writer, "HearingInstrument_1_Condition", "UnAided");

            // Material enums are written by name; with the constructor defaults this gives Unknown
            // and NoAuxiliaryParameter.
            WriteValue(writer, "StimulusAuxiliary", curve.StimulusMaterial.ToString());
            WriteValue(writer, "MaskingAuxiliary", curve.MaskingMaterial.ToString());

            if (!string.IsNullOrEmpty(curve.SpeechThresholdType))
                WriteValue(writer, "SpeechThresholdType", curve.SpeechThresholdType);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a single notes block for all speech curves, after the tone notes.
        /// </summary>
        private static void WriteSpeechNotes(XmlWriter writer, AudiogramExport export)
        {
            bool hasMake = !string.IsNullOrEmpty(export.AudiometerMakeModel);
            bool hasSerial = !string.IsNullOrEmpty(export.AudiometerSerialNumber);
            bool hasCalibration = export.LastCalibration.HasValue;
            // Counts lists, so a list holding only curves without points still lets the notes
            // through.
            bool speechPresent = export.SpeechDiscriminationCurves.Count > 0
                || export.SpeechReceptionCurves.Count > 0
                || export.SpeechMostComfortableCurves.Count > 0
                || export.SpeechUncomfortableCurves.Count > 0;
            if (!speechPresent) return;
            // Needs at least one of make, serial, calibration date or test method; otherwise
            // nothing is written.
            if (!hasMake && !hasSerial && !hasCalibration && string.IsNullOrEmpty(export.TestMethod)) return;

            writer.WriteStartElement("SpeechNotes");

            if (hasMake) WriteValue(writer, "AudiometerMakeModel", export.AudiometerMakeModel);
            if (hasSerial) WriteValue(writer, "AudiometerSerialNumber", export.AudiometerSerialNumber);
            // Formatted to seconds with no offset, so the value's Kind is not reflected in the
            // text.
            if (hasCalibration) WriteValue(writer, "AudiometerLastCalibration",
                export.LastCalibration.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(export.TestMethod)) WriteValue(writer, "TestMethod", export.TestMethod);

            writer.WriteEndElement();
        }

        // The apparatus details, written once for all tone curves.
        private static void WriteToneNotes(XmlWriter writer, AudiogramExport export)
        {
            // Returns before any element is written when there are no tone-type curves, so an
            // export with only speech curves has no ToneNotes.
            if (export.ToneCurves.Count == 0 && export.UncomfortableLevelCurves.Count == 0 && export.MostComfortableLevelCurves.Count == 0) return;

            bool hasMake = !string.IsNullOrEmpty(export.AudiometerMakeModel);
            bool hasSerial = !string.IsNullOrEmpty(export.AudiometerSerialNumber);
            bool hasCalibration = export.LastCalibration.HasValue;
            bool hasMethod = !string.IsNullOrEmpty(export.TestMethod);
            if (!hasMake && !hasSerial && !hasCalibration && !hasMethod) return;

            // Child elements follow a fixed order of make, serial, calibration and method, each
            // written only when present.
            writer.WriteStartElement("ToneNotes", Namespace);

            if (hasMake) WriteValue(writer, "AudiometerMakeModel", export.AudiometerMakeModel);
            if (hasSerial) WriteValue(writer, "AudiometerSerialNumber", export.AudiometerSerialNumber);
            if (hasCalibration) WriteValue(writer, "AudiometerLastCalibration",
                export.LastCalibration.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            if (hasMethod) WriteValue(writer, "TestMethod", export.TestMethod);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Picks the output for masking in the non-test ear. Air and insert phones map to the same
        /// transducer on the other side, bone conduction maps to the air conductor on the other
        /// side, and any other output gives Unknown.
        /// </summary>
        private static string OppositeEarOutput(SignalOutput testEarOutput)
        {
            switch (testEarOutput)
            {
                case SignalOutput.AirConductorLeft: return SignalOutput.AirConductorRight.ToString();
                case SignalOutput.AirConductorRight: return SignalOutput.AirConductorLeft.ToString();
                case SignalOutput.InsertPhoneLeft: return SignalOutput.InsertPhoneRight.ToString();
                case SignalOutput.InsertPhoneRight: return SignalOutput.InsertPhoneLeft.ToString();
                // Bone-conduction tests are masked through the air conductor of the other ear.
                case SignalOutput.BoneConductorLeft: return SignalOutput.AirConductorRight.ToString();
                case SignalOutput.BoneConductorRight: return SignalOutput.AirConductorLeft.ToString();
                default: return SignalOutput.Unknown.ToString();
            }
        }

        /// <summary>
        /// Every leaf element passes through here, so the length limits apply to tone, speech and
        /// notes values alike. A null value skips the length check and is passed to the writer as
        /// it is.
        /// </summary>
        private static void WriteValue(XmlWriter writer, string name, string value)
        {
            int max;
            if (value != null && MaximumLengths.TryGetValue(name, out max) && value.Length > max)
            {
                // The log shows the original length, the limit and the shortened text, but not the
                // part that was cut off.
                AppLog.Error(string.Format("Audiogram502: '{0}' was {1} characters but NOAH allows {2}; it was shortened to \"{3}\".",
                    name, value.Length, max, value.Substring(0, max)));
                value = value.Substring(0, max);
            }

            // Every value element is placed in the 502 namespace.
            writer.WriteStartElement(name, Namespace);
            writer.WriteString(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Formats tone levels with one decimal and the invariant culture, so 20 becomes "20.0"
        /// with a full stop whatever the locale.
        /// </summary>
        private static string Decimal(double value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }
}
