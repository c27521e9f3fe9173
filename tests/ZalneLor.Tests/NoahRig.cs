/*
 * Resets the NOAH store and the module's settings file when made and again when disposed, and runs
 * the NOAH executable, the module and a long-running NOAH process for the tests. Each executable
 * runs under mono to completion with DISPLAY removed, so the module's messages go to its log, and
 * NewLog returns only what was written there after the rig was made. Dispose stops NOAH if it is
 * still running before it deletes the files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Himsa.Noah.Modules;
using Himsa.Noah.Modules.StandIn;
using RenriNix.Tests;

namespace ZalneLor.Tests
{
    /// <summary>
    /// The NOAH stand-in as an operator has it: a fresh NOAH store, NOAH running as a process named
    /// Noah4 when asked, and the module run as NOAH, BelvaDex or the installer run it.
    /// </summary>
    public sealed class NoahRig : IDisposable
    {
        static readonly string NoahFolder = BuiltFolder("stubs/Noah/Noah4");
        /// <summary>The module as built, with the UI Automation stand-ins beside it.</summary>
        public static readonly string ModuleExe = Path.Combine(BuiltFolder("ZalneLor"), "ZalneLor.exe");
        /// <summary>
        /// The module's log under the common application data folder; the rig never deletes it and
        /// only reads it from an offset.
        /// </summary>
        static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelvaDex", "Logs", "ZalneLor.log");
        public static readonly string SettingsFile = Path.Combine(AdapterRig.AppsFolder, "ZalneLor", "settings.ini");
        /// <summary>
        /// The log's length when the rig was made; NewLog starts reading here, which skips lines
        /// from earlier tests.
        /// </summary>
        readonly long _logStart;
        Process _noah;

        public NoahRig()
        {
            AdapterRig.DeleteIfThere(Path.Combine(NoahStore.Folder, "noah.json"));
            AdapterRig.DeleteIfThere(SettingsFile);
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            // A missing log counts as empty, so NewLog then reads from its start.
            _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        public void StartNoah()
        {
            // The long-running NOAH is the Noah4 program started with "Noah.exe run"; its output
            // is redirected but never read.
            _noah = Process.Start(new ProcessStartInfo(Path.Combine(NoahFolder, "Noah4"), "Noah.exe run")
            { UseShellExecute = false, WorkingDirectory = NoahFolder, RedirectStandardOutput = true });
            var until = DateTime.UtcNow.AddSeconds(20);
            while (Process.GetProcessesByName("Noah4").Length == 0 && DateTime.UtcNow < until) Thread.Sleep(100);
        }

        public static int Noah(string arguments) => Run(Path.Combine(NoahFolder, "Noah.exe"), arguments);

        public static int Module(string arguments) => Run(ModuleExe, arguments);

        /// <summary>
        /// Five levels above the test binaries, then project/bin/&lt;configuration&gt;/net48, where
        /// the configuration is the name of AdapterRig.Bin's parent folder, for example Debug when
        /// Bin ends in bin/Debug/net48.
        /// </summary>
        static string BuiltFolder(string project) => Path.GetFullPath(Path.Combine(AdapterRig.Bin, "../../../../..", project, "bin",
            new DirectoryInfo(AdapterRig.Bin).Parent.Name, "net48"));

        static int Run(string exe, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // Without DISPLAY the module has no screen for its messages, so they land in the log
            // that NewLog reads.
            start.EnvironmentVariables.Remove("DISPLAY");
            using (var process = Process.Start(start))
            {
                // Reading all output before waiting keeps a full output pipe from blocking the
                // child, which would then never exit.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>Installs NOAH, registers the module and adds a selected patient; returns the patient.</summary>
        public Patient RegisteredWithPatient(string first = "Sipho", string last = "Dlamini")
        {
            Noah("install");
            // A failed registration throws, so the test stops at setup rather than at a later
            // assert.
            if (Module("/register") != 0) throw new InvalidOperationException("the module did not register");
            // The patient gets birth date 1970-03-07, gender M and number N-100, and the returned
            // patient is the one that ends up selected.
            Noah("add-patient " + first + " " + last + " 1970-03-07 M N-100");
            return NoahStore.Read(d => d.Selected);
        }

        /// <summary>The module's log since the rig was made: its messages land there when no display shows them.</summary>
        public string NewLog()
        {
            // ReadWrite sharing lets the log be read while another process still has it open for
            // writing.
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = _logStart;
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        public static string RecordIdOf(Patient patient) =>
            PatientHandoff.CandidateRecordIds("NOAH patient", patient.Guid.ToString("D"))[0];

        public void Dispose()
        {
            if (_noah != null)
            {
                // NOAH is killed if it is still running and is waited on, so it has exited before
                // its store file is deleted.
                if (!_noah.HasExited) _noah.Kill();
                _noah.WaitForExit();
                _noah.Dispose();
            }
            AdapterRig.DeleteIfThere(Path.Combine(NoahStore.Folder, "noah.json"));
            AdapterRig.DeleteIfThere(SettingsFile);
        }
    }
}
