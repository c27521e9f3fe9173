// STAND-IN for the NOAH 4 program (NOAH cannot be had here): the verbs an operator's actions in
// NOAH come to, on the NOAH data the SDK stand-in shares (NoahStore).
//
//   Noah4 Noah.exe run                     NOAH is open (a process named Noah4) until stopped
//   mono Noah.exe install                  NOAH's installer: the registry values modules look for
//   mono Noah.exe add-patient <first> <last> <yyyy-MM-dd> <M|F|-> [number]   add and select a patient
//   mono Noah.exe select <patientId>       select a patient
//   mono Noah.exe patients | sessions | modules
//   mono Noah.exe launch [<actionId>] [print]   NOAH starts the registered module, as its button
//                                          (no action), on an existing action, or to print
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Himsa.Noah.Modules;
using Himsa.Noah.Modules.StandIn;
using Microsoft.Win32;

static class NoahProgram
{
    static int Main(string[] args)
    {
        string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        switch (verb)
        {
            case "run":
                Console.WriteLine("NOAH stand-in is open (process " + Process.GetCurrentProcess().Id + ").");
                Thread.Sleep(Timeout.Infinite);
                return 0;
            case "install":
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\HIMSA\Installationinfo\Noah\v4"))
                {
                    key.SetValue("Installed", 1);
                    key.SetValue("Version", "4.16");
                }
                Console.WriteLine("NOAH 4.16 is installed.");
                return 0;
            case "add-patient":
                return AddPatient(args);
            case "select":
                return NoahStore.Change(data =>
                {
                    var patient = data.Patients.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == Arg(args, 1));
                    if (patient == null) { Console.WriteLine("No patient " + Arg(args, 1) + "."); return 1; }
                    data.SelectedPatientId = patient.Id;
                    Console.WriteLine("Selected " + Describe(patient) + ".");
                    return 0;
                });
            case "patients":
                NoahStore.Read(data =>
                {
                    foreach (var p in data.Patients)
                        Console.WriteLine((p.Id == data.SelectedPatientId ? "* " : "  ") + Describe(p)
                            + (p.Stamps.Count > 0 ? "  stamps: " + string.Join(", ", p.Stamps) : ""));
                    return 0;
                });
                return 0;
            case "sessions":
                NoahStore.Read(data =>
                {
                    var patient = data.Selected;
                    if (patient == null) { Console.WriteLine("No patient is selected."); return 0; }
                    Console.WriteLine(Describe(patient));
                    foreach (var session in patient.Sessions)
                    {
                        Console.WriteLine("  session " + session.Id + " " + session.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        foreach (var a in session.StoredActions)
                            Console.WriteLine("    action " + a.Id + "  type " + a.DataType.Code + " format " + a.DataType.Format + "  '" + a.Description
                                + "'  " + (a.FastViewJpeg != null ? "preview  " : "") + Encoding.UTF8.GetString(a.GetPrivateData() ?? new byte[0]));
                    }
                    return 0;
                });
                return 0;
            case "modules":
                NoahStore.Read(data =>
                {
                    foreach (var m in data.Modules)
                        Console.WriteLine(m.ModuleName + "  manufacturer " + m.ManufacturerId + " module " + m.ManufacturerModuleId + "  " + m.ExePath);
                    return 0;
                });
                return 0;
            case "launch":
                return Launch(args);
            default:
                Console.WriteLine("Verbs: run, install, add-patient, select, patients, sessions, modules, launch.");
                return 2;
        }
    }

    static int AddPatient(string[] args)
    {
        DateTime birth;
        if (!DateTime.TryParseExact(Arg(args, 3), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out birth))
        {
            Console.WriteLine("add-patient <first> <last> <yyyy-MM-dd> <M|F|-> [number]");
            return 2;
        }
        return NoahStore.Change(data =>
        {
            var patient = new Patient
            {
                Id = data.NextPatientId++,
                Guid = Guid.NewGuid(),
                FirstName = Arg(args, 1),
                LastName = Arg(args, 2),
                BirthDate = DateTime.SpecifyKind(birth, DateTimeKind.Utc),
                Gender = Arg(args, 4) == "M" ? 1 : Arg(args, 4) == "F" ? 2 : 0,
                Number = Arg(args, 5) ?? "",
                CreateDate = DateTime.UtcNow,
                CreatedBy = Environment.UserName
            };
            data.Patients.Add(patient);
            data.SelectedPatientId = patient.Id;
            Console.WriteLine("Added and selected " + Describe(patient) + ".");
            return 0;
        });
    }

    /// <summary>Starts the registered module as NOAH does, and waits for it.</summary>
    static int Launch(string[] args)
    {
        int actionId = args.Skip(1).Select(a => int.TryParse(a, out int id) ? id : 0).FirstOrDefault(id => id > 0);
        bool print = args.Skip(1).Any(a => a.Equals("print", StringComparison.OrdinalIgnoreCase));
        string token = Guid.NewGuid().ToString("N");
        var module = NoahStore.Change(data =>
        {
            var registered = data.Modules.FirstOrDefault();
            if (registered != null)
                data.Launch = new PendingLaunch { ModuleId = registered.ManufacturerId * 65536 + registered.ManufacturerModuleId, Token = token, ActionId = actionId, Print = print };
            return registered;
        });
        if (module == null)
        {
            Console.WriteLine("No module is registered with NOAH.");
            return 1;
        }
        var start = new ProcessStartInfo("mono", "\"" + module.ExePath + "\"") { UseShellExecute = false };
        start.EnvironmentVariables[PendingLaunch.LaunchTokenVariable] = token;
        using (var process = Process.Start(start))
        {
            process.WaitForExit();
            NoahStore.Change(data => data.Launch = null);
            Console.WriteLine(module.ModuleName + " ended with " + process.ExitCode + ".");
            return process.ExitCode;
        }
    }

    static string Describe(Patient p) =>
        p.Id + ": " + p.LastName + ", " + p.FirstName + " " + p.BirthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "  " + p.Guid;

    static string Arg(string[] args, int index) => args.Length > index ? args[index] : null;
}
