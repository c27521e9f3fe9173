/*
 * Covers the jobs NOAH starts through the module, and BelvaDex's /send, with NOAH, BelvaDex and
 * the module each running as a separate process. The launch test checks that the button stamps the
 * selected patient's record id and has BelvaDex open that record on the configured test. The send
 * test checks that each note becomes NOAH actions stored once, that a missing part is stored
 * again, and that NOAH can show what it holds. Both tests rely on NoahRig's fresh store and
 * settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Himsa.Noah.Modules.StandIn;
using RenriNix.Tests;
using Xunit;

namespace ZalneLor.Tests
{
    /// <summary>The jobs NOAH starts (its button, showing a stored result) and BelvaDex's /send.</summary>
    public class NoahLaunchAndSendTests : IDisposable
    {
        static readonly string SavedTests = Path.GetFullPath(Path.Combine(AdapterRig.Bin, "../../../../../examples/saved-tests"));
        readonly NoahRig _noah = new NoahRig();
        readonly AdapterRig _belvaDex = new AdapterRig();
        /// <summary>
        /// A unique send file for each test; Dispose deletes it if it was written.
        /// </summary>
        readonly string _send = Path.Combine(Path.GetTempPath(), "send-" + Guid.NewGuid().ToString("N") + ".ini");

        public void Dispose()
        {
            _belvaDex.Dispose();
            _noah.Dispose();
            AdapterRig.DeleteIfThere(_send);
        }

        /// <summary>
        /// Every stored action of the selected patient as "code/format private-data", read across
        /// all its sessions.
        /// </summary>
        static string[] Actions() => NoahStore.Read(d => d.Selected.Sessions.SelectMany(s => s.StoredActions)
            .Select(a => a.DataType.Code + "/" + a.DataType.Format + " " + Encoding.UTF8.GetString(a.GetPrivateData())).ToArray());

        [Fact]
        public void TheButtonFilesTheSelectedPatientAndOpensTheirRecordOnTheChosenTest()
        {
            var patient = _noah.RegisteredWithPatient();
            _noah.StartNoah();
            _belvaDex.StartBelvaDex();
            // Loading first writes settings.ini with its defaults, so the line appended next
            // extends a full file.
            Settings.Load();
            File.AppendAllText(NoahRig.SettingsFile, "StartTestPluginFolder=BelvaDexAudiometryPT\n");

            // Launch with no action id is the button press: the record id is stamped on the
            // selected patient, and the record goes to BelvaDex with no .geodrop left in the
            // outbox.
            Assert.Equal(0, NoahRig.Noah("launch"));

            string recordId = NoahRig.RecordIdOf(patient);
            Assert.Equal(new[] { recordId }, NoahStore.Read(d => d.Selected.Stamps.ToArray()));
            Assert.Empty(Directory.GetFiles(Settings.OutboxFolder, "*.geodrop"));
            // Locking the list keeps the scan from overlapping any writer that locks the same
            // list.
            lock (_belvaDex.BelvaDexOutput)
                Assert.Contains(_belvaDex.BelvaDexOutput, line => line.StartsWith("Opened record " + recordId) && line.Contains("started the test BelvaDexAudiometryPT"));

            NoahStore.Change(d => d.SelectedPatientId = 0);
            // With no patient selected, launch exits 1 and writes to the log why.
            Assert.Equal(1, NoahRig.Noah("launch"));
            Assert.Contains("No patient is selected in NOAH.", _noah.NewLog());
        }

        [Fact]
        public void SendStoresEachKindOnceAndNoahShowsWhatItHolds()
        {
            var patient = _noah.RegisteredWithPatient();
            _noah.StartNoah();
            // One note for each kind, PureTone, Speech, Tympanometry and RealEar, each pointing at
            // a saved test file.
            File.WriteAllText(_send, "RecordId=" + NoahRig.RecordIdOf(patient) + "\n"
                + Note(1, "PT-1", "PureTone", "PureTone.json") + Note(2, "SP-1", "Speech", "Speech.json")
                + Note(3, "TY-1", "Tympanometry", "Tympanometry.json") + Note(4, "RE-1", "RealEar", "RealEar.json"));

            Assert.Equal(0, NoahRig.Module("/send \"" + _send + "\""));
            // Pure tone and speech each give one 1/502 action, tympanometry gives 15/501 and
            // 16/501, and real ear gives 3/500 and 4/500; the private data of each part lists
            // every planned part of its note.
            Assert.Equal(new[]
            {
                "1/502 {\"belvadex-noah-link\":1,\"noteId\":\"PT-1\",\"plannedParts\":\"1\"}",
                "1/502 {\"belvadex-noah-link\":1,\"noteId\":\"SP-1\",\"plannedParts\":\"1\"}",
                "15/501 {\"belvadex-noah-link\":1,\"noteId\":\"TY-1\",\"plannedParts\":\"15,16\"}",
                "16/501 {\"belvadex-noah-link\":1,\"noteId\":\"TY-1\",\"plannedParts\":\"15,16\"}",
                "3/500 {\"belvadex-noah-link\":1,\"noteId\":\"RE-1\",\"plannedParts\":\"3,4\"}",
                "4/500 {\"belvadex-noah-link\":1,\"noteId\":\"RE-1\",\"plannedParts\":\"3,4\"}"
            }, Actions());
            Assert.Contains("The unaided and occluded gain curves were sent.", _noah.NewLog());

            // Sending the same notes again adds nothing, so the count stays at 6.
            Assert.Equal(0, NoahRig.Module("/send \"" + _send + "\""));
            Assert.Equal(6, Actions().Length);

            // After only part 16 of the tympanogram is removed, resending stores part 16 again
            // without storing part 15 a second time.
            NoahStore.Change(d => d.Selected.Sessions[0].StoredActions.RemoveAll(a => a.DataType.Code == 16));
            Assert.Equal(0, NoahRig.Module("/send \"" + _send + "\""));
            Assert.Equal(new[] { "15/501", "16/501" }, Actions().Where(a => a.Contains("TY-1")).Select(a => a.Split(' ')[0]));

            // Ids of the stored audiogram and tympanogram; launch with an action id shows that
            // stored data, and what it shows lands in the log.
            int audiogram = NoahStore.Read(d => d.Selected.Sessions[0].StoredActions.First(a => a.DataType.Code == 1).Id);
            int tympanogram = NoahStore.Read(d => d.Selected.Sessions[0].StoredActions.First(a => a.DataType.Code == 15).Id);
            Assert.Equal(0, NoahRig.Noah("launch " + audiogram));
            Assert.Equal(0, NoahRig.Noah("launch " + tympanogram));
            string log = _noah.NewLog();
            Assert.Contains("NOAH type: 1, format 502", log);
            Assert.Contains("-- Tone Threshold Audiogram", log);
            Assert.Contains("-- Tympanogram", log);

            // The new patient becomes the selected one, so the send is refused with exit 1 and
            // nothing is stored for them.
            NoahRig.Noah("add-patient Lerato Khumalo 1992-11-20 F");
            Assert.Equal(1, NoahRig.Module("/send \"" + _send + "\""));
            Assert.Empty(Actions());
        }

        /// <summary>
        /// Builds one [NoteN] section whose caption is the kind, with a fixed creation time and the
        /// saved test file's full path.
        /// </summary>
        static string Note(int n, string id, string kind, string file) =>
            "[Note" + n + "]\nNoteId=" + id + "\nKind=" + kind + "\nCaption=" + kind + "\nCreatedUtc=2026-12-01T09:00:00Z\nDataFile="
            + Path.Combine(SavedTests, file) + "\n";
    }
}
