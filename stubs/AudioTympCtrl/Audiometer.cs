// STAND-IN: the COM interop assembly of the audiometer controller (AudioTympCtrl), a device that
// cannot be had here. It holds only the members that BRINENOR's ATC and KW_CrossCheck use, and
// StandInAudiometer, a plain device that keeps what is set. COM activation does not exist under
// Mono, so a caller hands a StandInAudiometer to ATC.Audiometer before ATC.Init().
using System;
using System.Diagnostics;

namespace AudioTympCtrl
{
    public interface Audiometer
    {
        bool isReady { get; }
        string SpeechLanguageList { get; }
        string SpeechCategoryList { get; }
        string SpeechItemList { get; }
        string SpeechLanguage { get; set; }
        string SpeechCategory { get; set; }
        string SpeechItem { get; set; }
        int SpeechLevel { get; set; }
        bool SpeechLeftActive { get; set; }
        bool SpeechRightActive { get; set; }
        bool AudioCaptureLeftActive { get; set; }
        bool AudioCaptureRightActive { get; set; }
        bool PureToneWarbleActive { get; set; }
        int PureToneSignalDuration { get; set; }
        int Frequency { get; set; }
        int PureToneLevel { get; set; }
        bool PureToneLeftActive { get; set; }
        bool PureToneRightActive { get; set; }
    }

    /// <summary>
    /// A plain stand-in device. The speech lists come as the device gives them: comma-separated,
    /// each entry quoted; some language entries start with '$' or '#' (not for the operator).
    /// A pure tone switches itself off once its signal duration has passed.
    /// </summary>
    public class StandInAudiometer : Audiometer
    {
        const string Languages =
            "\"English word list read by a woman [BRINENOR eng ZA F1]\",\"$Calibration noise\"," +
            "\"#Practice list\",\"Zulu word list read by a man [BRINENOR zul ZA M2]\"," +
            "\"Afrikaans word list read by a woman [BRINENOR afr ZA F1]\"";
        const string Categories = "\"Digits\",\"Spondees\",\"Monosyllables\"";

        readonly Stopwatch _leftTone = new Stopwatch();
        readonly Stopwatch _rightTone = new Stopwatch();

        public bool isReady => true;
        public string SpeechLanguageList => Languages;
        public string SpeechCategoryList => Categories;
        public string SpeechItemList =>
            "\"" + (SpeechCategory ?? "Digits") + " 1\",\"" + (SpeechCategory ?? "Digits") + " 2\",\"" + (SpeechCategory ?? "Digits") + " 3\"";
        public string SpeechLanguage { get; set; }
        public string SpeechCategory { get; set; }
        public string SpeechItem { get; set; }
        public int SpeechLevel { get; set; }
        public bool SpeechLeftActive { get; set; }
        public bool SpeechRightActive { get; set; }
        public bool AudioCaptureLeftActive { get; set; }
        public bool AudioCaptureRightActive { get; set; }
        public bool PureToneWarbleActive { get; set; }
        public int PureToneSignalDuration { get; set; } = 400;
        public int Frequency { get; set; }
        public int PureToneLevel { get; set; }

        public bool PureToneLeftActive
        {
            get { return IsSounding(_leftTone); }
            set { Switch(_leftTone, value); }
        }

        public bool PureToneRightActive
        {
            get { return IsSounding(_rightTone); }
            set { Switch(_rightTone, value); }
        }

        bool IsSounding(Stopwatch tone)
        {
            lock (tone)
                return tone.IsRunning && tone.ElapsedMilliseconds < PureToneSignalDuration;
        }

        static void Switch(Stopwatch tone, bool on)
        {
            lock (tone)
            {
                if (on) tone.Restart(); else tone.Reset();
            }
        }
    }
}
