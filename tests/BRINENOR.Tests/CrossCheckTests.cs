using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using BRINENOR;
using CrossCheckCS;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRINENOR.Tests
{
    /// <summary>The stand-in recorder reads its settings from the environment when called.</summary>
    public sealed class NativeSettings : IDisposable
    {
        /// <summary>
        /// Only the names are kept, since Dispose needs nothing more than them to clear each
        /// variable.
        /// </summary>
        readonly string[] _names;

        public NativeSettings(params string[] nameValuePairs)
        {
            // Arguments are name then value; integer division drops an odd last element, so ("A",
            // "1", "B") sets A alone.
            _names = new string[nameValuePairs.Length / 2];
            for (int i = 0; i < _names.Length; i++)
            {
                _names[i] = nameValuePairs[2 * i];
                Environment.SetEnvironmentVariable(_names[i], nameValuePairs[2 * i + 1]);
            }
        }

        public void Dispose()
        {
            // Setting a variable to null removes it from the process environment.
            foreach (var name in _names)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    public class CrossCheckTests
    {
        static readonly AudioTympCtrl.Audiometer Device = new AudioTympCtrl.StandInAudiometer();

        [Fact]
        public void LeftRunGivesElevenPassingResultsInFrequencyOrder()
        {
            using (var crossCheck = new KW_CrossCheck())
            {
                var progress = 0;
                // The callback runs once per frequency, so the counter ends at 11 on a standard
                // device, while m_progress ends at 100.
                var results = crossCheck.RunAllFrequencies(Device, KW_CrossCheck.PlayL_RecordL, text => progress++);

                Assert.Equal(new double[] { 125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000 },
                             results.Select(r => r.TestFrequency));
                Assert.All(results, r => Assert.Equal('L', r.PlaySide));
                Assert.True(crossCheck.CheckIfPassed(results));
                Assert.Equal(11, progress);
                Assert.Equal(100, crossCheck.m_progress);
            }
        }

        [Fact]
        public void DeviceFactsComeFromTheRecorder()
        {
            using (new NativeSettings("CROSSCHECK_SERIAL", "KW-42", "CROSSCHECK_CALIBRATION", "2025-03-04 05:06:07", "CROSSCHECK_TYPE", "n"))
            using (var crossCheck = new KW_CrossCheck())
            {
                Assert.Equal("KW-42", crossCheck.GetSerialNumber());
                Assert.Equal(new DateTime(2025, 3, 4, 5, 6, 7), crossCheck.GetCalibrationDate());
                // CROSSCHECK_TYPE "n" makes the cross-check unavailable; after SetXcheckType('m')
                // it is available.
                Assert.False(crossCheck.IsCrossCheckAvailable());
                crossCheck.SetXcheckType('m');
                Assert.True(crossCheck.IsCrossCheckAvailable());
            }
        }

        [Fact]
        public void HighFrequencyDeviceAddsTheSixHighFrequencies()
        {
            using (new NativeSettings("CROSSCHECK_HF", "1"))
            using (var crossCheck = new KW_CrossCheck())
            {
                var results = crossCheck.RunAllFrequencies(Device, KW_CrossCheck.PlayR_RecordL, null);

                // 17 frequencies are the standard 11 followed by six high ones, so Skip(11) leaves
                // exactly the high ones.
                Assert.Equal(17, crossCheck.GetNumFrequencies());
                Assert.Equal(new double[] { 9000, 10000, 11200, 12500, 14000, 16000 }, results.Skip(11).Select(r => r.TestFrequency));
                Assert.All(results, r => Assert.True(r.PlaySide == 'R' && r.RecordSide == 'L'));
            }
        }

        [Fact]
        public void RecoverableFailuresAreRetriedAndOthersAreKept()
        {
            // "SNR Too Low" alone is retried up to five times: two failures are then overcome.
            // With "Amplitude Deviation Too High" as well it is retried once only, so it stays failed.
            // "Frequency Deviation Too High" alone is not retried at all.
            using (new NativeSettings("CROSSCHECK_FAIL",
                       "250:SNR Too Low:2|1000:SNR Too Low, Amplitude Deviation Too High:2|4000:Frequency Deviation Too High:1"))
            using (var crossCheck = new KW_CrossCheck())
            {
                var results = crossCheck.RunAllFrequencies(Device, KW_CrossCheck.PlayL_RecordL, null);

                // Indexes follow frequency order: 1 is 250 Hz, 4 is 1000 Hz and 8 is 4000 Hz.
                Assert.Equal("Pass", results[1].Result);
                Assert.Equal("Fail", results[4].Result);
                Assert.Equal("SNR Too Low, Amplitude Deviation Too High", results[4].Reason);
                Assert.Equal("Fail", results[8].Result);
                Assert.False(crossCheck.CheckIfPassed(results));
            }
        }

        [Fact]
        public void NativeFailuresBecomeCrossCheckExceptions()
        {
            using (new NativeSettings("CROSSCHECK_ERROR", "125:<Audio Error> The audio recording has frozen"))
            using (var crossCheck = new KW_CrossCheck())
            {
                // A failure during a run keeps the native message as it stands, whereas a failure
                // in the constructor gets a prefix naming the object.
                var error = Assert.Throws<KW_CrossCheckException>(() => crossCheck.RunAllFrequencies(Device, KW_CrossCheck.PlayL_RecordL, null));
                Assert.Equal("<Audio Error> The audio recording has frozen", error.Message);
            }
            using (new NativeSettings("CROSSCHECK_CREATE_ERROR", "Unable to open device handle"))
            {
                var error = Assert.Throws<KW_CrossCheckException>(() => new KW_CrossCheck());
                Assert.Equal("Could not allocate KW_CrossCheck object because Unable to open device handle", error.Message);
            }
        }

        [Fact]
        public void ResultStringNeedsTenNonEmptyValues()
        {
            const string Good = "PlaySide=L;RecordSide=R;TestFrequency=1000.0;MeasuredFrequency=1000.01;CalibratedLevel=-30.00;" +
                                "MeasuredLevel=-30.25;SNR=42.5;AmplitudeDeviation=-0.25;Result=Pass;Reason=None;";
            // Text after the tenth ';' that forms no further pair is ignored, but an eleventh
            // key=value pair, an empty value or a missing final ';' each throw, with two different
            // messages.
            var result = new KW_CrossCheckResult(Good + "trailing text");
            Assert.Equal('R', result.RecordSide);
            Assert.Equal(-0.25, result.AmplitudeDeviation);
            Assert.Equal("None", result.Reason);

            Assert.Equal("Malformed Result From Cross Check",
                Assert.Throws<KW_CrossCheckException>(() => new KW_CrossCheckResult(Good + "Extra=1;")).Message);
            Assert.Equal("Malformed Result String From Cross Check",
                Assert.Throws<KW_CrossCheckException>(() => new KW_CrossCheckResult(Good.Replace("SNR=42.5", "SNR="))).Message);
            Assert.Equal("Malformed Result String From Cross Check",
                Assert.Throws<KW_CrossCheckException>(() => new KW_CrossCheckResult(Good.TrimEnd(';'))).Message);
        }

        [Fact]
        public void ResultStringDecimalSeparatorFollowsTheTestFrequency()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                // The keys here are a to j, so fields are read by position, not by name. Under
                // de-DE the comma values parse; under the invariant culture the same string with
                // dots parses.
                var result = new KW_CrossCheckResult("a=L;b=L;c=1000,5;d=999,5;e=-30,5;f=-31;g=40,25;h=-0,5;i=Fail;j=SNR Too Low;");
                Assert.Equal(1000.5, result.TestFrequency);
                Assert.Equal(40.25, result.MeasuredSNR);

                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                result = new KW_CrossCheckResult("a=L;b=L;c=1000.5;d=999.5;e=-30.5;f=-31;g=40.25;h=-0.5;i=Fail;j=SNR Too Low;");
                Assert.Equal(-0.5, result.AmplitudeDeviation);
            }
            finally
            {
                // CurrentCulture belongs to the thread, so leaving de-DE set would change how
                // later code on this thread parses numbers.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
