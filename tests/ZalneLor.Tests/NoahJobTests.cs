/*
 * Runs ZalneLor.exe with the command-line jobs its installer and BelvaDex use against the NOAH
 * store that NoahRig resets. Each test sets up the store through NoahRig and NoahStore, runs a job
 * as a separate process, and then reads its exit code, the store, an answer file or the module's
 * log. In every case shown, exit code 0 means the job did its work and 1 means it refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Himsa.Noah.Modules;
using Himsa.Noah.Modules.StandIn;
using Microsoft.Win32;
using RenriNix.Tests;
using Xunit;

namespace ZalneLor.Tests
{
    /// <summary>The jobs the installer and BelvaDex start, against the NOAH stand-in.</summary>
    public class NoahJobTests : IDisposable
    {
        readonly NoahRig _noah = new NoahRig();
        /// <summary>
        /// A unique temp folder for each test instance holds the query and answer files, and
        /// Dispose deletes it with its contents.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "zalnelor-" + Guid.NewGuid().ToString("N"));

        public NoahJobTests() { Directory.CreateDirectory(_folder); }

        public void Dispose()
        {
            _noah.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Each registered module as "name exe path", so registering twice would show as a second
        /// entry.
        /// </summary>
        static string[] Modules() => NoahStore.Read(d => d.Modules.Select(m => m.ModuleName + " " + m.ExePath).ToArray());

        [Fact]
        public void RegisterNeedsNoahInstalledAndUnregisterRemovesTheModule()
        {
            // Removing NOAH's install key makes /register fail; passing false means no error if
            // the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\HIMSA\Installationinfo\Noah\v4", false);
            Assert.Equal(1, NoahRig.Module("/register"));
            Assert.Empty(Modules());
            Assert.Contains("NOAH 4 is not installed on this PC", _noah.NewLog());

            NoahRig.Noah("install");
            Assert.Equal(0, NoahRig.Module("/register"));
            // Registering a second time still leaves one module entry.
            Assert.Equal(0, NoahRig.Module("/register"));
            Assert.Equal(new[] { "CyvoVia " + NoahRig.ModuleExe }, Modules());

            Assert.Equal(0, NoahRig.Module("/unregister"));
            Assert.Empty(Modules());
        }

        [Fact]
        public void AlreadyInNoahAnswersForTheSelectedPatientOnly()
        {
            var patient = _noah.RegisteredWithPatient();
            string query = Path.Combine(_folder, "q.ini");
            string answer = Path.Combine(_folder, "q.result.json");
            // The query is an INI file whose [Query] section names the record id predicted for the
            // patient.
            File.WriteAllText(query, "[Query]\nRecordId=" + NoahRig.RecordIdOf(patient) + "\n");

            Assert.Equal(0, NoahRig.Module("/alreadyinnoah \"" + query + "\""));
            // The answer is written beside the query, named from it with .ini replaced by
            // .result.json; with NOAH not running, it says known false and gives a reason.
            Assert.Equal("{\"schema\":\"belvadex-noah-alreadysent/1\",\"known\":false,\"reason\":\"NOAH is not open.\",\"noteIds\":[]}", File.ReadAllText(answer));

            _noah.StartNoah();
            var session = new ModuleAPI().CurrentSession;
            var action = new Himsa.Noah.Modules.Action { Description = "Audiogram", DataType = new DataType { Code = 1, Format = 502 } };
            // An action whose private data carries the link JSON with noteId N-7 is what marks the
            // patient as already sent.
            action.SetPrivateData(Encoding.UTF8.GetBytes("{\"belvadex-noah-link\":1,\"noteId\":\"N-7\",\"plannedParts\":\"1\"}"));
            session.Actions.Add(action);
            Assert.Equal(0, NoahRig.Module("/alreadyinnoah \"" + query + "\""));
            Assert.Equal("{\"schema\":\"belvadex-noah-alreadysent/1\",\"known\":true,\"noteIds\":[\"N-7\"]}", File.ReadAllText(answer));

            // The added patient becomes the selected one, so the record id in the query no longer
            // matches.
            NoahRig.Noah("add-patient Lerato Khumalo 1992-11-20 F");
            Assert.Equal(0, NoahRig.Module("/alreadyinnoah \"" + query + "\""));
            Assert.Contains("\"known\":false", File.ReadAllText(answer));

            // A query with no RecordId line is refused with exit 1.
            File.WriteAllText(query, "Surname=Dlamini\n");
            Assert.Equal(1, NoahRig.Module("/alreadyinnoah \"" + query + "\""));
        }

        [Fact]
        public void NewPatientNeedsNoahOpenAndLeavesTheFormToTheOperator()
        {
            _noah.RegisteredWithPatient();
            // Without NOAH running, the job exits 1 and only writes to the log why it stopped.
            Assert.Equal(1, NoahRig.Module("/newpatient DEAFC0DE00004E4F4148000000000001 NOAH"));
            Assert.Contains("NOAH is not open, so a new patient cannot be created.", _noah.NewLog());

            _noah.StartNoah();
            Assert.Equal(0, NoahRig.Module("/newpatient DEAFC0DE00004E4F4148000000000001 NOAH"));
            // Once NOAH runs, the job succeeds but leaves the patient form to the operator and
            // says so in the log.
            Assert.Contains("Click Add Patient in NOAH yourself", _noah.NewLog());
        }

        [Fact]
        public void EditPatientTakesItsQueryAndSwitchesNoahToTheStampedPatient()
        {
            var stamped = _noah.RegisteredWithPatient();
            string recordId = NoahRig.RecordIdOf(stamped);
            // The first patient is stamped with the record id and a second patient is then added
            // and selected, so success shows as the selection moving back.
            NoahStore.Change(d => { d.Selected.Stamps.Add(recordId); return 0; });
            NoahRig.Noah("add-patient Lerato Khumalo 1992-11-20 F");
            _noah.StartNoah();
            string query = Path.Combine(_folder, "edit.ini");
            // A line starting with ";" is a comment in the query and must be skipped.
            File.WriteAllText(query, "; edit\nRecordId=" + recordId + "\nSurname=Dlamini\nFirstName=Sipho\n");

            Assert.Equal(0, NoahRig.Module("/editpatient \"" + query + "\""));

            // The job deletes its query file after using it, so running it again exits 1.
            Assert.False(File.Exists(query));
            Assert.Equal(stamped.Id, NoahStore.Read(d => d.SelectedPatientId));
            Assert.Equal(1, NoahRig.Module("/editpatient \"" + query + "\""));
        }
    }
}
