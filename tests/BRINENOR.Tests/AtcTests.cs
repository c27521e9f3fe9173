using AudioTympCtrl;
using Xunit;

namespace BRINENOR.Tests
{
    public class AtcTests
    {
        [Fact]
        public void InitKeepsAHandedInDeviceAndTheSpeechJobsDriveIt()
        {
            var device = new StandInAudiometer();
            ATC.Audiometer = device;
            try
            {
                Assert.True(ATC.Init());
                Assert.Same(device, ATC.Audiometer);
                Assert.True(ATC.IsReady());

                // Index 1 of the category list arrives on the device as "Spondees", and the item
                // list then holds names wrapped in double quotes.
                ATC.SpeechCategory(ATC.SpeechCategoryList()[1]);
                Assert.Equal("Spondees", device.SpeechCategory);
                var items = ATC.SpeechItemList();
                Assert.Equal("\"Spondees 1\"", items[0]);

                ATC.Play(items[0], "l");
                Assert.Equal(80, device.SpeechLevel);
                Assert.True(device.SpeechLeftActive);
                Assert.False(device.SpeechRightActive);
                // Side "l" plays on the left only; "X" is taken as the right side and switches the
                // left side off.
                ATC.Play(items[0], "X");
                Assert.True(device.SpeechRightActive);
                Assert.False(device.SpeechLeftActive);

                ATC.TrainingNext();
                Assert.True(device.AudioCaptureLeftActive && device.AudioCaptureRightActive);
            }
            finally
            {
                ATC.Audiometer = null;
            }
        }

        [Fact]
        public void SpeechLanguageListDropsHiddenEntriesAndReportsErrors()
        {
            ATC.Audiometer = new StandInAudiometer();
            try
            {
                Assert.Equal(new[] { "English word list read by a woman [BRINENOR eng ZA F1]",
                                     "Afrikaans word list read by a woman [BRINENOR afr ZA F1]" },
                             ATC.SpeechLanguageList());
            }
            finally
            {
                ATC.Audiometer = null;
            }
            // With no device set, the list still returns, as a single entry marked "*error* ", and
            // ATC no longer reports ready.
            var failed = ATC.SpeechLanguageList();
            Assert.Single(failed);
            Assert.StartsWith("*error* ", failed[0]);
            Assert.False(ATC.IsReady());
        }

        [Fact]
        public void PlayTestSoundSetsFortySixtyOrEighty()
        {
            var device = new StandInAudiometer { SpeechLevel = 55 };
            ATC.Audiometer = device;
            try
            {
                // Only arguments 0, 1 and 2 set a level (40, 60 and 80); 3 leaves the preset 55
                // untouched.
                ATC.PlayTestSound(3);
                Assert.Equal(55, device.SpeechLevel);
                ATC.PlayTestSound(0);
                Assert.Equal(40, device.SpeechLevel);
                ATC.PlayTestSound(1);
                Assert.Equal(60, device.SpeechLevel);
                ATC.PlayTestSound(2);
                Assert.Equal(80, device.SpeechLevel);
            }
            finally
            {
                ATC.Audiometer = null;
            }
        }
    }
}
