using System.Collections.Generic;

namespace ZalneLor
{
    // Everything measured in one audiogram, gathered into the shape Audiogram501 needs.
    sealed class AudiogramExport
    {
        /// <summary>
        /// Each list is created once in the constructor and never replaced, so none is ever null;
        /// callers fill them in place.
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
        public System.DateTime? LastCalibration { get; set; }

        public string CalibrationStandard { get; set; }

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
        /// True only when all seven curve lists are empty. The device, calibration, method and
        /// SpeechScoresNotConverted fields are not counted, so an export holding only those still
        /// reports empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return ToneCurves.Count == 0
                    && UncomfortableLevelCurves.Count == 0
                    && MostComfortableLevelCurves.Count == 0
                    && SpeechDiscriminationCurves.Count == 0
                    && SpeechReceptionCurves.Count == 0
                    && SpeechMostComfortableCurves.Count == 0
                    && SpeechUncomfortableCurves.Count == 0;
            }
        }
    }
}
