// STAND-IN for NOAH 4's data (NOAH and its module SDK cannot be had here): patients, sessions,
// actions, the selected patient, patient stamps, registered modules, the module connection and a
// pending launch, kept in one JSON file that the SDK stand-in and the NOAH stand-in program share,
// since every module job runs in its own process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

namespace Himsa.Noah.Modules.StandIn
{
    public sealed class NoahData
    {
        public int NextPatientId = 1;
        public int NextSessionId = 1;
        public int NextActionId = 1;
        public int SelectedPatientId;
        public List<Patient> Patients = new List<Patient>();
        public List<RegistrationData> Modules = new List<RegistrationData>();
        public ModuleConnection Connection;
        public PendingLaunch Launch;

        public Patient Selected => Patients.FirstOrDefault(p => p.Id == SelectedPatientId);
    }

    /// <summary>The one module connected to NOAH: which module, in which process, through which API object.</summary>
    public sealed class ModuleConnection
    {
        public int ModuleId;
        public int ProcessId;
        public string Token;
    }

    /// <summary>
    /// NOAH started a module: the action it hands over (0 = none) and the print flag, for the process
    /// NOAH gave the launch token to (in the environment variable LaunchTokenVariable).
    /// </summary>
    public sealed class PendingLaunch
    {
        public const string LaunchTokenVariable = "NOAH_STANDIN_LAUNCH";
        public int ModuleId;
        public string Token;
        public int ActionId;
        public bool Print;
    }

    public static class NoahStore
    {
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NoahStandIn");
        static readonly string DataFile = Path.Combine(Folder, "noah.json");
        static readonly string LockFile = Path.Combine(Folder, "noah.lock");

        public static T Read<T>(Func<NoahData, T> read) => Use(read, false);

        public static T Change<T>(Func<NoahData, T> change) => Use(change, true);

        static T Use<T>(Func<NoahData, T> work, bool save)
        {
            Directory.CreateDirectory(Folder);
            using (TakeLock())
            {
                var data = File.Exists(DataFile)
                    ? new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<NoahData>(File.ReadAllText(DataFile))
                    : new NoahData();
                var result = work(data);
                if (save)
                {
                    File.WriteAllText(DataFile + ".tmp", new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(data));
                    if (File.Exists(DataFile)) File.Delete(DataFile);
                    File.Move(DataFile + ".tmp", DataFile);
                }
                return result;
            }
        }

        /// <summary>A lock file made with create-new, which only one process can do at a time.</summary>
        static IDisposable TakeLock()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(LockFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) when (attempt < 400)
                {
                    // A lock left by a process that died is stale after 10 seconds.
                    if (File.Exists(LockFile) && DateTime.UtcNow - File.GetCreationTimeUtc(LockFile) > TimeSpan.FromSeconds(10))
                        try { File.Delete(LockFile); } catch (IOException) { }
                    Thread.Sleep(25);
                }
            }
        }

        public static bool IsAlive(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                    return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
