/*
 * Unit checks that need little setup: the patient drop manifest and the record ids predicted from
 * a patient GUID, MosClient finding BelvaDex again after it restarts, and settings.ini being
 * written on first run and its form key moved one time only.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RenriNix.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalneLor.Tests
{
    public class ModuleUnitTests
    {
        /// <summary>
        /// SHA-1 of the UTF-8 text as uppercase hex, cut from 40 digits to the first 32, the form
        /// in which record ids are expected.
        /// </summary>
        static string Sha1Id(string text) =>
            string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2"))).Substring(0, 32);

        [Fact]
        public void PatientDropDescribesThePatientAndPredictsTheRecordIds()
        {
            var patient = new NoahPatient
            {
                Guid = "1b68f291-260f-4d7c-9aec-ad42f89364f9", PatientNumber = "N-100", FirstName = "Sipho", LastName = "Dlamini",
                DateOfBirth = new DateTime(1970, 3, 7), Gender = 1, City = " Durban\r\n", IsActive = true
            };
            // The manifest is made of key=value lines split by "\n", so each check wraps its lines
            // in "\n" to match whole lines.
            string manifest = PatientHandoff.BuildManifest(patient, "NOAH patient");

            Assert.Contains("\nRecordFormGuid=NOAH patient\n", manifest);
            // Gender 1 is written as Male and the birth date as yyyy-MM-dd.
            Assert.Contains("\nRecordDescription=Dlamini, Sipho - 1970-03-07 Male\n", manifest);
            Assert.Contains("\nEditExternalPatientKey=noah:1b68f291-260f-4d7c-9aec-ad42f89364f9\n", manifest);
            Assert.Contains("\nDateEditDOB=1970-03-07\nComboGender=Male\n", manifest);
            // City " Durban\r\n" is trimmed to Durban.
            Assert.Contains("\nEditNoahCity=Durban\n", manifest);
            // No title was set, so no title line is written.
            Assert.DoesNotContain("EditNoahTitle", manifest);

            // With Gender 0 and no birth date set, the description is just "Last, First".
            Assert.Equal("Dlamini, Sipho", new NoahPatient { FirstName = "Sipho", LastName = "Dlamini", Gender = 0 }.RecordDescription());
            // The GUID is trimmed and uppercased before hashing, and two ids are predicted: one
            // under the given form key, then one under Default.
            Assert.Equal(new[] { Sha1Id("NOAH patient:NOAH:1B68F291-260F-4D7C-9AEC-AD42F89364F9"), Sha1Id("Default:NOAH:1B68F291-260F-4D7C-9AEC-AD42F89364F9") },
                         PatientHandoff.CandidateRecordIds("NOAH patient", " 1b68f291-260f-4d7c-9aec-ad42f89364f9"));
        }

        [Fact]
        public void BelvaDexIsFollowedToTheNewPortItTakesWhenStartedAgain()
        {
            var mos = new MosClient(new Settings());
            string problem;
            using (var belvaDex = new AdapterRig())
            {
                belvaDex.StartBelvaDex();
                // Each AdapterRig starts its own BelvaDex, and one MosClient is reused for both,
                // so the second check shows it finds the new instance; the problem text is the
                // message if that assert fails.
                Assert.True(mos.EnsureRunning(out problem));
            }
            using (var belvaDex = new AdapterRig())
            {
                belvaDex.StartBelvaDex();
                Assert.True(mos.EnsureRunning(out problem), problem);
            }
        }

        [Fact]
        public void SettingsAreWrittenOnFirstRunAndTheOldFormKeyMovesOnce()
        {
            using (new NoahRig())
            {
                // NoahRig deleted settings.ini, so Load writes the defaults with the migration
                // flag already set.
                Assert.Equal("NOAH patient", Settings.Load().PatientFormKey);
                Assert.Contains("PatientFormKeyMigratedToNoahForm=1", File.ReadAllText(NoahRig.SettingsFile));

                // The old Default key with no flag: Load replaces the key with NOAH patient, keeps
                // the other values, trims the padded folder name and writes the flag.
                File.WriteAllText(NoahRig.SettingsFile, "PatientFormKey=Default\nPatientCreateTimeoutSeconds=12\nStartTestPluginFolder= BelvaDexAudiometryPT \n");
                var migrated = Settings.Load();
                Assert.Equal("NOAH patient", migrated.PatientFormKey);
                Assert.Equal(12, migrated.PatientCreateTimeoutSeconds);
                Assert.Equal("BelvaDexAudiometryPT", migrated.StartTestPluginFolder);
                Assert.Contains("PatientFormKeyMigratedToNoahForm=1", File.ReadAllText(NoahRig.SettingsFile));

                // With the flag already present, Default stays, so the key moves one time only.
                File.WriteAllText(NoahRig.SettingsFile, "PatientFormKey=Default\nPatientFormKeyMigratedToNoahForm=1\n");
                Assert.Equal("Default", Settings.Load().PatientFormKey);
            }
        }
    }
}
