/*
 * Wraps a native cross-check library: the code plays pure tones on an audiometer while the native
 * side records them, then turns each recording's text result into a typed result. KW_CrossCheck
 * owns one native handle, created in its constructor and released in Dispose or the finalizer. Its
 * native calls are guarded by ThrowIfUninitialized before and ThrowIfFailed after, and
 * ThrowIfFailed fetches the native error text. RunAllFrequencies is the main path: it pauses
 * audiometer capture, advises the recording side, and calls RunCrossCheck once per table
 * frequency, parsing each "key=value;" string through KW_CrossCheckResult. Recoverable failures
 * are repeated with longer tones, and progress is published through volatile fields and an
 * optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;


namespace CrossCheckCS
{
    /// <summary>
    /// Thrown for a missing native handle, a negative native return code (carrying the native error
    /// text) and a result string that cannot be parsed.
    /// </summary>
    public class KW_CrossCheckException : Exception
    {
        public KW_CrossCheckException(String message) : base(message) { }
    }

    /// <summary>
    /// One parsed measurement; the ten fields take the ten values of the native result string by
    /// position, not by key name.
    /// </summary>
    public class KW_CrossCheckResult
    {
        public char PlaySide;
        public char RecordSide;
        public double TestFrequency;
        public double MeasuredFrequency;
        public double CalibratedLevel;
        public double MeasuredLevel;
        public double MeasuredSNR;
        public double AmplitudeDeviation;
        public String Result;
        public String Reason;

        public KW_CrossCheckResult(String s)
        {
            var r = ParseResult(s);
            if (r.Count != 10)
            {
                throw new KW_CrossCheckException("Malformed Result From Cross Check");
            }

            // Only the first character of each side value is kept, e.g. "Left" would give 'L'; an
            // empty value cannot reach here because ParseResult rejects empty values.
            PlaySide = r[0][0];
            RecordSide = r[1][0];
            
            // The separator is detected from the test frequency only and then applied to all six
            // numeric fields; a value with neither '.' nor ',' leaves '.' as the default.
            char separator = '.'; // an invariant char is the . character
            if (r[2].Contains('.')) // is there a decimal separator in the invariant culture?
                separator = '.';
            else if (r[2].Contains(','))
                separator = ',';

            char culture_separator = Convert.ToChar(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            r[2] = r[2].Replace(separator, culture_separator);
            TestFrequency = Convert.ToDouble(r[2]);

            r[3] = r[3].Replace(separator, culture_separator);
            MeasuredFrequency = Convert.ToDouble(r[3]);

            r[4] = r[4].Replace(separator, culture_separator);
            CalibratedLevel = Convert.ToDouble(r[4]);

            r[5] = r[5].Replace(separator, culture_separator);
            MeasuredLevel = Convert.ToDouble(r[5]);

            r[6] = r[6].Replace(separator, culture_separator);
            MeasuredSNR = Convert.ToDouble(r[6]);

            r[7] = r[7].Replace(separator, culture_separator);
            AmplitudeDeviation = Convert.ToDouble(r[7]);

            Result = r[8];
            Reason = r[9];


        }

        /// <summary>
        /// String concatenation formats the doubles with the current culture, so the decimal
        /// separator in this output follows the machine's settings.
        /// </summary>
        public string GetResultString()
        {
            return "PlaySide=" + PlaySide + ";" +
                        "RecordSide=" + RecordSide + ";" +
                        "TestFrequency=" + TestFrequency + "Hz;" +
                        "MeasuredFrequency=" + MeasuredFrequency + "Hz;" +
                        "CalibratedLevel=" + CalibratedLevel + "dBFS;" +
                        "MeasuredLevel=" + MeasuredLevel + "dBFS;" +
                        "MeasuredSNR=" + MeasuredSNR + "dB;" +
                        "AmplitudeDeviation=" + AmplitudeDeviation + "dB;" +
                        "Result=" + Result + ";" +
                        "Reason=" + Reason + ";";
        }

        /// <summary>
        /// Collects the text between each '=' and the following ';'. Example "A=L;B=R;": '=' at 1,
        /// ';' at 3 gives "L"; search resumes at 3, '=' at 5, ';' at 7 gives "R"; from 7 no '=' is
        /// found and the loop ends. Keys are ignored, and input without '=' gives an empty list.
        /// </summary>
        List<String> ParseResult(string s)
        {
            int word_start = 0;
            int word_end_p = 0;
            int end_pos = 0;
            List<string> results = new List<string>();
            do
            {
                word_end_p = s.IndexOf("=", word_start);
                if (word_end_p >= 0)
                {
                    end_pos = s.IndexOf(";", word_end_p);
                    // A '=' with no later ';', or an empty value such as "A=;", throws instead of
                    // adding an entry.
                    if ((end_pos < 0) || ((word_end_p + 1) == end_pos))
                    {
                        throw new KW_CrossCheckException("Malformed Result String From Cross Check");
                    }
                    else
                    {
                        results.Add(s.Substring(word_end_p + 1, end_pos - word_end_p - 1));
                    }
                }
                // The next '=' search starts from the ';' just found, so each value ends the
                // search window of the previous key.
                word_start = end_pos;
            }
            while ((word_end_p >= 0) && (word_start < s.Count()));

            return results;
        }

    }

    /// <summary>
    /// Pairs the side that plays the tone with the side that records it; the four combinations are
    /// predefined as static fields below.
    /// </summary>
    public struct KW_Side
    {
        public char play;
        public char record;
    }
  
    public class KW_CrossCheck : IDisposable
    {
        /// <summary>
        /// Native entry points. A negative return code means failure, and strings returned through
        /// out pointers are read and then released with DestroyChar.
        /// </summary>
        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr CreateCrossCheck(out IntPtr c_pptr);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int DestroyCrossCheck(IntPtr handle_ptr);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int RunCrossCheckRecordOnly(IntPtr handle_ptr, char play_side, char record_side, double frequency_Hz, int duration_ms, out IntPtr c_pptr);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int PreSelectRecordingSide(IntPtr handle_ptr, char side);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int IsHF_CyvoVia(IntPtr handle, out bool is_hf_cyvovia);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetXcheckType(IntPtr handle, out char xcheck_type); // 'x' = theshold measurement equipment cross check, 'm' = middle ear measurement equipment cross check, 0 = no cross check supported by equipment

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int SetXcheckType(IntPtr handle, char xcheck_type);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetSerialNumber(IntPtr handle, out IntPtr c_pptr);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetCalibrationDate(IntPtr handle, out int year_p, out int month_p, out int day_p, out int hour_p, out int minute_p, out int second_p);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int GetLastErrorMessage(IntPtr handle_ptr, out IntPtr c_pptr);

        [DllImport("CrossCheckCpp.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int DestroyChar(out IntPtr c_pptr);

     

        /// <summary>
        /// Native handle; zero means not created or already destroyed, and every public native call
        /// checks it first.
        /// </summary>
        private IntPtr _impl_p = IntPtr.Zero;
      
        /// <summary>
        /// Volatile so another thread reading these during RunAllFrequencies sees the latest
        /// values; progress is a rounded percentage from 0 to 100.
        /// </summary>
        public volatile int m_progress = 0;
        public volatile int m_current_frequency_hz = 0;
        public volatile string m_current_record_side = "";
        public volatile string m_current_play_side = "";
        public volatile string m_current_result = "";
        public volatile string m_current_reason = "";
      
        /// <summary>
        /// Test frequencies in Hz, run in this order; the high table is only used when the device
        /// reports high-frequency support.
        /// </summary>
        static readonly int[] _low_frequencies  = new int[] { 125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000 };
        static readonly int[] _high_frequencies = new int[] { 9000, 10000, 11200, 12500, 14000, 16000 };

        /// <summary>
        /// The normal tone and wait are used on the first attempt; the slow values are used for
        /// every retry.
        /// </summary>
        private readonly int _pure_tone_ms = 400;
        private readonly int _pure_tone_slow_ms = 1000;
        private readonly int _wait_margin_ms = 100;
        private readonly int _wait_margin_slow_ms = 200;
        /// <summary>
        /// The retry count applies only to the purely recoverable case; each retry adds the extra
        /// time times the retry number to both tone and wait.
        /// </summary>
        private readonly int m_num_failed_measurement_retries = 5;
        private readonly int m_failed_measurement_extra_time_ms = 50;


        /// <summary>
        /// Tone levels paired index by index with the frequency tables, e.g. 125 Hz uses the first
        /// entry; the spw2430 tables are chosen when the cross-check type is 'm'.
        /// </summary>
        static readonly int[] m_low_frequency_hl  = new int[] { 45, 55, 50, 55, 55, 50, 50, 45, 45, 45, 50 };
        static readonly int[] m_high_frequency_hl = new int[] { 55, 60, 55, 55, 40, 30 };
        static readonly int[] m_low_frequency_hl_spw2430  = new int[] { 49, 56, 54, 58, 59, 53, 49, 45, 47, 41, 43 };
        static readonly int[] m_high_frequency_hl_spw2430 = new int[] { 46, 51, 42, 43, 34, 20 };



        public static readonly char SIDE_LEFT  = 'L';
        public static readonly char SIDE_RIGHT = 'R';

        public static readonly KW_Side PlayL_RecordL = new KW_Side { play = SIDE_LEFT,  record = SIDE_LEFT };
        public static readonly KW_Side PlayR_RecordR = new KW_Side { play = SIDE_RIGHT, record = SIDE_RIGHT };
        public static readonly KW_Side PlayL_RecordR = new KW_Side { play = SIDE_LEFT,  record = SIDE_RIGHT };
        public static readonly KW_Side PlayR_RecordL = new KW_Side { play = SIDE_RIGHT, record = SIDE_LEFT };


        /// <summary>
        /// If creation fails, the native side returns its reason through err_ptr; the string is
        /// copied and freed before the exception is thrown.
        /// </summary>
        public KW_CrossCheck()
        {
            IntPtr err_ptr = IntPtr.Zero;
            _impl_p = CreateCrossCheck(out err_ptr);
            if (_impl_p == IntPtr.Zero)
            {
                var error_msg = Marshal.PtrToStringAnsi(err_ptr);
                DestroyChar(out err_ptr);
                throw new KW_CrossCheckException("Could not allocate KW_CrossCheck object because " + error_msg);
            }
        }

        /// <summary>
        /// Plays one tone on the play side and records it on the record side, blocks until the tone
        /// and margin are over, then parses the native result and publishes its Result and Reason.
        /// </summary>
        private KW_CrossCheckResult RunCrossCheck(AudioTympCtrl.Audiometer audiometer, KW_Side side, double frequency, int hearing_level, int pure_tone_ms, int wait_margin)
        {

            ThrowIfUninitialized();
            IntPtr resstring_ptr = IntPtr.Zero;
            
            var stopwatch = Stopwatch.StartNew();
            audiometer.PureToneWarbleActive = false;//no warble for test frequencies
            audiometer.PureToneSignalDuration = pure_tone_ms;
            audiometer.Frequency = Convert.ToInt16(frequency);
            audiometer.PureToneLevel = hearing_level;


            // A play side that is neither 'L' nor 'R' starts no tone, though recording and waiting
            // still run.
            if (side.play == SIDE_LEFT)
            {
                audiometer.PureToneLeftActive = true;
            }
            else if (side.play == SIDE_RIGHT)
            {
                audiometer.PureToneRightActive = true;
            }
            // The tone gets 60 ms to start before the stopwatch restarts, so the wait below counts
            // from the start of recording, not from the audiometer setup.
            Thread.Sleep(60);
            stopwatch.Restart();
            
       
            // The tone duration is passed as the recording duration, so recording covers the same
            // span as the tone.
            int retval = RunCrossCheckRecordOnly(_impl_p, side.play, side.record , frequency, pure_tone_ms, out resstring_ptr);  // this also checks for recording stability


            // Waits at least tone duration plus margin after recording starts. For example, 400 +
            // 100 gives at least 500 ms. It also waits while the left or right tone is still active.
            while ((audiometer.PureToneLeftActive == true) || (audiometer.PureToneRightActive == true) || (stopwatch.ElapsedMilliseconds < (pure_tone_ms + wait_margin)))   // wait so that all sounds are over
            {
                Thread.Sleep(50);
            }

            // The native string is copied and freed before the return code is checked, so the
            // pointer is released on failure too.
            var result_string = Marshal.PtrToStringAnsi(resstring_ptr);
            DestroyChar(out resstring_ptr);

            if (retval < 0)
            {
                throw new KW_CrossCheckException(GetLastErrorMessage());
            }

           // A malformed string throws here; on success the result and reason are copied into the
           // volatile fields read by the progress message.
           KW_CrossCheckResult res = new KW_CrossCheckResult(result_string);
           m_current_result = res.Result;
           m_current_reason = res.Reason;

            return res;
        }


        /// <summary>
        /// Runs every table frequency in order. Result index equals the low-table index, then low
        /// count plus the high-table index. Capture is switched off during the run and restored at
        /// the end, also when a measurement throws.
        /// </summary>
        public List<KW_CrossCheckResult> RunAllFrequencies(AudioTympCtrl.Audiometer audiometer, KW_Side side, Action<string> UpdateProgress)
        {
            // save capture state;
            bool cap_left = audiometer.AudioCaptureLeftActive;
            bool cap_right = audiometer.AudioCaptureRightActive;

            // stop audiometer from performing auto-tests during the cross check
            audiometer.AudioCaptureLeftActive = false;
            // Both capture flags stay off for the whole run; the finally block restores the values
            // saved above, also when a measurement throws.
            audiometer.AudioCaptureRightActive = false;

            try
            {
                m_progress = 0;
                m_current_frequency_hz = 0;
                m_current_play_side = side.play == SIDE_LEFT ? "Left" : "Right";
                m_current_record_side = side.record == SIDE_LEFT ? "Left" : "Right";
                m_current_reason = "";
                m_current_result = "";
                // Example: 11 low frequencies alone give an increment of about 9.09 per frequency;
                // with the 6 high ones, 17 frequencies give about 5.88.
                int total_test_frequencies = _low_frequencies.Count() + (this.IsHF_CyvoVia() ? _high_frequencies.Count() : 0);
                double progress_increment = 100.0 / total_test_frequencies;
                double progress = 0;
                List<KW_CrossCheckResult> results = new List<KW_CrossCheckResult>();
                // Tells the native side the recording side before the first tone; a native failure
                // here throws before any measurement runs.
                this.GentlyAdviseRecordingSide(side.record);

                for (int i = 0; i != _low_frequencies.Count(); ++i)
                {
                    m_current_frequency_hz = _low_frequencies[i];
                    // The level table is chosen by cross-check type on every call, so a type
                    // changed between frequencies takes effect on the next one.
                    results.Add(RunCrossCheck(audiometer, side, _low_frequencies[i], LowFreqHL()[i], _pure_tone_ms, _wait_margin_ms));
                    // if the measurement fails because of a recoverable cause do it a few more times
                    if (DidMeasurementFailForRecoverableReason(results[i]))
                    {
                        // Example: a reason with only "SNR Too Low" allows up to 5 retries; if it
                        // also names a deviation, only 1 retry is made.
                        int num_repeat_attempts = GetNumMeasurementRetries(results[i]);
                        // The loop stops early once a retry no longer fails for a recoverable
                        // reason; each retry replaces the earlier result at the same index.
                        for (int repeat = 0; (repeat != num_repeat_attempts) && DidMeasurementFailForRecoverableReason(results[i]); ++repeat)
                        {
                            int add_ms = repeat * m_failed_measurement_extra_time_ms;
                            // Retry timings grow from 1000 ms tone with 200 ms wait at repeat 0 to
                            // 1200 ms with 400 ms at repeat 4.
                            results[i] = RunCrossCheck(audiometer, side, _low_frequencies[i], LowFreqHL()[i], _pure_tone_slow_ms + add_ms, _wait_margin_slow_ms + add_ms);
                        }
                    }
                    progress += progress_increment;
                    // Rounded, so after the first of 11 frequencies progress reads 9 and after the
                    // last it reads 100.
                    m_progress = Convert.ToInt32(progress);
                    if (UpdateProgress != null)
                    {
                        // The last line shows "Pass" for a passing measurement and otherwise the
                        // failure reason.
                        UpdateProgress("Progress: \t"      + m_progress.ToString() + 
                                        " %\nFrequency: \t" + m_current_frequency_hz.ToString() + 
                                        " Hz\nPlaying on: \t" + m_current_play_side +     
                                        "\nRecording on: \t" + m_current_record_side + 
                                        "\n\n" + (m_current_result.Equals("Pass") ? "Pass" :  m_current_reason));
                    }

                }

                // Queried from the native side again; the results for this table are stored after
                // the low-frequency ones.
                if (IsHF_CyvoVia())
                {
                    for (int i = 0; i != _high_frequencies.Count(); ++i)
                    {
                        m_current_frequency_hz = _high_frequencies[i];
                        results.Add(RunCrossCheck(audiometer, side, _high_frequencies[i], HighFreqHL()[i], _pure_tone_ms, _wait_margin_ms));
                        // if the measurement fails because of a recoverable cause do it a few more times
                        if (DidMeasurementFailForRecoverableReason(results[i + _low_frequencies.Count()]))
                        {
                            // High results sit after all low results, so index i of this table
                            // maps to list index i plus 11.
                            int num_repeat_attempts = GetNumMeasurementRetries(results[i + _low_frequencies.Count()]);
                            for (int repeat = 0; (repeat != num_repeat_attempts) && DidMeasurementFailForRecoverableReason(results[i + _low_frequencies.Count()]); ++repeat)
                            {
                                int add_ms = repeat * m_failed_measurement_extra_time_ms;
                                results[i + _low_frequencies.Count()] = RunCrossCheck(audiometer, side, _high_frequencies[i], HighFreqHL()[i], _pure_tone_slow_ms + add_ms, _wait_margin_slow_ms + add_ms);
                            }
                        }

                        progress += progress_increment;
                        m_progress = Convert.ToInt32(progress);

                        if (UpdateProgress != null)
                        {
                            UpdateProgress("Progress: \t"      + m_progress.ToString() + 
                                            " %\nFrequency: \t" + m_current_frequency_hz.ToString() + 
                                            " Hz\nPlaying on: \t" + m_current_play_side +     
                                            "\nRecording on: \t" + m_current_record_side + 
                                            "\n\n" + (m_current_result.Equals("Pass") ? "Pass" :  m_current_reason));
                        }

                    }
                }

                // Zero marks that no frequency is being measured any more.
                m_current_frequency_hz = 0;
                return results;
            }
            finally
            {
                // restore audiometer capture state
                audiometer.AudioCaptureLeftActive = cap_left;
                audiometer.AudioCaptureRightActive = cap_right;
            }
        }


        /// <summary>
        /// 11 without high-frequency support, 17 with it; matches the length of the list
        /// RunAllFrequencies returns.
        /// </summary>
        public int GetNumFrequencies()
        {
            return  _low_frequencies.Count() + (IsHF_CyvoVia() ? _high_frequencies.Count() : 0);
        }

        /// <summary>
        /// Asks the native side whether the device supports the high-frequency table; throws on a
        /// missing handle or negative return code.
        /// </summary>
        public bool IsHF_CyvoVia()
        {
            ThrowIfUninitialized();
            bool is_hf = false;
            var retval = IsHF_CyvoVia(_impl_p, out is_hf);
            ThrowIfFailed(retval);
            return is_hf;
        }

        /// <summary>
        /// Only 'x' and 'm' count as available; any other returned type, including '\0', gives
        /// false.
        /// </summary>
        public bool IsCrossCheckAvailable()
        {
            var xcheck_type = GetXcheckType();
            return ((xcheck_type == 'x') || (xcheck_type == 'm'));
        }


        /// <summary>
        /// Returns the type character reported by the native side; '\0' is kept if the call leaves
        /// it unset without failing.
        /// </summary>
        public char GetXcheckType()
        {
            ThrowIfUninitialized();
            char xcheck_type = '\0';
            var retval = GetXcheckType(_impl_p, out xcheck_type);
            ThrowIfFailed(retval);
            return xcheck_type;
        }

        /// <summary>
        /// Returns true on success; failure is reported by exception only, never by false.
        /// </summary>
        public bool SetXcheckType(char xcheck_type) // 'x' = theshold measurement equipment cross check, 'm' = middle ear measurement equipment cross check, 0 = no cross check supported by equipment
        {
            ThrowIfUninitialized();
            var retval = SetXcheckType(_impl_p, xcheck_type);
            ThrowIfFailed(retval);
            return true;
        }

        /// <summary>
        /// The string is copied and released before the return code is checked, so the native
        /// buffer is freed even when the call throws.
        /// </summary>
        public string GetSerialNumber()
        {
            ThrowIfUninitialized();
            IntPtr c_pptr = IntPtr.Zero;
            var retval = GetSerialNumber(_impl_p, out c_pptr);
            var serial = Marshal.PtrToStringAnsi(c_pptr);
            DestroyChar(out c_pptr);
            ThrowIfFailed(retval);
            return serial;
        }

        /// <summary>
        /// The DateTime constructor throws if the native fields are out of range, such as a month
        /// of zero.
        /// </summary>
        public DateTime GetCalibrationDate()
        {
            ThrowIfUninitialized();
            int year = 0;
            int month = 0;
            int day = 0;
            int hour = 0;
            int minute = 0;
            int second = 0;
            var retval = GetCalibrationDate(_impl_p,out year,out month,out day,out hour,out minute,out second);
            ThrowIfFailed(retval);

            return new DateTime(year,month,day,hour,minute, second);
        }

        /// <summary>
        /// True only if every result is exactly "Pass" (case-sensitive); an empty list gives true.
        /// </summary>
        public bool CheckIfPassed(List<KW_CrossCheckResult> results)
        {
            foreach (var r in results)
            {
                if (r.Result != "Pass")
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Native failure throws, which aborts RunAllFrequencies before its first measurement.
        /// </summary>
        private void GentlyAdviseRecordingSide(char side) // indicates that the user should plug in only the microphone on the side but makes it optional so it is a 'gentle' indicator
        {
            ThrowIfUninitialized();
            var retval = PreSelectRecordingSide(_impl_p, side);
            ThrowIfFailed(retval);
        }


        /// <summary>
        /// True when the reason names unstable recording or low SNR, unless it names both the
        /// amplitude and the frequency deviation.
        /// </summary>
        private bool DidMeasurementFailForRecoverableReason(KW_CrossCheckResult result) // if we failed because of a recoverable cause, we may want to run this cross check frequency again to see if it passes 
        {
            if ( (result.Reason.Contains("Recording Not Stable") || result.Reason.Contains("SNR Too Low")) 
                 && 
                 (!result.Reason.Contains("Amplitude Deviation Too High") || !result.Reason.Contains("Frequency Deviation Too High"))) // if we have both, then our general assumption would be that the device is truly out of calibration and we do not want to run it again or assume that it is recoverable
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the full retry count only when neither deviation is named; with one deviation
        /// named it gives 1, so that case is retried once.
        /// </summary>
        private int GetNumMeasurementRetries(KW_CrossCheckResult result) // if we failed because of a recoverable cause, we may want to run this cross check frequency again to see if it passes 
        {
            if ((result.Reason.Contains("Recording Not Stable") || result.Reason.Contains("SNR Too Low"))
                 &&
                 (!result.Reason.Contains("Amplitude Deviation Too High") && !result.Reason.Contains("Frequency Deviation Too High"))) // if we have both, then our general assumption would be that the device is truly out of calibration and we do not want to run it again or assume that it is recoverable
            {
                return m_num_failed_measurement_retries;
            }
            return 1;
        }



        /// <summary>
        /// Reads and frees the native error string; the native return code is not checked, so the
        /// text is whatever the native side returns.
        /// </summary>
        private string GetLastErrorMessage()
        {
            ThrowIfUninitialized();
            IntPtr result_p = IntPtr.Zero;
            var retval = GetLastErrorMessage(_impl_p, out result_p);
            var error_message = Marshal.PtrToStringAnsi(result_p);
            DestroyChar(out result_p);
            return error_message;
        }

        /// <summary>
        /// Guards every native call, so calls after Dispose throw this exception instead of passing
        /// a zero handle.
        /// </summary>
        private void ThrowIfUninitialized()
        {
            if (_impl_p == IntPtr.Zero)
                throw new KW_CrossCheckException("Implementation was not initialized");
        }

        /// <summary>
        /// Any negative native return code becomes an exception carrying the native error text.
        /// </summary>
        private void ThrowIfFailed(int r)
        {
            if (r < 0)
            {
                throw new KW_CrossCheckException(GetLastErrorMessage());
            }
        }


        /// <summary>
        /// Frees the native handle and skips the finalizer, since nothing is left for it to
        /// release.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The handle is zeroed after destruction, so a second call, or the finalizer after
        /// Dispose, does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_impl_p != IntPtr.Zero)
            {
                DestroyCrossCheck(_impl_p);
                _impl_p = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases the native handle when the object is collected without Dispose.
        /// </summary>
        ~KW_CrossCheck() => Dispose(false);



        /// <summary>
        /// Type 'x' and any unknown type use the default levels; 'm' uses the spw2430 levels. Each
        /// comparison makes a native call, so a lookup can query the type twice.
        /// </summary>
        int[] LowFreqHL()
        {
            if (GetXcheckType() == 'x')
                return m_low_frequency_hl;
            else if (GetXcheckType() == 'm')
                return m_low_frequency_hl_spw2430;
            else
                return m_low_frequency_hl;
        }

        int[] HighFreqHL()
        {
            if (GetXcheckType() == 'x')
                return m_high_frequency_hl;
            else if (GetXcheckType() == 'm')
                return m_high_frequency_hl_spw2430;
            else
                return m_high_frequency_hl;
        }

        /// <summary>
        /// Maps 'L' to "Left" and any other character to "Right", the same mapping
        /// RunAllFrequencies applies inline.
        /// </summary>
        string SideToSideStr(char side)
        {
            if (side == SIDE_LEFT)
                return "Left";
            else
                return "Right";
        }

    }


}
