/*
 * Declares the value enums shared by the converters, the tympanogram model that Admittance501
 * writes, and a logging wrapper. A TympanogramExport is filled in by the caller. Each nullable
 * measurement left null, or string left empty, makes the writer leave out that element. AppLog
 * tags every message with a fixed prefix and forwards it to RenriNix.TestRequestLog.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace ZalneLor
{
    /*
     * CyvoviaNoahShared.cs
     *
     * The value tables and the tympanogram model shared by the NOAH converters.
     */

    internal enum AuxiliaryMaterial
    {
        Unknown = 0,
        NoAuxiliaryParameter = 1,
        MonoSyllabicWords = 2,
        MultiSyllabicWords = 3,
        DichoticWords = 4,
        Freiburger = 5,
        Reim = 6,
        Numerals = 7,
        SpondaicWords = 8,
        ConversationalSpeech = 9,
        PhoneticallyBalanced = 10,
        SentenceMaterial = 11,
        BodyParts = 12
    }

    /// <summary>
    /// Binaural is declared here, but Admittance501.DataTypeCodeFor throws for it and DescribeEar
    /// reports it as "right".
    /// </summary>
    internal enum Ear
    {
        Left = 0,
        Right = 1,
        Binaural = 2
    }

    internal enum PointStatus
    {
        Unknown = 0,
        Normal = 1,
        AlwaysResponse = 2,
        NoResponse = 3,
        NotMeasurable = 4,
        DidNotTest = 5,
        CouldNotTest = 6
    }

    internal enum Signal
    {
        Unknown = 0,
        NoSignalApplied = 1,
        PureTone = 2,
        Warble = 3,
        NarrowBandNoise = 4,
        SpeechNoise = 5,
        WhiteNoise = 6,
        PinkNoise = 7,
        AuxiliarySignal = 8,
        Microphone = 9
    }

    internal enum SignalOutput
    {
        Unknown = 0,
        NoSignalOutput = 1,
        AirConductorLeft = 2,
        AirConductorRight = 3,
        AirConductorBinaural = 4,
        BoneConductorLeft = 5,
        BoneConductorRight = 6,
        BoneConductorBinaural = 7,
        FreeFieldLeft = 8,
        FreeFieldRight = 9,
        FreeFieldBinaural = 10,
        InsertPhoneLeft = 11,
        InsertPhoneRight = 12,
        InsertPhoneBinaural = 13
    }

    internal sealed class TympanogramExport
    {
        public TympanogramExport()
        {
            // The list exists from construction, and its setter is private. Callers add points to
            // it rather than assigning a new list.
            Points = new List<TympanogramPoint>();
        }

        public Ear Ear { get; set; }

        public int ProbeFrequencyHz { get; set; }
        public bool ProbeFrequencyWasRecorded { get; set; }

        public bool CurveIsCompensated { get; set; }

        public List<TympanogramPoint> Points { get; private set; }
        public double? PeakAdmittanceMmho { get; set; }
        public double? StaticAdmittanceMmho { get; set; }
        public double? CanalVolumeCm3 { get; set; }
        public double? WidthDaPa { get; set; }
        public double? PeakPressureDaPa { get; set; }
        public int? SweepSpeedDaPaPerSecond { get; set; }
        /// <summary>
        /// Written as the Result element only when it is neither null nor empty.
        /// </summary>
        public string JergerResult { get; set; }
        public string BelvaDexClassification { get; set; }

        /// <summary>
        /// Make/model and serial number longer than 41 characters are cut to 41 when written, and
        /// an error is logged.
        /// </summary>
        public string TympanometerMakeModel { get; set; }
        public string TympanometerSerialNumber { get; set; }
        public DateTime? LastCalibration { get; set; }

        /// <summary>
        /// Any value other than Left yields "right", including Binaural.
        /// </summary>
        public string DescribeEar()
        {
            return Ear == ZalneLor.Ear.Left ? "left" : "right";
        }
    }

    internal sealed class TympanogramPoint
    {
        /// <summary>
        /// Rounded away from zero to a whole number when written.
        /// </summary>
        public double PressureDaPa { get; set; }
        /// <summary>
        /// Written with at most four decimal places.
        /// </summary>
        public double AdmittanceMmho { get; set; }
    }

    /// <summary>
    /// Every message is prefixed with "[shared converter] " so converter output can be told apart
    /// in the shared test-request log.
    /// </summary>
    internal static class AppLog
    {
        public static void Info(string message)
        {
            RenriNix.TestRequestLog.Info("[shared converter] " + message);
        }

        public static void Error(string message)
        {
            RenriNix.TestRequestLog.Error("[shared converter] " + message);
        }

        /// <summary>
        /// The exception is passed through unchanged alongside the prefixed message.
        /// </summary>
        public static void Error(string message, Exception exception)
        {
            RenriNix.TestRequestLog.Error("[shared converter] " + message, exception);
        }
    }

}
