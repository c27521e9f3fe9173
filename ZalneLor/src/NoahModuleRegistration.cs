/*
 * Registers and unregisters this executable as a NOAH measurement module, and checks the machine
 * registry for a NOAH installation. IsNoahInstalled reads only registry values, one registry view
 * at a time, and stops at the first view that marks NOAH as installed. Register builds one
 * RegistrationData from the constants below and from the running assembly's path and file version,
 * then hands it to the NOAH Registration API. If that call is refused, Register removes the
 * existing entry for the same manufacturer and module id and tries once more. Unregister removes
 * that same manufacturer and module id pair.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;
using Himsa.Noah.Modules;

namespace ZalneLor
{
    internal static class NoahModuleRegistration
    {
        /// <summary>
        /// Used in every registration and unregistration call. The ModuleId property packs it with
        /// AudiometryModuleId as 213 × 65536 + 1 = 13959169, but as a literal, so changing either
        /// constant leaves that value unchanged.
        /// </summary>
        public const int HimsaManufacturerId = 213;
        public const int AudiometryModuleId = 1;  //CyvoVia audiometry module id.
        /// <summary>
        /// Used here only inside ModuleAlias; no call in this class passes it to UnRegisterModule.
        /// </summary>
        public const int LegacyAliasModuleId = 2; //earlier module id, registered as an alias.
        private const int ModuleCategoryMeasurement = 1;
        private const string ModuleDisplayName = "CyvoVia";

        // (HimsaManufacturerId * 65536) + AudiometryModuleId
        public static int ModuleId => 13959169;

        /// <summary>
        /// Reads NOAH's installer state from the registry to find out whether NOAH is installed,
        /// without loading anything from NOAH itself.
        /// </summary>
        public static bool IsNoahInstalled(out string version)
        {
            // Cleared first so the out value is null whenever false is returned, including when
            // both probes throw.
            version = null;
            // Both the 32-bit and the 64-bit registry views are checked explicitly.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                // An exception in one view is logged and the loop goes on to the other view
                // instead of ending the probe.
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(@"SOFTWARE\HIMSA\Installationinfo\Noah\v4"))
                    {
                        // A missing key in this view is not a failure, because the other view may
                        // still hold it.
                        if (key == null) continue;
                        var installed = key.GetValue("Installed");
                        // The value is read as an object and parsed from its text, so both a DWORD
                        // 1 and a string "1" count as installed. A null, non-numeric or 0 value
                        // skips this view.
                        if (installed == null || !int.TryParse(installed.ToString(), out int flag) || flag == 0) continue;
                        var recorded = key.GetValue("Version");
                        // An install flag with no Version value still returns true and reports the
                        // version as "unknown".
                        version = recorded == null ? "unknown" : recorded.ToString();
                        return true;
                    }
                }
                catch (Exception ex)
                { AppLog.Error("IsNoahInstalled: registry probe failed for view " + view, ex); }
            }
            // Reached only when neither view has the key with a non-zero Installed value; version
            // is still null here.
            return false;
        }

        public static void Register()
        {
            // The running executable's location serves as both the launch path and the button icon
            // source, so NOAH is pointed at wherever this file runs from at registration time.
            var path = Assembly.GetExecutingAssembly().Location;
            // FileVersion can be null when the file has no version resource; it is then logged as
            // empty and passed on unchanged as Version.
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
            AppLog.Info($"Register: module {ModuleDisplayName} (manufacturer {HimsaManufacturerId}, module {AudiometryModuleId}), version {version}, exe {path}");

            // ActionShow repeats all five ActionMake entries and adds three more that use data
            // type code 1, giving eight entries against five.
            var data = new RegistrationData
            {
                ManufacturerId = HimsaManufacturerId,
                ManufacturerModuleId = AudiometryModuleId,
                ModuleName = ModuleDisplayName,
                ModuleCategory = ModuleCategoryMeasurement,
                ExePath = path,
                // The button icon is taken from the executable itself.
                ButtonDLLPath = path,
                HelpPath = "",
                PrintHandler = "",
                Show = true,
                ActionMake = new List<Registration.DataType> {
                    new Registration.DataType { DataTypeCode = Audiogram502.DataTypeCode, DataFmtStd = Audiogram502.DataFormat },    // audiogram
                    new Registration.DataType { DataTypeCode = Admittance501.LeftDataTypeCode, DataFmtStd = Admittance501.DataFormat },   // tympanogram, left ear
                    new Registration.DataType { DataTypeCode = Admittance501.RightDataTypeCode, DataFmtStd = Admittance501.DataFormat },   // tympanogram, right ear
                    new Registration.DataType { DataTypeCode = RealEar500.LeftDataTypeCode, DataFmtStd = RealEar500.DataFormat },
                    new Registration.DataType { DataTypeCode = RealEar500.RightDataTypeCode, DataFmtStd = RealEar500.DataFormat }
                },
                ActionShow = new List<Registration.DataType> {
                    new Registration.DataType { DataTypeCode = Audiogram502.DataTypeCode, DataFmtStd = Audiogram502.DataFormat },
                    new Registration.DataType { DataTypeCode = 1, DataFmtStd = 500 },
                    new Registration.DataType { DataTypeCode = 1, DataFmtStd = 200 },
                    new Registration.DataType { DataTypeCode = 1, DataFmtStd = 100 },
                    new Registration.DataType { DataTypeCode = Admittance501.LeftDataTypeCode, DataFmtStd = Admittance501.DataFormat },
                    new Registration.DataType { DataTypeCode = Admittance501.RightDataTypeCode, DataFmtStd = Admittance501.DataFormat },
                    new Registration.DataType { DataTypeCode = RealEar500.LeftDataTypeCode, DataFmtStd = RealEar500.DataFormat },
                    new Registration.DataType { DataTypeCode = RealEar500.RightDataTypeCode, DataFmtStd = RealEar500.DataFormat }
                },
                Protocols = null,
                IMCServer = "",
                ModuleAlias = new List<Registration.ModuleAlias> {
                    new Registration.ModuleAlias { ManufacturerId = HimsaManufacturerId, ModuleId = LegacyAliasModuleId }, //legacy
                },
                UninstallCmd = "",
                Version = version
            };
            try
            {
                // A list that is null prints as -1, so the log can tell a missing list from an
                // empty one.
                AppLog.Info($"Register: registration data as NOAH will receive it — ManufacturerId={data.ManufacturerId}, ManufacturerModuleId={data.ManufacturerModuleId}, ModuleCategory={data.ModuleCategory}, Name='{data.ModuleName}', ActionMake={data.ActionMake?.Count ?? -1}, ActionShow={data.ActionShow?.Count ?? -1}");
                using (var reg = new Registration())
                {
                    // On the first attempt a false return is taken to mean an entry already
                    // exists, not that registration is impossible.
                    var ok = reg.RegisterModule(data);
                    AppLog.Info($"Register: RegisterModule returned {ok}");
                    if (!ok)
                    {
                        // An entry for this module already exists. Replace it so the path
                        // and the icon refresh.
                        AppLog.Info("Register: an entry already existed — replacing it so the path and button icon are refreshed.");
                        // The old entry has to go first because a second RegisterModule would
                        // otherwise be refused in the same way; the new entry carries the current
                        // path and version.
                        reg.UnRegisterModule(HimsaManufacturerId, AudiometryModuleId);
                        ok = reg.RegisterModule(data);
                        AppLog.Info($"Register: RegisterModule after replace returned {ok}");
                        // The finally below still runs after this throw, so the registration data
                        // is disposed on every way out of the try.
                        if (!ok) throw new System.InvalidOperationException("NOAH refused the registration even after the existing entry was removed.");
                    }
                }
            }
            finally { ((IDisposable)data).Dispose(); }
            // Reached only when one of the two RegisterModule calls returned true; any exception
            // skips this line.
            AppLog.Info("Register: NOAH accepted the registration.");
        }

        /// <summary>
        /// The return value of UnRegisterModule is not read here, so the second log line follows
        /// any call that does not throw.
        /// </summary>
        public static void Unregister()
        {
            AppLog.Info($"Unregister: manufacturer {HimsaManufacturerId}, module {AudiometryModuleId}");
            using (var reg = new Registration()) { reg.UnRegisterModule(HimsaManufacturerId, AudiometryModuleId); }
            AppLog.Info("Unregister: NOAH accepted the removal.");
        }
    }
}
