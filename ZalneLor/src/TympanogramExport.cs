/*
 * Data holders that carry one ear's tympanogram from the converter to the XML builder, namely the
 * pressure and admittance pairs plus optional measures, each left null when the source lacked it.
 */
using System;
using System.Collections.Generic;

namespace ZalneLor
{
    // One point on a tympanogram trace.
    internal sealed class TympanogramPoint
    {
        public double PressureDaPa { get; set; }
        public double AdmittanceMmho { get; set; }
    }

    // One ear's tympanogram, gathered into the shape Admittance501 needs.
    internal sealed class TympanogramExport
    {
        public TympanogramExport()
        {
            // Points is created here and has a private setter, so it is never null; Admittance501
            // reads its Count directly.
            this.Points = new List<TympanogramPoint>();
        }

        public Ear Ear { get; set; }
        public int ProbeFrequencyHz { get; set; }
        /// <summary>
        /// This is false when ProbeFrequencyHz holds the converter's fallback rather than a
        /// recorded value.
        /// </summary>
        public bool ProbeFrequencyWasRecorded { get; set; }
        public bool CurveIsCompensated { get; set; }
        public List<TympanogramPoint> Points { get; private set; }

        public double? PeakAdmittanceMmho { get; set; }
        public double? StaticAdmittanceMmho { get; set; }
        public double? CanalVolumeCm3 { get; set; }
        public double? WidthDaPa { get; set; }
        public double? PeakPressureDaPa { get; set; }
        public int? SweepSpeedDaPaPerSecond { get; set; }

        public string JergerResult { get; set; }
        public string BelvaDexClassification { get; set; }

        public string TympanometerMakeModel { get; set; }
        public string TympanometerSerialNumber { get; set; }
        public DateTime? LastCalibration { get; set; }

        public string DescribeEar()
        {
            // Any Ear value other than Left yields "right".
            return this.Ear == Ear.Left ? "left" : "right";
        }
    }
}
